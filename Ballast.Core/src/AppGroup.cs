namespace Ballast.Core;

/// <summary>
/// One application as the user sees it, which is usually several processes.
///
/// Grouping answers the question the raw list cannot: how much memory would closing this app
/// actually give back. Everything downstream — the memory dock, the four-second bench, the
/// decision to show the switcher — is about acting on these, never on raw processes.
/// </summary>
public sealed record AppGroup
{
    /// <summary>
    /// Lowercased grouping key, either the executable path or, when no path was readable, the image
    /// name; unique within one Build result.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// The name the user recognises: Chrome rather than chrome.exe, VLC rather than vlc.exe,
    /// for every application that has said so. Most have not, and the process name is then
    /// exactly what the user meant.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Image name without its ".exe"; this is what the Essential set is matched against,
    /// case-insensitively.
    /// </summary>
    public required string ProcessName { get; init; }

    /// <summary>
    /// Where the image lives on disk, which is how a group is recognised: the executable name
    /// inside is renamed with every release, so it cannot be.
    /// </summary>
    public string? ExecutablePath { get; init; }

    /// <summary>
    /// Sorted ascending by pid; the same processes as Processes, in the same order.
    /// </summary>
    public IReadOnlyList<int> Pids { get; init; } = Array.Empty<int>();

    /// <summary>The same processes, by identity. What every acting path reads.</summary>
    public IReadOnlyList<ProcessRef> Processes { get; init; } = Array.Empty<ProcessRef>();

    /// <summary>
    /// Counts pids, so it never differs from Processes.Count for groups made by Build.
    /// </summary>
    public int ProcessCount => Pids.Count;

    /// <summary>Summed working set, honestly labelled as an estimate when it leans on pagefile-backed memory.</summary>
    public ulong MemoryBytes { get; init; }

    /// <summary>
    /// Sum of each member's CPU percent, so a busy multi-process app can exceed any single-process
    /// figure.
    /// </summary>
    public double CpuPercent { get; init; }

    /// <summary>
    /// Memory figures on recent Windows can lean on pagefile-backed accounting, which overstates
    /// what closing the app returns. Surfaced, never hidden.
    /// </summary>
    public bool IsApproximate { get; init; }

    /// <summary>Owned by the system or sitting under the windows directory: never offered for closing.</summary>
    public bool IsSystemOwned { get; init; }

    /// <summary>True for groups backed by a visible window — actual applications the user sees and runs.</summary>
    public bool IsRunningApp { get; init; }

    /// <summary>The application in front right now.</summary>
    public bool IsFrontmost { get; init; }

    /// <summary>Every window minimized.</summary>
    public bool IsHidden { get; init; }

    /// <summary>
    /// Earliest start among the members; when Build saw none earlier than DateTime.MaxValue, the
    /// build time stands in.
    /// </summary>
    public DateTime StartedAt { get; init; }

    /// <summary>
    /// False for the essentials, the system, and the app itself. The transient ids excluded from
    /// reclamation (search host, an installer mid-flight) are outcome-level and live with the
    /// outcome predicates in the app.
    /// </summary>
    public bool CanQuit => ExecutablePath is not null && !IsSystemOwned && !Grouping.IsEssential(this);
}
