namespace Ballast.Core;

using System.IO;

/// <summary>
/// Builds a size tree of the home folder, pruned so each node keeps at most MaxChildren children of
/// at least MinNode bytes.
/// </summary>
public static class DiskAnalyzer
{
    public const ulong MinNode = 50_000_000; // only keep nodes at least this big; the rest becomes "other"
    public const int MaxDepth = 6;
    public const int MaxChildren = 20;         // shown per node; tail folds to "other"
    public const ulong LargeFileBytes = 200_000_000; // a single file 200 MB or larger surfaces in the list
    public const int MaxLarge = 40;

    /// <summary>
    /// Cloud placeholder attribute bits not named in FileAttributes; files carrying them count as
    /// zero bytes so the scan never triggers a download.
    /// </summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x0004_0000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x0040_0000;

    /// <summary>Walk one level down from home in parallel, then build the tree.</summary>
    public static Result? Scan(string home, ScanCounters counters)
    {
        var large = new List<LargeFile>();
        var top = new List<DiskNode>();
        var gate = new object();

        var homeDir = new DirectoryInfo(home);
        IEnumerable<FileSystemInfo> firstLevel;
        // Materialised with ToList so an unreadable home folder fails here and returns null
        // instead of throwing inside the parallel loop.
        try { firstLevel = homeDir.EnumerateFileSystemInfos().ToList(); }
        catch (Exception) { return null; }

        // Each first-level entry is walked sequentially below; only the top level runs in
        // parallel, so the shared lists are guarded by gate.
        Parallel.ForEach(firstLevel,
            new ParallelOptions { MaxDegreeOfParallelism = 4 },
            entry =>
            {
                if (counters.IsCancelled) return;
                var node = Visit(entry, 1, large, gate, counters);
                if (node == null) return;
                lock (gate) top.Add(node);
            });

        // A cancelled scan returns null rather than a partial tree with misleading totals.
        if (counters.IsCancelled) return null;

        var tree = top.OrderByDescending(n => n.Size).ToList();
        // Prune the level-zero list too, so the root's Children always sum to its Size.
        tree = Prune(tree, 0);
        // Summed from the unpruned list; equals the pruned sum because Prune folds the tail into
        // "other" instead of dropping it.
        var rootSize = top.Aggregate(0UL, (sum, n) => sum + n.Size);
        var bigFiles = large.OrderByDescending(f => f.Bytes).Take(MaxLarge).ToList();
        return new Result(new DiskNode("Home", rootSize, true, 0, tree), bigFiles);
    }

    private static bool IsPlaceholder(FileAttributes a)
    {
        return (a & (FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0
            || (a & RecallOnDataAccess) != 0
            || (a & RecallOnOpen) != 0;
    }

    private static DiskNode? Visit(FileSystemInfo entry, int depth,
        List<LargeFile> large, object gate, ScanCounters counters)
    {
        FileAttributes attrs;
        // An entry that vanished or denies access is skipped entirely.
        try { attrs = entry.Attributes; } catch (Exception) { return null; }

        if (entry is DirectoryInfo dir)
        {
            if ((attrs & FileAttributes.ReparsePoint) != 0) return null; // never descend a junction / symlink
            // Only shallow folders are reported as progress, to keep SetCurrent calls few on deep
            // trees.
            if (depth <= 3) counters.SetCurrent(dir.FullName);
            return Walk(dir, depth, large, gate, counters);
        }
        if (entry is not FileInfo file) return null;

        ulong size = 0;
        if (!IsPlaceholder(attrs))
        {
            // Length is clamped at zero before the ulong cast so a negative value cannot wrap to a
            // huge size.
            try { size = (ulong)Math.Max(file.Length, 0); } catch (Exception) { size = 0; }
        }

        counters.Add(1, size);
        if (size >= LargeFileBytes)
            lock (gate) large.Add(new LargeFile(file.FullName, size));

        return new DiskNode(file.Name, size, false, 0, null);
    }

    private static DiskNode Walk(DirectoryInfo dir, int depth,
        List<LargeFile> large, object gate, ScanCounters counters)
    {
        var kids = new List<DiskNode>();
        try
        {
            foreach (var entry in dir.EnumerateFileSystemInfos())
            {
                if (counters.IsCancelled) break;
                var node = Visit(entry, depth + 1, large, gate, counters);
                if (node != null) kids.Add(node);
            }
        }
        catch (Exception) { /* a folder that throws mid-scan just contributes what it found */ }

        // The folder's size is the sum of what was actually read, so a folder that failed partway
        // reports only its readable part.
        var total = kids.Aggregate(0UL, (sum, n) => sum + n.Size);
        var ordered = kids.OrderByDescending(n => n.Size).ToList();
        return new DiskNode(dir.Name, total, true, 0, Prune(ordered, depth));
    }

    /// <summary>
    /// Cap children to MaxChildren and MinNode, folding the remainder into one
    /// "other" node. At the depth limit every node keeps just its total.
    /// </summary>
    public static List<DiskNode> Prune(List<DiskNode> children, int depth)
    {
        // At MaxDepth the children collapse into one "other" node carrying their count; an empty
        // folder yields no node at all.
        if (depth >= MaxDepth)
        {
            if (children.Count == 0) return new List<DiskNode>();
            return new List<DiskNode>
            {
                new DiskNode("", children.Aggregate(0UL, (s, n) => s + n.Size), false, children.Count, null)
            };
        }

        var limit = 0;
        foreach (var n in children.Take(MaxChildren))
        {
            // Children arrive sorted by size descending, so the first one under MinNode ends the
            // kept run. Example: sizes 80 MB, 60 MB, 10 MB keep two and fold 10 MB into "other".
            if (n.Size < MinNode) break;
            limit++;
        }

        var kept = children.Take(limit).ToList();
        var tail = children.Skip(limit).ToList();
        if (tail.Count > 0)
            kept.Add(new DiskNode("", tail.Aggregate(0UL, (s, n) => s + n.Size), false, tail.Count, null));
        return kept;
    }

    /// <summary>
    /// Remove one node by its components (merged "other" nodes never match, so they
    /// are never removed). Sizes above become <c>size − removed</c>, saturating at
    /// 0. Returns the new root and the bytes removed.
    /// </summary>
    public static (DiskNode Node, ulong Removed) Remove(DiskNode node, IReadOnlyList<string> components)
    {
        if (components.Count == 0) return (node, 0);

        var kids = node.Children.ToList();
        // Names match case-insensitively, as paths do on Windows.
        var index = kids.FindIndex(k => !k.IsOther &&
            string.Equals(k.Name, components[0], StringComparison.OrdinalIgnoreCase));
        if (index < 0) return (node, 0);

        ulong removed;
        if (components.Count == 1)
        {
            removed = kids[index].Size;
            kids.RemoveAt(index);
        }
        else
        {
            var (sub, got) = Remove(kids[index], components.Skip(1).ToList());
            kids[index] = sub;
            removed = got;
        }

        // Saturating subtraction guards against a parent whose Size is already smaller than the
        // removed amount.
        return (node with { Size = node.Size > removed ? node.Size - removed : 0, Kids = kids }, removed);
    }

    public sealed record Result(DiskNode Root, IReadOnlyList<LargeFile> Large);
}
