using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ballast.Core;

/// <summary>What the manifest offers for one CPU architecture.</summary>
/// <param name="Url">An absolute https URL (or http loopback, for testing).</param>
/// <param name="Sha256">Lowercase hex digest, 64 characters.</param>
public sealed record UpdateAsset(Uri Url, string Sha256);

/// <param name="Version">1.2.0 or 1.2.0.1, never compared as strings.</param>
/// <param name="Label">The same number, normalised for display ("1.2.0.1").</param>
/// <param name="Notes">Short plain-text blurb from the manifest, trimmed.</param>
public sealed record UpdateRelease(Version Version, string Label, string Notes, UpdateAsset Asset);

/// <summary>
/// The manifest at cdn.zenrilia.com, parsed strictly: a malformed file means no update,
/// never a crash or a guess.
/// </summary>
public static class UpdateFeed
{
    public const string DefaultUrl = "https://cdn.zenrilia.com/ballast/latest.json";

    /// <summary>
    /// Every architecture other than Arm64, including x86, maps to the x64 asset.
    /// </summary>
    public static string AssetKey(Architecture architecture) =>
        architecture is Architecture.Arm64 ? "windows-arm64" : "windows-x64";

    /// <summary>Missing parts become zero, so a comparison always sees four parts.</summary>
    public static Version Normalize(Version v) => new(
        v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>"1.2.0" vs "1.2.0.1": Version's own comparison treats the missing part as undefined.</summary>
    public static bool IsNewer(Version candidate, Version current) =>
        Normalize(candidate) > Normalize(current);

    public static string Label(Version v)
    {
        var version = Normalize(v);
        return version.Revision > 0 ? version.ToString(4)
            : version.Build > 0 ? version.ToString(3)
            : version.ToString(2);
    }

    /// <summary>A leading "v" is accepted; anything after the numeric part is ignored.</summary>
    public static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only leading v characters are stripped, so "vv1.2" is accepted as well.
        var trimmed = text.Trim().TrimStart('v', 'V');
        var end = 0;
        while (end < trimmed.Length && (char.IsAsciiDigit(trimmed[end]) || trimmed[end] == '.')) end++;
        // Empty entries are removed, so "1..2" reads as 1.2 rather than failing.
        var parts = trimmed[..end].Split('.', StringSplitOptions.RemoveEmptyEntries);
        // A string with no leading digits, such as "beta", yields zero parts and is rejected.
        if (parts.Length is 0 or > 4) return null;
        var numbers = new int[4];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
    }

    /// <summary>Null for anything the updater must not act on: missing fields, a malformed
    /// digest, or a URL scheme neither TLS nor loopback covers.</summary>
    public static UpdateRelease? Parse(string json, string assetKey)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // GetString and TryGetProperty throw InvalidOperationException on the wrong kind; that
            // is caught below, but the root is checked first.
            if (document.RootElement.ValueKind is not JsonValueKind.Object) return null;
            var root = document.RootElement;
            if (!root.TryGetProperty("version", out var versionElement)
                || ParseVersion(versionElement.GetString()) is not { } version) return null;
            if (!root.TryGetProperty(assetKey, out var asset)
                || asset.ValueKind is not JsonValueKind.Object) return null;
            if (!asset.TryGetProperty("url", out var urlElement)
                || !Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var url)
                || !IsAllowed(url)) return null;
            if (!asset.TryGetProperty("sha256", out var shaElement)
                || shaElement.GetString() is not { } sha || !IsSha256(sha)) return null;
            var notes = root.TryGetProperty("notes", out var notesElement)
                && notesElement.ValueKind is JsonValueKind.String
                ? notesElement.GetString() ?? "" : "";
            // The digest is lowercased here so later comparisons and display use a single form.
            return new UpdateRelease(version, Label(version), notes.Trim(), new UpdateAsset(url, sha.ToLowerInvariant()));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>TLS, plus plain http to loopback only so the update path can be tested locally.</summary>
    public static bool IsAllowed(Uri url) => url.Scheme == Uri.UriSchemeHttps
        || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback);

    /// <summary>
    /// Only the length and hex characters are checked, not case; Parse lowercases afterwards.
    /// </summary>
    public static bool IsSha256(string text) => text.Length == 64 && text.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Reads the stream from its current position to the end; the caller has to rewind it first.
    /// </summary>
    public static bool Matches(Stream stream, string sha256) =>
        string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Replacing a running .exe on Windows: rename the live file aside (Windows allows renaming
/// an open file) then move the new one in. The sidecar is deleted later, once
/// no process holds the old image.
/// </summary>
public static class SelfReplace
{
    public static string OldPath(string current) => current + ".old";

    public static void Swap(string current, string downloaded)
    {
        var old = OldPath(current);
        // A leftover sidecar from an earlier swap is removed, or the rename below would fail.
        if (File.Exists(old)) File.Delete(old);
        File.Move(current, old);
        try { File.Move(downloaded, current); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Puts the running image back under its own name, so a failed move never leaves the
            // exe path empty.
            File.Move(old, current);
            throw;
        }
    }

    public static void CleanUp(string current)
    {
        try { if (File.Exists(OldPath(current))) File.Delete(OldPath(current)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
