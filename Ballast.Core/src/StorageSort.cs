using System.Globalization;

namespace Ballast.Core;

/// <summary>
/// A caller's own sort choice, carried as a value so <see cref="StorageOrdering.Sorted"/> can stay a pure function. It was a
/// string with the cases spelled three different ways ("category"/"Category"/"Section"), and nothing connecting them.
/// </summary>
public enum StorageSort { Size, Name, Oldest }

/// <summary>
/// How a scan's picks are laid out: size and name keep the category groups; <see cref="StorageSort.Oldest"/> is one
/// flat list with no sections, so a group's own counts never read as though only that group were oldest.
/// </summary>
public static class StorageOrdering
{
    /// <summary>
    /// Any value not named here, including an out-of-range cast, is labelled "Size", which matches
    /// the fallback in Sorted.
    /// </summary>
    public static string Label(this StorageSort sort) => sort switch
    {
        StorageSort.Name => "Name",
        StorageSort.Oldest => "Oldest",
        _ => "Size",
    };

    /// <summary>
    /// <see cref="Sorted"/>'s name order. A plain string compare puts "NVIDIA" before "MEI Driver" (N < M) and "crapto1"
    /// after "CrashReportClient": every upper-case project name jumps ahead of every lower-case one, and the storage
    /// screen subtitles the choice "Name (A to Z)" all the same. Culture-sensitive, ignore-case, and numeric ordering
    /// ("v2" before "v10", not the other way round) - the way Explorer itself sorts a folder list.
    /// </summary>
    private sealed class NaturalComparer : IComparer<string>
    {
        /// <summary>
        /// One shared instance, since the comparer holds no state.
        /// </summary>
        public static readonly NaturalComparer Instance = new();
        /// <summary>
        /// CurrentCulture is read on each compare, so the name order follows the thread's culture
        /// at sort time.
        /// </summary>
        public int Compare(string? x, string? y) => string.Compare(
            x, y, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
    }

    /// <summary>
    /// Each branch builds a new list, so the caller's sequence is never reordered in place. OrderBy
    /// is stable, so ties keep their incoming order: same-size rows under Size, same-age rows under
    /// Oldest.
    /// </summary>
    public static IReadOnlyList<CleanupItem> Sorted(IEnumerable<CleanupItem> items, StorageSort sort) => sort switch
    {
        StorageSort.Name => items.OrderBy(i => i.Title, NaturalComparer.Instance).ToList(),
        // Oldest is for finding what has sat untouched the longest, so that is the whole order - a Games
        // row last touched in 2020 comes before any Build row, which is only a plain name a window later.
        // Unknown ages sort last rather than claiming to be older than anything real.
        StorageSort.Oldest => items.OrderBy(i => i.LastTouched ?? DateTime.MaxValue).ToList(),
        _ => items.OrderByDescending(i => i.SizeBytes).ToList(),
    };

    /// <summary>
    /// The filtered items cut into their storage sections, biggest section first. Pulled out of every
    /// surface that renders them - each one used to re-derive this inline, and each spelled the guard
    /// slightly differently - so "which groups show, in what order, with what summed size" has one
    /// definition instead of three.
    /// </summary>
    public static IReadOnlyList<(StorageGroup Group, IReadOnlyList<CleanupItem> Items)> Sections(
        IReadOnlyList<CleanupItem> ordered) =>
        StorageGroups.All
            .Select(g => (group: g, items: (IReadOnlyList<CleanupItem>)ordered.Where(i => i.Group == g).ToList()))
            .Where(s => s.items.Count > 0)
            .OrderByDescending(s => s.items.Aggregate(0UL, (sum, i) => sum + i.SizeBytes))
            .ToList();

    /// <summary>
    /// Matches a single trimmed substring, ignoring case, against the title, the category or the
    /// path. The query is not split into words, so "npm cache" only matches text that contains that
    /// exact phrase.
    /// </summary>
    public static IReadOnlyList<CleanupItem> Filter(IEnumerable<CleanupItem> items, string? query)
    {
        // A null or blank query counts as no filter.
        var needle = query?.Trim() ?? "";
        // Still returns a copy, so the result never aliases the caller's sequence.
        if (needle.Length == 0) return items.ToList();
        return items.Where(i =>
            i.Title.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
            i.Category.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
            i.Path.Contains(needle, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// How much of this selection survives in the Recycle Bin versus deleting outright - the "Review"
    /// intent's reason for existing. Empty when both are zero, so a folder that cannot be sized (neither
    /// flag set) contributes nothing rather than muddying the line.
    /// </summary>
    public static string Breakdown(IEnumerable<CleanupItem> items)
    {
        // Materialised once, because the items are walked twice below.
        var list = items.ToList();
        // Recycle Bin and permanent are exact complements: every row lands in exactly one sum, and
        // the Recycle Bin row itself counts as permanent.
        var recycled = list.Where(i => i.UsesRecycleBin).Aggregate(0UL, (s, i) => s + i.SizeBytes);
        var permanent = list.Where(i => !i.UsesRecycleBin).Aggregate(0UL, (s, i) => s + i.SizeBytes);

        var parts = new List<string>();
        // Permanent comes first, so the irreversible part is what the user reads first, e.g. "2 GB
        // deleted for good, 500 MB to the Recycle Bin".
        if (permanent > 0) parts.Add($"{Fmt.Bytes(permanent)} deleted for good");
        if (recycled > 0) parts.Add($"{Fmt.Bytes(recycled)} to the Recycle Bin");
        // With both sums zero, for example an empty selection or all zero-size rows, this returns
        // an empty string.
        return string.Join(", ", parts);
    }
}
