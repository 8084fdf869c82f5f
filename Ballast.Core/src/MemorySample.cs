namespace Ballast.Core;

/// <summary>
/// A single reading of system memory. Architecture-independent — on Linux we fold the reclaimable
/// regions into the same fields Windows fills directly, so Pressure never needs an OS check.
/// </summary>
public sealed record MemorySample
{
    /// <summary>
    /// Pressure goes critical when under 5 % of RAM is available, and warns under 12 %.
    /// </summary>
    public const double WarningAvailable = 0.12, CriticalAvailable = 0.05;
    /// <summary>
    /// Commit counts against the commit limit, so 95 % of the limit is critical and 85 % warns.
    /// </summary>
    public const double WarningCommit    = 0.85, CriticalCommit    = 0.95;

    public ulong TotalBytes { get; init; }

    /// <summary>Windows: AvailableBytes. Linux: MemAvailable.</summary>
    public ulong AvailableBytes { get; init; }

    public ulong CommitBytes { get; init; }
    public ulong CommitLimitBytes { get; init; }
    public ulong CachedBytes { get; init; }
    public ulong KernelBytes { get; init; }
    public ulong CompressedBytes { get; init; }

    public bool LowMemorySignaled { get; init; }

    /// <summary>
    /// Total − Available. Equals the Windows Task Manager number.
    /// </summary>
    public ulong UsedBytes => TotalBytes <= AvailableBytes ? 0 : TotalBytes - AvailableBytes;

    /// <summary>
    /// What running programs alone account for — with kernel memory and the compressed store
    /// taken out. Task Manager's Used/In-use still counts both of those.
    /// </summary>
    public ulong AppBytes
    {
        get
        {
            ulong overhead = KernelBytes + CompressedBytes;
            // Clamped at zero because the overhead can exceed the used figure, and subtracting
            // would wrap the ulong.
            return UsedBytes <= overhead ? 0 : UsedBytes - overhead;
        }
    }

    /// <summary>
    /// Cache as seen by Task Manager's Cached/Standby figure. Capped at <see cref="AvailableBytes"/>:
    /// unlike RAM standby, page cache shares Available rather than adding to it.
    /// </summary>
    public ulong VisibleCachedBytes => Math.Min(CachedBytes, AvailableBytes);

    /// <summary>
    /// A zero total or zero limit yields 0 rather than NaN, which would slip past every threshold
    /// comparison.
    /// </summary>
    public double UsedFraction      => TotalBytes       == 0 ? 0 : (double)UsedBytes / TotalBytes;
    public double CommitFraction    => CommitLimitBytes == 0 ? 0 : (double)CommitBytes / CommitLimitBytes;
    /// <summary>
    /// Reads as fully available when the total is unknown, so an empty sample can never trigger a
    /// threshold.
    /// </summary>
    public double AvailableFraction => TotalBytes       == 0 ? 1 : (double)AvailableBytes / TotalBytes;

    public Pressure Pressure
    {
        get
        {
            // An empty sample, such as a failed read, is graded Normal before any fraction or flag
            // is consulted.
            if (TotalBytes == 0) return Pressure.Normal;
            // The low-memory signal alone forces Critical whatever the fractions say. Example: 3
            // GB available of 64 GB is 4.7 %, which is Critical.
            if (LowMemorySignaled || AvailableFraction < CriticalAvailable || CommitFraction >= CriticalCommit)
                return Pressure.Critical;
            if (AvailableFraction < WarningAvailable || CommitFraction >= WarningCommit)
                return Pressure.Warning;
            return Pressure.Normal;
        }
    }
}

public sealed record DiskSample(ulong TotalBytes, ulong AvailableBytes)
{
    /// <summary>
    /// Clamped like UsedBytes so a reading with more available than total yields zero instead of a
    /// wrapped ulong.
    /// </summary>
    public ulong UsedBytes => TotalBytes <= AvailableBytes ? 0 : TotalBytes - AvailableBytes;
}
