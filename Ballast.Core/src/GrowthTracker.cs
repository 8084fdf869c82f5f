namespace Ballast.Core;

/// <summary>
/// Which groups are still growing, measured across samples. A group that's big but flat is a
/// cache someone set up deliberately; one that's climbing is a leak, and that's the only kind of
/// problem the app layer can do anything about.
/// </summary>
public sealed class GrowthTracker
{
    /// <summary>
    /// At most 16 samples per group; older ones fall off the front as new ones arrive.
    /// </summary>
    private const int Window = 16;
    private readonly Dictionary<string, List<(DateTime At, ulong Bytes)>> _samples = new();

    public void Record(IEnumerable<AppGroup> groups, DateTime now)
    {
        // Ids seen in this call; any tracked group not among them is dropped below.
        var live = new HashSet<string>();
        foreach (var group in groups)
        {
            live.Add(group.Id);
            if (!_samples.TryGetValue(group.Id, out var samples))
                _samples[group.Id] = samples = new();

            // Samples are appended in call order, so the newest is always last and the span is
            // last minus first.
            samples.Add((now, group.MemoryBytes));
            if (samples.Count > Window)
                samples.RemoveRange(0, samples.Count - Window);
        }

        // A group that's stopped is forgotten wholesale — its old samples have nothing to
        // compare against once it comes back.
        foreach (var gone in _samples.Keys.Where(k => !live.Contains(k)).ToArray())
            _samples.Remove(gone);
    }

    /// <summary>Bytes a second, over the span the group has actually been observed — null until
    /// there's enough history to say anything, and null when it isn't growing.</summary>
    public double? GrowthRate(string groupId)
    {
        // Six samples is the minimum before a rate is given at all.
        if (!_samples.TryGetValue(groupId, out var samples) || samples.Count < 6)
            return null;

        var span = (samples[^1].At - samples[0].At).TotalSeconds;
        // The samples must also cover more than a minute, so six quick ticks still give null.
        if (span <= 60) return null;

        // Monotonic, not just net: a group that climbs and then hands memory back isn't a leak.
        for (var i = 1; i < samples.Count; i++)
            if (samples[i].Bytes < samples[i - 1].Bytes) return null;

        // Cast to double before subtracting so no ulong arithmetic is done on the difference; for
        // example 100 MB gained over 200 seconds gives 500 KB a second.
        var growth = (double)samples[^1].Bytes - samples[0].Bytes;
        return growth > 0 ? growth / span : null;
    }

    /// <summary>
    /// Zero when the group is unknown or has only one sample.
    /// </summary>
    public TimeSpan ObservedSpan(string groupId) =>
        _samples.TryGetValue(groupId, out var samples) && samples.Count >= 2
            ? samples[^1].At - samples[0].At
            : TimeSpan.Zero;
}
