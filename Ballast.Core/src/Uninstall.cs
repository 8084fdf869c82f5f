namespace Ballast.Core;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>An installed program eligible for uninstall, as listed in the Windows registry's Uninstall key.</summary>
/// <remarks>
/// When an app can't safely be uninstalled, <see cref="LockedReason"/> carries the refusal in a short,
/// plain tone; <see cref="Caution"/> is the weaker, advisory tier that still allows an uninstall.
/// </remarks>
public sealed record InstalledApp(
    string Id,
    string Name,
    string? Version,
    string? Publisher,
    string? InstallLocation,
    ulong Bytes,
    DateTime? Installed,
    string? UninstallCommand,
    string? DisplayIcon,
    string? LockedReason,
    string? Caution);

public static partial class AppEntries
{
    // Lower-cased, matched as substrings. Each brand's own uninstaller rolls back
    // far more than a bare uninstall string removes (licensing, services, drivers),
    // so we refuse rather than risk a half-removed install.
    private static readonly string[] VendorManaged =
    {
        "crowdstrike", "sentinelone", "jamf", "eset", "paloalto", "palo alto",
        "globalprotect", "cisco", "kandji", "mosyle", "addigy", "sophos",
        "carbon black", "forcepoint"
    };

    // Lower-cased, matched as substrings of the name and publisher. Shared
    // dependencies still uninstall, but with a warning.
    private static readonly string[] SharedRuntimes =
    {
        "redistributable", "runtime", ".net", "webview2", "windows sdk", "directx",
        "vulkan", "visual c++"
    };

    /// <summary>
    /// Build one <see cref="InstalledApp"/> from a single registry subkey's captured values.
    /// Returns <c>null</c> when the key should be filtered out entirely (no display name, a
    /// system component, a child of another entry, or a servicing patch) rather than merely
    /// shown with a reason, since those don't belong in the list at all.
    /// </summary>
    public static InstalledApp? FromRegistry(string keyName, IReadOnlyDictionary<string, object?> values)
    {
        var name = Text("DisplayName");
        if (name.Length == 0) return null;

        // Entries with SystemComponent set to 1 are hidden from the list.
        if (Number("SystemComponent") == 1) return null;

        // Entries pointing at a parent are components of another install and are left to it.
        if (Text("ParentKeyName").Length > 0 || Text("ParentDisplayName").Length > 0) return null;

        var releaseType = Text("ReleaseType");
        if (releaseType.Equals("Update", StringComparison.OrdinalIgnoreCase)
            || releaseType.Equals("Hotfix", StringComparison.OrdinalIgnoreCase)
            || releaseType.Equals("Security Update", StringComparison.OrdinalIgnoreCase))
            return null;

        // Names like "KB" followed by six or more digits, or "Update for ..." prefixes, are
        // servicing patches even without a ReleaseType.
        if (KbName().IsMatch(name)) return null;

        var publisher = Text("Publisher");
        // An empty string counts as absent, so either value can stand in for the other.
        var uninstallCommand = FirstNonEmpty(Text("QuietUninstallString"), Text("UninstallString"));

        // The regular uninstaller wins when both are present.
        var uninstallCommandForDisplay = FirstNonEmpty(Text("UninstallString"), Text("QuietUninstallString"));
        // The displayed command is also the one checked and stored; the quiet command is used only
        // when UninstallString is empty.
        var command = uninstallCommandForDisplay.Length > 0 ? uninstallCommandForDisplay : uninstallCommand;

        var haystack = (name + " " + publisher).ToLowerInvariant();
        string? lockedReason = null;
        // Vendor-managed checks run first so these apps report the vendor reason even when their
        // command would also fail the safety check.
        if (VendorManaged.Any(haystack.Contains))
        {
            lockedReason = "Use the vendor's own uninstaller";
        }
        else if (command.Length == 0 || Number("NoRemove") == 1)
        {
            lockedReason = "No uninstaller is registered";
        }
        else if (!UninstallCommand.IsSafe(command))
        {
            lockedReason = "Its uninstall command looks unsafe";
        }

        // The caution is only attached to apps that are not already locked, so at most one of the
        // two tiers is shown.
        string? caution = lockedReason == null && SharedRuntimes.Any(haystack.Contains)
            ? "Other apps may depend on this"
            : null;

        DateTime? installed = null;
        var installDate = Text("InstallDate");
        // Only an exact eight-digit yyyyMMdd value is accepted; anything else leaves the date
        // unknown.
        if (installDate.Length == 8
            && DateTime.TryParseExact(installDate, "yyyyMMdd", null, DateTimeStyles.None, out var parsed))
        {
            installed = parsed;
        }

        // Quotes around the install location are stripped.
        var location = Text("InstallLocation").Trim('"');

        return new InstalledApp(
            Id: keyName,
            Name: name,
            Version: Text("DisplayVersion"),
            Publisher: publisher,
            InstallLocation: location.Length > 0 ? location : null,
            Bytes: (ulong)Math.Max(Number("EstimatedSize"), 0) * 1024,
            Installed: installed,
            UninstallCommand: command.Length > 0 ? command : null,
            DisplayIcon: Text("DisplayIcon").Length > 0 ? Text("DisplayIcon") : null,
            LockedReason: lockedReason,
            Caution: caution);

        // Any value reads as its trimmed text; a missing or null value reads as empty.
        string Text(string name)
        {
            return values.TryGetValue(name, out var v) ? v?.ToString()?.Trim() ?? "" : "";
        }

        long Number(string name)
        {
            // A value that is not a whole number reads as 0, so a malformed flag counts as unset.
            return values.TryGetValue(name, out var v) && v != null
                   && long.TryParse(v.ToString(), out var n)
                   ? n
                   : 0;
        }
    }

    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(v => v.Length > 0) ?? "";

    [GeneratedRegex(@"^(KB\d{6,}|Update for |Security Update for |Hotfix for )", RegexOptions.IgnoreCase)]
    private static partial Regex KbName();
}

/// <summary>
/// Checks an uninstall command before it is run, kept apart from
/// <see cref="AppEntries.FromRegistry"/> so it can be tested directly.
/// </summary>
public static class UninstallCommand
{
    /// <summary>
    /// True when <c>command</c> is safe to hand to a shell exactly as stored: single-line, bounded,
    /// and free of shell metacharacters outside an already-balanced quoted section.
    /// </summary>
    public static bool IsSafe(string command)
    {
        // Commands over 2048 characters or blank are rejected outright.
        if (string.IsNullOrWhiteSpace(command) || command.Length > 2048) return false;
        if (command.Any(char.IsControl)) return false;

        bool inQuotes = false;
        foreach (var ch in command)
        {
            switch (ch)
            {
                // Each double quote toggles quoting; metacharacters are allowed only between a
                // matched pair.
                case '"':   inQuotes = !inQuotes; break;
                // These characters chain, redirect, escape or expand variables in cmd, so outside
                // quotes they reject the command.
                case '&' or '|' or '<' or '>' or '^' or '%' when !inQuotes: return false;
            }
        }

        // An unclosed quote means this can't safely be trusted either way.
        return !inQuotes;
    }
}
