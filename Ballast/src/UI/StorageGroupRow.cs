/*
 * Sidebar row for one storage group, or for all groups when Group is null. Update narrows the
 * items to that scope, sums their sizes into TotalText, and sums the picked ones into PickedText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ballast.Core;

namespace Ballast.UI;

public sealed class StorageGroupRow : Observable
{
    private string _totalText = "";
    private string? _pickedText;
    private bool _hasItems;

    public StorageGroupRow(StorageGroup? group)
    {
        Group = group;
        Title = group is { } g ? StorageGroups.Title(g) : "Everything";
        Glyph = group is { } gg ? StorageGlyphs.For(gg) : StorageGlyphs.Everything;
    }

    public StorageGroup? Group { get; }
    /// <summary>
    /// With no group, the key is "all".
    /// </summary>
    public string Key => Group?.ToString() ?? "all";

    public string Title { get; }
    public string Glyph { get; }

    public string TotalText
    {
        get => _totalText;
        private set => Set(ref _totalText, value);
    }

    public string? PickedText
    {
        get => _pickedText;
        private set => Set(ref _pickedText, value);
    }

    public bool HasItems
    {
        get => _hasItems;
        private set => Set(ref _hasItems, value);
    }

    public string AccessibleName =>
        PickedText is null ? $"{Title}, {TotalText}" : $"{Title}, {TotalText}, {PickedText}";

    public void Update(IReadOnlyList<CleanupItem> items, Func<CleanupItem, bool> picked)
    {
        // A null Group lets every item through.
        var scoped = items.Where(i => Group is not { } g || i.Group == g).ToList();
        HasItems = scoped.Count > 0;

        // Shows "None" instead of a zero size when the scope is empty.
        TotalText = HasItems
            ? Fmt.Bytes(scoped.Aggregate(0UL, (s, i) => s + i.SizeBytes))
            : "None";

        var pickedBytes = scoped.Where(picked).Aggregate(0UL, (s, i) => s + i.SizeBytes);
        // When nothing is picked, this is null, and AccessibleName drops its third part.
        PickedText = pickedBytes > 0 ? Fmt.Bytes(pickedBytes) + " picked" : null;
        // AccessibleName is computed from both texts, so it is raised after they change.
        Raise(nameof(AccessibleName));
    }
}
