using Ballast.Core;
using Ballast.Platform;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ballast.UI;

// The monitor window's whole state: the last memory and disk samples, the grouped app list, the advice
// built from them and the settings, and two timers.
//
// A sample takes a moment (it reads the processes and the disk), so it runs off the UI thread and the
// result is applied back on it. One in flight at a time, and a tick that comes while one is running is
// simply skipped: a sample exists to show the state of the machine, not to be on time.
public sealed partial class MonitorViewModel : Observable
{
    /// <summary>
    /// 50 &lt;&lt; 20 is 52,428,800 bytes. Groups below it never reach the list, the listed count
    /// or the search, so anything smaller is only visible through AllGroups.
    /// </summary>
    private const ulong ListFloor = 50UL << 20;   // show everything down to 50 MB, and keep the long tail behind the "show all" switch
    private const int TopCount = 10;
    private readonly Ledger _ledger;
    private readonly PressureJournal _journal;
    private readonly DiskHistory _diskHistory;
    private readonly ProcessSampler _sampler = new();
    private readonly GrowthTracker _growth = new();
    private readonly Dictionary<string, DateTime> _lastActive = new();   // when each group was last the app you were using
    private readonly DispatcherTimer _timer;
    private readonly HeadsUpPolicy _policy = new();
    /// <summary>
    /// The history keeps at most 240 points. At a 15 second refresh that is an hour of chart, and
    /// at 1 second it is four minutes.
    /// </summary>
    private readonly MemoryHistory _history = new(240);
    private readonly DispatcherTimer _toastTimer;

    /// <summary>
    /// This is set and cleared only on the UI thread, around the awaited background work, so a
    /// plain bool is enough to keep a second sample from starting.
    /// </summary>
    private bool _sampling;
    private MemorySample? _memory;
    private DiskSample? _disk;
    private Pressure? _pressureOverride;       // a test override of the pressure level
    private Wins _wins;
    private string? _toast;
    private ToastTone _toastTone;
    private bool _makingRoom;
    private bool _confirmingRoom;
    private bool _logExpanded;
    private bool _showAll;
    private int _listedCount;
    /// <summary>
    /// The names are compared without case, so the name a row was marked busy under still matches
    /// an advice entry that spells it differently.
    /// </summary>
    private readonly HashSet<string> _busy = new(StringComparer.OrdinalIgnoreCase);   // the apps being asked to dip right now
    /// <summary>
    /// MinValue makes the first open episode count as overdue for a save on the very first sample.
    /// </summary>
    private DateTime _journalSavedAt = DateTime.MinValue;
    private IReadOnlyList<AppGroup> _groups = Array.Empty<AppGroup>();
    private IReadOnlyList<MeterSegment> _segments = Array.Empty<MeterSegment>();
    private IReadOnlyList<LegendItem> _legend = Array.Empty<LegendItem>();
    private IReadOnlyList<Vital> _vitals = Array.Empty<Vital>();
    private IReadOnlyList<Advice> _advice = Array.Empty<Advice>();
    private string _lastSampledText = "";
    private string _query = "";

    public MonitorViewModel(Settings settings, Ledger? ledger = null)
    {
        Settings = settings;
        Grouping.WindowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        _ledger = ledger ?? new Ledger(Probes.DataFolder);
        _journal = _ledger.Journal();
        // This has to run before any sample is observed. Otherwise the first Observe would extend
        // an episode that was left open when the app last went down.
        _journal.CloseDangling();   // a way we went down (power cut, updater, crash) is over; what followed is a separate episode, not this one carried on
        _diskHistory = _ledger.DiskHistory();
        _wins = _ledger.Wins();
        Storage = new StorageViewModel(this);
        Apps = new AppsViewModel(this);
        Analyze = new AnalyzeViewModel(this);
        Battery = new BatteryViewModel();
        Preferences = new SettingsViewModel(this);
        Updates = new UpdateViewModel(this);
        // The cooldown is only read from settings here, so changing CooldownMinutes later has no
        // effect until the next start.
        _policy.Cooldown = TimeSpan.FromMinutes(settings.CooldownMinutes);
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(Math.Max(settings.RefreshSeconds, 1.0)),
        };
        // The handler is async void in effect. SampleAsync catches its own exceptions, so a failed
        // sample cannot throw into the dispatcher.
        _timer.Tick += async (_, _) => await SampleAsync();

        _toastTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(6) };
        _toastTimer.Tick += (_, _) => DismissToast();

        // The confirmation only opens while CanMakeRoom holds. At least two quittable targets are
        // needed and no run can be in progress.
        MakeRoom = new Command(() => ConfirmingRoom = true, _ => CanMakeRoom);
        // Fire and forget. MakeRoomAsync guards against overlap itself and resets its own state in
        // finally.
        ConfirmRoom = new Command(() => _ = MakeRoomAsync());
        CancelRoom = new Command(() => ConfirmingRoom = false);
        CloseToast = new Command(DismissToast);
        ToggleLog = new Command(() => LogExpanded = !LogExpanded);
        ToggleShowAll = new Command(() => { _showAll = !_showAll; SyncGroups(); });
        Refresh = new Command(() => _ = SampleAsync());
    }

    public MemorySample? Memory => _memory;
    public DiskSample? Disk => _disk;
    public Settings Settings { get; }
    public StorageViewModel Storage { get; }
    public AppsViewModel Apps { get; }
    public AnalyzeViewModel Analyze { get; }
    public BatteryViewModel Battery { get; }
    public SettingsViewModel Preferences { get; }
    public UpdateViewModel Updates { get; }

    // Every group from the last sample, not just the ones the list shows.
    public IReadOnlyList<AppGroup> AllGroups => _groups;
    public MemoryHistory History => _history;
    public PressureJournal Journal => _journal;
    public Wins Wins => _wins;

    // What the whole window is about, including the dev overrides that exist so every state can be made
    // to occur without filling the machine's memory.
    public Pressure Pressure => _pressureOverride ?? _memory?.Pressure ?? Pressure.Normal;
    public string PressureLabel => PressureText.Label(Pressure);
    public Brush PressureBrush => Palette.Pressure(Pressure);
    public bool IsStrained => Pressure > Pressure.Normal;
    public bool HasMemory => _memory != null;

    public string UsedText => _memory is { } m ? Fmt.Bytes(m.UsedBytes) : "";
    public string OfText => _memory is { } ? $"of {Fmt.Bytes(_memory.TotalBytes)} in use" : "";

    public IReadOnlyList<MeterSegment> Segments => _segments;
    public IReadOnlyList<LegendItem> Legend => _legend;
    public IReadOnlyList<Vital> Vitals => _vitals;
    public ObservableCollection<AdviceItem> Advice { get; } = new();
    public ObservableCollection<GroupItem> Groups { get; } = new();
    public ObservableCollection<EpisodeItem> Episodes { get; } = new();
    public bool HasAdvice => Advice.Count > 0;
    public string LastSampledText => _lastSampledText;

    public double UsedFraction => _memory?.UsedFraction ?? 0;
    /// <summary>
    /// A copy is taken, so a binding never walks the history while the next sample is appending to
    /// it.
    /// </summary>
    public IReadOnlyList<HistoryPoint> ChartPoints => _history.Points.ToArray();
    public bool IsChartable => _history.IsChartable;
    public string ChartSpanText => "Last " + Fmt.Duration(_history.Span);
    public string ChartPeakText => _history.Peak is { } p ? $"Peak {Fmt.Percent(p.UsedFraction)} at {p.At.ToLocalTime():t}" : "";
    public DiskForecast? DiskForecast => _diskHistory.Forecast(DateTime.UtcNow);
    public string? DiskForecastText => DiskForecast is { } forecast ? ForecastText.Line(forecast) : null;
    /// <summary>
    /// Fewer than 7 days until full shows red, fewer than 21 shows amber. A forecast with no date,
    /// or no forecast at all, stays neutral.
    /// </summary>
    public Brush DiskForecastBrush => DiskForecast?.DaysUntilFull is { } d
        ? (d < 7 ? Palette.Critical : d < 21 ? Palette.Warning : Palette.Neutral)
        : Palette.Neutral;
    public string? Toast { get => _toast; private set => Set(ref _toast, value); }
    public Brush ToastBrush => _toastTone switch
    {
        ToastTone.Good => Palette.Positive,
        ToastTone.Bad => Palette.Critical,
        _ => Palette.AppMemory,
    };
    /// <summary>
    /// The cast holds because every brush ToastBrush can return is treated here as a
    /// SolidColorBrush. A palette entry of another brush type would throw.
    /// </summary>
    public Brush ToastFill => Palette.Tint((SolidColorBrush)ToastBrush);

    // The apps Make room would quit: app targets that hold no live state.
    public IReadOnlyList<Advice> RoomTargets =>
        _advice.Where(a => a.IsAppTarget && !a.HoldsLiveState).ToArray();

    public ulong RoomBytes => RoomTargets.Aggregate(0UL, (sum, a) => sum + a.ReclaimBytes);
    /// <summary>
    /// A single target does not earn the button. Quitting one app is left to that app's own row.
    /// </summary>
    public bool CanMakeRoom => RoomTargets.Count >= 2 && !_makingRoom;
    public bool ShowMakeRoom => CanMakeRoom || _makingRoom;
    public string MakeRoomText => _makingRoom ? "Making room…" : "Make room · " + Fmt.Bytes(RoomBytes);

    public string ConfirmRoomText =>
        $"Quit {ListOf(RoomTargets.Select(a => a.QuitName).ToList())}? Anything unsaved in them could be lost.";

    public string ConfirmRoomButton => "Quit " + Fmt.Plural(RoomTargets.Count, "app");

    /// <summary>
    /// The getter also checks CanMakeRoom, so the confirm prompt disappears by itself if a sample
    /// drops the targets below two while it is open.
    /// </summary>
    public bool ConfirmingRoom { get => _confirmingRoom && CanMakeRoom; private set { _confirmingRoom = value; Raise(nameof(ConfirmingRoom)); } }

    public bool LogExpanded
    {
        get => _logExpanded;
        private set { _logExpanded = value; Raise(nameof(LogExpanded)); Raise(nameof(LogChevron)); }
    }

    public string LogChevron => _logExpanded ? "\uE70E" : "\uE70D";

    /// <summary>
    /// This is recomputed from the journal on every read. It covers the last 24 hours up to now.
    /// </summary>
    public PressureSummary? RecentPressure =>
        _journal.Summary(since: DateTime.UtcNow.AddDays(-1), now: DateTime.UtcNow);

    public bool HasRecentPressure => RecentPressure != null;

    public string RecentPressureText
    {
        get
        {
            if (RecentPressure is not { } s) return "";
            var text = (s.Count == 1 ? "Once" : $"{s.Count} times") + ", " + Fmt.Duration(s.Total) + " in total";
            if (s.Critical > 0) text += $", {s.Critical} fully cooked";
            text += ".";
            if (s.UsualSuspect is { } name)
                text += s.Count == 1 ? $" {name} was the biggest." : $" {name} was the biggest in {s.SuspectCount}.";
            return text;
        }
    }

    public string Query
    {
        get => _query;
        // Null becomes empty, and the list is only rebuilt when the text actually changed.
        set { if (Set(ref _query, value ?? "")) SyncGroups(); }
    }

    /// <summary>
    /// The switch appears only without a search, and only when more than 10 groups clear 50 MB. A
    /// search already decides what is shown.
    /// </summary>
    public bool ShowAllVisible => string.IsNullOrWhiteSpace(_query) && _listedCount > TopCount;
    public string ShowAllText => _showAll ? "Show top 10" : $"Show all {_listedCount} over 50 MB";
    public bool NoMatches => !string.IsNullOrWhiteSpace(_query) && Groups.Count == 0;
    public string NoMatchesText => "Nothing over 50 MB matches \"" + _query.Trim() + "\".";
    public string ListedText => string.IsNullOrWhiteSpace(_query)
        ? $"{_listedCount} over 50 MB"
        : $"{Groups.Count} of {_listedCount}";

    public string Tooltip => _memory is { } m
        ? $"Ballast · {Fmt.Percent(m.UsedFraction)} memory in use · {PressureLabel}"
        : "Ballast";
    public Command MakeRoom { get; }
    public Command ConfirmRoom { get; }
    public Command CancelRoom { get; }
    public Command CloseToast { get; }
    public Command ToggleLog { get; }
    public Command ToggleShowAll { get; }
    public Command Refresh { get; }

    // Whether the alert is on screen right now; whoever shows the alert sets this.
    public Func<bool> IsHeadsUpVisible { get; set; } = () => false;

    // The memory-pressure alert: the policy decides, whoever owns the alert window shows it.
    public event Action<HeadsUpDecision>? HeadsUpRequested;
    public event Action? Sampled;
    public event Action? WinsChanged;
    public event Action<Pane>? OpenPaneRequested;
    public event Action? TrayChanged;

    public void Start()
    {
        _timer.Start();
        _ = SampleAsync();
    }

    /// <summary>
    /// The interval is floored at one second, so a zero or negative setting cannot spin the timer.
    /// </summary>
    public void ApplyRefreshInterval() =>
        _timer.Interval = TimeSpan.FromSeconds(Math.Max(Settings.RefreshSeconds, 1.0));

    // Forces a pressure level, so every state can be seen without filling the machine's memory. Null goes
    // back to the real one.
    public void FakePressure(Pressure? pressure)
    {
        _pressureOverride = pressure;
        // An empty name tells WPF bindings that every property changed, since the override feeds
        // nearly all of them.
        Raise(string.Empty);
    }

    public void RequestPane(Pane pane) => OpenPaneRequested?.Invoke(pane);

    public void Snooze(TimeSpan duration) => _policy.Snooze(duration, DateTime.UtcNow);
    public void HeadsUpDismissed() => _policy.Dismissed(Pressure, DateTime.UtcNow);

    public bool IsBusy(string name) => _busy.Contains(name);
    public void RedrawTray() => TrayChanged?.Invoke();

    public double? GrowthRate(string groupId) => _growth.GrowthRate(groupId);

    public void ShowToast(string message, ToastTone tone = ToastTone.Neutral)
    {
        _toastTone = tone;
        Toast = message;
        Raise(nameof(ToastBrush));
        Raise(nameof(ToastFill));
        // Stopping before starting restarts the six second countdown. A second toast gets its full
        // time instead of the first one's remainder.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    public void DismissToast()
    {
        _toastTimer.Stop();
        Toast = null;
    }

    public void AddCleanWin(ulong deletedBytes)
    {
        _wins = _wins.AddClean(deletedBytes, DateTime.UtcNow);
        _ledger.Save(_wins);
        WinsChanged?.Invoke();
    }

    // Stops (or resumes) suggesting that an app be quit, and rebuilds the advice at once.
    public void SetIgnored(string name, bool ignored)
    {
        Settings.SetIgnored(name, ignored);
        Preferences.Save();
        Preferences.IgnoredChanged();
        if (ignored) ShowToast("Won't suggest quitting " + name + " again. Undo in Settings.", ToastTone.Neutral);
        RebuildAdvice(DateTime.UtcNow);
        SyncGroups();
    }

    public async Task SampleAsync()
    {
        // A tick or a Refresh that arrives while a sample is running is dropped rather than
        // queued.
        if (_sampling) return;
        _sampling = true;
        try
        {
            // Only the probing runs on the thread pool. Apply runs after the await, back on the UI
            // thread, because it touches bound collections.
            var (memory, disk, groups, now) = await Task.Run(() =>
            {
                var now = DateTime.UtcNow;
                var processes = _sampler.Sample();
                var windows = Probes.Windows(out var trayOwner);
                var groups = Grouping.Build(processes, windows, trayOwner, _sampler.Describe, now);
                return (Probes.Memory(_sampler.CompressedBytes), Probes.Disk(), groups, now);
            });
            Apply(memory, disk, groups, now);
        }
        catch (Exception ex)
        {
            // A failed sample is logged and the previous state stays on screen. The next tick
            // tries again.
            CrashLog.Write("sample", ex);
        }
        finally
        {
            _sampling = false;
        }
    }

    private void Apply(MemorySample memory, DiskSample? disk, IReadOnlyList<AppGroup> groups, DateTime now)
    {
        _memory = memory;
        _disk = disk;
        _groups = groups;
        _growth.Record(groups, now);
        // The app sitting on top right now is, by definition, one the user is in. Stamping it here, on every
        // sample, keeps the last-active times current.
        var frontmost = groups
            .FirstOrDefault(g => g.IsFrontmost && g.ProcessName != "Ballast");
        // The app's own window is left out, so opening the monitor does not count as using another
        // app.
        if (frontmost != null) _lastActive[frontmost.Id] = now;

        // Only a sample with memory data rebuilds the meter, vitals, advice and timeline. The
        // list, episodes, storage and battery are refreshed either way.
        if (memory is not null)
        {
            RecordTimeline(memory, disk, groups, now);
            // The total is floored at one so a zero total cannot divide by zero. The four
            // fractions are shares of the whole machine.
            var top = Math.Max(memory.TotalBytes, 1UL);
            _segments = new[]
            {
                new MeterSegment(Palette.AppMemory, memory.AppBytes / (double)top),
                new MeterSegment(Palette.Wired, memory.KernelBytes / (double)top),
                new MeterSegment(Palette.Compressed, memory.CompressedBytes / (double)top),
                new MeterSegment(Palette.Cached, memory.VisibleCachedBytes / (double)top),
            };
            _legend = new[]
            {
                new LegendItem(Palette.AppMemory, "Apps", Fmt.Bytes(memory.AppBytes)),
                new LegendItem(Palette.Wired, "Kernel", Fmt.Bytes(memory.KernelBytes)),
                new LegendItem(Palette.Compressed, "Compressed", Fmt.Bytes(memory.CompressedBytes)),
                new LegendItem(Palette.Cached, "Cached", Fmt.Bytes(memory.VisibleCachedBytes)),
            };
            _vitals = BuildVitals(memory, disk, groups);
            RebuildAdvice(now);
        }

        SyncGroups();
        RebuildEpisodes(now);
        Storage.DiskSampled();
        Battery.Update(BatteryProbe.Read(), _groups, now);
        _lastSampledText = DateTime.Now.ToShortTimeString();
        Raise(string.Empty);
        Sampled?.Invoke();

        // The heads-up is decided after Raise, so the pressure the alert reports is the one
        // already on screen. It includes any forced level.
        if (Settings.HeadsUpEnabled && memory is not null)
        {
            var decision = _policy.Observe(Pressure, IsHeadsUpVisible(), now);
            if (decision != HeadsUpDecision.None) HeadsUpRequested?.Invoke(decision);
        }
    }
}
