using Ballast.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Ballast.UI;

/// <summary>One precomputed "close this" candidate for the window's buttons.</summary>
public sealed record Suggestion(string Name, string Size, Command Quit);

/// <summary>
/// What the heads-up window shows, and nothing it can't already show.
/// </summary>
/// <remarks>
/// It is a property bag filled by the window rather than a live view over
/// <see cref="MonitorViewModel"/>, so that <see cref="HeadsUpWindow.Recover"/>
/// can swap the whole content, drop the suggestions, and relax the accent in
/// one place.
/// </remarks>
public sealed class HeadsUpViewModel : Observable
{
    /// <summary>
    /// Starts as an alert at warning pressure, so a card shown before the first refresh already warns.
    /// </summary>
    private bool _isAlert = true;
    private string _headline = "";
    private string _detail = "";
    private Pressure _pressure = Pressure.Warning;
    private IReadOnlyList<Suggestion> _suggestions = Array.Empty<Suggestion>();

    /// <summary>Drives <see cref="Glyph"/> and <see cref="Accent"/>; everything else is just text.</summary>
    public bool IsAlert
    {
        get => _isAlert;
        // Glyph, Accent and AccentFill follow it, so a change raises every property.
        set { if (Set(ref _isAlert, value)) Raise(); }
    }
    public string Headline { get => _headline; set => Set(ref _headline, value); }
    public string Detail { get => _detail; set => Set(ref _detail, value); }

    public Pressure Pressure
    {
        get => _pressure;
        // Accent and AccentFill depend on Pressure, so a change raises every property, not just
        // this one.
        set { if (Set(ref _pressure, value)) Raise(); }
    }

    public IReadOnlyList<Suggestion> Suggestions
    {
        get => _suggestions;
        // HasSuggestions is computed from this list and has no setter of its own, so it is raised
        // here.
        set { if (Set(ref _suggestions, value)) Raise(nameof(HasSuggestions)); }
    }

    public bool HasSuggestions => Suggestions.Count > 0;
    public string Glyph => IsAlert ? "\uE7BA" : "\uE73E";

    public Brush Accent => IsAlert ? Palette.Pressure(Pressure) : Palette.Positive;

    /// <summary>The same hue, thinned out — the glyph disc needs to read but not shout.</summary>
    public Brush AccentFill => Palette.Tint((SolidColorBrush)Accent, 46);

    /// <summary>
    /// Takes the headline and detail from the monitor's pressure advice, falling
    /// back to a plain statement, and the first two quit suggestions that can act.
    /// </summary>
    public void Refresh(MonitorViewModel monitor)
    {
        Pressure = monitor.Pressure;

        // Only the advice with id "pressure" supplies the text; without it the headline follows
        // Critical versus any other level.
        var top = monitor.Advice.FirstOrDefault(a => a.Id == "pressure");
        Headline = top?.Headline ?? (monitor.Pressure == Pressure.Critical
            ? "Memory is fully cooked"
            : "Memory is getting cooked");
        Detail = top?.Detail ?? $"{Fmt.Percent(monitor.UsedFraction)} of memory in use.";

        // Only quit advice with an action is taken, at most two, in the monitor's order; HasAction
        // is what makes the Act! below expected to be non-null.
        Suggestions = monitor.Advice
            .Where(a => a.Id.StartsWith("quit:", StringComparison.Ordinal) && a.HasAction)
            .Take(2)
            .Select(a =>
            {
                // Size from the live group, so the card agrees with the rows
                // beneath it — the two independently-sampled numbers otherwise
                // drift, and "should be 1.6 GB" beside "keeps growing" reads as
                // a bug rather than two ticks of the clock.
                var group = monitor.AllGroups.FirstOrDefault(g => "quit:" + g.Id == a.Id);
                return new Suggestion(
                    group?.Name ?? a.Headline,
                    group is null ? "" : Fmt.Bytes(group.MemoryBytes),
                    a.Act!);
            })
            .ToList();
    }
}
