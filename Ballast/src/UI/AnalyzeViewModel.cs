/*
 * Scans the user profile folder on a background task and shows the resulting size tree one folder
 * level at a time, plus a separate list of large files. A 200 ms dispatcher timer reads the shared
 * scan counters for progress text until the scan's continuation stops it. The `_trail` list of
 * folder names picks the current level: `Open` appends to it, breadcrumbs cut it back, and each
 * change is followed by `Rebuild`, which recreates every row and crumb. Rows pass trash requests
 * back to `TrashAsync`, which recycles the item, prunes it from the tree and the large-file list,
 * then rebuilds.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using Ballast.Core;
using Ballast.Platform;

namespace Ballast.UI;

/// <summary>One folder or file, precomputed for the list.</summary>
public sealed class NodeRowViewModel : Observable
{
    private readonly AnalyzeViewModel _owner;
    /// <summary>
    /// While true, the row hides its action buttons (`ShowActions` is false) and shows the
    /// confirmation prompt instead.
    /// </summary>
    private bool _confirming;

    public NodeRowViewModel(AnalyzeViewModel owner, string path, string title, ulong size,
        ulong parentSize, bool isDir, bool isOther, bool canOpen,
        string? subtitle = null)
    {
        _owner = owner;
        Path = path;
        Title = title;
        Subtitle = subtitle ?? "";
        SizeText = Fmt.Bytes(size);
        IsDir = isDir;
        IsOther = isOther;
        CanOpen = canOpen;
        // The bar is this item's fraction of its parent, capped at 1; a zero-size parent yields 0
        // rather than dividing by zero. For example, 300 bytes in a 1200-byte folder gives 0.25.
        Share = [new MeterSegment(Palette.AppMemory,
            parentSize == 0 ? 0 : Math.Min((double)size / parentSize, 1))];
        Glyph = isOther ? "\uE712" : isDir ? "\uE8B7" : "\uE8A5";
        GlyphBrush = isOther ? Palette.Wired : isDir ? Palette.AppMemory : Palette.Cached;
        // Worked out once at construction; "other" rows have an empty path and can never be
        // trashed, and a null refusal means the guard allows it.
        CanTrash = !isOther && RecycleGuard.Refusal(path, owner.Home) is null;
        Size = size;

        Open = new Command(() => _owner.Open(this), _ => CanOpen);
        // Aggregated "other" rows have no path, so Reveal is disabled for them.
        Reveal = new Command(() => SystemShell.Reveal(Path), _ => !IsOther);
        AskTrash = new Command(() => Confirming = true);
        CancelTrash = new Command(() => Confirming = false);
        // The prompt is cleared before the owner runs the recycle, and `TrashAsync` reports
        // success or failure through its own toasts.
        ConfirmTrash = new Command(() => { Confirming = false; _owner.TrashAsync(this); });
    }

    public string Path { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string SizeText { get; }
    public ulong Size { get; }
    public bool IsDir { get; }
    public bool IsOther { get; }
    public bool CanOpen { get; }
    public bool CanTrash { get; }
    public bool CanReveal => !IsOther;
    public string Glyph { get; }
    public Brush GlyphBrush { get; }
    public IReadOnlyList<MeterSegment> Share { get; }

    public string ConfirmText =>
        $"Move {Title}{(IsDir ? " and everything in it" : "")} ({SizeText}) to the Recycle Bin? You can restore it from there.";

    public bool Confirming
    {
        get => _confirming;
        set
        {
            // `Set` reports true only when the value changed, and `ShowActions` is derived from
            // it, so both notifications go out together.
            if (Set(ref _confirming, value)) Raise(nameof(ShowActions));
        }
    }

    public bool ShowActions => !_confirming;

    public Command Open { get; }
    public Command Reveal { get; }
    public Command AskTrash { get; }
    public Command CancelTrash { get; }
    public Command ConfirmTrash { get; }
}

/// <summary>
/// Always scans the user folder.
/// </summary>
public sealed class AnalyzeViewModel : Observable
{
    private readonly MonitorViewModel _monitor;
    /// <summary>
    /// Runs only while a scan is in progress: `StartScan` starts it and the scan's continuation
    /// stops it.
    /// </summary>
    private readonly DispatcherTimer _poll;
    /// <summary>
    /// Shared with the background scan: `Stop` cancels through it and `UpdateProgress` snapshots
    /// it.
    /// </summary>
    private ScanCounters? _counters;
    private DiskAnalyzer.Result? _result;
    /// <summary>
    /// Placeholder until the first scan completes; it is replaced by each result and again after
    /// each successful removal.
    /// </summary>
    private DiskNode _root = new("Home", 0, true);
    private IReadOnlyList<LargeFile> _large = [];
    /// <summary>
    /// Folder names from the root down to the level being shown; `Current` walks them.
    /// </summary>
    private readonly List<string> _trail = [];
    private bool _scanning;
    /// <summary>
    /// Set when the first scan starts, so `EnsureLoaded` triggers a scan only once.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Either "folders" or "large"; any other value hides both lists.
    /// </summary>
    private string _mode = "folders";
    private string _progress = "";

    public ObservableCollection<NodeRowViewModel> Rows { get; } = [];
    public ObservableCollection<NodeRowViewModel> LargeRows { get; } = [];
    public ObservableCollection<Crumb> Crumbs { get; } = [];

    public AnalyzeViewModel(MonitorViewModel monitor)
    {
        _monitor = monitor;
        Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _poll.Tick += (_, _) => UpdateProgress();
        Scan = new Command(StartScan, _ => !_scanning);
        // With no scan ever started, `_counters` is null and Stop does nothing.
        Stop = new Command(() => _counters?.Cancel());
    }

    public string Home { get; }
    public Command Scan { get; }
    public Command Stop { get; }

    public bool HasResult => _result is not null;
    public bool IsScanning => _scanning;
    public bool ShowIntro => !_scanning && _result is null;
    public string ProgressText => _progress;
    public string TotalText => _result is null ? "" : Fmt.Bytes(_root.Size);
    public string ScanButtonText => _scanning ? "Stop" : "Rescan";
    public Command ScanOrStop => _scanning ? Stop : Scan;

    public string Mode
    {
        get => _mode;
        set
        {
            if (!Set(ref _mode, value)) return;
            Raise(nameof(ShowFolders));
            Raise(nameof(ShowLarge));
        }
    }

    public bool ShowFolders => _mode == "folders";
    public bool ShowLarge => _mode == "large";
    /// <summary>
    /// Empty lists only count as "nothing found" once a result exists, so the intro state is not
    /// shown as empty.
    /// </summary>
    public bool NoFolders => Rows.Count == 0 && HasResult;
    public bool NoLarge => LargeRows.Count == 0 && HasResult;

    public void EnsureLoaded()
    {
        if (!_loaded) StartScan();
    }

    private void StartScan()
    {
        if (_scanning) return;
        _loaded = true;
        var counters = _counters = new ScanCounters();

        _scanning = true;
        _progress = "Measuring your user folder";
        _poll.Start();
        // An empty property name notifies every property at once, covering `IsScanning`,
        // `ShowIntro`, `ScanButtonText`, `ScanOrStop` and `ProgressText`.
        Raise(string.Empty);

        // The continuation runs on the synchronization context captured here, so the field writes
        // and collection edits below happen on the calling UI thread.
        Task.Run(() => DiskAnalyzer.Scan(Home, counters)).ContinueWith(task =>
        {
            _poll.Stop();
            _scanning = false;
            _progress = "";
            // If the task faulted, was canceled or returned null, the previous tree, large-file
            // list and trail are kept and only the scanning state resets.
            if (task.Status == TaskStatus.RanToCompletion && task.Result is { } result)
            {
                _result = result;
                _root = result.Root;
                _large = result.Large;
                // A fresh result always opens at the Home level.
                _trail.Clear();
                Rebuild();
            }
            Raise(string.Empty);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void UpdateProgress()
    {
        if (_counters is null) return;
        var (files, bytes, current) = _counters.Snapshot();
        // An empty current path means the scanner has not reported a folder yet.
        _progress = current.Length == 0
            ? "Measuring your user folder"
            : $"{Tilde(current)} · {files:N0} files · {Fmt.Bytes(bytes)}";
        Raise(nameof(ProgressText));
    }

    /// <summary>
    /// Case-insensitive prefix swap, for example Home `C:\Users\a` and path `C:\Users\a\Docs` gives
    /// `~\Docs`.
    /// </summary>
    private string Tilde(string path)
        => path.StartsWith(Home, StringComparison.OrdinalIgnoreCase)
            ? "~" + path[Home.Length..]
            : path;

    /// <summary>
    /// Stops at the first trail name with no matching non-"other" child and returns the deepest
    /// match, so a stale trail falls back to an ancestor.
    /// </summary>
    private DiskNode Current()
    {
        var node = _root;
        foreach (var name in _trail)
        {
            var next = node.Children.FirstOrDefault(c => !c.IsOther &&
                string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (next is null) break;
            node = next;
        }
        return node;
    }

    /// <summary>
    /// Joins Home, the trail and the name, for example trail ["Documents"] and name "Taxes" gives
    /// `Home\Documents\Taxes`.
    /// </summary>
    private string PathOf(string name)
    {
        var parts = new string[_trail.Count + 2];
        parts[0] = Home;
        _trail.CopyTo(parts, 1);
        parts[^1] = name;
        return Path.Combine(parts);
    }

    private void Rebuild()
    {
        var node = Current();
        Rows.Clear();
        foreach (var child in node.Children)
        {
            // Rows are recreated rather than updated, so any open trash confirmation is dropped on
            // every rebuild.
            Rows.Add(new NodeRowViewModel(
                this,
                path: child.IsOther ? "" : PathOf(child.Name),
                title: child.IsOther ? $"{child.Other} smaller items" : child.Name,
                size: child.Size,
                parentSize: node.Size,
                isDir: child.IsDir,
                isOther: child.IsOther,
                canOpen: child.IsDir && !child.IsOther && child.Children.Count > 0));
        }

        LargeRows.Clear();
        foreach (var file in _large)
        {
            var folder = Path.GetDirectoryName(file.Path) ?? "";
            LargeRows.Add(new NodeRowViewModel(
                this,
                file.Path,
                Path.GetFileName(file.Path),
                file.Bytes,
                _root.Size,
                isDir: false,
                isOther: false,
                canOpen: false,
                subtitle: Tilde(folder)));
        }

        Crumbs.Clear();
        Crumbs.Add(new Crumb("Home", _trail.Count == 0, new Command(() => JumpTo(0))));
        for (var i = 0; i < _trail.Count; i++)
        {
            // Copied per iteration because the `for` variable is shared by all closures; without
            // the copy every crumb would jump to the final value.
            var depth = i + 1;
            Crumbs.Add(new Crumb(_trail[i], depth == _trail.Count, new Command(() => JumpTo(depth))));
        }

        Raise(string.Empty);
    }

    public void Open(NodeRowViewModel row)
    {
        if (!row.CanOpen) return;
        // Openable rows are never "other" rows, so Title is the child's name, which is what
        // `Current` matches.
        _trail.Add(row.Title);
        Rebuild();
    }

    private void JumpTo(int depth)
    {
        // Keeps the first `depth` names, for example trail [A, B, C] with `JumpTo(1)` becomes [A],
        // and 0 returns to Home.
        _trail.RemoveRange(depth, _trail.Count - depth);
        Rebuild();
    }

    public async Task TrashAsync(NodeRowViewModel row)
    {
        // The guard is checked again at trash time, and a non-null refusal text becomes the toast.
        if (RecycleGuard.Refusal(row.Path, Home) is { } refusal)
        {
            _monitor.ShowToast(refusal + ".", ToastTone.Bad);
            return;
        }

        try
        {
            // Only IO and access errors become a failure toast; any other exception propagates out
            // of the task.
            await Task.Run(() => new StorageSystem().Recycle(row.Path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _monitor.ShowToast(row.Title + " couldn't be moved to the Recycle Bin.", ToastTone.Bad);
            return;
        }

        // Path components below Home, for example `Home\Documents\Old` gives ["Documents", "Old"].
        // `Remove` returns the new root and the bytes that were taken out.
        var relative = row.Path[(Home.Length + 1)..]
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        var (updated, freed) = DiskAnalyzer.Remove(_root, relative);
        _root = updated;
        // The trailing separator limits the prefix match to the folder's contents, so `...\Old\`
        // does not match `...\Older\file`.
        var inside = row.Path + Path.DirectorySeparatorChar;
        _large = _large.Where(f => !f.Path.Equals(row.Path, StringComparison.OrdinalIgnoreCase)
            && !f.Path.StartsWith(inside, StringComparison.OrdinalIgnoreCase)).ToList();
        Rebuild();

        _monitor.ShowToast(row.Title + " is in the Recycle Bin. "
            + Fmt.Bytes(freed) + " set aside.", ToastTone.Good);
    }
}
