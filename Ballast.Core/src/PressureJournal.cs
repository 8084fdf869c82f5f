using System;
using System.Collections.Generic;
using System.Linq;

namespace Ballast.Core;

/// <summary>
///     Ready-to-read summary of how much pressure a window was under — what the memory pane's
///     pressure record prints.
/// </summary>
public sealed record PressureSummary(
    int Count,
    int Critical,
    TimeSpan Total,
    string? UsualSuspect,
    int SuspectCount
);

/// <summary>
///     A persisted collection of <see cref="PressureEpisode" />s, with merge-on-observe,
///     pruning, and summary queries — separated from the OS
///     signals so it's testable headlessly.
/// </summary>
public sealed class PressureJournal
{
    readonly List<PressureEpisode> _episodes;

    public PressureJournal(
        IEnumerable<PressureEpisode>? episodes = null,
        TimeSpan? mergeGap = null,
        int keep = 120)
    {
        // Episodes are sorted by start on load, so the last entry is always the newest and the
        // only one that can be open.
        _episodes = [.. (episodes ?? []).OrderBy(e => e.Start)];
        MergeGap = mergeGap ?? TimeSpan.FromSeconds(120);
        Keep = keep;
    }

    public TimeSpan MergeGap { get; }

    public int Keep { get; }

    public IReadOnlyList<PressureEpisode> Episodes => _episodes;

    /// <summary>The episode still being told, if there is one.</summary>
    public PressureEpisode? Open =>
        _episodes.Count > 0 && _episodes[^1].End is null ? _episodes[^1] : null;

    /// <summary>
    ///     Records one pressure signal. Returns whether the open episode's worst account grew, which
    ///     is what tells the caller to ask the machine who is hurting.
    /// </summary>
    public bool Observe(Pressure pressure, double usedFraction, IReadOnlyList<Culprit> culprits, DateTime now)
    {
        // A normal reading only closes an open episode and never starts one; returning true after
        // the close lets the caller act once on the end.
        if (pressure == Pressure.Normal)
        {
            var open = Open;
            if (open is null) return false;
            _episodes[^1] = open with { End = now };
            return true;
        }

        if (_episodes.Count > 0)
        {
            var last = _episodes[^1];
            // An open episode, or one closed no more than MergeGap ago (two minutes by default),
            // is resumed rather than split, so a brief dip back to normal does not count twice.
            if (last.End is not { } end || now - end <= MergeGap)
            {
                // Worse means a higher level, or the same level with more memory used; a lower
                // reading still extends the episode but keeps its peak.
                var worse = pressure > last.Peak ||
                            (pressure == last.Peak && usedFraction > last.PeakUsedFraction);
                var continued = last with { End = null, LastSeen = now };
                if (worse)
                {
                    continued = continued with
                    {
                        Peak = pressure > last.Peak ? pressure : last.Peak,
                        PeakUsedFraction = usedFraction,
                        Culprits = culprits.Count > 0 ? [.. culprits] : last.Culprits
                    };
                }

                _episodes[^1] = continued;
                return worse;
            }
        }

        _episodes.Add(new PressureEpisode
        {
            Start = now, Peak = pressure, PeakUsedFraction = usedFraction,
            Culprits = [.. culprits], LastSeen = now
        });
        // Only the oldest episodes are dropped past Keep, 120 by default; with 125 held, the first
        // 5 go.
        if (_episodes.Count > Keep)
            _episodes.RemoveRange(0, _episodes.Count - Keep);
        return true;
    }

    /// <summary>A journal that stops while an episode is open has to mean that episode ended.</summary>
    public void CloseDangling()
    {
        var open = Open;
        if (open is null) return;
        // The end falls on the last signal seen rather than now, so time after the journal stopped
        // is not counted as pressure.
        _episodes[^1] = open with { End = open.LastSeen ?? open.Start };
    }

    /// <summary>
    ///     How the machine did over a window, for the memory pane's pressure record.
    ///     Null when it has been comfortable. The usual suspect has to appear in
    ///     more than one episode, unless there was only one.
    /// </summary>
    public PressureSummary? Summary(DateTime since, DateTime now)
    {
        // An open episode counts as running until now, so it is always in the window.
        var recent = _episodes.Where(e => (e.End ?? now) >= since).ToList();
        if (recent.Count == 0) return null;

        var blame = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var e in recent)
            if (e.Culprits.Count > 0)
            {
                // Only each episode's first culprit is blamed, and it counts once per episode.
                var name = e.Culprits[0].Name;
                blame[name] = blame.GetValueOrDefault(name) + 1;
            }

        // Ties on count go to the name first in ordinal order, so the suspect is stable between
        // runs.
        var worst = blame.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => (KeyValuePair<string, int>?)p).FirstOrDefault();
        // A culprit seen once is only named when the window holds a single episode; SuspectCount
        // still reports the top count even when no name is given.
        var usual = worst is { } top && (top.Value >= 2 || recent.Count == 1) ? top.Key : null;

        return new PressureSummary(
            recent.Count,
            recent.Count(e => e.IsCritical),
            TimeSpan.FromTicks(recent.Sum(e => e.Duration(now).Ticks)),
            usual,
            worst?.Value ?? 0);
    }
}
