/*
 * Tests the Cleaner, process and live-project matching, scan cache and settings files, storage row
 * ordering, and the disk forecast. FakeOps never touches the disk: it logs each delete, recycle
 * and bin empty as a string, so tests can check the exact calls and their order. Process and
 * live-directory state goes in through its constructor. Tests that need a Cleaner log write it to
 * a fresh temp path and delete it at the end.
 */
using Ballast.Core;

namespace Ballast.Core.Tests;

public class StorageTests
{
    /// <summary>
    /// Binary gigabyte, so a sum like 3 * GB formats as "3.0 GB" in the expected report strings.
    /// </summary>
    private const ulong GB = 1024UL * 1024 * 1024;
    private const string Home = @"C:\Users\me";
    /// <summary>
    /// A fixed UTC instant keeps cleanup timestamps, ages and forecast arithmetic the same on every
    /// run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// `running` feeds the process-based hold checks and `live` maps directory to process name for
    /// the project checks. Links and aged contents are always absent here.
    /// </summary>
    private sealed class FakeOps(RunningProcesses running, Dictionary<string, string> live) : ICleanupFileOps
    {
        public List<string> Calls { get; } = [];
        public void DeleteDirectory(string path) => Calls.Add("delete " + path);
        public void DeleteFile(string path) => Calls.Add("delete file " + path);
        public void Recycle(string path) => Calls.Add("recycle " + path);
        public void EmptyRecycleBin() => Calls.Add("empty bin");
        public bool IsLink(string path) => false;
        public IEnumerable<ContentEntry> ContentsOlderThan(string directory, TimeSpan age) => [];
        public DiskSample Disk() => new(100 * GB, 10 * GB);
        public IReadOnlyDictionary<string, string> LiveDirectories() => live;
        public RunningProcesses Running() => running;
    }

    /// <summary>
    /// Every item is exactly 1 GB, so freed totals equal the number of items acted on times GB. The
    /// title is the path's leaf, and hold patterns default to none.
    /// </summary>
    private static CleanupItem Item(string path, Risk risk, string? projectRoot = null, IReadOnlyList<string>? hold = null) => new()
    {
        Path = path, Title = WinPath.Leaf(path), Category = "Test", Reason = "test", Risk = risk,
        SizeBytes = GB, ProjectRoot = projectRoot, HoldPatterns = hold ?? [],
    };

    [Fact]
    public void Cleaning_deletes_safe_items_recycles_the_rest_and_skips_refused_and_held_ones()
    {
        // This daemon matches the gradle caches item's "GradleDaemon" hold pattern, so that item
        // is skipped.
        var running = new RunningProcesses([new RawProcess { Pid = 5, ImageName = "GradleDaemon.exe" }]);
        // The web folder lies under the .next item's project root, so node holds that item.
        // node_modules has no ProjectRoot, so it is not checked this way and still gets recycled.
        var ops = new FakeOps(running, new() { [@"C:\Users\me\src\app\web"] = "node" });
        var log = Path.Combine(Path.GetTempPath(), "ballast-clean-" + Guid.NewGuid(), "cleanup.log");
        var cleaner = new Cleaner(KnownFolders.ForHome(Home), ops, log);

        var report = cleaner.Clean(
            [
                Item(@"C:\Users\me\AppData\Local\npm-cache\_cacache", Risk.Safe),
                Item(@"C:\Users\me\AppData\Local\pnpm\store", Risk.Review),
                Item(@"C:\Users\me\Documents\notes", Risk.Safe),
                Item(@"C:\Users\me\.gradle\caches", Risk.Review, hold: ["GradleDaemon"]),
                Item(@"C:\Users\me\src\app\.next", Risk.Safe, projectRoot: @"C:\Users\me\src\app"),
                Item(@"C:\Users\me\Downloads", Risk.ReportOnly),
                Item(@"C:\Users\me\src\app\node_modules", Risk.Review),
            ],
            _ => { }, CancellationToken.None, Now);

        // Safe items are deleted and Review items recycled. Documents is refused even though its
        // item is Safe, and the ReportOnly item is never touched.
        Assert.Equal(
            [@"delete C:\Users\me\AppData\Local\npm-cache\_cacache", @"recycle C:\Users\me\AppData\Local\pnpm\store",
             @"recycle C:\Users\me\src\app\node_modules"],
            ops.Calls);
        Assert.Equal(1, report.Removed);
        Assert.Equal(2, report.Recycled);
        Assert.Equal(3 * GB, report.FreedBytes);
        // Failures appear in input order: Documents, gradle, .next, then Downloads.
        Assert.Equal(
            ["inside Documents, which Ballast never deletes from", "in use by GradleDaemon", "in use by node", "report only"],
            report.Failures.Select(f => f.Reason));
        Assert.Equal("Freed 1.0 GB · 1 deleted, 2 in the Recycle Bin, 4 skipped", report.Summary);
        // One log line for each item actually deleted or recycled: 1 + 2 = 3.
        Assert.Equal(3, File.ReadAllLines(log).Length);
        Directory.Delete(Path.GetDirectoryName(log)!, true);
    }

    [Fact]
    public void Emulators_are_refused_while_one_runs_or_when_their_settings_sit_elsewhere()
    {
        // One log file is shared by all three Cleaner runs below.
        var log = Path.Combine(Path.GetTempPath(), "ballast-avd-" + Guid.NewGuid() + ".log");
        var idle = new FakeOps(new RunningProcesses([]), []);
        // A running qemu image counts as an emulator, so the item is refused with the holder named
        // "Emulator".
        var running = new FakeOps(new RunningProcesses([new RawProcess { ImageName = "qemu-system-x86_64.exe" }]), []);
        // Caution AVD item whose companion .ini is recycled along with the folder when allowed.
        CleanupItem Avd(string ini) => Item(@"C:\Users\me\.android\avd\Pixel.avd", Risk.Caution) with
        {
            Action = CleanupAction.AndroidVirtualDevice, Companion = ini,
        };

        var ok = new Cleaner(KnownFolders.ForHome(Home), idle, log).Clean(
            [Avd(@"C:\Users\me\.android\avd\Pixel.ini")], _ => { }, CancellationToken.None, Now);
        var busy = new Cleaner(KnownFolders.ForHome(Home), running, log).Clean(
            [Avd(@"C:\Users\me\.android\avd\Pixel.ini")], _ => { }, CancellationToken.None, Now);
        // Reuses `idle`. Its call list below shows this run recycled nothing, because the
        // companion lies outside the avd folder.
        var astray = new Cleaner(KnownFolders.ForHome(Home), idle, log).Clean(
            [Avd(@"C:\Users\me\elsewhere\Pixel.ini")], _ => { }, CancellationToken.None, Now);

        // The folder is recycled before its companion file.
        Assert.Equal([@"recycle C:\Users\me\.android\avd\Pixel.avd", @"recycle C:\Users\me\.android\avd\Pixel.ini"], idle.Calls);
        Assert.Equal("in use by Emulator", busy.Failures.Single().Reason);
        Assert.Equal("emulator settings sit somewhere unexpected", astray.Failures.Single().Reason);
        File.Delete(log);
    }

    [Fact]
    public void Running_processes_match_by_name_or_by_the_end_of_the_executable_path()
    {
        var running = new RunningProcesses(
        [
            new RawProcess { ImageName = "LM Studio.exe", ExecutablePath = @"C:\Apps\LM Studio\LM Studio.exe" },
            new RawProcess { ImageName = "Code.exe", ExecutablePath = null },
        ]);

        // A pattern starting with a backslash matches the end of the executable path. The holder
        // is the image name without ".exe".
        Assert.Equal("LM Studio", running.Holder([@"\LM Studio.exe"]));
        // AppPatterns("code") matches the image name regardless of case.
        Assert.Equal("Code", running.Holder(RunningProcesses.AppPatterns("code")));
        // A pattern with a trailing backslash, or a bare fragment, matches neither process.
        Assert.Null(running.Holder([@"\Studio.exe\", "LM"]));
        // Code.exe has no executable path, so a path-ending pattern cannot match it.
        Assert.Null(running.Holder([@"\Code.exe"]));
        Assert.False(running.IsEmulatorRunning("Pixel"));
        // A live directory under the project root matches even when the case differs.
        Assert.Equal("node", LiveProjects.Holder(@"C:\src\app", new Dictionary<string, string> { [@"c:\SRC\app\web"] = "node" }));
        // "apple" only shares a text prefix with "app" and is not inside it, so nothing matches.
        Assert.Null(LiveProjects.Holder(@"C:\src\app", new Dictionary<string, string> { [@"C:\src\apple"] = "node" }));
    }

    [Fact]
    public void Scan_cache_and_settings_round_trip_through_their_files()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ballast-cache-" + Guid.NewGuid());
        try
        {
            var cache = Path.Combine(folder, "scan.json");
            ScanCache.Save(
                [Item(@"C:\kept", Risk.Review) with { Group = StorageGroup.Builds, LastTouched = Now }, Item(@"C:\gone", Risk.Safe),
                 Item(CleanupItem.RecycleBinPath, Risk.Caution)],
                cache);
            // The predicate drops "gone". The Recycle Bin entry is absent too even though the
            // predicate accepts it, so Single sees only "kept".
            var loaded = ScanCache.Load(cache, path => path != @"C:\gone");
            Assert.Equal(Item(@"C:\kept", Risk.Review).Path, loaded.Single().Path);
            Assert.Equal(StorageGroup.Builds, loaded.Single().Group);
            Assert.Equal(Now, loaded.Single().LastTouched);
            // Corrupt JSON loads as an empty list and does not throw.
            File.WriteAllText(cache, "{ broken");
            Assert.Empty(ScanCache.Load(cache, _ => true));

            var settingsPath = Path.Combine(folder, "settings.json");
            var settings = new Settings { RefreshSeconds = 9, TrayStyle = TrayStyle.Percent };
            settings.SetIgnored("Slack", true);
            settings.Save(settingsPath);
            var back = Settings.Load(settingsPath);
            Assert.Equal(9, back.RefreshSeconds);
            Assert.Equal(TrayStyle.Percent, back.TrayStyle);
            // Ignore lookups ignore case: "Slack" was set and "slack" is found.
            Assert.True(back.IsIgnored("slack"));
            // A missing file yields defaults, with RefreshSeconds of 5.
            Assert.Equal(5, Settings.Load(Path.Combine(folder, "missing.json")).RefreshSeconds);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Storage_rows_sort_filter_section_and_break_down_by_outcome()
    {
        CleanupItem Row(string title, ulong bytes, StorageGroup group, Risk risk, int daysAgo) =>
            Item($@"C:\x\{title}", risk) with { Title = title, SizeBytes = bytes, Group = group, LastTouched = Now.AddDays(-daysAgo) };
        var rows = new[]
        {
            Row("app10", 1 * GB, StorageGroup.Builds, Risk.Safe, 1),
            Row("app9", 3 * GB, StorageGroup.Caches, Risk.Review, 9),
            Row("Zed", 2 * GB, StorageGroup.Caches, Risk.Safe, 4),
        };

        // Name order is numeric-aware and ignores case: app9 comes before app10, then Zed.
        Assert.Equal(["app9", "app10", "Zed"], StorageOrdering.Sorted(rows, StorageSort.Name).Select(r => r.Title));
        // Size sorts largest first: 3, 2, 1 GB.
        Assert.Equal(["app9", "Zed", "app10"], StorageOrdering.Sorted(rows, StorageSort.Size).Select(r => r.Title));
        // Oldest sorts by LastTouched, earliest first: 9, 4, 1 days ago.
        Assert.Equal(["app9", "Zed", "app10"], StorageOrdering.Sorted(rows, StorageSort.Oldest).Select(r => r.Title));
        // Caches comes first even though the first row is a Builds row.
        Assert.Equal([StorageGroup.Caches, StorageGroup.Builds], StorageOrdering.Sections(rows).Select(s => s.Group));
        // The query is trimmed and compared without case.
        Assert.Equal(["Zed"], StorageOrdering.Filter(rows, " zE ").Select(r => r.Title));
        // Safe rows (1 + 2 GB) count as deleted and the Review row (3 GB) as recycled.
        Assert.Equal("3.0 GB deleted for good, 3.0 GB to the Recycle Bin", StorageOrdering.Breakdown(rows));
    }

    [Fact]
    public void Disk_forecast_needs_enough_history_and_reads_as_a_horizon()
    {
        var history = new DiskHistory();
        // The first sample is accepted. One taken 30 minutes later is rejected as too soon.
        Assert.True(history.Record(100 * GB, Now));
        Assert.False(history.Record(99 * GB, Now.AddMinutes(30)));
        // Records 98, 96 and 94 GB on days 1 to 3, a steady loss of 2 GB a day.
        for (var day = 1; day <= 3; day++) history.Record((ulong)(100 - 2 * day) * GB, Now.AddDays(day));

        var forecast = history.Forecast(Now.AddDays(3));

        Assert.NotNull(forecast);
        Assert.Equal(2.0 * GB, forecast.BytesPerDay, 1);
        // 94 GB left at 2 GB a day gives 47 days. 47 / 7 ≈ 6.7 reads as "about 7 weeks".
        Assert.Equal(47, forecast.DaysUntilFull!.Value, 3);
        Assert.Equal("Losing 2.0 GB a day. Full in about 7 weeks.", ForecastText.Line(forecast));
        // The first three samples, spanning two days, give no forecast.
        Assert.Null(new DiskHistory(history.Samples.Take(3)).Forecast(Now.AddDays(3)));
        // A negative rate, meaning space is growing, reads as steady with no horizon.
        Assert.Equal("Free space is holding steady this week.", ForecastText.Line(new DiskForecast(-5, null)));
        Assert.Equal("over a year", ForecastText.Horizon(400));
    }
}
