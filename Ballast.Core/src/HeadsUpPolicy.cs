namespace Ballast.Core;

/// <summary>
/// Decides when to speak up and when to say nothing — the product's heart.
///
/// Windows's pressure model is deliberately quiet, which is why a machine can be visibly
/// struggling while notification settings look fine. So the assistant listens to the underlying
/// signals: a surface appears when the situation warrants it — even without crossing the threshold
/// — and holds otherwise.
///
/// Pure: time comes in as a parameter, state lives on the instance, nothing touches the clock,
/// so every decision is deterministic under test.
/// </summary>
public sealed class HeadsUpPolicy
{
    /// <summary>One strained sample in a window Windows has dismissed is too little to justify
    /// taking it back; two in a row is a situation.</summary>
    private int _strainedSamples;
    /// <summary>
    /// Counts consecutive samples at Normal; any strained sample resets it.
    /// </summary>
    private int _calmSamples;

    /// <summary>
    /// How long after a heads-up the assistant holds its tongue even if pressure persists.
    ///
    /// Without this the same contended machine produces the same heads-up every few seconds,
    /// which is exactly the interruption this product exists to avoid.
    /// </summary>
    public TimeSpan Cooldown { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Null until the first Present or Dismissed, so the cooldown check cannot apply before then.
    /// </summary>
    private DateTime? _lastShownAt;
    /// <summary>
    /// Starts at Normal so the first strained heads-up always counts as an escalation.
    /// </summary>
    private Pressure _lastShownLevel = Pressure.Normal;
    /// <summary>
    /// Not cleared on expiry; the check below compares against now, so a past value is simply
    /// inert.
    /// </summary>
    public DateTime? SnoozedUntil { get; private set; }

    public HeadsUpDecision Observe(Pressure pressure, bool isVisible, DateTime now)
    {
        // Relies on Pressure's ordering: everything at or below Normal counts as calm.
        if (pressure <= Pressure.Normal)
        {
            _strainedSamples = 0;
            _calmSamples++;

            // Surfacing is not Ballast's move: clearing it, or leaving it up, is the user's.
            // Two calm samples rather than one, because two intervals lie between the second
            // of calm and the first opportunity to notice it. "Quieting down" means exactly
            // that phrase — still easing up — and not done.
            return isVisible && _calmSamples >= 2 ? HeadsUpDecision.Recover : HeadsUpDecision.None;
        }

        // Calm and strained runs reset each other, so both counters only ever measure consecutive
        // samples.
        _calmSamples = 0;
        _strainedSamples++;

        // Already speaking: let it stand. Overwriting the panel with an escalation would put
        // words in front of an interruption the user is in the middle of — including the words
        // of their own answer.
        if (isVisible)
        {
            // Escalation while visible is remembered, not shown, so the cooldown afterwards covers
            // the worst level the open panel saw.
            _lastShownLevel = Max(_lastShownLevel, pressure);
            return HeadsUpDecision.None;
        }

        // The user asked for silence: a snooze holds at every level until it runs out.
        if (SnoozedUntil is { } until && now < until)
            return HeadsUpDecision.None;

        // A single sample is noise. Critical is never noise.
        if (pressure != Pressure.Critical && _strainedSamples < 2)
            return HeadsUpDecision.None;

        // A repeat at or below the level last shown, inside the cooldown, is the nagging this
        // exists to avoid. Escalation is a different matter.
        if (_lastShownAt is { } at && now - at < Cooldown && pressure <= _lastShownLevel)
            return HeadsUpDecision.None;

        // Only this path starts a cooldown besides Dismissed; snoozes and suppressed samples never
        // reset the clock.
        _lastShownAt = now;
        _lastShownLevel = pressure;
        return HeadsUpDecision.Present;
    }

    /// <summary>
    /// Replaces any earlier snooze rather than extending it; a zero or negative duration leaves no
    /// silence.
    /// </summary>
    public void Snooze(TimeSpan duration, DateTime now) =>
        SnoozedUntil = now + duration;

    /// <summary>
    /// The window went away without being answered (a workflow elsewhere, auto-dismiss), so
    /// this is not a "no" — the cooldown still applies, to keep the next one away.
    ///
    /// The highest severity seen while the window was up is what the cooldown remembers.
    /// </summary>
    public void Dismissed(Pressure pressure, DateTime now)
    {
        // Restarts the cooldown from the dismissal time, not from when the panel first appeared.
        _lastShownAt = now;
        _lastShownLevel = Max(_lastShownLevel, pressure);
    }

    private static Pressure Max(Pressure a, Pressure b) => a >= b ? a : b;
}

// The pressure line's user-facing labels.
public static class PressureText
{
    /// <summary>
    /// Anything other than Warning or Critical reads as the calm label.
    /// </summary>
    public static string Label(this Pressure pressure) => pressure switch
    {
        Pressure.Warning => "Getting cooked",
        Pressure.Critical => "Fully cooked",
        _ => "Chillin",
    };
}
