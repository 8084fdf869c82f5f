using System.Text.Json.Serialization;

namespace Ballast.Core;

/// <summary>One discovered cleanup candidate (a cache, log dir, download installer, Docker, ...).</summary>
public sealed record CleanupItem
{
    /// <summary>The path of the one row that stands for Windows' Recycle Bin itself.</summary>
    public const string RecycleBinPath = "::RecycleBin";

    // `Path` is also the item's id AND, for app caches, where we point the user - so it must be a real
    // path, never a "Total" totals row. A removable group (e.g. Docker) uses its real on-disk store for
    // Path and Location so the UI can both open it and offer the app's own prune against it.
    public required string Path { get; init; }
    /// <summary>
    /// The id is the path itself, so two rows with the same Path are the same item; it is skipped
    /// in JSON because it would only repeat Path.
    /// </summary>
    [JsonIgnore] public string Id => Path;

    /// <summary>
    /// Title, Category and Path are what Filter searches, and Title is the key for the name sort.
    /// </summary>
    public required string Title { get; init; }
    public required string Category { get; init; }
    /// <summary>
    /// Risk feeds RiskInfo for three separate decisions: whether the row is selectable, whether
    /// select-all ticks it, and whether removal goes to the Recycle Bin.
    /// </summary>
    public Risk Risk { get; init; }
    public required string Reason { get; init; }
    /// <summary>
    /// A zero size makes the row unselectable, so nothing empty is ever picked.
    /// </summary>
    public ulong SizeBytes { get; init; }

    /// <summary>
    /// Non-null when this candidate is protected from one-click cleanup (its name contains a "keep" token, e.g. "wallet",
    /// or it matches a keep rule). Holds the human reason, e.g. "matches 'wallet'". Protected candidates stay visible,
    /// shown locked, and can only be unlocked with a deliberate override.
    /// </summary>
    public string? HeldBy { get; init; }

    /// <summary>
    /// When something in here was last changed (newest file, recursively). Null when unknown (Docker, uninstallers).
    /// 
    /// This is what lets "smart pick" leave a folder that a running app is writing to *right now* - a Chrome profile's
    /// IndexedDB, a DAW's temp folder - out of the pile. Those are exactly the folders that are safe to delete while
    /// *closed* and dangerous while open, which is the whole reason the tool refuses to wing it.
    /// </summary>
    public DateTime? LastTouched { get; init; }

    /// <summary>The project folder a dependency directory belongs to. Null for anything that isn't a project.</summary>
    public string? ProjectRoot { get; init; }

    /// <summary>How long an app keeps recreating this folder on its own. Null for everything else.</summary>
    public TimeSpan? MinimumAge { get; init; }

    /// <summary>Which section this belongs under.</summary>
    public StorageGroup Group { get; init; }

    /// <summary>What "delete it" actually does.</summary>
    public CleanupAction Action { get; init; }

    /// <summary>
    /// For <see cref="CleanupAction.SpaceReclaimed"/> and <see cref="CleanupAction.ShadowCopy"/>, the
    /// command that actually undoes the removal - kept here so neither the interface nor a headless caller
    /// ever has to know where a restore lives. Null for everything else.
    /// </summary>
    public string? Companion { get; init; }

    /// <summary>
    /// Why this one is here (needs-review rows only), shown under the total - e.g. "still policed by another
    /// check-in" - so breaking it down isn't all the user gets to go on. Null when there is nothing to add.
    /// </summary>
    public string? Note { get; init; }

    /// <summary>
    /// When this is a project's dependency folder, whether the project itself is still in regular use. Known
    /// only down on the project's disk; null when it was not worth asking about. This is the one signal that
    /// tells "I cloned it last week" from "I have not opened it since 2023", so it is what lets a dependency
    /// folder be a *smart* pick at all - see <see cref="IsDefaultPick"/> for why an inactive project is not.
    /// </summary>
    public bool? ProjectActive { get; init; }

    /// <summary>
    /// How long a project waits before it counts as inactive - where this row came from, so the label can say it.
    /// It is a per-workspace setting, so it cannot be read off the project at delete time (the sweep lives in
    /// another process by then); carry the number instead. Null on rows that are not project dependencies.
    /// </summary>
    public double? DormantAfterDays { get; init; }

    /// <summary>
    /// The name fragments that got this candidate protected from one-click deletion. Carried here - rather
    /// than only inside <see cref="HeldBy"/>'s sentence - so a surface can do more with one than list it, and
    /// so the sentence has a single place it is written. Each surface builds its own "Unlock with..." command:
    /// the desktop puts plain quotes around it, the terminal needs them shell-quoted, and a boolean cannot
    /// carry either word.
    /// </summary>
    public IReadOnlyList<string> HoldPatterns { get; init; } = [];

    // True when this candidate is one fixed path; false when it is a folder whose SIZE was summed, since the real removal takes
    // the folder itself. This is what lets the scanned rows be shown and counted as the app actually understands them.
    public bool IsFile { get; init; }

    // Whether this candidate is already off-limits to one-click cleanup before the user even looks at it.
    [JsonIgnore] public bool IsProtected => HeldBy is not null;

    /// <summary>
    /// Whether this row may be picked *as a candidate* - in the picker - for any policy. What finally deletes it is
    /// still the user's call: a picker produces a list, and the caller has to decide to delete it.
    /// </summary>
    [JsonIgnore] public bool IsSelectable => RiskInfo.IsSelectable(Risk) && !IsProtected && SizeBytes != 0;

    /// <summary>The one row backed by Windows' Recycle Bin itself rather than a folder on disk.</summary>
    [JsonIgnore] public bool IsRecycleBin => Path == RecycleBinPath;

    /// <summary>Whether removing this row sends it to the Recycle Bin, where it can still be restored.</summary>
    [JsonIgnore] public bool UsesRecycleBin => RiskInfo.UsesRecycleBin(Risk) && !IsRecycleBin;

    /// <summary>Whether removing this row cannot be undone from the Recycle Bin.</summary>
    [JsonIgnore] public bool IsPermanent => !UsesRecycleBin;

    /// <summary>The end-state of removing a row, as the storage manager's inspector states it. Derived
    /// from the two flags above rather than stored, because a stored copy would drift the moment one
    /// of them changed.</summary>
    [JsonIgnore] public string Outcome =>
        IsRecycleBin ? "Emptied for good" :
        UsesRecycleBin ? "Moved to the Recycle Bin" :
        "Deleted right away";

    /// <summary>How long ago the newest thing in this folder was changed, or null when that is not knowable.</summary>
    public TimeSpan? Idle(DateTime now) =>
        LastTouched is { } touched ? now - touched : null;

    /// <summary>
    /// Whether this folder has been used recently enough that deleting it is more likely to cost you a sync or a
    /// running app than to buy back space. The threshold is <see cref="BusyWindow"/>.
    /// </summary>
    public bool IsBusy(DateTime now) => (Idle(now) ?? TimeSpan.MaxValue) < BusyWindow;

    /// <summary>
    /// Whether this project is genuinely out of use. When <see cref="ProjectActive"/> is known, that answer decides;
    /// otherwise it has been untouched for the row's own dormancy window (<see cref="DormantAfterDays"/>, or
    /// <see cref="DormantAfter"/> when none was given).
    /// </summary>
    public bool IsDormant(DateTime now)
    {
        // A known project answer beats any age test, so an active project is never dormant however
        // long it sat untouched, and an inactive one is dormant even if touched a minute ago.
        if (ProjectActive is { } active) return !active;
        var after = DormantAfterDays is { } days ? TimeSpan.FromDays(days) : DormantAfter;
        // An unknown age counts as zero idle time, so a row with no LastTouched never reads as
        // dormant on age alone; with a 45-day window, a folder idle 44 days is not dormant and one
        // idle 45 days is.
        return (Idle(now) ?? TimeSpan.Zero) >= after;
    }

    /// <summary>
    /// Whether a select-all should tick this row. The category's usual policy (<see cref="RiskInfo.DefaultsOn"/>),
    /// overridden down the one dimension those defaults cannot see: a project that is still in regular use. The
    /// number on a dependency policy - how long an app recreates the folder - says nothing about whether the
    /// project needs it now, so an app's own low window cannot be trusted to mean "unused". Active wins over every
    /// window, but never silently: the candidate still shows under Needs your review, just unticked, which is what
    /// turns select-all back into the once-over those categories were always meant to get.
    /// </summary>
    public bool IsDefaultPick(DateTime now) =>
        IsSelectable && RiskInfo.DefaultsOn(Risk) && !IsBusy(now) && ProjectActive != true;

    /// <summary>
    /// <see cref="IsDefaultPick"/>'s broader twin - what Smart pick decides for you instead of you
    /// choosing it.
    /// 
    /// A smart pick wants a way to say "remove whatever has genuinely gone cold, but nothing still
    /// in use" - and that is what this picks: safe rows whose project is not known to be active, and
    /// review rows only once they are dormant.
    /// </summary>
    public bool IsSmartPick(DateTime now)
    {
        // An unknown age maps to TimeSpan.MaxValue in IsBusy, so rows with no LastTouched are
        // never busy and can still be picked here; only a change within the last ten minutes
        // blocks them.
        if (!IsSelectable || IsBusy(now)) return false;

        // Any risk other than Safe or Review is never smart-picked, even when it is selectable.
        return Risk switch
        {
            // Safe to auto-delete, but only when nothing depends on it right now. "Nothing depends on it" is
            // not "nothing on the machine uses it": a global npm cache is kept and used by the very projects
            // an automated clean is about to leave alone, and under the last-used test it looked as cold as
            // the AppData caches sitting next to it. Keep it a suggestion - you may still pick it yourself.
            Risk.Safe => ProjectActive != true,
            Risk.Review => IsDormant(now),
            _ => false,
        };
    }

    /// <summary>How recently is "still being used" for the purposes of the select-all default.</summary>
    public static readonly TimeSpan BusyWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a project must be untouched for it to read as inactive - thirty days. <see cref="BusyWindow"/>
    /// still leaves anything used in the last ten minutes alone. A row's own <see cref="DormantAfterDays"/> overrides it.
    /// </summary>
    public static readonly TimeSpan DormantAfter = TimeSpan.FromDays(30);
}
