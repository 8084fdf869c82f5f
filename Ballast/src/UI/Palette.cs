/*
 * Builds a fixed set of brushes once and freezes them through Make. Three mapping methods turn a
 * pressure, a risk or a severity into one of those brushes, each with a fallback for any other
 * value. Tint makes a translucent copy of a brush.
 */
using System.Windows.Media;
using Ballast.Core;

namespace Ballast.UI;

/// <summary>The colours the whole program draws with, frozen so any thread may use them.</summary>
public static class Palette
{
    public static SolidColorBrush AppMemory { get; } = Make(0x3B, 0x82, 0xF6);
    public static SolidColorBrush Wired { get; } = Make(0x8B, 0x5C, 0xF6);
    public static SolidColorBrush Compressed { get; } = Make(0xEC, 0x48, 0x99);
    public static SolidColorBrush Cached { get; } = Make(0x94, 0xA3, 0xB8);
    public static SolidColorBrush DiskUsed { get; } = Make(0x64, 0x74, 0x8B);
    public static SolidColorBrush Neutral { get; } = Make(0x6B, 0x72, 0x80);
    public static SolidColorBrush Positive { get; } = Make(0x22, 0xA0, 0x5A);
    public static SolidColorBrush Warning { get; } = Make(0xE0, 0x8E, 0x0B);
    public static SolidColorBrush Critical { get; } = Make(0xE0, 0x3E, 0x3E);

    /// <summary>
    /// Anything other than Critical or Warning, including values not listed here, draws as
    /// Positive.
    /// </summary>
    public static SolidColorBrush Pressure(Pressure pressure) => pressure switch
    {
        Core.Pressure.Critical => Critical,
        Core.Pressure.Warning => Warning,
        _ => Positive,
    };

    /// <summary>
    /// Any risk other than Safe, Review or Caution falls back to Neutral.
    /// </summary>
    public static SolidColorBrush Risk(Risk risk) => risk switch
    {
        Core.Risk.Safe => Positive,
        Core.Risk.Review => AppMemory,
        Core.Risk.Caution => Warning,
        _ => Neutral,
    };

    /// <summary>
    /// Every severity below Warning shares the AppMemory hue.
    /// </summary>
    public static SolidColorBrush Severity(Severity severity) => severity switch
    {
        Core.Severity.Critical => Critical,
        Core.Severity.Warning => Warning,
        _ => AppMemory,
    };

    /// <summary>The same hue at <paramref name="alpha"/> out of 255, for fills behind text of that hue.</summary>
    public static SolidColorBrush Tint(SolidColorBrush brush, byte alpha = 40)
    {
        // Only the alpha changes. For example, Tint(Critical) keeps Critical's red, green and
        // blue, and with the default alpha of 40 it is about 16% opaque (40/255).
        var c = brush.Color;
        var tinted = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        // Freezing makes the brush read-only, so threads other than the one that made it may use
        // it.
        tinted.Freeze();
        return tinted;
    }

    private static SolidColorBrush Make(byte r, byte g, byte b)
    {
        // FromRgb gives full alpha, so every base brush is opaque.
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
