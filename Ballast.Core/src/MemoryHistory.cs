namespace Ballast.Core;

public sealed record HistoryPoint(DateTime At, double UsedFraction, Pressure Pressure, double CommitFraction, double? Cpu);

public sealed class MemoryHistory
{
    private readonly List<HistoryPoint> _points = new();

    /// <summary>
    /// Capacity is at least 2, so Span can always be measured once the buffer fills.
    /// </summary>
    public MemoryHistory(int capacity = 240) => Capacity = Math.Max(capacity, 2);

    public int Capacity { get; }
    public IReadOnlyList<HistoryPoint> Points => _points;

    public void Record(HistoryPoint point)
    {
        // The wall clock can step backwards (NTP, manual change, VM resume).
        if (_points.Count > 0 && point.At <= _points[^1].At) return;

        _points.Add(point);
        // Oldest points are trimmed first; with a capacity of 240, the 241st point evicts index 0.
        if (_points.Count > Capacity)
            _points.RemoveRange(0, _points.Count - Capacity);
    }

    /// <summary>Wall-clock span covered. Sample intervals stretch when Ballast is throttled.</summary>
    public TimeSpan Span => _points.Count < 2 ? TimeSpan.Zero : _points[^1].At - _points[0].At;

    public HistoryPoint? Peak => _points.MaxBy(p => p.UsedFraction);

    /// <summary>Fewer than three points, or under 20 seconds of history, is not worth drawing.</summary>
    public bool IsChartable => _points.Count >= 3 && Span.TotalSeconds >= 20;

    /// <summary>
    /// A count above the stored total returns every point, and a count of zero or less returns
    /// none.
    /// </summary>
    public IReadOnlyList<HistoryPoint> Recent(int count) => _points.Skip(Math.Max(_points.Count - count, 0)).ToArray();

    /// <summary>
    /// A window padded by 25 % of the observed spread on each side so the line never touches the edges,
    /// while a flat machine still produces a readable sliver of axis rather than an empty plot.
    /// </summary>
    public static (double min, double max) Range(IReadOnlyList<HistoryPoint> points)
    {
        // No points gives a full 0–1 window.
        double low  = points.Count == 0 ? 0 : points.Min(p => p.UsedFraction);
        double high = points.Count == 0 ? 1 : points.Max(p => p.UsedFraction);

        // Example: spread 0.40–0.60 gives pad 0.05 and a 0.35–0.65 window; a flat line still gets
        // a 0.02 pad.
        double pad = Math.Max((high - low) * 0.25, 0.02);
        double min = Math.Max(low - pad, 0);
        double max = Math.Min(high + pad, 1);

        // Keep at least 20 units of headroom so a 1-unit wiggle doesn't look dramatic.
        if (max - min < 0.2)
        {
            // Recentres on the midpoint, then shifts the window back from 1 so it stays 0.2 wide.
            // Example: 0.95–1.0 becomes 0.8–1.0.
            min = Math.Max((max + min) / 2 - 0.1, 0);
            max = Math.Min(min + 0.2, 1);
            min = max - 0.2;
        }
        return (min, max);
    }
}
