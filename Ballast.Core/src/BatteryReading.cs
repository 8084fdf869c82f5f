namespace Ballast.Core;

/// <summary>One sample of the battery.</summary>
public sealed record BatteryReading(
    int Percent,
    bool IsCharging,
    bool IsPluggedIn,
    int? MinutesRemaining = null,
    int? CycleCount = null,
    int? FullChargeMilliwattHours = null,
    int? DesignMilliwattHours = null,
    double? Watts = null,
    double? Volts = null)
{
    /// <summary>Coarser than the two booleans on their own. A full battery on mains and one
    /// ready to be unplugged are different situations, and they're worth naming.</summary>
    public BatteryState State => (IsCharging, IsPluggedIn) switch
    {
        (_, _) when IsPluggedIn && Percent >= 100 => BatteryState.Full,
        (true, _) => BatteryState.Charging,
        (false, true) => BatteryState.PluggedIn,
        _ => BatteryState.OnBattery,
    };

    /// <summary>Capacity left against capacity it was built with. Below 100 or so, it has
    /// only got what it can still do — which no amount of shedding processes changes.</summary>
    public int? HealthPercent =>
        FullChargeMilliwattHours is > 0 and var full && DesignMilliwattHours is > 0 and var design
            ? Math.Min(100, full * 100 / design)
            : null;

    /// <summary>The level past which draining is a matter of swapping it, not fixing it.</summary>
    public bool NeedsService => HealthPercent is < 80;

    /// <summary>Decodes <c>SYSTEM_POWER_STATUS</c>. <c>BatteryFlag</c> is a bit field where
    /// 128 (no battery) wins over everything else; <c>255</c> means the machine couldn't say.
    /// Returning null for either, rather than a zero-percent battery, is what stops machines
    /// without one ever showing a battery line at all.</summary>
    public static BatteryReading? FromPowerStatus(byte acLine, byte flag, byte percent, int lifeSeconds)
    {
        // Bit 128 is checked before anything else so a "no battery" flag wins even when other bits
        // are set; a percent over 100 is treated as unreadable too.
        if ((flag & 128) != 0 || flag == 255 || percent > 100) return null;
        // Remaining time counts only between zero and 100 hours, so 7200 seconds becomes 120
        // minutes while zero or larger values give null.
        return new(
            Percent: percent,
            IsCharging: (flag & 8) != 0,
            IsPluggedIn: acLine == 1,
            MinutesRemaining: lifeSeconds is > 0 and < 360000 ? lifeSeconds / 60 : null);
    }
}
