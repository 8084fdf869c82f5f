using System.Windows.Controls;
using System.Windows.Media;
using Ballast.Core;

namespace Ballast.UI;

public partial class StorageView : UserControl
{
    public StorageView() => InitializeComponent();
}

/// <summary>One finding in the storage pane. Wraps a
/// <see cref="CleanupItem"/> with the fields the cards bind to, so the card doesn't
/// reach through to the model on every repaint.</summary>
public sealed class StorageRow : Observable
{
    private readonly StorageViewModel _owner;
    private bool _isPicked;
    public StorageRow(StorageViewModel owner, CleanupItem item, bool picked, ulong largest)
    {
        _owner = owner;
        Item = item;
        _isPicked = picked;
        // Share of the largest finding, so the biggest row fills its bar: 2 GB against a largest
        // of 8 GB gives 0.25. A largest of zero gives an empty bar rather than a division by zero.
        Fraction = largest == 0 ? 0 : (double)item.SizeBytes / largest;
        // The command is disabled for the Recycle Bin, since that row has no single folder to
        // open.
        Reveal = new(() => StorageManagerViewModel.Reveal(Item.Path),
                     _ => !Item.IsRecycleBin);
    }

    /// <summary>A path Ballast won't touch: open where it lives instead, so "why can't I delete this"
    /// has somewhere to go. Not offered for Recycle Bin, which is one place on every drive.</summary>
    public Command Reveal { get; }

    /// <summary>Not something Ballast will touch: the box is gone and the title is ordinary.</summary>
    public bool IsLocked => !Item.IsSelectable;

    /// <summary>Why the locked title is not a button, spelled out for the pointer.</summary>
    public string LockedTip => Item.HeldBy is { } exe
        ? $"{exe} is using this right now. Click to show it in Explorer."
        : "Ballast won't clear this one. Click to show it in Explorer.";

    public CleanupItem Item { get; }
    public string Id => Item.Path;
    public string Title => Item.Title;
    public string RiskLabel => RiskInfo.Label(Item.Risk);
    public Brush RiskBrush => Palette.Risk(Item.Risk);
    /// <summary>
    /// Same hue as the risk label, tinted so the fill stays lighter than the text drawn on it.
    /// </summary>
    public Brush RiskFill => Palette.Tint(Palette.Risk(Item.Risk), 38);
    public string SizeText => Fmt.Bytes(Item.SizeBytes);

    public double Fraction { get; }
    public IReadOnlyList<MeterSegment> Bar =>
        [new(RiskBrush, Fraction)];

    /// <summary>No box is worth carrying on a title Ballast won't clear: it read as clearable,
    /// ticked, and counted toward the reclaimable total, then refused. <see cref="StorageViewModel"/> is
    /// the one veto on a selection; disabled and unticked keeps these rows out of the totals too.</summary>
    public bool IsSelectable => Item.IsSelectable;

    /// <summary>Why this is here, in one line. Plain so long as what matters is checkable: what it
    /// is, whether clearing it costs anything, what named it. Held rows are told apart and carry
    /// the reason coral — a row with a coral tick that said plain was read as held but unticked.
    /// And a row that will not be cleared gets a second reason, worded that way: "22.1 GB of .vhd"
    /// on a WSL disk Ballast won't touch read as a target one tick away, and the window said
    /// nothing about the disk until the run failed.</summary>
    public string Reason
    {
        get
        {
            // A named holder outranks the stored reason, so a busy row says who holds it rather
            // than why it was listed.
            string reason = Item.HeldBy is { } exe ? $"In use by {exe}." : Item.Reason;
            // Locked rows lead with their category, so the reason reads as a description and not
            // as a target.
            return IsLocked ? $"{Item.Category} · {reason}" : reason;
        }
    }
    public Brush? ReasonBrush => Item.IsProtected ? Palette.Warning : null;

    /// <summary>Something named this one held, so the box starts empty. Carried on the row rather
    /// than read back off <c>IsProtected</c> at the call site: a held row is a reported outcome
    /// (<see cref="Reason"/>), and reading the outcome someone else typed is how guards end up
    /// checking a copy of their own model.</summary>
    public bool IsHeld => Item.IsProtected;
    /// <summary>What a row claims is the path you would type. For the one row that clears a set
    /// of folders rather than one folder, this is the phrase that keeps the sentence true:
    /// "the Recycle Bin" replacing "C:\$Recycle.Bin" was the phantom-path report, and the label
    /// is the right fix — every other row's Path is a real, typeable path.</summary>
    public string Path => Item.IsRecycleBin
        ? "Recycle Bin on every drive"
        : Item.Path;

    /// <summary>What a reader would ask next about why this is here: whether it is busy, how long
    /// it has sat, and what, not just in the title. Woven from the row's own signals rather than
    /// stored. Empty for a row Ballast won't clear.</summary>
    public string Meta
    {
        get
        {
            // A locked row shows no meta line, so its age or activity can't suggest it is one tick
            // away from clearing.
            if (IsLocked) return "";
            var now = DateTime.UtcNow;
            var parts = new List<string> { Item.Category };
            // Busy wins over active project, which wins over idle time; only one of the three is
            // ever shown.
            if (Item.IsBusy(now)) parts.Add("busy rn");
            else if (Item.ProjectActive == true) parts.Add("active project");
            else if (Item.Idle(now) is { } gap && gap >= TimeSpan.FromDays(1))
                parts.Add($"untouched for {Fmt.Duration(gap)}");
            return string.Join(" · ", parts);
        }
    }

    public bool IsPicked
    {
        get => _isPicked;
        set
        {
            // A row that may not be cleared can never hold a tick; any attempt to tick it is
            // turned into false before it reaches the owner.
            if (!IsSelectable) value = false;
            // The owner hears only real changes, so totals are recounted once per flip, and never
            // for a refused tick on an already empty box.
            if (Set(ref _isPicked, value)) _owner.PickChanged(this);
        }
    }
}
