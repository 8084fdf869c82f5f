/*
 * Presents the monitor's shared Settings to a settings screen. Most property setters write the new
 * value into that Settings object, save the whole object to settings.json in the data folder, and
 * raise a change notification; a few also ask the monitor to redraw the tray or reapply the
 * refresh interval. The ignore list is copied into an observable collection, and each entry
 * carries a command that un-ignores it. The wins texts are recomputed from the monitor and
 * re-raised whenever it fires WinsChanged. Start-at-login goes through StartupItem and reports a
 * refusal from Windows in LoginNote.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Ballast.Core;
using Ballast.Platform;

namespace Ballast.UI;

public sealed class SettingsViewModel : Observable
{
    /// <summary>
    /// Source of Settings, Wins and Updates; this view model keeps no copy of them.
    /// </summary>
    private readonly MonitorViewModel _monitor;
    private string? _loginNote;

    public ObservableCollection<IgnoredItem> Ignored { get; } = new();

    public SettingsViewModel(MonitorViewModel monitor)
    {
        _monitor = monitor;
        // One doorway: settings lives in Data\, everything else is there too.
        OpenData = new Command(() =>
        {
            // Creating the folder first gives Explorer something to open on a fresh machine; if
            // the folder already exists, this does nothing.
            Directory.CreateDirectory(Probes.DataFolder);
            // The path is wrapped in quotes so that a folder path containing spaces reaches
            // Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Probes.DataFolder + "\"") { UseShellExecute = true });
        });
        // These three properties read the monitor's Wins directly, so nothing else would tell the
        // binding that they changed.
        monitor.WinsChanged += () => { Raise(nameof(HasWins)); Raise(nameof(WinsText)); Raise(nameof(WinsSinceText)); };
        // Fills the list once so the screen has it on first show.
        IgnoredChanged();
    }

    public bool HasIgnored => Ignored.Count > 0;

    /// <summary>The ignore list can change from the main screen too.</summary>
    public void IgnoredChanged()
    {
        // Rebuilt from scratch rather than diffed. Each item's command captures its own name, so
        // un-ignoring one entry passes only that name to SetIgnored.
        Ignored.Clear();
        foreach (var name in Settings.IgnoredApps)
            Ignored.Add(new IgnoredItem(name, new Command(() => _monitor.SetIgnored(name, false))));
        // HasIgnored is computed from the count, so it has to be raised by hand after the rebuild.
        Raise(nameof(HasIgnored));
    }

    public string TrayStyleName
    {
        get => Settings.TrayStyle.ToString();
        set
        {
            // An unknown name, or the style already in use, returns early, so there is no save,
            // redraw or notification for a non-change.
            if (!Enum.TryParse<TrayStyle>(value, out var parsed) || parsed == Settings.TrayStyle) return;
            Settings.TrayStyle = parsed;
            Save();
            _monitor.RedrawTray();
            Raise(nameof(TrayStyleName));
        }
    }

    public bool HasWins => !_monitor.Wins.IsEmpty;

    public string WinsText
    {
        get
        {
            var w = _monitor.Wins;
            var parts = new List<string>();
            // Only the kinds with a nonzero count appear. They are joined with ", " and ended with
            // a period, and the text is empty when both counts are zero.
            if (w.Quits > 0) parts.Add($"{Fmt.Bytes(w.MemoryBytes)} of memory from {Fmt.Plural(w.Quits, "quit")}");
            if (w.Cleans > 0) parts.Add($"{Fmt.Bytes(w.DiskBytes)} of disk from {Fmt.Plural(w.Cleans, "cleanup")}");
            return parts.Count == 0 ? "" : string.Join(", ", parts) + ".";
        }
    }

    /// <summary>
    /// Empty when there is no start time. Otherwise it is shown in local time with the day
    /// unpadded, a short month name and a four-digit year.
    /// </summary>
    public string WinsSinceText => _monitor.Wins.Since is { } since
        ? $"Counting since {since.ToLocalTime():d MMM yyyy}." : "";

    public static string SettingsPath => Path.Combine(Probes.DataFolder, "settings.json");

    /// <summary>
    /// The monitor's own instance, so a change made here is visible to the monitor straight away.
    /// </summary>
    private Settings Settings => _monitor.Settings;

    public Command OpenData { get; }
    public UpdateViewModel Updates => _monitor.Updates;
    /// <summary>
    /// ToString(3) keeps major.minor.build. The fixed text is used when the assembly carries no
    /// version.
    /// </summary>
    public string Version =>
        "Version " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");

    /// <summary>Set when something stops the login entry being written, so the setting doesn't lie.</summary>
    public string? LoginNote
    {
        get => _loginNote;
        private set => Set(ref _loginNote, value);
    }

    public bool StartAtLogin
    {
        // Reads the live startup entry rather than Settings, so it shows what Windows actually
        // has.
        get => StartupItem.IsEnabled;
        set
        {
            try
            {
                StartupItem.SetEnabled(value);
                // Turning it off is as much a decision as turning it on.
                Settings.StartAtLoginDecided = true;
                // A read-only data drive makes this throw, and the catch below turns that into a
                // note.
                Save();
                // Clears a note left by an earlier failure once both steps succeed.
                LoginNote = null;
            }
            // Policy can deny any user (UAC on), and the data drive can be read-only.
            catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                LoginNote = "Windows said no. Check Startup apps in Settings.";
            }
            // Snap back, so the control isn't showing a state that didn't happen.
            Raise(nameof(StartAtLogin));
        }
    }

    public bool HeadsUpEnabled
    {
        get => Settings.HeadsUpEnabled;
        set { Settings.HeadsUpEnabled = value; Save(); Raise(nameof(HeadsUpEnabled)); }
    }

    public double RefreshSeconds
    {
        get => Settings.RefreshSeconds;
        // Unlike its neighbours, this setter also calls the monitor's ApplyRefreshInterval after
        // saving.
        set { Settings.RefreshSeconds = value; Save(); _monitor.ApplyRefreshInterval(); Raise(nameof(RefreshSeconds)); }
    }

    public double PerAppThresholdGB
    {
        get => Settings.PerAppThresholdGB;
        set { Settings.PerAppThresholdGB = value; Save(); Raise(nameof(PerAppThresholdGB)); }
    }

    public double LowDiskGB
    {
        get => Settings.LowDiskGB;
        set { Settings.LowDiskGB = value; Save(); Raise(nameof(LowDiskGB)); }
    }

    public double IdleMinutes
    {
        get => Settings.IdleMinutes;
        set { Settings.IdleMinutes = value; Save(); Raise(nameof(IdleMinutes)); }
    }

    public double ActiveProjectDays
    {
        get => Settings.ActiveProjectDays;
        set { Settings.ActiveProjectDays = value; Save(); Raise(nameof(ActiveProjectDays)); }
    }

    public bool AutoScanEnabled
    {
        get => Settings.AutoScanEnabled;
        set { Settings.AutoScanEnabled = value; Save(); Raise(nameof(AutoScanEnabled)); }
    }

    /// <summary>
    /// Writes the whole Settings object on every change, not just the field that changed.
    /// </summary>
    public void Save() => Settings.Save(SettingsPath);
}
