/*
 * Holds the Battery pane's state, which is rebuilt from one reading per call to Update. Update
 * stores the reading, adds it to a running history, derives the meter segment, the four stat tiles
 * and the busy-app list, then raises a change. The text properties read the stored reading
 * directly, so they match the lists from the same call. A null reading empties the lists and makes
 * Available false.
 */
using Ballast.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Ballast.UI;

public sealed record StatTileItem(string Label, string Value, string Note, Brush Brush);
public sealed record BusyApp(string Name, string CpuText, ImageSource? Icon);

/// <summary>What the Battery pane shows: the pack, what it costs to run, and what to look at first.</summary>
public sealed class BatteryViewModel : Observable
{
    /// <summary>
    /// Kept across every Update, including null readings, so the chart resumes with its earlier
    /// points.
    /// </summary>
    private readonly BatteryHistory _history = new();

    private BatteryReading? _reading;
    private IReadOnlyList<MeterSegment> _segments = Array.Empty<MeterSegment>();
    private IReadOnlyList<StatTileItem> _tiles = Array.Empty<StatTileItem>();
    private IReadOnlyList<BusyApp> _busy = Array.Empty<BusyApp>();

    public bool Available => _reading is not null;

    public string PercentText =>
        _reading is { } r ? $"{r.Percent}%" : "";

    /// <summary>
    /// The Full arm comes first, so a full pack never shows a duration. Minutes of 45 give "45m"
    /// and 135 give "2h 15m". While charging, 135 minutes reads "2h 15m until full", and on battery
    /// it reads "2h 15m left".
    /// </summary>
    public string Caption => _reading is not { } r
        ? ""
        : (r.State, r.MinutesRemaining is { } m ? (m < 60 ? $"{m}m" : $"{m / 60}h {m % 60}m") : null) switch
            {
                (BatteryState.Full, _) => "fully charged",
                (BatteryState.Charging, var d) when d is not null => $"{d} until full",
                (BatteryState.Charging, _) => "charging",
                (BatteryState.PluggedIn, _) => "on power, not charging",
                (_, var d) when d is not null => $"{d} left",
                _ => "on battery",
            };

    public IReadOnlyList<MeterSegment> Segments => _segments;
    public IReadOnlyList<StatTileItem> Tiles => _tiles;
    public IReadOnlyList<BusyApp> Busy => _busy;
    public bool HasBusy => _busy.Count > 0;

    /// <summary>A fresh array each read, so a raised change hands the chart new points to draw.</summary>
    public IReadOnlyList<BatteryHistory.Point> Points => _history.Points.ToArray();
    public bool HasChart => _history.Points.Count > 2;

    /// <summary>
    /// Both capacities must be above zero. 52300 and 57000 mWh read "Holds 52.3 Wh now, 57 Wh when
    /// new."
    /// </summary>
    public string CapacityText =>
        _reading is { FullChargeMilliwattHours: > 0 } r && r.DesignMilliwattHours is > 0 and var design
            ? $"Holds {r.FullChargeMilliwattHours!.Value / 1000.0:0.#} Wh now, {design / 1000.0:0.#} Wh when new."
            : "";

    /// <summary>
    /// Takes a new reading: records it, recolours the meter, rebuilds the tiles,
    /// and lists the five non-essential apps using at least 1% CPU, busiest first.
    /// </summary>
    public void Update(BatteryReading? reading, IReadOnlyList<AppGroup> groups, DateTime now)
    {
        _reading = reading;

        // Only the reading and the derived lists are cleared here; the history is left as it was.
        if (reading is null)
        {
            _segments = Array.Empty<MeterSegment>();
            _tiles = Array.Empty<StatTileItem>();
            _busy = Array.Empty<BusyApp>();
            Raise();
            return;
        }

        _history.Record(reading, now);

        // The warning colours apply only on battery. At 10% or less the meter is critical, from
        // 11% to 20% it warns, and a pack that is plugged in shows positive at any level.
        var meter = reading.State != BatteryState.OnBattery ? Palette.Positive
                  : reading.Percent <= 10 ? Palette.Critical
                  : reading.Percent <= 20 ? Palette.Warning
                  : Palette.AppMemory;
        // There is one segment, filled by the percent as a fraction, so 42% fills 0.42.
        _segments = [new MeterSegment(meter, reading.Percent / 100.0)];

        var charging = reading.State == BatteryState.Charging;
        _tiles =
        [
            new StatTileItem("HEALTH",
                reading.HealthPercent is { } h ? $"{h}%" : "n/a",
                reading.NeedsService ? "Service recommended" : "of original capacity",
                reading.NeedsService ? Palette.Warning : Palette.Neutral),
            new StatTileItem("CYCLES",
                reading.CycleCount?.ToString() ?? "n/a",
                "charge cycles", Palette.Neutral),
            new StatTileItem(charging ? "CHARGING AT" : "POWER DRAW",
                reading.Watts is { } w ? $"{w:0.0} W" : "n/a",
                reading.IsPluggedIn ? "adapter connected" : "on battery",
                Palette.Neutral),
            new StatTileItem("VOLTAGE",
                reading.Volts is { } v ? $"{v:0.00} V" : "n/a",
                "at the pack", Palette.Neutral),
        ];

        // Groups under 1% CPU are dropped before sorting, so the list can be shorter than five or
        // empty.
        _busy = groups
            .Where(g => !Grouping.IsEssential(g) && g.CpuPercent >= 1)
            .OrderByDescending(g => g.CpuPercent)
            .Take(5)
            .Select(g => new BusyApp(g.Name,
                $"{g.CpuPercent:0}% CPU",
                IconCache.For(g.ExecutablePath)))
            .ToList();
        // Raised once after every field is set, so bindings see one consistent state.
        Raise();
    }
}
