namespace Ballast.Platform;

using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using Ballast.Core;

/// <summary>Checks the release feed, and installs a checked release over this program.</summary>
internal static class Updater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static Version Current { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);

    /// <summary>
    /// The feed, unless BALLAST_UPDATE_URL names another one, such as a feed on this machine to
    /// try the update path against.
    /// </summary>
    private static Uri FeedUrl => new(Environment.GetEnvironmentVariable("BALLAST_UPDATE_URL") is { Length: > 0 } url
        ? url : UpdateFeed.DefaultUrl);

    /// <summary>The release to offer, or null when the feed has nothing newer for this machine.</summary>
    public static async Task<UpdateRelease?> CheckAsync(CancellationToken ct)
    {
        var json = await Http.GetStringAsync(FeedUrl, ct);
        var release = UpdateFeed.Parse(json, UpdateFeed.AssetKey(RuntimeInformation.OSArchitecture));
        return release is not null && UpdateFeed.IsNewer(release.Version, Current) ? release : null;
    }

    /// <summary>
    /// Downloads the release beside this program, refuses it unless its digest matches, swaps it
    /// in and starts it. The caller then closes this copy.
    /// </summary>
    public static async Task InstallAsync(UpdateRelease release, CancellationToken ct)
    {
        var current = Environment.ProcessPath ?? throw new InvalidOperationException("Can't tell where this program is.");
        var downloaded = current + ".download";
        using (var response = await Http.GetAsync(release.Asset.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(downloaded);
            await response.Content.CopyToAsync(file, ct);
        }

        bool matches;
        using (var stream = File.OpenRead(downloaded)) matches = UpdateFeed.Matches(stream, release.Asset.Sha256);
        if (!matches)
        {
            File.Delete(downloaded);
            throw new InvalidDataException("The download doesn't match the release it came from.");
        }

        SelfReplace.Swap(current, downloaded);
        Process.Start(new ProcessStartInfo(current) { UseShellExecute = false });
    }
}
