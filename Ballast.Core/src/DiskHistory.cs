using System;
using System.Collections.Generic;
using System.Linq;

namespace Ballast.Core;

/// <summary>
///     One free-space reading, recorded at most once an hour and kept thirty days.
/// </summary>
public sealed record DiskReading(DateTime At, ulong Available);

/// <summary>
///     Where the free space is going.
/// </summary>
public sealed record DiskForecast(double BytesPerDay, double? DaysUntilFull);

/// <summary>
///     A persisted series of disk-free samples with pruning, and a forecast of how soon the disk
///     fills at the current trend — separated from the native drive reads so it's testable
///     headlessly.
/// </summary>
public sealed class DiskHistory
{
    /// <summary>
    /// Trends below 256 MiB a day are treated as settled and get no days-until-full figure.
    /// </summary>
    const double SettleBytesPerDay = 256d * 1024 * 1024;

    readonly List<DiskReading> _samples;

    public DiskHistory(
        IEnumerable<DiskReading>? samples = null,
        TimeSpan? spacing = null,
        TimeSpan? retention = null)
    {
        _samples = [.. (samples ?? []).OrderBy(s => s.At)];
        Spacing = spacing ?? TimeSpan.FromHours(1);
        Retention = retention ?? TimeSpan.FromDays(30);
    }

    public TimeSpan Spacing { get; }

    public TimeSpan Retention { get; }

    public IReadOnlyList<DiskReading> Samples => _samples;

    /// <summary>Records at most once per <see cref="Spacing" />; returns whether a sample was taken.</summary>
    public bool Record(ulong available, DateTime now)
    {
        // Readings closer than Spacing to the last are dropped, so a burst of calls stores one
        // sample an hour.
        if (_samples.Count > 0 && now - _samples[^1].At < Spacing) return false;
        _samples.Add(new DiskReading(now, available));
        // Pruning runs only when a sample is added, so old readings may linger until the next one.
        _samples.RemoveAll(s => now - s.At > Retention);
        return true;
    }

    /// <summary>
    ///     Least-squares slope over <paramref name="window" />, and the days until free space reaches
    ///     <paramref name="floor" />. Null when it is too soon for the trend to mean anything.
    /// </summary>
    public DiskForecast? Forecast(DateTime now, TimeSpan? window = null, ulong floor = 0)
    {
        var span = window ?? TimeSpan.FromDays(7);
        var recent = _samples.Where(s => now - s.At <= span).ToList();
        // At least four samples spanning 36 hours are needed; fewer give a slope too noisy to
        // forecast from.
        if (recent.Count < 4 || recent[^1].At - recent[0].At < TimeSpan.FromHours(36)) return null;

        var first = recent[0].At;
        // Time is measured in days from the first sample, so the slope comes out in bytes per day.
        var x = recent.Select(s => (s.At - first).TotalDays).ToArray();
        var y = recent.Select(s => (double)s.Available).ToArray();
        var mx = x.Average();
        var my = y.Average();

        double num = 0, den = 0;
        for (var i = 0; i < x.Length; i++)
        {
            num += (x[i] - mx) * (y[i] - my);
            den += (x[i] - mx) * (x[i] - mx);
        }

        // A zero spread in time means every sample shares one instant and no slope exists.
        if (den <= 0) return null;
        var slope = -(num / den); // bytes/day; positive means the disk is filling
        if (slope < SettleBytesPerDay) return new DiskForecast(slope, null);

        var headroom = (double)recent[^1].Available - floor;
        // Headroom runs from the latest reading down to floor; 20 GB left falling 2 GB a day gives
        // 10 days, and a disk already at or below floor gives 0.
        return new DiskForecast(slope, headroom > 0 ? headroom / slope : 0);
    }
}
