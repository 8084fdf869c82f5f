namespace Ballast.Core;

/// <summary>
/// A chunk of recorded memory trouble. Built once when pressure is about to clear, not updated as it
/// happens — so "what was running" answers for that moment rather than for whatever has been closed
/// since, and keeping it costs one small heap object however long the machine stays tight.
/// </summary>
public sealed record PressureEpisode
{
    public DateTime Start { get; init; }
    public DateTime? End { get; init; }

    public Pressure Peak { get; init; }
    public double PeakUsedFraction { get; init; }

    /// <summary>Largest memory holders at the worst moment. Empty on Mac/Linux, and on a simulated episode.</summary>
    public IReadOnlyList<Culprit> Culprits { get; init; } = Array.Empty<Culprit>();

    /// <summary>Lets a restored episode keep counting up through another sleep cycle.</summary>
    public DateTime? LastSeen { get; init; }

    /// <summary>
    /// Relies on Pressure ordering, with Critical the highest value.
    /// </summary>
    public bool IsCritical => Peak >= Pressure.Critical;

    /// <summary>
    /// An open episode, with no End, is measured up to the caller's clock.
    /// </summary>
    public TimeSpan Duration(DateTime now) => (End ?? now) - Start;

    /// <summary>
    /// Record equality would compare the Culprits list by reference, so the items are compared one
    /// by one here.
    /// </summary>
    public bool SameAs(PressureEpisode other) =>
        Start == other.Start && End == other.End && Peak == other.Peak &&
        PeakUsedFraction.Equals(other.PeakUsedFraction) && LastSeen == other.LastSeen &&
        Culprits.SequenceEqual(other.Culprits);
}
