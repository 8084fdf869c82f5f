namespace Ballast.Core;

/// <summary>What to shed, with the name a person recognises — not the binary's.</summary>
/// <remarks>When <see cref="QuitName"/> is set it also identifies the thing to *restart*: quitting
/// Teams out from under work in progress is how messages get lost, and "put it back afterwards" is
/// part of the advice. System-wide items are marked <see cref="IsSystemWide"/> and deliberately
/// never get a <see cref="RestartPath"/> —
/// Ballast stopping a kernel service can crash the machine back toward Ballast.</remarks>
public sealed record Advice
{
    /// <summary>
    /// Required members must be set at construction; the rest default to zero, false or empty.
    /// </summary>
    public required string Id { get; init; }
    public required string Headline { get; init; }
    public required string Detail { get; init; }
    public Severity Severity { get; init; }
    public AdviceKind Kind { get; init; }

    /// <summary>The application as the operator knows it, when this advice can be acted on by name.</summary>
    public string? QuitName { get; init; }
    /// <summary>
    /// Empty by default rather than null, so IsAppTarget can check Count without a null test.
    /// </summary>
    public IReadOnlyList<ProcessRef> QuitProcesses { get; init; } = [];
    /// <summary>What stopping it actually hands back — the real shrink if it were closed now.</summary>
    public ulong ReclaimBytes { get; init; }
    /// <summary>
    /// Set for targets such as a driver service or the GPU driver, which never carry a RestartPath.
    /// </summary>
    public bool IsSystemWide { get; init; }

    /// <summary>Where to launch it again after it's been shut down, when there's a safe answer.</summary>
    public string? RestartPath { get; init; }

    /// <summary>More ordinary processes than the quit set itself — windows the person still has
    /// open, or live state (a running meeting, an upload) that quitting would kill. This is the
    /// caution behind Apply and the restart, and why a restart never fires unattended after an
    /// <em>automatic</em> close: nobody opted into losing that work.</summary>
    public bool HoldsLiveState { get; init; }

    /// <summary>Eligible to be sent home when the machine crosses into pressure — the queue half
    /// of the same decision, stated as data rather than re-derived from mechanism.</summary>
    public bool IsAppTarget =>
        Kind is AdviceKind.Quit or AdviceKind.Restart &&
        QuitName is not null && QuitProcesses.Count > 0;
}
