/*
 * Checks the Core code behind the apps list and self-update: turning uninstall registry values
 * into InstalledApp entries with their locks and cautions, judging uninstall commands,
 * deduplicating, filtering and sorting the list, reading the update feed, and swapping the program
 * file for a verified download.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Ballast.Core;

namespace Ballast.Core.Tests;

public class AppsAndUpdateTests
{
    /// <summary>
    /// Turns name/value pairs into the map that FromRegistry reads as a key's values. ToDictionary
    /// throws if a name is given twice.
    /// </summary>
    private static InstalledApp? Entry(string key, params (string Name, object? Value)[] values) =>
        AppEntries.FromRegistry(key, values.ToDictionary(v => v.Name, v => v.Value));

    [Fact]
    public void Registry_entries_become_apps_with_size_date_and_their_lock_or_caution()
    {
        // EstimatedSize is read as kilobytes, so 2048 becomes 2048 × 1024 = 2,097,152 bytes. The
        // quotes around InstallLocation are stripped.
        var app = Entry("Zed", ("DisplayName", "Zed"), ("Publisher", "Zed Industries"), ("DisplayVersion", "1.2"),
            ("EstimatedSize", 2048), ("InstallDate", "20250102"), ("InstallLocation", "\"C:\\Zed\""),
            ("UninstallString", "\"C:\\Zed\\uninstall.exe\" /S"));

        Assert.NotNull(app);
        Assert.Equal(2048UL * 1024, app.Bytes);
        Assert.Equal(new DateTime(2025, 1, 2), app.Installed);
        Assert.Equal(@"C:\Zed", app.InstallLocation);
        Assert.Null(app.LockedReason);
        // Entries with ReleaseType Update or SystemComponent 1 give null. The entries below come
        // back with a LockedReason, or with only a Caution for the redistributable.
        Assert.Null(Entry("KB1", ("DisplayName", "Update for Windows (KB5000001)"), ("ReleaseType", "Update")));
        Assert.Null(Entry("Sys", ("DisplayName", "Driver"), ("SystemComponent", 1)));
        Assert.Equal("No uninstaller is registered", Entry("N", ("DisplayName", "Nothing"))!.LockedReason);
        Assert.Equal("Use the vendor's own uninstaller",
            Entry("C", ("DisplayName", "Falcon"), ("Publisher", "CrowdStrike"), ("UninstallString", "x.exe"))!.LockedReason);
        Assert.Equal("Its uninstall command looks unsafe",
            Entry("U", ("DisplayName", "Bad"), ("UninstallString", "x.exe & del *"))!.LockedReason);
        Assert.Equal("Other apps may depend on this",
            Entry("R", ("DisplayName", "Visual C++ Redistributable"), ("UninstallString", "msiexec /x {A}"))!.Caution);
    }

    [Fact]
    public void Uninstall_commands_with_shell_metacharacters_outside_quotes_are_unsafe()
    {
        // An ampersand inside closed quotes is allowed. A pipe or ampersand outside quotes, an
        // unclosed quote, a line break or a blank command is refused.
        Assert.True(UninstallCommand.IsSafe("\"C:\\A & B\\uninstall.exe\" /quiet"));
        Assert.False(UninstallCommand.IsSafe("uninstall.exe | more"));
        Assert.False(UninstallCommand.IsSafe("\"C:\\open\\uninstall.exe"));
        Assert.False(UninstallCommand.IsSafe("a.exe\nb.exe"));
        Assert.False(UninstallCommand.IsSafe(" "));
    }

    [Fact]
    public void App_list_searches_name_and_publisher_sorts_and_drops_doubles()
    {
        InstalledApp App(string name, string publisher, ulong bytes, int year, string version = "1") =>
            new(name, name, version, publisher, null, bytes, new DateTime(year, 1, 1), "u.exe", null, null, null);
        // Alpha and ALPHA differ only in case and size, and Dedupe keeps one of them, named Alpha,
        // so four inputs give three apps.
        var apps = AppList.Dedupe([App("beta", "Acme", 5, 2020), App("Alpha", "Zenith", 9, 2024), App("ALPHA", "Zenith", 3, 2024),
            App("Gamma", "Acme", 1, 2022, "2")]);

        Assert.Equal(3, apps.Count);
        // Name order ignores case; an ordinal sort would put Gamma before beta.
        Assert.Equal(["Alpha", "beta", "Gamma"], AppList.Visible(apps, "", AppList.Sort.Name).Select(a => a.Name));
        // A whitespace-only query filters nothing, and Recent orders by install year: 2024, 2022,
        // 2020.
        Assert.Equal(["Alpha", "Gamma", "beta"], AppList.Visible(apps, " ", AppList.Sort.Recent).Select(a => a.Name));
        // The query is trimmed and matched against the publisher regardless of case. Size puts
        // beta's 5 bytes before Gamma's 1.
        Assert.Equal(["beta", "Gamma"], AppList.Visible(apps, " acme ", AppList.Sort.Size).Select(a => a.Name));
    }

    [Fact]
    public void Update_feed_is_read_for_this_machine_and_refuses_what_it_must_not_act_on()
    {
        var sha = new string('A', 64);
        string Feed(string url, string digest) =>
            $$$"""{"version":"v1.4","notes":" Faster ","windows-x64":{"url":"{{{url}}}","sha256":"{{{digest}}}"}}""";

        // Label drops the leading v, the notes are trimmed, and the digest is kept in lower case.
        var release = UpdateFeed.Parse(Feed("https://example.test/b.exe", sha), UpdateFeed.AssetKey(Architecture.X64));

        Assert.NotNull(release);
        Assert.Equal("1.4", release.Label);
        Assert.Equal("Faster", release.Notes);
        Assert.Equal(sha.ToLowerInvariant(), release.Asset.Sha256);
        Assert.True(UpdateFeed.IsNewer(release.Version, new Version(1, 3, 9)));
        Assert.False(UpdateFeed.IsNewer(new Version(1, 4), new Version(1, 4, 0, 0)));
        // Plain http is refused for a remote host but allowed for loopback. A digest that is not
        // 64 hex digits, no asset for the architecture, a non-object document and an unparseable
        // version all give null.
        Assert.Null(UpdateFeed.Parse(Feed("http://example.test/b.exe", sha), "windows-x64"));
        Assert.NotNull(UpdateFeed.Parse(Feed("http://127.0.0.1:8080/b.exe", sha), "windows-x64"));
        Assert.Null(UpdateFeed.Parse(Feed("https://example.test/b.exe", "abc"), "windows-x64"));
        Assert.Null(UpdateFeed.Parse(Feed("https://example.test/b.exe", sha), UpdateFeed.AssetKey(Architecture.Arm64)));
        Assert.Null(UpdateFeed.Parse("[1]", "windows-x64"));
        Assert.Null(UpdateFeed.ParseVersion("beta"));
    }

    [Fact]
    public void A_checked_download_replaces_the_program_and_the_old_copy_is_cleaned_up()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ballast-swap-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        try
        {
            var current = Path.Combine(folder, "Ballast.exe");
            var downloaded = Path.Combine(folder, "Ballast.new");
            File.WriteAllText(current, "old");
            var bytes = Encoding.UTF8.GetBytes("new");
            File.WriteAllBytes(downloaded, bytes);

            using (var stream = File.OpenRead(downloaded))
                Assert.True(UpdateFeed.Matches(stream, Convert.ToHexString(SHA256.HashData(bytes))));
            using (var stream = File.OpenRead(downloaded))
                Assert.False(UpdateFeed.Matches(stream, new string('0', 64)));
            // Swap puts the download at the program's path and keeps the previous file at OldPath,
            // which CleanUp removes.
            SelfReplace.Swap(current, downloaded);

            Assert.Equal("new", File.ReadAllText(current));
            Assert.Equal("old", File.ReadAllText(SelfReplace.OldPath(current)));
            SelfReplace.CleanUp(current);
            Assert.False(File.Exists(SelfReplace.OldPath(current)));

            // A second swap, once the download has been moved away, throws and leaves the current
            // file as it was.
            Assert.Throws<FileNotFoundException>(() => SelfReplace.Swap(current, downloaded));
            Assert.Equal("new", File.ReadAllText(current));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
