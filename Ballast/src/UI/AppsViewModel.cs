using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;
using ComponentWin32Exception = System.ComponentModel.Win32Exception;
using Ballast.Core;
using Ballast.Platform;

namespace Ballast.UI;

/// <summary>One installed program, already shaped for the list.</summary>
public sealed class AppRowViewModel : Observable
{
    private readonly AppsViewModel _owner;
    private bool _open;
    private bool _confirming;

    public AppRowViewModel(AppsViewModel owner, InstalledApp app)
    {
        _owner = owner;
        App = app;

        // Collapsing or expanding a row also drops any pending uninstall confirmation.
        Toggle = new Command(() => { Confirming = false; IsOpen = !IsOpen; });
        AskUninstall = new Command(() => Confirming = true);
        CancelUninstall = new Command(() => Confirming = false);
        ConfirmUninstall = new Command(() => { Confirming = false; _owner.Uninstall(this); });
        Reveal = new Command(() =>
        {
            // The folder is checked again at click time because it may have been removed since the
            // list was built.
            if (App.InstallLocation is { } folder && Directory.Exists(folder))
                SystemShell.Reveal(folder);
        });
    }

    public InstalledApp App { get; private set; }

    public string Name => App.Name;

    /// <summary>
    /// The date is what you cannot see from anywhere else: a program that came
    /// with the machine three years ago and one you installed last week are not
    /// the same decision, and neither is visible in a file size.
    /// </summary>
    public string Subtitle
    {
        get
        {
            var parts = new List<string>();
            // A lock reason replaces the install date, since it explains why the uninstall button
            // is missing.
            if (App.LockedReason is { } reason)
            {
                parts.Add(reason);
            }
            else if (App.Installed is { } at)
            {
                parts.Add("Installed " + Ago(at));
            }

            if (App.Version.Length > 0) parts.Add("v" + App.Version);
            if (App.Publisher.Length > 0) parts.Add(App.Publisher);
            return string.Join(" · ", parts);
        }
    }

    public string SizeText => App.Bytes == 0 ? "n/a" : Fmt.Bytes(App.Bytes);

    public ImageSource? Icon => IconCache.For(IconPath(App.DisplayIcon));

    public string Detail => App.InstallLocation ?? "Install location not recorded";

    public string Caution => App.Caution ?? "";

    public bool CanUninstall => App.LockedReason is null;

    public bool CanReveal => App.InstallLocation is { } folder && Directory.Exists(folder);

    public string ConfirmText =>
        $"Open the uninstaller for {App.Name}? Windows or the app's own uninstaller does the removal, so you can stop there if you change your mind.";

    public bool IsOpen
    {
        get => _open;
        set => Set(ref _open, value);
    }

    public bool Confirming
    {
        get => _confirming;
        set
        {
            if (Set(ref _confirming, value)) Raise(nameof(ShowActions));
        }
    }

    public bool ShowActions => !_confirming;

    public Command Toggle { get; }
    public Command AskUninstall { get; }
    public Command CancelUninstall { get; }
    public Command ConfirmUninstall { get; }
    public Command Reveal { get; }

    /// <summary>A rescan's fresh data for the same app; every shown value is read again.</summary>
    public void Update(InstalledApp app)
    {
        App = app;
        Raise("");
    }

    /// <summary>
    /// Strips the icon index from a DisplayIcon value and keeps the path only
    /// if that file exists.
    /// </summary>
    private static string? IconPath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // DisplayIcon values may be quoted and end in ",index", possibly negative. For
        // "\"C:\\x.exe\",-3" the result is C:\x.exe. A comma followed by anything that is not a
        // number is kept as part of the path.
        var path = raw.Trim().Trim('"');
        var comma = path.LastIndexOf(',');
        if (comma > 0 && int.TryParse(path[(comma + 1)..], out _))
            path = path[..comma].Trim('"');

        return File.Exists(path) ? path : null;
    }

    private static string Ago(DateTime at)
    {
        // Counts whole elapsed days; a future date goes negative and shows "today". Months are
        // approximated as 30 days, so 45 days reads as 1 month and 400 days as 1 year.
        var days = (int)(DateTime.Now - at).TotalDays;
        return days switch
        {
            < 1 => "today",
            < 31 => Fmt.Plural(days, "day") + " ago",
            < 365 => Fmt.Plural(days / 30, "month") + " ago",
            _ => Fmt.Plural(days / 365, "year") + " ago",
        };
    }
}

/// <summary>
/// Shows what is installed and hands removal to the program that actually knows
/// how to do it. This deliberately does not delete files itself: what an
/// uninstaller removes from the registry and what it leaves behind are two
/// different decisions and one button cannot express both.
/// </summary>
public sealed class AppsViewModel : Observable
{
    private readonly MonitorViewModel _monitor;
    private CancellationTokenSource? _cancel;
    private bool _scanning;
    private bool _loaded;
    private IReadOnlyList<InstalledApp> _apps = [];
    private string _query = "";
    private string _sort = "size";

    public ObservableCollection<AppRowViewModel> Rows { get; } = [];

    public AppsViewModel(MonitorViewModel monitor)
    {
        _monitor = monitor;
        Scan = new Command(StartScan, _ => !_scanning);
    }

    public Command Scan { get; }

    public bool IsScanning
    {
        get => _scanning;
        private set
        {
            if (Set(ref _scanning, value))
            {
                Raise(nameof(ScanButtonText));
                Raise(nameof(ShowScanning));
            }
        }
    }

    public bool ShowScanning => _scanning && _apps.Count == 0;

    public string ScanButtonText => _scanning ? "Scanning…" : "Rescan";

    public string TotalText => _apps.Count == 0
        ? ""
        : Fmt.Bytes(_apps.Aggregate(0UL, (s, a) => s + a.Bytes));

    public string CountText => _apps.Count == 0 ? "" : $"across {_apps.Count} apps";

    public bool HasApps => _apps.Count > 0;

    public bool NoMatches => HasApps && Rows.Count == 0;

    public string Query
    {
        get => _query;
        set
        {
            if (Set(ref _query, value)) Rebuild();
        }
    }

    public string SortKey
    {
        get => _sort;
        set
        {
            if (Set(ref _sort, value)) Rebuild();
        }
    }

    public void EnsureLoaded()
    {
        if (!_loaded) StartScan();
    }

    private void StartScan()
    {
        if (_scanning) return;
        _loaded = true;
        IsScanning = true;

        // Cancels an older scan so its late result is dropped by the IsCancellationRequested
        // check.
        _cancel?.Cancel();
        var cancel = _cancel = new CancellationTokenSource();

        _ = Task.Run(() =>
        {
            var apps = InstalledAppsProbe.Scan(cancel.Token);
            // Invoke marshals back to the UI thread; if the application is already shutting down,
            // the result is discarded.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                if (cancel.IsCancellationRequested) return;
                _apps = apps;
                IsScanning = false;
                Rebuild();
            });
        });
    }

    private void Rebuild()
    {
        var sort = _sort switch
        {
            "recent" => AppList.Sort.Recent,
            "name" => AppList.Sort.Name,
            _ => AppList.Sort.Size,
        };
        var fresh = AppList.Visible(_apps, _query, sort);

        // Updates Rows in place by Id, adding and removing rows and reordering them, rather than
        // clearing the collection, so the existing row view models are kept with the fresh data.
        CollectionSync.Sync(Rows, fresh, a => a.Id, r => r.App.Id,
            a => new AppRowViewModel(this, a), (r, a) => r.Update(a));

        Raise(nameof(TotalText));
        Raise(nameof(CountText));
        Raise(nameof(HasApps));
        Raise(nameof(NoMatches));
        Raise(nameof(ShowScanning));
    }

    public void Uninstall(AppRowViewModel row)
    {
        Process? process;
        try
        {
            process = InstalledAppsProbe.Launch(row.App);
        }
        catch (Exception ex) when (ex is ComponentWin32Exception or InvalidOperationException)
        {
            _monitor.ShowToast("Couldn't start the uninstaller for " + row.Name + ".", ToastTone.Bad);
            return;
        }

        // A null process means the app has no launchable uninstaller.
        if (process is null)
        {
            _monitor.ShowToast(row.Name + " can't be uninstalled from here.", ToastTone.Bad);
            return;
        }

        _monitor.ShowToast("Opened the uninstaller for " + row.Name + ". Finish it there.", ToastTone.Good);

        // Rescan when the uninstaller exits, so the list reflects what is left.
        _ = Task.Run(async () =>
        {
            await process.WaitForExitAsync();
            process.Dispose();
            // StartScan returns early if a scan is already running, so an exit during a scan does
            // not start a second one.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(StartScan);
        });
    }
}
