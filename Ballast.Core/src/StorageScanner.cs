/*
 * Finds reclaimable storage by turning each CleanupTarget into path candidates according to its
 * shape, then measuring and rating each candidate and reporting it as a CleanupItem through
 * callbacks. ScanAsync first works on a pool thread. It takes one snapshot of live directories,
 * running processes and project activity into a Context. It walks each search root once and
 * expands every target into candidates, some of which read that walk's hits. It keeps the
 * best-ranked candidate per path and reduces nested ones to the outermost. The candidates are then
 * measured four at a time, and each one passes a size floor, the DeletionGuard and hold checks
 * before it is reported.
 */
namespace Ballast.Core;

/// <summary>
/// Finds reclaimable caches, build outputs and emulator data, sizes them and rates how safe
/// they are to remove. Project caches are found by searching for their folder names.
/// </summary>
public sealed class StorageScanner(KnownFolders folders, IStorageProbe probe)
{
    private readonly KnownFolders folders = folders;
    private readonly IStorageProbe probe = probe;

    /// <summary>Findings smaller than this are noise, not reclaimable storage.</summary>
    private const ulong MinimumSize = 1UL * 1024 * 1024;

    /// <summary>
    /// The guard is always built from the target list with dependencies included, whatever
    /// includeDependencies a scan later passes, and it checks links through the same probe as
    /// discovery.
    /// </summary>
    private readonly DeletionGuard _guard = new(folders.Home, CleanupTarget.All(folders, true), probe.IsLink);

    /// <summary>
    /// During sizing, onProgress and onItems are called from up to four pool threads at once, so
    /// callers must cope with concurrent calls. Each onItems call carries one item, in finish order
    /// rather than candidate order.
    /// </summary>
    public async Task ScanAsync(
        bool includeDependencies,
        Action<ScanProgress> onProgress,
        Action<IReadOnlyList<CleanupItem>> onItems,
        CancellationToken ct,
        double activeProjectDays = 10)
    {
        IReadOnlyList<CleanupTarget> targets = CleanupTarget.All(folders, includeDependencies);
        // The 0 of 1 counts only stand in until the candidate count is known after discovery.
        onProgress(new ScanProgress("Hunting for build caches", 0, 1));

        var (context, candidates) = await Task.Run(() =>
        {
            var ctx = new Context(
                probe.LiveDirectories(),
                probe.Running(),
                new ProjectActivity(folders.Home, activeProjectDays, DateTime.UtcNow));
            // The searches must finish before Expand runs, because Search-shaped targets only read
            // their hits from this dictionary.
            Dictionary<string, List<string>> matches = RunSearches(targets, ct);
            onProgress(new ScanProgress("Checking emulators", 0, 1));
            // The same folder can turn up through more than one target; only the highest
            // ranked finding per path is kept, and nested findings are then reduced to the
            // outermost ones.
            IReadOnlyList<Candidate> list = ScanPlanning.Outermost(
                Dedupe(targets.SelectMany(t => Expand(t, matches, ctx))),
                c => c.Path,
                c => RiskInfo.IsSelectable(c.EffectiveRisk));
            return (ctx, list);
        }, ct).ConfigureAwait(false);

        // The total counts every candidate, including those Measure later drops, so progress still
        // reaches total/total when fewer items are reported.
        int total = candidates.Count;
        int completed = 0;
        onProgress(new ScanProgress("Sizing things up", 0, total));

        var parallel = new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct };
        await Parallel.ForEachAsync(candidates, parallel, (candidate, token) =>
        {
            // A null result means the candidate fell below MinimumSize or its file could not be
            // read; it still counts towards progress.
            CleanupItem? measured = Measure(candidate, context, token);
            // Interlocked keeps the count exact under parallel bodies, but the onProgress calls
            // that carry these numbers may still arrive out of order.
            int done = Interlocked.Increment(ref completed);
            onProgress(new ScanProgress("Sizing things up", done, total));
            if (measured is not null)
            {
                onItems([measured]);
            }
            return ValueTask.CompletedTask;
        }).ConfigureAwait(false);

        onProgress(new ScanProgress("Done", total, total));
    }

    /// <summary>
    /// When a folder turns up more than once, the entry with the higher rank is kept: risk
    /// counts first, then how specifically the target's shape describes the folder.
    /// </summary>
    private static List<Candidate> Dedupe(IEnumerable<Candidate> candidates)
    {
        // Paths are compared case-insensitively, so two spellings that differ only in case count
        // as one folder.
        var byPath = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        foreach (Candidate candidate in candidates)
        {
            // Only a strictly higher rank replaces the entry. On a tie the first candidate seen
            // wins, which follows the order of the target list.
            if (!byPath.TryGetValue(candidate.Path, out Candidate existing)
                || Rank(candidate) > Rank(existing))
            {
                byPath[candidate.Path] = candidate;
            }
        }
        return [.. byPath.Values];
    }

    private static int Rank(Candidate candidate)
    {
        int informative = candidate.Target.Shape switch
        {
            ShapeKind.Inventory => 5,
            ShapeKind.Directory or ShapeKind.Contents or ShapeKind.RecycleBin or ShapeKind.File => 4,
            ShapeKind.Nested => 3,
            ShapeKind.Search => 2,
            _ => 1
        };
        // Every shape weight is below 10, so any higher risk value outranks any shape. For
        // example, risk 2 with Search scores 22 and beats risk 1 with Inventory at 15; the shape
        // only decides between equal risks.
        return (int)candidate.EffectiveRisk * 10 + informative;
    }

    /// <summary>
    /// Search-shaped targets that share a root share one walk of that root, and each folder is
    /// tested against every name asked for there.
    /// </summary>
    private Dictionary<string, List<string>> RunSearches(IReadOnlyList<CleanupTarget> targets, CancellationToken ct)
    {
        // Searches only merge when they cover the same root.
        var patternsByRoot = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // A root shared by several targets is walked to the deepest MaxDepth among them;
        // SearchCandidates reapplies each target's own limit afterwards.
        var depthByRoot = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (CleanupTarget target in targets.Where(t => t.Shape == ShapeKind.Search))
        {
            // Roots are normalized here and in SearchCandidates alike, so the PatternKey lookups
            // on both sides line up.
            string root = WinPath.Normalize(target.Path);
            if (!patternsByRoot.TryGetValue(root, out HashSet<string>? names))
            {
                names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                patternsByRoot[root] = names;
            }
            names.UnionWith(target.SearchNames);
            depthByRoot[root] = Math.Max(depthByRoot.GetValueOrDefault(root), target.MaxDepth);
        }

        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach ((string root, HashSet<string> names) in patternsByRoot)
        {
            foreach (string match in Search(root, names, depthByRoot[root], ct))
            {
                // Classify reports which requested name a match answers to; a null result drops
                // the match.
                string? name = ScanPlanning.Classify(match, names);
                if (name is null)
                {
                    continue;
                }
                // Keying by root as well as name keeps the same folder name searched under two
                // roots in separate lists.
                string key = ScanPlanning.PatternKey(root, name);
                if (!result.TryGetValue(key, out List<string>? hits))
                {
                    hits = [];
                    result[key] = hits;
                }
                hits.Add(match);
            }
        }
        return result;
    }

    /// <summary>Depth-limited search for project caches, without diving into them once found.
    /// Only the names the targets actually asked for are looked for.</summary>
    private List<string> Search(string root, IReadOnlyCollection<string> patterns, int maxDepth, CancellationToken ct)
    {
        var results = new List<string>();
        // An empty name set or a missing root gives an empty list without walking anything.
        if (patterns.Count == 0 || !Directory.Exists(root))
        {
            return results;
        }
        // Only the walk from home skips the user's own top-level folders; a search started
        // anywhere else asked for them on purpose.
        bool userFolder = WinPath.SameAs(root, folders.Home);
        // When node_modules is not among the names, those folders are skipped instead of walked.
        bool skipModules = !patterns.Contains("node_modules");
        // The walk is breadth-first, and the root itself has depth 0.
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((root, 0));

        while (queue.Count > 0)
        {
            // Cancellation is checked once per folder, and the thrown exception ends the whole
            // discovery task.
            ct.ThrowIfCancellationRequested();
            (string path, int depth) = queue.Dequeue();

            List<string> children;
            try
            {
                // The listing is copied inside the try, so errors raised while enumerating are
                // caught as well as errors on opening.
                children = [.. Directory.EnumerateDirectories(path, "*", DirectoryMeasure.Shallow)];
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder is skipped and the walk goes on with the rest of the queue.
                continue;
            }

            foreach (string child in children)
            {
                string name = WinPath.Leaf(child);
                // Depth 0 means the direct children of home; deeper folders with these names are
                // still walked.
                if (userFolder && depth == 0
                    && (SkipAtTop.Contains(name) || name.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                if (AlwaysSkipped.Contains(name))
                {
                    continue;
                }
                if (skipModules && name.Equals("node_modules", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A match is recorded and not queued, so nothing inside a found cache is ever
                // reported separately.
                if (ScanPlanning.Classify(child, patterns) is not null)
                {
                    results.Add(child);
                    // Don't descend into a cache we are about to report.
                }
                else if (depth + 1 < maxDepth)
                {
                    // With maxDepth 3, folders one, two and three levels below the root are
                    // examined, but only the first two levels are opened. A maxDepth of 0 or 1
                    // examines only the root's direct children.
                    queue.Enqueue((child, depth + 1));
                }
            }
        }
        return results;
    }

    private List<Candidate> Expand(CleanupTarget target, Dictionary<string, List<string>> matches, Context context)
    {
        switch (target.Shape)
        {
            case ShapeKind.RecycleBin:
                // The recycle bin is always offered without any existence check; its size is
                // settled in Measure.
                return [new Candidate(target.Path, target)];
            case ShapeKind.Directory:
            case ShapeKind.Contents:
                // A linked folder is not offered, so it is neither sized nor removed through the
                // link.
                if (!Directory.Exists(target.Path) || probe.IsLink(target.Path))
                {
                    return [];
                }
                return [new Candidate(target.Path, target)];
            case ShapeKind.File:
                if (!File.Exists(target.Path) || probe.IsLink(target.Path))
                {
                    return [];
                }
                return [new Candidate(target.Path, target) { IsFile = true }];
            case ShapeKind.Children:
                // Each subfolder not named in ExcludedChildren becomes its own candidate, titled
                // by its folder name.
                return
                [
                    .. Subfolders(target.Path)
                        .Where(child => !target.ExcludedChildren.Contains(WinPath.Leaf(child)))
                        .Select(child => new Candidate(child, target) { Title = WinPath.Leaf(child) })
                ];
            case ShapeKind.Nested:
                return
                [
                    .. NestedPaths(target.Path, target.NestedDepth, target.NestedLeaf)
                        .Select(path => new Candidate(path, target) { Title = NestedTitle(path, target.Path, target.NestedLeaf) })
                ];
            case ShapeKind.Search:
                return SearchCandidates(target, matches, context);
            case ShapeKind.Inventory:
                // An inventory kind without a handler yields no candidates.
                return target.Inventory switch
                {
                    InventoryKind.AndroidVirtualDevices => VirtualDevices(target, context),
                    InventoryKind.AndroidSystemImages => SystemImages(target),
                    _ => []
                };
            default:
                return [];
        }
    }

    private static List<Candidate> SearchCandidates(
        CleanupTarget target,
        Dictionary<string, List<string>> matches,
        Context context)
    {
        var result = new List<Candidate>();
        string root = WinPath.Normalize(target.Path);
        // A match's depth is its component count minus the root's, so a direct child of the root
        // has depth 1.
        int rootDepth = WinPath.Components(root).Length;
        foreach (string name in target.SearchNames)
        {
            if (!matches.TryGetValue(ScanPlanning.PatternKey(root, name), out List<string>? hits))
            {
                continue;
            }
            foreach (string match in hits)
            {
                // The shared walk went to the deepest limit of any target on this root. For
                // example, with MaxDepth 2, a match five components deep under a three-component
                // root has depth 2 and is kept, and one six components deep has depth 3 and is
                // skipped.
                if (WinPath.Components(match).Length - rootDepth > target.MaxDepth)
                {
                    continue;
                }
                // The required file must sit in the match's parent folder, beside the match rather
                // than inside it.
                if (target.RequiredSibling is string sibling &&
                    !File.Exists(WinPath.Join(WinPath.Parent(match), sibling)))
                {
                    continue;
                }
                var candidate = new Candidate(match, target);
                if (target.GuardAgainstLiveProjects)
                {
                    // Only guarded targets look up the owning project; Measure ignores ProjectRoot
                    // for the others anyway.
                    candidate = candidate with { ProjectRoot = context.Activity.Root(match) };
                }
                if (target.HeldByOwningApp)
                {
                    // The first folder under the root names the owning app. For
                    // root\App\Cache\Data, sub is [App, Cache, Data], and the title becomes "App ·
                    // Cache\Data". A match equal to the root gets no hold patterns.
                    string[] sub = WinPath.RelativeComponents(match, root);
                    if (sub.Length > 0)
                    {
                        candidate = candidate with
                        {
                            HoldPatterns = RunningProcesses.AppPatterns(sub[0]),
                            Title = sub[0] + " · " + string.Join("\\", sub.Skip(1))
                        };
                    }
                }
                result.Add(candidate);
            }
        }
        return result;
    }

    private static List<string> Subfolders(string path)
    {
        try
        {
            // A missing or unreadable folder counts as having no subfolders.
            return Directory.Exists(path) ? [.. Directory.EnumerateDirectories(path, "*", DirectoryMeasure.Shallow)] : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static List<string> NestedPaths(string basePath, int depth, string? leaf)
    {
        // At least one level is always walked.
        int steps = Math.Max(depth, 1);
        var paths = new List<string> { basePath };
        // Each pass replaces the list with the children of the previous level, so only paths
        // exactly steps levels down are returned.
        for (int level = 1; level <= steps; level++)
        {
            var next = new List<string>();
            foreach (string path in paths)
            {
                foreach (string child in Subfolders(path))
                {
                    string name = WinPath.Leaf(child);
                    if (name.StartsWith('.'))
                    {
                        continue;
                    }
                    // A leaf name is only the answer once it has been reached. Anywhere above
                    // that, every folder is on the way and has to be kept to have a way through.
                    if (level == depth && leaf is not null &&
                        !name.Equals(leaf, StringComparison.OrdinalIgnoreCase))
                    {
                        // With depth 2 and leaf "cache", every visible folder is kept at level 1,
                        // while only folders named cache are kept at level 2.
                        continue;
                    }
                    next.Add(child);
                }
            }
            paths = next;
        }
        return paths;
    }

    private static string NestedTitle(string path, string basePath, string? leaf)
    {
        string[] relative = WinPath.RelativeComponents(path, basePath);
        // With a leaf, the leaf itself is dropped, so relative [a, b, cache] gives "a · b";
        // without a leaf, the last two components are shown.
        string[] shown = leaf is null || relative.Length == 0 ? relative : relative[..^1];
        return string.Join(" · ", shown.TakeLast(2));
    }

    /// <summary>
    /// An installed emulator's reason names the system image it runs, when that is known.
    /// </summary>
    private static List<Candidate> VirtualDevices(CleanupTarget target, Context context) => [.. DeviceInventory.VirtualDevices(target.Path).Select(device => new Candidate(device.Folder, target)
        {
            Title = DeviceInventory.DisplayName(device.Name),
            Category = "Android emulator",
            Action = CleanupAction.AndroidVirtualDevice,
            Companion = device.Ini,
            HeldBy = context.Running.IsEmulatorRunning(device.Name) ? "Emulator" : null,
            Reason = device.SystemImage is { } image
                ? $"Emulator with its installed apps and data. Runs {DeviceInventory.ImageTitle(image)}."
                : null
        })];

    private List<Candidate> SystemImages(CleanupTarget target)
    {
        // Image paths are relative to the SDK folder, which is the parent of the target path, and
        // are joined back onto it below.
        string sdk = WinPath.Parent(target.Path);
        IReadOnlyList<string> images = DeviceInventory.SystemImages(sdk);
        // Users are read from the known AVD folder rather than from the target, so an image counts
        // as used if any installed device there refers to it.
        Dictionary<string, List<string>> users = DeviceInventory.ImageUsers(
            images, DeviceInventory.VirtualDevices(folders.AndroidAvd));

        return
        [
            .. images.Select(image =>
            {
                var candidate = new Candidate(WinPath.Join(sdk, image), target)
                {
                    Title = DeviceInventory.ImageTitle(image)
                };
                // An image in use is only reported and names its devices. An unused one gets
                // DormantAfterDays 0, so it counts as dormant at once.
                return users.TryGetValue(image, out List<string>? owners)
                    ? candidate with
                    {
                        Risk = Risk.ReportOnly,
                        Reason = "Used by " + DeviceInventory.Names(owners.Select(DeviceInventory.DisplayName).ToList()) + "."
                    }
                    : candidate with
                    {
                        DormantAfterDays = 0,
                        Reason = "No emulator uses it. Android Studio can download it again."
                    };
            })
        ];
    }

    private CleanupItem? Measure(Candidate candidate, Context context, CancellationToken ct)
    {
        CleanupTarget target = candidate.Target;
        ulong size;
        DateTime? lastTouched;
        switch (target.Shape)
        {
            case ShapeKind.RecycleBin:
                // An unknown bin size becomes 0, which falls below MinimumSize and drops the bin
                // from the results.
                size = probe.RecycleBinSize() ?? 0;
                lastTouched = null;
                break;
            case ShapeKind.Contents:
                List<ContentEntry> entries = [.. DirectoryMeasure.ContentsOlderThan(
                    candidate.Path, target.MinimumAge ?? TimeSpan.Zero, DateTime.UtcNow, ct)];
                size = entries.Aggregate(0UL, (sum, e) => sum + e.SizeBytes);
                // Last touched is the newest of the counted entries, or null if none qualify.
                lastTouched = entries.Count is 0 ? null : entries.Max(e => e.LastTouchedUtc);
                break;
            case ShapeKind.File:
                try
                {
                    var info = new FileInfo(candidate.Path);
                    // The length is clamped at zero before the unsigned cast.
                    size = info.Exists ? (ulong)Math.Max(info.Length, 0) : 0;
                    lastTouched = info.Exists ? info.LastWriteTimeUtc : null;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A file that cannot be read is dropped rather than reported with a guessed
                    // size.
                    return null;
                }
                break;
            default:
                size = DirectoryMeasure.Size(candidate.Path, ct);
                lastTouched = DirectoryMeasure.LastTouched(candidate.Path);
                break;
        }

        // MinimumSize is 1,048,576 bytes. A folder of 1,048,575 bytes is dropped, and one of
        // exactly 1 MiB is kept.
        if (size < MinimumSize)
        {
            return null;
        }

        Risk risk = candidate.EffectiveRisk;
        // A reason set on the candidate, such as an emulator or image reason, overrides the
        // target's general reason.
        string? reason = candidate.Reason ?? target.Reason;

        // The recycle bin is not checked by the guard.
        if (target.Shape is not ShapeKind.RecycleBin)
        {
            (risk, reason) = _guard.Offer(risk, reason, candidate.Path);
        }

        // Unguarded targets never carry a project root, even if one was set on the candidate.
        string? projectRoot = target.GuardAgainstLiveProjects ? candidate.ProjectRoot : null;
        // Patterns taken from the owning app replace the target's HeldWhileRunning list rather
        // than adding to it.
        IReadOnlyList<string> holdProcesses = candidate.HoldPatterns.Count > 0
            ? candidate.HoldPatterns
            : target.HeldWhileRunning;
        // The first holder found wins: the candidate's own HeldBy, as for a running emulator, then
        // a live project, then a matching running process.
        string? heldBy = candidate.HeldBy
            ?? (projectRoot is not null ? LiveProjects.Holder(projectRoot, context.Live) : null)
            ?? context.Running.Holder(holdProcesses);

        return new CleanupItem
        {
            Path = candidate.Path,
            Title = candidate.Title ?? DisplayTitle(candidate),
            Category = candidate.Category ?? target.Category,
            Risk = risk,
            Reason = reason,
            SizeBytes = size,
            HeldBy = heldBy,
            LastTouched = lastTouched,
            ProjectRoot = projectRoot,
            ProjectActive = projectRoot is null ? null : context.Activity.IsActive(projectRoot),
            MinimumAge = target.MinimumAge,
            DormantAfterDays = candidate.DormantAfterDays ?? target.DormantAfterDays,
            HoldPatterns = holdProcesses,
            Group = target.Group,
            Action = candidate.Action,
            Companion = candidate.Companion,
            Note = Note(candidate),
            IsFile = candidate.IsFile
        };
    }

    /// <summary>A node_modules folder that holds a pnpm store link folder says so, since
    /// removing it can free less space than its measured size.</summary>
    private static string? Note(Candidate candidate)
    {
        // Only the folder's name and a .pnpm subfolder are checked; nothing is measured for the
        // note.
        return WinPath.Leaf(candidate.Path).Equals("node_modules", StringComparison.OrdinalIgnoreCase)
               && Directory.Exists(WinPath.Join(candidate.Path, ".pnpm"))
            ? "Mostly linked from the pnpm store, so the space you get back can be a lot smaller."
            : null;
    }

    private string DisplayTitle(Candidate candidate)
    {
        switch (candidate.Target.Shape)
        {
            case ShapeKind.Children:
            case ShapeKind.Nested:
                return WinPath.Leaf(candidate.Path);
            case ShapeKind.Search:
                // Without a project root, the parent stands in. Then C:\x\y\node_modules is titled
                // "project · node_modules".
                string projectRoot = candidate.ProjectRoot ?? WinPath.Parent(candidate.Path);
                string subPath = string.Join("\\", WinPath.RelativeComponents(candidate.Path, projectRoot));
                return ProjectLabel(candidate.ProjectRoot) + " · " + subPath;
            default:
                return candidate.Target.Title;
        }
    }

    private string ProjectLabel(string? projectRoot)
    {
        if (projectRoot is null)
        {
            return "project";
        }
        // A project under home is labelled relative to home, so home\code\app gives "code/app".
        // Other projects use the last two components of their full path.
        string[] parts = WinPath.IsInside(projectRoot, folders.Home)
            ? WinPath.RelativeComponents(projectRoot, folders.Home)
            : WinPath.Components(projectRoot);
        return parts.Length > 0 ? string.Join("/", parts.TakeLast(2)) : "project";
    }

    /// <summary>
    /// One Context is built per scan and read by all the sizing threads without being changed.
    /// </summary>
    private sealed record Context(
        IReadOnlyDictionary<string, string> Live,
        RunningProcesses Running,
        ProjectActivity Activity);

    /// <summary>
    /// Nullable properties are per-candidate overrides; Measure falls back to the target's value
    /// when they are null.
    /// </summary>
    private sealed record Candidate(string Path, CleanupTarget Target)
    {
        public string? ProjectRoot { get; init; }
        public string? Title { get; init; }
        public string? Category { get; init; }
        public Risk? Risk { get; init; }
        public string? Reason { get; init; }
        public CleanupAction Action { get; init; }
        public string? Companion { get; init; }
        public string? HeldBy { get; init; }
        public double? DormantAfterDays { get; init; }
        public IReadOnlyList<string> HoldPatterns { get; init; } = [];
        public bool IsFile { get; init; }

        public Risk EffectiveRisk => Risk ?? Target.Risk;
    }

    /// <summary>
    /// These names, and any name starting with OneDrive, are skipped only among the direct children
    /// of home during the walk from home.
    /// </summary>
    private static readonly HashSet<string> SkipAtTop = new(StringComparer.OrdinalIgnoreCase)
    {
        "AppData", "Pictures", "Music", "Videos", "Saved Games", "Favorites", "Contacts", "Links",
        "Searches", "Application Data", "Local Settings", "Cookies"
    };

    /// <summary>
    /// These folders are skipped at every depth of every search, even when their names were asked
    /// for.
    /// </summary>
    private static readonly HashSet<string> AlwaysSkipped = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".openai", ".pnpm-store", ".claude", ".codex", ".cursor", ".agents",
        "$Recycle.Bin", "System Volume Information"
    };
}
