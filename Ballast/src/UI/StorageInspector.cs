using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Ballast.Core;
using Ballast.Platform;
using static Ballast.Core.Fmt;

namespace Ballast.UI;

/// <summary>One named group in the list. Carries the count and the total.</summary>
public sealed class StorageSectionRow : Observable, IStorageEntry
{
    private string _totalText = "";

    public StorageSectionRow(StorageGroup group) => Group = group;

    public StorageGroup Group { get; }
    /// <summary>
    /// Prefixed so a header key can't match a row key, which is a path.
    /// </summary>
    public string Key => "section:" + Group;
    public bool IsHeader => true;

    public string Title => StorageGroups.Title(Group);

    /// <summary>Leads with the name on purpose: "Browser caches, 1.3 GB" when focused.</summary>
    public string AccessibleName => $"{Title}, {TotalText}";

    public string Glyph => StorageGlyphs.For(Group);

    public string TotalText
    {
        get => _totalText;
        set { if (Set(ref _totalText, value)) Raise(nameof(AccessibleName)); }
    }
}

/// <summary>One item in the flat list.</summary>
public sealed class StorageManagerRow : Observable, IStorageEntry
{
    /// <summary>
    /// The row doesn't own its pick state; the owner does, and calls Update with the result.
    /// </summary>
    private readonly StorageManagerViewModel _owner;
    private bool _isPicked;
    private double _share;

    public StorageManagerRow(StorageManagerViewModel owner, CleanupItem item, bool picked, double share)
    {
        _owner = owner;
        _item = item;
        _isPicked = picked;
        _share = share;
    }

    private CleanupItem _item;
    public CleanupItem Item => _item;
    public string Key => _item.Path;
    public bool IsHeader => false;

    public string Title => _item.Title;
    public string RiskLabel => RiskInfo.Label(_item.Risk);
    public Brush RiskBrush => Palette.Risk(_item.Risk);
    /// <summary>
    /// Tint takes the risk colour down to 38, a faint fill behind the label.
    /// </summary>
    public Brush RiskFill => Palette.Tint(Palette.Risk(_item.Risk), 38);

    /// <summary>In use right now. The ribbon says what will happen; this says why it won't.</summary>
    public bool IsActiveProject => _item.ProjectActive == true;
    public string SizeText => Bytes(_item.SizeBytes);

    public bool IsSelectable => _item.IsSelectable;

    /// <summary>Held back, and said so. Not faded until it disappears.</summary>
    public double RowOpacity => _item.IsSelectable || _item.IsProtected ? 1.0 : 0.72;

    public Brush? SubtitleBrush => _item.IsProtected ? Palette.Warning : null;

    /// <summary>The one thing that outranks keeping something.</summary>
    public bool IsHeld => _item.IsProtected;

    /// <summary>Proportion of the group's size.</summary>
    public IReadOnlyList<MeterSegment> Bar =>
        new[] { new MeterSegment(_item.IsSelectable
            ? Palette.Risk(_item.Risk) : Palette.Tint(Palette.Risk(_item.Risk), 90),
            Math.Max(_share, 0.03)) };

    /// <summary>Why it is here, in a sentence: what it is, and when it was last used.</summary>
    public string Subtitle
    {
        get
        {
            // Says why, not just that. The user can go and close it.
            if (_item.HeldBy is { } app) return app + " is using this right now";

            var parts = new List<string> { _item.Category };
            var now = DateTime.UtcNow;
            // Busy takes precedence over idle time, so a file written minutes ago never reads as
            // "used today".
            if (_item.IsBusy(now)) parts.Add("written to a few minutes ago");
            else if (_item.Idle(now) is { } idle)
                parts.Add(idle < TimeSpan.FromDays(1) ? "used today" : "last used " + Duration(idle) + " ago");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>"Downloads, 4.2 GB, Low risk, picked": no part left to guess what a cell means.</summary>
    public string AccessibleName
    {
        get
        {
            var state = !_item.IsSelectable ? "not offered" : _isPicked ? "picked" : "not picked";
            return $"{Title}, {SizeText}, {RiskLabel}, {state}";
        }
    }

    /// <summary>
    /// Setting it asks the owner to toggle the row; the parent owns the pick set.
    /// </summary>
    public bool IsPicked
    {
        get => _isPicked;
        set
        {
            // Unselectable rows refuse the change, so a binding can't pick what isn't offered.
            if (value == _isPicked || !IsSelectable) return;
            // The local flag isn't flipped here; the owner's Toggle is expected to call Update
            // with the new state.
            _owner.Toggle(this);
            Raise(nameof(IsPicked));
            Raise(nameof(AccessibleName));
        }
    }

    public void Update(CleanupItem item, bool picked, double share)
    {
        _item = item;
        _isPicked = picked;
        _share = share;
        // An empty name raises every property, since any of them may depend on the new item.
        Raise(string.Empty);
    }
}

/// <summary>One row of the peek: a real file, with nothing around it.</summary>
public sealed class PeekRow
{
    private readonly ContentPeek.Entry _entry;
    private readonly ulong _largest;

    public PeekRow(ContentPeek.Entry entry, ulong largest)
    {
        _entry = entry;
        _largest = largest;
    }

    public string Name => _entry.Name;
    public string Glyph => _entry.IsDirectory ? "\uE8B7" : "\uE8A5";
    public string SizeText => Bytes(_entry.SizeBytes);

    public IReadOnlyList<MeterSegment> Bar => new[]
    {
        new MeterSegment(Palette.Tint(Palette.AppMemory, 153),
            _largest == 0 ? 0 : Math.Max((double)_entry.SizeBytes / _largest, 0.04)),
    };

    /// <summary>"WhatsApp, 40.1 GB" before the bar graph that shows the same thing.</summary>
    public string AccessibleName => Name + ", " + SizeText;
}

/// <summary>One image, small, for the row to show while you decide.</summary>
public sealed class ThumbnailRow : Observable
{
    private ImageSource? _image;

    public ThumbnailRow(string path)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
    }

    public string Path { get; }
    public string Name { get; }

    /// <summary>The file name leads, so a cell can announce it with the image beside it.</summary>
    public string AccessibleName => $"Open {Name}";

    /// <summary>Null until the worker produces one. A blank tile, not a broken one, until then.</summary>
    public ImageSource? Image
    {
        get => _image;
        set => Set(ref _image, value);
    }
}

/// <summary>
/// What the screen is looking at. A row is selection, and the inspector is what that selection
/// is showing. They are kept apart because drilling into a folder moves the inspector to a child
/// while the row it was picked from, and the check still in front of it, stays put.
/// </summary>
public sealed class StorageInspector : Observable
{
    private readonly StorageManagerViewModel _owner;
    private bool _isLoading;
    private string? _moreText;

    public StorageInspector(StorageManagerViewModel owner, CleanupItem item, bool picked)
    {
        _owner = owner;
        Item = item;
        IsPicked = picked;
    }

    /// <summary>
    /// Fixed for the inspector's life; a new selection makes a new inspector.
    /// </summary>
    public CleanupItem Item { get; }
    public bool IsPicked { get; }

    public string GroupLine => StorageGroups.Title(Item.Group) + " · " + Item.Category;
    public string GroupGlyph => StorageGlyphs.For(Item.Group);
    public string Title => Item.Title;
    public string SizeText => Bytes(Item.SizeBytes);

    public string RiskLabel => RiskInfo.Label(Item.Risk);
    public Brush RiskBrush => Palette.Risk(Item.Risk);
    public Brush RiskFill => Palette.Tint(Palette.Risk(Item.Risk), 38);

    public string? HeldText => Item.HeldBy is { } app
        ? app + " is using this right now, so Ballast leaves it alone." : null;

    public string OutcomeText => RiskInfo.IsSelectable(Item.Risk) ? Item.Outcome : "Not offered";

    public Brush OutcomeBrush => !RiskInfo.IsSelectable(Item.Risk)
        ? Palette.Neutral
        : Item.UsesRecycleBin ? Palette.AppMemory : Palette.Critical;

    public string Reason => Item.Reason;
    public string? Note => Item.Note;

    public string Location => Item.IsRecycleBin ? "Recycle Bin on every drive" : Item.Path;

    /// <summary>The shell has nothing to point at for the bin.</summary>
    public bool CanReveal => !Item.IsRecycleBin;

    public bool CanPick => Item.IsSelectable;
    public string PickText => IsPicked ? "Unpick" : "Pick";

    public string LastUsed => Item.Idle(DateTime.UtcNow) is { } idle
        ? idle < TimeSpan.FromDays(1) ? "Today" : Duration(idle) + " ago"
        : "Unknown";

    /// <summary>Present tense.</summary>
    public string? ProjectLine
    {
        get
        {
            if (Item.ProjectRoot is not { } root) return null;
            // Inside the home folder, shown relative to it; elsewhere, the full path.
            var display = WinPath.IsInside(root, Probes.Home)
                ? string.Join("\\", WinPath.RelativeComponents(root, Probes.Home))
                : root;
            // Truncated to whole days for the sentence.
            var days = (int)_owner.ActiveProjectDays;
            return Item.ProjectActive switch
            {
                true => $"{display}, worked on in the last {days} days",
                false => $"{display}, quiet for {days}+ days",
                null => display,
            };
        }
    }

    public bool IsLoading { get => _isLoading; set => Set(ref _isLoading, value); }
    public string? MoreText { get => _moreText; set => Set(ref _moreText, value); }
    public bool HasEntries => Entries.Count > 0;
    public bool HasThumbnails => Thumbnails.Count > 0;

    public ObservableCollection<PeekRow> Entries { get; } = new();
    public ObservableCollection<ThumbnailRow> Thumbnails { get; } = new();

    // Acts on the focused item, not the row's. Follows the user around the tree.
    public Command TogglePick => _owner.ToggleFocused;
    public Command Reveal => _owner.RevealFocused;
    /// <summary>From a thumbnail.</summary>
    public Command OpenImage => _owner.OpenImage;

    public void Show(ContentPeek peek)
    {
        // Max throws on an empty sequence, so the empty case is checked first.
        var largest = peek.Entries.Count == 0 ? 0UL : peek.Entries.Max(e => e.SizeBytes);
        foreach (var entry in peek.Entries) Entries.Add(new PeekRow(entry, largest));
        foreach (var path in peek.Images) Thumbnails.Add(new ThumbnailRow(path));

        // Only says "more" when entries were actually held back.
        MoreText = peek.HiddenCount > 0
            ? $"and {peek.HiddenCount} more · {Bytes(peek.HiddenBytes)}" : null;

        // Loading ends only after both lists are filled, and the Has flags are raised once they
        // are.
        IsLoading = false;
        Raise(nameof(HasEntries));
        Raise(nameof(HasThumbnails));
    }
}
