/*
 * Holds the list of cleanup spots found by a storage scan and the set of picked paths, and
 * rebuilds the bound Rows collection from both in Refresh after every change. The constructor
 * seeds the list from the scan cache file; ScanAsync runs the scanner and folds its batches in
 * through Merge; CleanAsync runs the cleaner on a worker thread and drops what it cleared. Picks
 * are stored only as paths, so a pick survives a rescan when the same path turns up again. The
 * scanning and cleaning flags together form IsBusy, which gates the commands and stops a scan and
 * a clean from overlapping.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Ballast.Core;
using Ballast.Platform;

namespace Ballast.UI;

public sealed class StorageViewModel : Observable
{
	private readonly MonitorViewModel _monitor;
	private readonly StorageSystem _system = new();
	private readonly List<CleanupItem> _items = new();
	/// <summary>
	/// Keyed by path with case-insensitive comparison. It can hold paths of items that are not
	/// selectable, which is why PickedItems and PickedBytes filter on IsSelectable again.
	/// </summary>
	private readonly HashSet<string> _picked = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Exists only while a scan runs, and StopScan cancels through it. Cleaning passes
	/// CancellationToken.None, so a clean cannot be stopped this way.
	/// </summary>
	private CancellationTokenSource? _cts;
	private bool _isScanning, _isCleaning, _confirming;
	private string _progressText = "";
	private string? _resultText;
	private DateTime? _scanStartedAt;
	private TimeSpan? _lastScanTook;
	/// <summary>
	/// True while the list came from the cache file or from Preview. The next Merge then replaces
	/// the list wholesale instead of appending to it.
	/// </summary>
	private bool _fromCache;
	private ScanProgress? _progress;

	/// <summary>
	/// Keeps the setting within 1 to 60 days; a stored 90 becomes 60 and a stored 0 becomes 1.
	/// </summary>
	public double ActiveProjectDays => Math.Clamp(_monitor.Settings.ActiveProjectDays, 1, 60);

	public StorageViewModel(MonitorViewModel monitor)
	{
		_monitor = monitor;

		Scan = new Command(() => { if (IsScanning) StopScan(); else ScanAsync(); });
		SmartPick = new Command(() => SmartPickIn(_items), _ => !IsBusy && _items.Count > 0);
		ClearPicks = new Command(() => { _picked.Clear(); Refresh(); }, _ => !IsBusy && _picked.Count > 0);
		// Only opens the confirmation step. Confirm is the command that actually runs CleanAsync,
		// and both are enabled only when PickedBytes is above zero.
		Clean = new Command(() => Confirming = true, _ => !IsBusy && PickedBytes > 0);
		Confirm = new Command(() => CleanAsync(), _ => !IsBusy && PickedBytes > 0);
		Cancel = new Command(() => Confirming = false);
		OpenLog = new Command(() => { if (File.Exists(LogPath)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LogPath) { UseShellExecute = true }); });
		OpenManager = new Command(() => StorageWindow.Open(this));

		// The predicate lets the cache loader ask whether each stored path still exists as a
		// folder or a file.
		var cached = ScanCache.Load(CachePath, p => Directory.Exists(p) || File.Exists(p));
		if (cached.Count > 0)
		{
			_items.AddRange(cached);
			_fromCache = true;
			// same bar the scanner uses
			foreach (var i in cached.Where(i => i.IsDefaultPick(DateTime.UtcNow))) _picked.Add(i.Path);
		}
		Refresh();
	}

	public static string CachePath => Path.Combine(Probes.DataFolder, "last-scan-v2.json");
	public static string LogPath => Path.Combine(Probes.DataFolder, "cleanup-log.jsonl");

	public Command Scan { get; }
	public Command SmartPick { get; }
	public Command ClearPicks { get; }
	public Command Clean { get; }
	public Command Confirm { get; }
	public Command Cancel { get; }
	public Command OpenLog { get; }
	public Command OpenManager { get; }

	public ObservableCollection<StorageRow> Rows { get; } = new();

	public IReadOnlyList<CleanupItem> Items => _items;
	public bool IsPicked(CleanupItem item) => _picked.Contains(item.Path);
	public IReadOnlyList<CleanupItem> PickedItems => _items.Where(i => _picked.Contains(i.Path) && i.IsSelectable).ToList();
	public ScanProgress? Progress => IsBusy ? _progress : null;
	public DateTime? LastScanAt => _monitor.Settings.LastScanAt;
	public DiskSample? Disk => _monitor.Disk;

	public bool IsScanning
	{
		get => _isScanning;
		private set
		{
			// Set returns false when the value is unchanged, and nothing is raised then. Raising
			// with an empty name marks every property as changed, because most computed texts
			// depend on the busy state.
			if (!Set(ref _isScanning, value))
				return;

			Raise(string.Empty);
			Changed?.Invoke();
		}
	}

	public bool IsCleaning
	{
		get => _isCleaning;
		private set
		{
			if (!Set(ref _isCleaning, value))
				return;

			Raise(string.Empty);
			Changed?.Invoke();
		}
	}

	public bool IsBusy => IsScanning || IsCleaning;

	public bool Confirming
	{
		get => _confirming;
		set
		{
			if (!Set(ref _confirming, value))
				return;

			Raise(string.Empty);
			Changed?.Invoke();
		}
	}

	public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }
	public string? ResultText { get => _resultText; private set => Set(ref _resultText, value); }
	public event Action? Changed;
	public event Action? ProgressChanged;

	public bool IncludeDependencies
	{
		get => _monitor.Settings.IncludeDependencyFolders;
		set
		{
			if (_monitor.Settings.IncludeDependencyFolders == value)
				return;

			_monitor.Settings.IncludeDependencyFolders = value;
			_monitor.Preferences.Save();
			Raise(nameof(IncludeDependencies));
		}
	}

	public bool SortBySize
	{
		get => _monitor.Settings.RankStorageBySize;
		set
		{
			if (_monitor.Settings.RankStorageBySize == value)
				return;

			_monitor.Settings.RankStorageBySize = value;
			_monitor.Preferences.Save();
			Refresh();
		}
	}

	public string ScanButtonText => IsScanning ? "Stop" : _items.Count == 0 ? "Scan" : "Rescan";
	public ulong FoundBytes => _items.Where(i => i.Risk.IsSelectable()).Aggregate(0UL, (s, i) => s + i.SizeBytes);
	public ulong PickedBytes => _items.Where(i => _picked.Contains(i.Path) && i.IsSelectable).Aggregate(0UL, (s, i) => s + i.SizeBytes);
	/// <summary>
	/// Null means nothing has been measured yet, which keeps that case apart from a scan whose
	/// smart pick comes to zero.
	/// </summary>
	public ulong? Reclaimable => _items.Count == 0 ? null : _items.Where(i => i.IsSmartPick(DateTime.UtcNow)).Aggregate(0UL, (s, i) => s + i.SizeBytes);
	public string PickedText => PickedBytes.Bytes();
	public string FoundText => "picked · " + FoundBytes.Bytes() + " found";
	public bool HasItems => _items.Count > 0;
	public string PickCountText => $"{Rows.Count(r => r.IsPicked)} of {Rows.Count(r => r.IsSelectable)} picked";
	public string CleanButtonText => PickedBytes > 0 ? "Clear " + PickedBytes.Bytes() : "Pick something";
	public string ConfirmText => ConfirmSentence();

	public bool HasRecycleBound => _items.Any(i => _picked.Contains(i.Path) && i.UsesRecycleBin);

	public IReadOnlyList<MeterSegment> DiskSegments
	{
		get
		{
			var d = _monitor.Disk;
			if (d is null || d.TotalBytes == 0)
				return Array.Empty<MeterSegment>();

			var total = (double)d.TotalBytes;
			// Capped at UsedBytes so the used-minus-freeing subtraction on ulong cannot wrap. With
			// 500 GB total, 100 GB used and 20 GB picked, the segments come to 0.16 and 0.04.
			var freeing = Math.Min(PickedBytes, d.UsedBytes);
			return new[]
			{
				new MeterSegment(Palette.DiskUsed, (d.UsedBytes - freeing) / total),
				new MeterSegment(Palette.AppMemory, freeing / total)
			};
		}
	}

	public string DiskText
	{
		get
		{
			var d = _monitor.Disk;
			return d is null ? "" : $"{d.AvailableBytes.Bytes()} free of {d.TotalBytes.Bytes()}";
		}
	}

	public string DiskForecastText => _monitor.DiskForecastText;
	public System.Windows.Media.Brush DiskForecastBrush => _monitor.DiskForecastBrush;

	public void DiskSampled()
	{
		Raise(nameof(DiskSegments));
		Raise(nameof(DiskText));
		Raise(nameof(DiskForecastText));
		Raise(nameof(DiskForecastBrush));
	}

	/// <summary>Hand-picks changed means the ring has to follow them.</summary>
	public void DiskChanged()
	{
		Raise(nameof(DiskSegments));
		Raise(nameof(DiskText));
		Raise(nameof(DiskForecastText));
		Raise(nameof(DiskForecastBrush));
		Changed?.Invoke();
	}

	public string StatusText
	{
		get
		{
			if (IsScanning) return ProgressText;
			if (IsCleaning) return ProgressText;
			if (_items.Count == 0) return "Nothing measured yet. Scan to see what's taking space.";

			var order = SortBySize ? "Biggest ones up top." : "Grouped by type.";
			// A cached list carries no scan duration, so it gets its own wording.
			if (_fromCache) return "From your last scan. " + order;

			var took = _lastScanTook is { } t ? " in " + Fmt.Duration(t) : "";
			return $"Found {Fmt.Plural(_items.Count, "spot")}{took}. {order}";
		}
	}

	public string? LeftAloneText
	{
		get
		{
			var n = _items.Count(i => i.IsProtected);
			return n == 0 ? null : "Left " + Fmt.Plural(n, "spot") + " alone since something's running in there.";
		}
	}

	private string ConfirmSentence()
	{
		// Splits the picked bytes into recycle-bin and permanent parts. With 5 GB picked, 2 GB of
		// it recycle-bound, the sentence reads "Delete 3 GB and move 2 GB to the Recycle Bin?".
		var recycled = PickedItems.Where(i => i.UsesRecycleBin).Aggregate(0UL, (s, i) => s + i.SizeBytes);
		var gone = PickedBytes - recycled;

		if (recycled == 0) return "Delete " + gone.Bytes() + "? This can't be undone.";
		if (gone == 0) return "Move " + recycled.Bytes() + " to the Recycle Bin?";
		return $"Delete {gone.Bytes()} and move {recycled.Bytes()} to the Recycle Bin?";
	}

	public void PickChanged(StorageRow row)
	{
		// The row carries its own tick state, so only the totals are raised here; the rows are not
		// rebuilt.
		if (row.IsPicked) _picked.Add(row.Id);
		else _picked.Remove(row.Id);

		Confirming = false;
		RaiseTotals();
	}

	public void MaybeAutoScan()
	{
		var settings = _monitor.Settings;
		if (!settings.AutoScanEnabled || IsBusy)
			return;

		// With no LastScanAt at all, the scan runs. Otherwise it runs only once AutoScanHours have
		// passed since the last completed scan.
		if (settings.LastScanAt is { } last && DateTime.UtcNow - last < TimeSpan.FromHours(settings.AutoScanHours))
			return;

		ScanAsync();
	}

	public async Task ScanAsync()
	{
		if (IsBusy)
			return;

		_cts = new CancellationTokenSource();
		var token = _cts.Token;
		var found = new List<CleanupItem>();
		var dispatcher = Application.Current.Dispatcher;

		ResultText = null;
		Confirming = false;
		_scanStartedAt = DateTime.UtcNow;
		ProgressText = "Hunting for build caches";
		_progress = new ScanProgress(ProgressText, 0, 1);
		IsScanning = true;

		try
		{
			// The scanner reports through two callbacks that take the gate lock, so shared state
			// is touched only under that lock. Each callback queues at most one dispatcher update
			// at a time.
			var scanner = new StorageScanner(Probes.Folders, _system);
			var gate = new object();
			ScanProgress? latest = null;
			var pending = new List<CleanupItem>();
			var progressQueued = false;
			var itemsQueued = false;

			// one queued update at a time
			await scanner.ScanAsync(IncludeDependencies, progress =>
			{
				lock (gate)
				{
					// Only the newest progress is kept. Three reports arriving before the queued
					// update runs produce a single UI update that shows the third.
					latest = progress;
					if (progressQueued)
						return;
					progressQueued = true;
				}
				dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
				{
					ScanProgress p;
					lock (gate) { p = latest.GetValueOrDefault(); progressQueued = false; }
					// A stage with a total of 0 or 1 shows just its name; otherwise it reads like
					// "Stage · 4 of 12".
					ProgressText = p.Total <= 1 ? p.Stage : $"{p.Stage} · {p.Completed} of {p.Total}";
					_progress = p;
					Raise(nameof(StatusText));
					ProgressChanged?.Invoke();
				}));
			}, items =>
			{
				lock (gate)
				{
					// Batches pile up in pending until the queued update moves them into found.
					// Found then goes to Merge as the whole list so far.
					pending.AddRange(items);
					if (itemsQueued)
						return;
					itemsQueued = true;
				}
				dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
				{
					lock (gate) { found.AddRange(pending); pending.Clear(); itemsQueued = false; }
					Merge(found, final: false);
				}));
			}, token, ActiveProjectDays);

			// let the last coalesced result land in the list before it's the final list
			await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
			// The empty Background-priority call has let the earlier queued updates run. Anything
			// still sitting in pending is moved over here under the lock.
			lock (gate) { found.AddRange(pending); pending.Clear(); }

			// Passing final replaces the list with everything found and recomputes picks against
			// it.
			Merge(found, final: true);
			_lastScanTook = DateTime.UtcNow - _scanStartedAt;
			_monitor.Settings.LastScanAt = DateTime.UtcNow;
			_monitor.Preferences.Save();
			ScanCache.Save(_items, CachePath);
		}
		catch (OperationCanceledException)
		{
			// Items merged before cancellation stay listed, but LastScanAt and the cache file are
			// left as they were.
			ResultText = "Scan stopped. What it measured so far is below.";
		}
		finally
		{
			IsScanning = false;
			_cts.Dispose();
			_cts = null;
			Refresh();
		}
	}

	public void StopScan() => _cts?.Cancel();

	private void Merge(List<CleanupItem> found, bool final)
	{
		var now = DateTime.UtcNow;

		// first result over a cached list: show the new scan rather than sit on the old one
		if (_fromCache || final)
		{
			// The old picks are copied before clearing. A path picked before stays picked only if
			// it is still selectable and not busy; a new path gets the default pick.
			var previous = _picked.ToHashSet(StringComparer.OrdinalIgnoreCase);
			_items.Clear();
			_picked.Clear();
			_fromCache = false;

			foreach (var item in found)
				if (previous.Contains(item.Path) ? item.IsSelectable && !item.IsBusy(now) : item.IsDefaultPick(now))
					_picked.Add(item.Path);

			_items.AddRange(found);
		}
		else
		{
			// Found is cumulative, so each partial merge sees earlier items again. The seen set
			// skips paths already listed, and only genuinely new items are added and
			// default-picked.
			var seen = _items.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

			foreach (var item in found)
			{
				if (!seen.Add(item.Path))
					continue;

				_items.Add(item);
				if (item.IsDefaultPick(now))
					_picked.Add(item.Path);
			}
		}

		Refresh();
	}

	/// <summary>Show the screenshot without pretending the machine was scanned.</summary>
	internal void Preview(IReadOnlyList<CleanupItem> items)
	{
		// The default-pick rule applies here too. Setting _fromCache afterwards means the first
		// real scan result replaces this list.
		_items.Clear();
		_items.AddRange(items);
		_picked.Clear();
		// same bar the real machine would be held to, or the screenshot picks things
		// the machine wouldn't
		foreach (var item in items.Where(i => i.IsDefaultPick(DateTime.UtcNow)))
			_picked.Add(item.Path);

		_fromCache = true;
		Refresh();
	}

	public void Toggle(CleanupItem item)
	{
		if (!item.IsSelectable || IsBusy) return;
		// Remove returns false when the path was not picked, in which case it is added; this flips
		// the pick.
		if (!_picked.Remove(item.Path)) _picked.Add(item.Path);
		Confirming = false;
		Refresh();
	}

	public void SmartPickIn(IReadOnlyList<CleanupItem> items)
	{
		var now = DateTime.UtcNow;
		// Picks are reset only for the given items, so picks in other sections are untouched.
		var chosen = items.Where(i => i.IsSmartPick(now)).ToList();
		foreach (var item in items)
			_picked.Remove(item.Path);
		foreach (var item in chosen)
			_picked.Add(item.Path);

		// Counts selectable items in recently active projects. The smart pick left those out, and
		// the message says so.
		var recent = items.Count(i => i.IsSelectable && i.ProjectActive == true);
		var regenCount = chosen.Count(i => i.Risk == Risk.Review);
		var msg = chosen.Count == 0
			? "Nothing's safe to auto pick rn. Tick what you want by hand."
			: (regenCount > 0
				? "Picked the safe stuff plus " + Fmt.Plural(regenCount, "rebuildable thing") + " nobody's touched in a while."
				: "Picked the safe stuff. Nothing else has been sitting long enough.");
		if (recent > 0)
			msg += $" Left {recent} alone in projects you worked on lately.";
		ResultText = msg;

		Confirming = false;
		Refresh();
	}

	/// <summary>The per section default, not the whole-machine one.</summary>
	public void PickSafeIn(IReadOnlyList<CleanupItem> items)
	{
		var now = DateTime.UtcNow;
		foreach (var item in items)
			_picked.Remove(item.Path);
		foreach (var item in items.Where(i => i.IsDefaultPick(now)))
			_picked.Add(item.Path);

		Confirming = false;
		Refresh();
	}

	public void UnpickIn(IReadOnlyList<CleanupItem> items)
	{
		foreach (var item in items)
			_picked.Remove(item.Path);

		Confirming = false;
		Refresh();
	}

	public async Task CleanAsync()
	{
		if (IsBusy)
			return;

		// A snapshot taken before the busy flag is set, so the cleaner works on a fixed list even
		// if the picks change later.
		var chosen = PickedItems;
		if (chosen.Count == 0)
			return;

		var dispatcher = Application.Current.Dispatcher;
		Confirming = false;
		ResultText = null;
		_progress = new ScanProgress("Clearing", 0, chosen.Count);
		IsCleaning = true;
		ProgressText = "Clearing";

		try
		{
			var report = await Task.Run(() =>
			{
				var cleaner = new Cleaner(Probes.Folders, _system, LogPath);
				// Runs on a pool thread, and each progress report is posted back to the dispatcher
				// before it touches view-model state.
				return cleaner.Clean(chosen, p => dispatcher.BeginInvoke(() =>
				{
					// this one reports progress before, not after, so say which one's happening
					ProgressText = p.Stage == "Done" ? "Done" : $"Clearing {p.Stage} · {p.Completed + 1} of {p.Total}";
					// The cleaner reports before working on an item, so the count is shifted by
					// one; Completed 0 of Total 3 shows as "1 of 3".
					_progress = p with { Stage = ProgressText };
					Raise(nameof(StatusText));
					ProgressChanged?.Invoke();
				}), CancellationToken.None, DateTime.UtcNow);
			});

			var failed = report.Failures.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
			// An item leaves the list only if it was chosen and did not fail. Every pick except
			// the failed paths is dropped, so failures stay ticked for a retry.
			_items.RemoveAll(i => chosen.Contains(i) && !failed.Contains(i.Path));
			_picked.RemoveWhere(p => !failed.Contains(p));

			// Only the first failure's reason is shown, however many failed.
			var skipped = report.Failures.Count > 0 ? " Skipped: " + report.Failures[0].Reason + "." : "";
			ResultText = report.Summary + "." + skipped;
			ScanCache.Save(_items, CachePath);

			// the logged total stays what landed on disk; this is only the header's number
			_monitor.AddCleanWin(report.FreedBytes - Math.Min(report.RecycledBytes, report.FreedBytes));
		}
		finally
		{
			IsCleaning = false;
			Refresh();
			// Samples the disk again after the list refresh so the free-space figures reflect what
			// was cleared.
			await _monitor.SampleAsync();
		}
	}

	private void Refresh()
	{
		// The largest item size is handed to every row, which lets the rows scale themselves
		// against it.
		var max = _items.Count == 0 ? 0UL : _items.Max(i => i.SizeBytes);
		// Items are always sorted by size first; the grouped view keeps that size order inside
		// each section.
		var sorted = StorageOrdering.Sorted(_items, StorageSort.Size);

		IEnumerable<CleanupItem> ordered = SortBySize
			? sorted
			: StorageOrdering.Sections(sorted).SelectMany(s => s.Items);

		Rows.Clear();
		foreach (var item in ordered)
			Rows.Add(new StorageRow(this, item, _picked.Contains(item.Path), max));

		Raise(string.Empty);
		// Asks WPF to re-evaluate every command's CanExecute, since they depend on the busy state
		// and the picks.
		CommandManager.InvalidateRequerySuggested();
		Changed?.Invoke();
	}

	private void RaiseTotals()
	{
		// A lighter path than Refresh, used when a row's tick changes. The rows are left as they
		// are, and only the totals, the confirmation state and the commands are updated.
		Raise(nameof(PickedText));
		Raise(nameof(PickCountText));
		Raise(nameof(CleanButtonText));
		Raise(nameof(ConfirmText));
		Raise(nameof(DiskSegments));
		Raise(nameof(Confirming));
		CommandManager.InvalidateRequerySuggested();
		Changed?.Invoke();
	}
}
