namespace Ballast.Core;

// The pure decisions of a scan, kept apart from the code that runs it:
//
//   1. Outermost pruning — folds the findings into the outermost entries.
//      Folding shallowest-first means each item is only tested against
//      the entries already kept.
//
//   2. Per-directory classification — which scan pattern claims an
//      enumerated directory, if any, decided from its name or path.
public static class ScanPlanning
{
    /// <summary>
    /// Keeps an item unless a strict ancestor of its normalized path was kept with swallows==true;
    /// survivors come back in input order. Example: C:\a (swallows), C:\a\b, C:\c yields C:\a and
    /// C:\c.
    /// </summary>
    public static IReadOnlyList<T> Outermost<T>(
        IReadOnlyList<T> items, Func<T, string> path, Func<T, bool> swallows)
    {
        // Shallowest first: an ancestor sorts before its descendants, so
        // by the time we reach x everything that could claim an ancestor
        // with swallows==true is already in `kept`.
        var order = items.Select((item, index) => (item, index, normalized: WinPath.Normalize(path(item))))
                         .OrderBy(p => p.normalized.Length)
                         .ToList();
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<(T item, int index)>();
        foreach (var (item, index, normalized) in order)
        {
            var current = normalized;
            bool covered = false;
            while (true)
            {
                var parent = WinPath.Parent(current);
                // Parent returning its own input marks the root, ending the upward walk.
                if (string.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) break;
                // Only swallowing entries sit in `keep`, so a kept non-swallowing ancestor never
                // hides its descendants.
                if (keep.Contains(parent)) { covered = true; break; }
                current = parent;
            }
            if (covered) continue;
            kept.Add((item, index));
            if (swallows(item)) keep.Add(normalized);
        }
        // Restores the caller's original order, which the length sort discarded.
        return kept.OrderBy(k => k.index).Select(k => k.item).ToList();
    }

    // Per-root pattern-scan dedup key: root AND pattern is the job identity.
    // Keying by root alone would silently skip a distinct pattern scan of
    // the same root.
    public static string PatternKey(string root, string pattern)
        => WinPath.Normalize(root) + "|" + pattern;

    // Decides whether an enumerated directory is itself a swallow target:
    // single-segment patterns are compared case-insensitively with the
    // leaf name; multi-segment patterns must match the end of the
    // normalized path, preceded by a backslash.
    public static string? Classify(string path, IReadOnlyCollection<string> patterns)
    {
        var leaf = WinPath.Leaf(path);
        // Leaf matches win over path-ending matches, even when a multi-segment pattern comes
        // earlier in the collection.
        var byLeaf = patterns.FirstOrDefault(p => !p.Contains('\\')
            && p.Equals(leaf, StringComparison.OrdinalIgnoreCase));
        if (byLeaf != null) return byLeaf;
        var normalized = WinPath.Normalize(path);
        // The leading backslash stops "x\bin" from matching "...\ax\bin". Returns null when no
        // pattern claims the directory.
        return patterns.FirstOrDefault(p => p.Contains('\\')
            && normalized.EndsWith("\\" + p, StringComparison.OrdinalIgnoreCase));
    }
}
