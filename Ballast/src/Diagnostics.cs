using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ballast.Core;
using Ballast.Platform;
using Ballast.UI;

namespace Ballast;

/// <summary>
/// Renders real data to a console instead of a window, for checking the app from a shell or an AI agent.
/// Every mode here is read-only: <c>scan</c> never deletes, and nothing revives a kept group.
/// </summary>
internal static class Diagnostics
{
    /// <summary>
    /// Returns the process exit code: 0 when every check passed, 1 when a check failed or a mode
    /// threw, 2 for an unknown mode.
    /// </summary>
    public static async Task<int> RunAsync(string mode, Application app)
    {
        // Attaches to the parent process's console (-1) so output reaches the shell that launched
        // the app; a windowed app has no console of its own.
        Native.AttachConsole(-1);

        // Everything goes into one buffer first, so the same text can go both to the console and
        // to the optional output file.
        var output = new StringBuilder();
        var failures = 0;
        try
        {
            switch (mode)
            {
                case "snapshot": await Snapshot(output); break;
                case "scan": await Scan(output); break;
                case "headsup": await HeadsUp(output); break;
                case "ui": failures = await Ui(output, app); break;
                case "quit": failures = await Quit(output); break;
                default:
                    output.AppendLine($"Unknown mode '{mode}'. Use snapshot, scan, headsup, quit or ui.");
                    failures = 2;
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes report text and failure 1 rather than escaping, so the shell
            // still gets output and an exit code.
            output.AppendLine($"Failed: {ex}");
            failures = 1;
        }

        Console.Out.Write(output.ToString());
        Console.Out.Flush();

        // When set, a copy of the report is also written to this path, which helps when the
        // console output can't be captured.
        var outFile = Environment.GetEnvironmentVariable("BALLAST_DIAGNOSTIC_OUT");
        if (!string.IsNullOrEmpty(outFile))
        {
            await File.WriteAllTextAsync(outFile, output.ToString());
        }
        return failures;
    }

    private static async Task Snapshot(StringBuilder o)
    {
        // A ledger under a fresh temp directory, so running this never writes the real
        // application support folder and never needs one to exist.
        var dir = Path.Combine(Path.GetTempPath(), "ballast-diagnostic-" + Guid.NewGuid().ToString("N"));
        var monitor = new MonitorViewModel(new Settings(), new Ledger(dir));

        await monitor.SampleAsync();
        // The second sample, taken after a 1.5 second gap, is what gives the CPU reading an
        // interval to measure over.
        await Task.Delay(1500); // CPU needs two samples before it can say anything
        await monitor.SampleAsync();

        var memory = monitor.Memory ?? throw new InvalidOperationException("no memory sample");
        o.AppendLine($"Memory   {Fmt.Bytes(memory.UsedBytes)} of {Fmt.Bytes(memory.TotalBytes)} in use ({Fmt.Percent(memory.UsedFraction)}), pressure {PressureText.Label(memory.Pressure)}");
        o.AppendLine($"         apps {Fmt.Bytes(memory.AppBytes)}, kernel {Fmt.Bytes(memory.KernelBytes)}, compressed {Fmt.Bytes(memory.CompressedBytes)}, cached {Fmt.Bytes(memory.CachedBytes)}");
        o.AppendLine($"Commit   {Fmt.Bytes(memory.CommitBytes)} of {Fmt.Bytes(memory.CommitLimitBytes)} ({Fmt.Percent(memory.CommitFraction)}), low memory signal {(memory.LowMemorySignaled ? "on" : "off")}");
        var disk = monitor.Disk;
        if (disk is not null) o.AppendLine($"Disk     {Fmt.Bytes(disk.AvailableBytes)} free of {Fmt.Bytes(disk.TotalBytes)}");
        o.AppendLine($"History  {monitor.History.Points.Count} points over {Fmt.Duration(monitor.History.Span)}, journal {monitor.Journal.Episodes.Count} episodes");
        o.AppendLine($"Vitals   {string.Join(", ", monitor.Vitals.Select(v => v.Label + " " + v.Value))}");

        o.AppendLine();
        o.AppendLine("Top apps");
        foreach (var g in monitor.AllGroups.Take(12))
        {
            var flags = new List<string>();
            if (g.IsRunningApp) flags.Add("window");
            if (g.IsFrontmost) flags.Add("front");
            if (g.IsHidden) flags.Add("minimized");
            if (Grouping.IsEssential(g)) flags.Add("system");
            o.AppendLine($"  {Fmt.Bytes(g.MemoryBytes),8}  {g.CpuPercent,5:0.0}%  {g.Name} ({g.ProcessCount}) {string.Join(",", flags)}");
        }

        o.AppendLine();
        o.AppendLine("Advice");
        if (monitor.Advice.Count == 0) o.AppendLine("  nothing, you're chillin");
        foreach (var item in monitor.Advice) o.AppendLine($"  {item.Headline}: {item.Detail}");
    }

    private static async Task Scan(StringBuilder o)
    {
        // Headless on purpose: the UI changes selection as a side effect, which is the wrong
        // first thing to point at a machine's real project folders.
        var storage = new StorageSystem();
        // Deep scanning is opt-in, only when this variable is exactly "1".
        var deep = Environment.GetEnvironmentVariable("BALLAST_DEEP") == "1";

        var seen = new List<CleanupItem>();
        var started = DateTime.UtcNow;
        // The found callback takes a lock on the list, so batches of results can arrive
        // concurrently without racing.
        await new StorageScanner(Probes.Folders, storage).ScanAsync(
            deep, _ => { }, found => { lock (seen) seen.AddRange(found); }, CancellationToken.None, 10);

        // The guard is built here only to report its verdicts; this mode never calls delete.
        var guard = new DeletionGuard(Probes.Folders.Home,
            CleanupTarget.All(Probes.Folders, true), storage.IsLink);

        var now = DateTime.UtcNow;
        o.AppendLine($"Scanned in {Fmt.Duration(now - started)}. Dry run, nothing was deleted.");
        foreach (var item in seen.OrderByDescending(i => i.SizeBytes))
        {
            var pick = item.IsSmartPick(now) ? "pick" : "    ";
            // What the guard would say if Delete tried these now, merged into the row rather
            // than printed separately, so a long list still reads down the middle.
            string guarded;
            // The guard is asked only about items that could be selected and aren't the recycle
            // bin; every other row gets an empty guard column.
            if (!item.IsRecycleBin && RiskInfo.IsSelectable(item.Risk))
            {
                var verdict = guard.Rejection(item.Path);
                guarded = verdict is null ? "" : " [guard: " + verdict + "]";
            }
            else
            {
                guarded = "";
            }

            var holder = item.HeldBy is { } held ? " [held by " + held + "]" : "";
            o.AppendLine($"  {pick} {Fmt.Bytes(item.SizeBytes),8}  {RiskInfo.Label(item.Risk),-8} {item.Title}  {item.Path}{holder}{guarded}");
        }
        // Sizes are summed as long and cast back to ulong, because Sum has no ulong overload.
        var reclaimable = (ulong)seen.Where(i => i.IsSmartPick(now)).Sum(i => (long)i.SizeBytes);
        o.AppendLine($"Smart pick would clear {Fmt.Bytes(reclaimable)} of {Fmt.Bytes((ulong)seen.Sum(i => (long)i.SizeBytes))} found.");
    }

    private static async Task<int> Quit(StringBuilder o)
    {
        // Ctrl+C into a console with no window, which is what Process.CloseMainWindow ran
        // into and what the actual quit path does for a process it knows nothing about. The
        // win32 entry point has no stdin to type into, so this spawns a real console tool
        // (ping, fed the same byte a console does) and checks that its pid would resolve.
        var failures = 0;
        // There are two separate processes, one killed by Ctrl+C and one stopped by the normal
        // quit path, so the first check can't affect the second.
        using var sacrifice = StartConsoleTool();
        using var working = StartConsoleTool();

        // Ballast must never receive its own interrupt by accident, so it ignores Ctrl+C
        // while it sends one.
        Native.SetConsoleCtrlHandler(0, true);
        var signalled = await ConsoleInterrupt.SendAsync(sacrifice.Id);
        var died = sacrifice.WaitForExit(5000);
        o.AppendLine($"Ctrl+C reaches a windowless console tool: {(signalled && died ? "ok" : "FAILED")} (sent {signalled}, stopped {died})");
        if (!signalled || !died) failures++;

        // Kill only runs as cleanup when a check failed, so no ping is left running for two
        // minutes.
        if (!sacrifice.HasExited) sacrifice.Kill();

        var identity = ProcessIdentity.Of(working.Id) ?? throw new InvalidOperationException("test process vanished");
        var outcome = await Quitter.QuitAsync("ping", [identity], TimeSpan.FromSeconds(6));
        var stopped = working.WaitForExit(5000) && !outcome.Forced && outcome.StillRunning == 0;
        o.AppendLine($"Quitting it stops it without forcing: {(stopped ? "ok" : "FAILED")} ({outcome.Summary})");
        if (!stopped) failures++;

        if (!working.HasExited) working.Kill();

        // And after its pid belongs to somebody else: the grace period elapses, the
        // original is verified gone by start time rather than by pid, and nothing that
        // now holds that pid is touched.
        using var stranger = StartConsoleTool();
        var record = ProcessIdentity.Of(stranger.Id) ?? throw new InvalidOperationException("test process vanished");
        // The record's start time is moved five minutes earlier, so the live process no longer
        // matches it, just as if its pid had been reused.
        var impostor = record with { StartedAtUtc = record.StartedAtUtc.AddMinutes(-5) };
        // The outcome is ignored here; what matters is only that the live process with this pid
        // survives.
        await Quitter.QuitAsync("ping", [impostor], TimeSpan.FromSeconds(1));
        var untouched = !stranger.HasExited;
        o.AppendLine($"Reused pid is left alone: {(untouched ? "ok" : "FAILED")}");
        if (!untouched) failures++;

        if (!stranger.HasExited) stranger.Kill();
        return failures == 0 ? 0 : 1;
    }

    private static Process StartConsoleTool()
    {
        // ping with "-n 120" runs for about two minutes, long enough to outlive every check, and
        // needs no window or input.
        var started = Process.Start(new ProcessStartInfo("ping.exe", "-n 120 127.0.0.1")
        { UseShellExecute = false, CreateNoWindow = true }) ?? throw new InvalidOperationException("couldn't start ping");
        // The half-second pause gives the process time to start before its identity and console
        // are used.
        Thread.Sleep(500);
        return started;
    }

    private static async Task<int> Ui(StringBuilder o, Application app)
    {
        var failures = 0;
        var shots = Environment.GetEnvironmentVariable("BALLAST_DIAGNOSTIC_SHOTS");
        var dir = Path.Combine(Path.GetTempPath(), "ballast-diagnostic-" + Guid.NewGuid().ToString("N"));
        // Auto scanning and update checks are off, so only the preview items below show up and
        // nothing starts in the background.
        var monitor = new MonitorViewModel(new Settings { AutoScanEnabled = false, CheckForUpdates = false }, new Ledger(dir));
        await monitor.SampleAsync();
        monitor.Storage.Preview(
        [
            Sample("pinboard", "target", Risk.Safe, 21, "Inside Documents."),
            Sample("partnerPortal", "admin\\.next", Risk.Safe, 5, "Kept.", holder: "bash"),
            Sample("showroom", ".next", Risk.Review, 4, "Rebuilt on the next build."),
            Sample("npm", "_cacache", Risk.Caution, 2, "Packages download again when needed."),
        ]);

        // Every surface is kept and re-shown rather than rebuilt, because the timer glyph is
        // animated: shown twice, it spins twice as fast. Constructing the real instance also
        // catches a XAML type the generated code did not ship.
        var panel = new PanelWindow(monitor);
        foreach (var pane in Enum.GetValues<Pane>())
        {
            // The same panel instance is reopened for each pane instead of building a new one each
            // time.
            await Test("panel-" + pane.ToString().ToLowerInvariant(), () => { panel.Open(pane); return panel; });
        }
        panel.HideNow();

        await Test("storage-manager", () =>
        {
            StorageWindow.Open(monitor.Storage);
            return app.Windows.OfType<StorageWindow>().FirstOrDefault();
        });
        // Critical pressure is faked and sampled before the heads-up window is built, so it has an
        // alert to show.
        monitor.FakePressure(Pressure.Critical);
        await monitor.SampleAsync();
        var headsUp = new HeadsUpWindow(monitor);
        await Test("heads-up", () => { headsUp.ShowFor(TimeSpan.FromSeconds(10)); return headsUp; });
        var setup = new SetupWindow(false);
        await Test("setup", () => { setup.Show(); return setup; });
        await Test("tray", () =>
        {
            using var tray = new TrayIcon(monitor);
            foreach (var style in Enum.GetValues<TrayStyle>()) { monitor.Settings.TrayStyle = style; tray.Update(); }
            // Returning null skips the visibility and height check, because a tray icon is not a
            // WPF window; only crash logging and exceptions count here.
            return null;
        });

        try
        {
            await Updater.CheckAsync(CancellationToken.None);
            o.AppendLine($"update-check: ok, running {UpdateFeed.Label(Updater.Current)}");
        }
        catch (Exception ex) { o.AppendLine($"update-check: FAILED {ex}"); failures++; }
        return failures == 0 ? 0 : 1;

        async Task Test(string name, Func<Window?> show)
        {
            // CrashLog writes a sibling file, so a surface that dies inside one of its own
            // event handlers still fails this check.
            var before = CrashLog.Written;
            try
            {
                var window = show();
                // The 2.5 second wait lets layout, bindings and any deferred handlers run before
                // the window is judged.
                await Task.Delay(2500);
                window?.UpdateLayout();
                // A window passes only if no crash log was written, it is visible, and it is over
                // 100 pixels tall, so a blank collapsed window fails.
                var ok = CrashLog.Written == before && (window is null || (window.IsVisible && window.ActualHeight > 100));
                o.AppendLine($"{name}: {(ok ? "ok" : "FAILED")}");
                if (!ok) failures++;
                if (window is not null && !string.IsNullOrEmpty(shots)) Capture(window, Path.Combine(shots, name + ".png"));
            }
            catch (Exception ex) { o.AppendLine($"{name}: FAILED {ex}"); failures++; }
        }
    }

    /// <summary>
    /// Shifting by 30 converts gigabytes to bytes: 21 &lt;&lt; 30 is 22,548,578,304.
    /// </summary>
    private static CleanupItem Sample(string project, string leaf, Risk risk, ulong gigabytes, string reason, string? holder = null) => new()
    {
        Path = Path.Combine(Probes.Home, "Documents", project, leaf),
        Title = "Documents/" + project + " · " + leaf,
        Category = "Next.js",
        Risk = risk,
        Reason = reason,
        SizeBytes = gigabytes << 30,
        HeldBy = holder,
        Group = StorageGroup.Builds,
    };

    // One image per surface, so a run of the ui mode ends with something to look at rather
    // than only a pass/fail line.
    private static void Capture(Window window, string path)
    {
        var dpi = VisualTreeHelper.GetDpi(window);
        // Scales by the DPI factor so the image has device pixels; at 150% a 400-wide window gives
        // 600 pixels.
        var width = (int)Math.Ceiling(window.ActualWidth * dpi.DpiScaleX);
        var height = (int)Math.Ceiling(window.ActualHeight * dpi.DpiScaleY);
        // A window that hasn't been laid out gives zero size, and RenderTargetBitmap can't take a
        // zero size, so it is skipped.
        if (width <= 0 || height <= 0) return;

        var bitmap = new RenderTargetBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var file = File.Create(path);
        encoder.Save(file);
    }

    private static async Task HeadsUp(StringBuilder o)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ballast-diagnostic-" + Guid.NewGuid().ToString("N"));
        var monitor = new MonitorViewModel(new Settings(), new Ledger(dir));
        monitor.FakePressure(Pressure.Critical);
        await monitor.SampleAsync();
        var window = new HeadsUpWindow(monitor);
        window.ShowFor(TimeSpan.FromSeconds(12));
        o.AppendLine($"Heads-up shown with faked pressure: {window.IsAlertVisible}");
        // Waits the full 12 second display time before closing, so the window can be seen from the
        // shell.
        await Task.Delay(TimeSpan.FromSeconds(12));
        window.Close(false);
    }
}
