/*
 * Shows the storage pane's findings as section headings and rows, filtered by group and query and
 * sorted by the chosen option, with an inspector for the finding in focus. Rebuild is the single
 * path from model to screen. It runs at construction, on each Changed event from the storage view
 * model, and whenever the group, sort or query actually changes. Picks go to the StorageViewModel,
 * and its Changed event brings them back here. Inspect loads folder contents and thumbnails on
 * background tasks and applies them on the UI context. Detach unhooks from Changed.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ballast.Core;

namespace Ballast.UI;

/// <summary>
/// The storage manager: the storage pane's findings by group, sorted and filtered, with an
/// inspector for the one in focus. Picks and cleaning stay with the <see cref="StorageViewModel"/>.
/// </summary>
public sealed class StorageManagerViewModel : Observable
{
    /// <summary>
    /// Starts on the first group row, whose null group means every group.
    /// </summary>
    private StorageGroupRow _group;
    private SortOption _sort;
    private string _query = "";
    private IStorageEntry? _selected;
    private StorageInspector? _inspector;
    private CancellationTokenSource? _peek;

    public StorageManagerViewModel(StorageViewModel storage)
    {
        Storage = storage;
        // A leading row with a null group stands for all groups, followed by one row per group in
        // StorageGroups.All order.
        Groups = new ObservableCollection<StorageGroupRow>(
            new[] { new StorageGroupRow(null) }.Concat(StorageGroups.All.Select(g => new StorageGroupRow(g))));
        _group = Groups[0];
        // There is one option per StorageSort value, in enum order, and the first becomes the
        // default sort.
        SortOptions = [.. Enum.GetValues<StorageSort>().Select(s => new SortOption(s, s.Label()))];
        _sort = SortOptions[0];

        // The pick comes back through Changed, where Rebuild opens a fresh inspector on the item.
        ToggleFocused = new Command(() => { if (_inspector is { } i) Storage.Toggle(i.Item); }, _ => _inspector?.CanPick == true);
        // Both inspector commands stay disabled unless an inspector is open and allows the action.
        RevealFocused = new Command(() => { if (_inspector is { } i) Reveal(i.Item.Path); }, _ => _inspector?.CanReveal == true);
        // The clicked thumbnail row arrives as the parameter; any other parameter is ignored.
        OpenImage = new Command(p => { if (p is ThumbnailRow t) SystemShell.Launch(t.Path); });
        // The bulk pick commands act on Scope, the same items the list shows, and stay disabled
        // while the storage pane is busy.
        SmartPick = new Command(() => Storage.SmartPickIn(Scope()), _ => !Storage.IsBusy);
        PickSafe = new Command(() => Storage.PickSafeIn(Scope()), _ => !Storage.IsBusy);
        Unpick = new Command(() => Storage.UnpickIn(Scope()), _ => !Storage.IsBusy);

        // This subscription lasts until Detach; until then the storage view model keeps this model
        // alive and rebuilding.
        storage.Changed += Rebuild;
        Rebuild();
    }

    public StorageViewModel Storage { get; }
    public ObservableCollection<StorageGroupRow> Groups { get; }
    public ObservableCollection<IStorageEntry> Entries { get; } = [];
    public IReadOnlyList<SortOption> SortOptions { get; }
    public double ActiveProjectDays => Storage.ActiveProjectDays;

    public Command ToggleFocused { get; }
    public Command RevealFocused { get; }
    public Command OpenImage { get; }
    public Command SmartPick { get; }
    public Command PickSafe { get; }
    public Command Unpick { get; }

    public StorageGroupRow SelectedGroup
    {
        get => _group;
        // A null from a binding is ignored, so _group is never null, which Scope relies on.
        set { if (value is not null && Set(ref _group, value)) Rebuild(); }
    }

    public SortOption Sort
    {
        get => _sort;
        set { if (value is not null && Set(ref _sort, value)) Rebuild(); }
    }

    public string Query
    {
        get => _query;
        // A null query is stored as empty, so filtering always gets a string.
        set { if (Set(ref _query, value ?? "")) Rebuild(); }
    }

    /// <summary>The line in focus; a finding opens the inspector, a heading leaves it as it was.</summary>
    public IStorageEntry? Selected
    {
        get => _selected;
        set
        {
            // Selecting a section heading or nothing updates the selection but leaves the
            // inspector alone.
            if (!Set(ref _selected, value) || value is not StorageManagerRow row) return;
            Inspect(row.Item);
        }
    }

    public StorageInspector? Inspector
    {
        get => _inspector;
        // HasInspector derives from this field, so its change is raised alongside.
        private set { if (Set(ref _inspector, value)) Raise(nameof(HasInspector)); }
    }

    public bool HasInspector => _inspector is not null;
    public string BreakdownText => StorageOrdering.Breakdown(Storage.PickedItems);
    /// <summary>
    /// Entries changes don't notify this property, so Rebuild raises it after each sync.
    /// </summary>
    public bool IsEmpty => Entries.Count == 0;

    public static void Reveal(string path) => SystemShell.Reveal(path);

    /// <summary>Stops following the storage pane once the window is closed.</summary>
    public void Detach() => Storage.Changed -= Rebuild;

    public void Toggle(StorageManagerRow row) => Storage.Toggle(row.Item);

    /// <summary>What the group, the filter and the sort leave showing.</summary>
    private IReadOnlyList<CleanupItem> Scope() => StorageOrdering.Sorted(
        StorageOrdering.Filter(Storage.Items.Where(i => _group.Group is not { } g || i.Group == g), _query), _sort.Value);

    private void Rebuild()
    {
        // Group rows count against all items, whatever the query or selected group.
        foreach (var group in Groups) group.Update(Storage.Items, Storage.IsPicked);

        var items = Scope();
        // Shares are relative to the largest item in scope. With 400 MB, 100 MB and 0 bytes, the
        // shares are 1.0, 0.25 and 0. When everything is 0 bytes, each share is 0 rather than a
        // division by zero.
        var largest = items.Count == 0 ? 0UL : items.Max(i => i.SizeBytes);
        var shares = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items) shares[item.Path] = largest == 0 ? 0 : (double)item.SizeBytes / largest;

        // Oldest is one flat list: a section's own order would hide what sat longest overall.
        var lines = new List<object>();
        if (_sort.Value == StorageSort.Oldest) lines.AddRange(items);
        else
        {
            // Every other sort lays out each section's heading followed by its items.
            foreach (var (group, sectionItems) in StorageOrdering.Sections(items))
            {
                lines.Add(group);
                lines.AddRange(sectionItems);
            }
        }

        // Keys let kept rows be updated in place and moved rather than recreated, so a re-sort
        // redraws little.
        CollectionSync.Sync(Entries, lines, KeyOf, e => e.Key,
            line => line switch
            {
                StorageGroup g => new StorageSectionRow(g) { TotalText = SectionTotal(items, g) },
                CleanupItem i => new StorageManagerRow(this, i, Storage.IsPicked(i), shares[i.Path]),
                _ => throw new InvalidOperationException(),
            },
            (entry, line) =>
            {
                // A kept entry is updated only when it and its line are the same kind, which the
                // section prefix in KeyOf makes the normal case.
                if (entry is StorageSectionRow section && line is StorageGroup g) section.TotalText = SectionTotal(items, g);
                else if (entry is StorageManagerRow row && line is CleanupItem i) row.Update(i, Storage.IsPicked(i), shares[i.Path]);
            });

        if (_inspector is { } open)
        {
            // The lookup is by path over all items, not just the ones in scope, so filtering a
            // finding out of view doesn't close its inspector. The inspector closes when the
            // finding is gone. It reopens only when the pick state flipped, which is how a toggle
            // shows up in it.
            var current = Storage.Items.FirstOrDefault(i => i.Path.Equals(open.Item.Path, StringComparison.OrdinalIgnoreCase));
            if (current is null) Inspector = null;
            else if (Storage.IsPicked(current) != open.IsPicked) Inspect(current);
        }

        Raise(nameof(BreakdownText));
        Raise(nameof(IsEmpty));
    }

    private static string KeyOf(object line) => line switch
    {
        StorageGroup g => "section:" + g,
        CleanupItem i => i.Path,
        _ => "",
    };

    /// <summary>
    /// Totals over the scoped items, so a heading shows what the filter leaves in that group, not
    /// the group's full size.
    /// </summary>
    private static string SectionTotal(IEnumerable<CleanupItem> items, StorageGroup group) =>
        Fmt.Bytes(items.Where(i => i.Group == group).Aggregate(0UL, (s, i) => s + i.SizeBytes));

    /// <summary>Opens the inspector on a finding and reads what the folder holds off the UI thread.</summary>
    private void Inspect(CleanupItem item)
    {
        // Cancelling the previous read keeps its late results out of the newer inspector.
        _peek?.Cancel();
        var inspector = new StorageInspector(this, item, Storage.IsPicked(item));
        Inspector = inspector;
        // The recycle bin and single files have no folder to read, so their inspector opens
        // without loading.
        if (item.IsRecycleBin || item.IsFile) return;

        var cancel = _peek = new CancellationTokenSource();
        inspector.IsLoading = true;
        // The scheduler comes from the context Inspect runs on, so Show and the image setters run
        // there.
        Task.Run(() => ContentPeek.Load(item.Path, 8, cancel.Token), cancel.Token).ContinueWith(task =>
        {
            // A superseded, faulted or cancelled read leaves this inspector as it is.
            if (cancel.IsCancellationRequested || task.Status != TaskStatus.RanToCompletion) return;
            inspector.Show(task.Result);
            foreach (var thumbnail in inspector.Thumbnails)
            {
                var path = thumbnail.Path;
                // Each thumbnail decodes on its own task; a failed decode leaves that thumbnail's
                // image unset.
                Task.Run(() => Thumbnail(path), cancel.Token).ContinueWith(image =>
                {
                    if (image.Status == TaskStatus.RanToCompletion) thumbnail.Image = image.Result;
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>A small decoded copy of the image, or null when it can't be read.</summary>
    private static ImageSource? Thumbnail(string path)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            // Setting only the width scales the height to keep the aspect ratio, and only the
            // small copy is kept in memory.
            image.DecodePixelWidth = 96;
            // OnLoad reads the whole file during EndInit, so the file isn't held open afterwards
            // and the image can be frozen.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing lets an image built on a pool thread be set from the UI thread.
            image.Freeze();
            return image;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException
                                      or InvalidOperationException) { return null; }
    }
}
