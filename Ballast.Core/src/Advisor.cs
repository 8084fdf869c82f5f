/*
 * Turns one snapshot of memory, disk, disk forecast and app groups into a ranked list of advice.
 * Advise gathers system-wide items (memory pressure, low free space, a disk forecast) and per-app
 * items, then sorts them all together. The per-app pass filters groups, builds a score by
 * multiplying the group's size in gigabytes, keeps the three highest, and turns each into quit,
 * restart or no-action advice. Each item carries a reason sentence that Sentence builds from the
 * collected clauses. Nothing is stored between calls; every result comes from the input passed in.
 */
namespace Ballast.Core;

/// <summary>Everything that goes into one round of advice.</summary>
public sealed record AdvisorInput
{
    public required MemorySample Memory { get; init; }
    public DiskSample? Disk { get; init; }
    public IReadOnlyList<AppGroup> Groups { get; init; } = [];
    public GrowthTracker Growth { get; init; } = new();

    /// <summary>The last time each app was frontmost, by group id.</summary>
    public IReadOnlyDictionary<string, DateTime> LastActive { get; init; } =
        new Dictionary<string, DateTime>();

    /// <summary>
    /// Null means no scan result, so both disk items ask for a scan and report 0 reclaimable bytes.
    /// </summary>
    public ulong? ReclaimableStorage { get; init; }

    /// <summary>How fast the system drive is filling, and what that means in days.</summary>
    public DiskForecast? DiskForecast { get; init; }
}

/// <summary>
/// Turns raw system state into plain-English advice you can act on.
///
/// The shape of the thing: the only capability Windows gives us to reclaim memory
/// is killing a process, so almost every piece of advice is "quit this app."
/// </summary>
public static class Advisor
{
    private const ulong Gigabyte = 1024UL * 1024 * 1024;
    private const ulong Megabyte = 1024UL * 1024;

    /// <summary>
    /// The sort puts higher Severity first, then system-wide items ahead of per-app ones (true
    /// sorts above false when descending), then larger ReclaimBytes. The clock is passed in so idle
    /// times are measured against a single instant.
    /// </summary>
    public static IReadOnlyList<Advice> Advise(AdvisorInput input, Settings settings, DateTime now)
    {
        var advice = new List<Advice>();
        advice.AddRange(SystemAdvice(input, settings));
        advice.AddRange(ProcessAdvice(input, settings, now));
        return [.. advice
            .OrderByDescending(a => a.Severity)
            .ThenByDescending(a => a.IsSystemWide)
            .ThenByDescending(a => a.ReclaimBytes)];
    }

    private static IEnumerable<Advice> SystemAdvice(AdvisorInput input, Settings settings)
    {
        var mem = input.Memory;
        var pressure = mem.Pressure;

        // This relies on the Pressure ordering, in which every level above Normal counts as
        // pressure.
        if (pressure > Pressure.Normal)
        {
            // The compressed-memory figure is left out of the detail when it is zero.
            var squeezed = mem.CompressedBytes > 0
                ? $"{Fmt.Bytes(mem.CompressedBytes)} squeezed, "
                : "";
            yield return new Advice
            {
                Id = "pressure",
                Headline = pressure == Pressure.Critical
                    ? "Memory is fully cooked"
                    : "Memory is getting cooked",
                Detail =
                    $"{squeezed}{Fmt.Bytes(mem.AvailableBytes)} left and {Fmt.Percent(mem.CommitFraction)} of commit used. " +
                    "Windows is sweating to keep up.",
                Severity = pressure == Pressure.Critical ? Severity.Critical : Severity.Warning,
                IsSystemWide = true,
            };
        }

        var disk = input.Disk;
        // Critical applies once free space reaches half the limit. With a 10 GB limit, 8 GB free
        // gives Warning and 5 GB free gives Critical.
        if (disk is not null && disk.AvailableBytes <= settings.LowDiskBytes)
        {
            var reclaim = input.ReclaimableStorage;
            yield return new Advice
            {
                Id = "disk",
                Headline = $"Only {Fmt.Bytes(disk.AvailableBytes)} free. Disk is down bad",
                Detail = reclaim is { } r
                    ? $"A scan found {Fmt.Bytes(r)} of caches you can clear."
                    : "Run a storage scan to see what can go.",
                Severity = disk.AvailableBytes <= settings.LowDiskBytes / 2
                    ? Severity.Critical : Severity.Warning,
                Kind = AdviceKind.OpenStorage,
                ReclaimBytes = reclaim ?? 0,
                IsSystemWide = true,
            };
        }

        // A full disk hangs Windows worse than a full RAM, and the forecast sees it
        // coming. Skip it when free space has already tripped the warning above.
        if ((disk is null || disk.AvailableBytes > settings.LowDiskBytes)
            && input.DiskForecast is { } forecast
            && forecast.DaysUntilFull is { } days
            && days < 14)
        {
            // For example, 1.2 days reads "about a day" and 6.6 days rounds to "about 7 days".
            // Math.Round rounds halves to even, so 2.5 reads "about 2 days". Under 3 days the item
            // is a Warning, otherwise Info.
            var when = days < 1.5 ? "about a day" : $"about {Math.Round(days):0} days";
            var reclaim = input.ReclaimableStorage;
            yield return new Advice
            {
                Id = "disk-forecast",
                Headline = $"Disk fills up in {when} at this rate",
                Detail = $"You're losing {Fmt.Bytes(forecast.BytesPerDay)} a day. " +
                         (reclaim is { } r ? $"A scan found {Fmt.Bytes(r)} you can clear." : "A storage scan shows what can go."),
                Severity = days < 3 ? Severity.Warning : Severity.Info,
                Kind = AdviceKind.OpenStorage,
                ReclaimBytes = reclaim ?? 0,
                IsSystemWide = true,
            };
        }
    }

    private static IEnumerable<Advice> ProcessAdvice(AdvisorInput input, Settings settings, DateTime now)
    {
        var pressure = input.Memory.Pressure;
        var candidates = new List<(AppGroup group, double score, List<string> why, bool growing, bool holdsLiveState)>();

        foreach (var group in input.Groups)
        {
            if (Grouping.IsEssential(group)) continue;
            if (settings.IsIgnored(group.Name)) continue;
            // Groups of 512 MB or less are never advised on, whatever the other settings say.
            if (group.MemoryBytes <= 512 * Megabyte) continue;

            var growth = input.Growth.GrowthRate(group.Id);
            // A missing growth rate counts as zero, so such a group is "growing" only when the
            // threshold is zero or below.
            var growing = (growth ?? 0) >= settings.GrowthBytesPerSecond;
            var big = group.MemoryBytes >= settings.PerAppThresholdBytes;
            // Under memory pressure, any group of 1 GB or more qualifies even when it is below the
            // per-app threshold.
            var pressured = pressure > Pressure.Normal && group.MemoryBytes >= Gigabyte;
            if (!big && !pressured && !growing) continue;

            // The app you're working in right now shouldn't get flagged on a whim,
            // unless the machine is in real trouble.
            if (group.IsFrontmost && pressure != Pressure.Critical) continue;

            // Score by how much you stand to gain.
            double score = group.MemoryBytes / (double)Gigabyte;
            var why = new List<string>
            {
                $"{Fmt.Bytes(group.MemoryBytes)} across {Fmt.Plural(group.ProcessCount, "process", "processes")}",
            };

            // Only one of the frontmost, idle or never-seen multipliers applies. The later ones
            // stack, so a 3 GB group that is idle and minimized scores 3 × 1.6 × 1.2 = 5.76.
            if (group.IsFrontmost)
            {
                score *= 0.5;
                why.Add("you're on it rn, so save your work first");
            }
            else if (input.LastActive.TryGetValue(group.Id, out var seen))
            {
                var idle = now - seen;
                // A group active more recently than IdleMinutes keeps its score unchanged and gets
                // no idle clause.
                if (idle.TotalMinutes >= settings.IdleMinutes)
                {
                    score *= 1.6;
                    why.Add($"you haven't touched it in {Fmt.Duration(idle)}");
                }
            }
            else if (group.IsRunningApp)
            {
                // This case applies only when the group has no LastActive entry at all.
                score *= 1.4;
                why.Add("you haven't opened it since Ballast started");
            }

            if (group.IsHidden)
            {
                score *= 1.2;
                why.Add("it's sitting minimized");
            }

            if (Grouping.Transient.Contains(group.ProcessName))
            {
                score *= 0.3;
                why.Add("it usually wraps up on its own");
            }

            // A group can be growing with no rate (see the growth check), and then it gets neither
            // the bonus nor the clause.
            if (growing && growth is { } rate)
            {
                score *= 1.5;
                why.Add($"it grew {Fmt.Rate(rate)} for the last {Fmt.Duration(input.Growth.ObservedSpan(group.Id))}");
            }

            // This lowers the score of system-owned groups that are not user apps, with no clause
            // added.
            if (group.IsSystemOwned && !group.IsRunningApp) score *= 0.4;

            // Services can't be quit from here; they have to be stopped where Windows manages them.
            if (!group.CanQuit)
                why.Add("it runs as a Windows service, so stop it from the Services app if you don't need it");

            // Holding live state halves the score and also rules out a restart below.
            var holdsLiveState = Grouping.HoldsLiveState.Contains(group.ProcessName);
            if (holdsLiveState)
            {
                score *= 0.5;
                why.Add("it holds live state, so shut it down from inside instead of force quitting");
            }

            candidates.Add((group, score, why, growing, holdsLiveState));
        }

        // At most three groups are kept. OrderByDescending is stable, so groups with equal scores
        // keep their order from input.Groups.
        foreach (var c in candidates.OrderByDescending(c => c.score).Take(3))
        {
            // A restart is offered only for a quittable running app that is growing and holds no
            // live state. Any other quittable group is told to quit.
            var restart = c.group.IsRunningApp
                       && c.group.CanQuit
                       && c.growing
                       && !c.holdsLiveState;

            // Groups that cannot be quit are still listed, but with AdviceKind.None. RestartPath
            // is set only when a restart is offered.
            yield return new Advice
            {
                Id = $"quit:{c.group.Id}",
                Headline = c.growing
                    ? $"{c.group.Name} keeps growing, kinda sus"
                    : $"{c.group.Name} is hogging RAM",
                Detail = Sentence(c.why) + (c.growing
                    ? ". Restart it and you get that memory back."
                    : "."),
                Severity = c.growing || pressure > Pressure.Normal
                    ? Severity.Warning : Severity.Info,
                Kind = !c.group.CanQuit ? AdviceKind.None
                     : restart ? AdviceKind.Restart
                     : AdviceKind.Quit,
                QuitName = c.group.Name,
                QuitProcesses = c.group.Processes,
                RestartPath = restart ? c.group.ExecutablePath : null,
                ReclaimBytes = c.group.MemoryBytes,
                HoldsLiveState = c.holdsLiveState,
            };
        }
    }

    /// <summary>
    /// Joins the clauses into one phrase: ["a", "b", "c"] gives "a, b and c", one clause is
    /// returned as is, and an empty list gives "". ProcessAdvice always passes at least the size
    /// clause.
    /// </summary>
    internal static string Sentence(IReadOnlyList<string> clauses) =>
        clauses.Count > 1
            ? string.Join(", ", clauses.Take(clauses.Count - 1)) + " and " + clauses[^1]
            : clauses.FirstOrDefault() ?? "";
}
