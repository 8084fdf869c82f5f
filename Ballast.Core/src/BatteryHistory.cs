namespace Ballast.Core;

/// <summary>
/// A rolling record of battery level for drawing the curve, oldest first, holding at most Capacity
/// points.
/// </summary>
public sealed class BatteryHistory
{
    /// <summary>
    /// At one point a minute at most, 240 points covers at least four hours.
    /// </summary>
    public const int Capacity = 240;

    private readonly List<Point> _points = new();
    public IReadOnlyList<Point> Points => _points;

    public void Record(BatteryReading reading, DateTime at)
    {
        // Not every tick — a minute apart, or the curve is mostly noise around a flat line.
        if (_points.Count > 0 && (at - _points[^1].At).TotalSeconds < 60) return;
        // A reading inside a minute of the last point is dropped rather than merged.
        _points.Add(new(at, reading.Percent, reading.IsCharging));
        // Trims from the front, so only the newest Capacity points survive.
        if (_points.Count > Capacity) _points.RemoveRange(0, _points.Count - Capacity);
    }

    public sealed record Point(DateTime At, int Percent, bool Charging);
}
