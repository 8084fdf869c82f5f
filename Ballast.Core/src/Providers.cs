namespace Ballast.Core;

/// <summary>One row of what's actually running, as the OS reports it.</summary>
public sealed record RawProcess
{
    public int Pid { get; init; }
    public int ParentPid { get; init; }
    public required string ImageName { get; init; }
    public string? ExecutablePath { get; init; }

    public ulong MemoryBytes { get; init; }
    /// <summary>
    /// Marks a memory reading that is only an estimate of the real figure.
    /// </summary>
    public bool MemoryIsApproximate { get; init; }
    public double CpuPercent { get; init; }
    public int SessionId { get; init; }
    public DateTime StartedAt { get; init; }
}

/// <summary>The one fact about an app's windows that today's process list doesn't give us.</summary>
public readonly record struct WindowPresence(bool HasWindow, bool AllMinimized);
