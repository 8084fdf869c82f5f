using System.Windows;
using System.Windows.Media;

namespace Ballast.UI;

/// <summary>One slice of a <see cref="MeterBar"/>.</summary>
/// <param name="Brush">What to fill the slice with.</param>
/// <param name="Fraction">Of whichever total this bar was derived from, 0 to 1.</param>
public sealed record MeterSegment(Brush Brush, double Fraction);

/// <summary>A segmented capacity bar: <see cref="MeterSegment.Fraction"/> is of
/// whatever the segments were derived from, the bar's width being the rest.
/// Row-scaled bars rank items against each other; this locates one item in a
/// total.</summary>
public sealed class MeterBar : FrameworkElement
{
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.Register(nameof(Segments),
            typeof(IReadOnlyList<MeterSegment>), typeof(MeterBar),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush),
            typeof(MeterBar), new FrameworkPropertyMetadata(Brushes.Transparent,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<MeterSegment>? Segments
    {
        get => (IReadOnlyList<MeterSegment>?)GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    public Brush Track
    {
        get => (Brush)GetValue(TrackProperty);
        set => SetValue(TrackProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 100 : availableSize.Width,
            double.IsNaN(Height) ? 8 : Height);

    /// <summary>The portion filled, clipped to rounded ends so the ragged edge
    /// reads as a gauge rather than a rectangle wearing progress styling.
    /// Slices keep a floor (a nonzero claim looks nonzero) and a hairline gap
    /// between neighbours; the track shows through both.</summary>
    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth, height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }
        // Half the height as radius makes both ends full semicircles.
        double radius = height / 2;
        var rounded = new RectangleGeometry(new Rect(0, 0, width, height),
            radius, radius);
        dc.PushClip(rounded);
        // The track is drawn under the clip, so the gaps and any unfilled remainder show it.
        dc.DrawRectangle(Track, null, new Rect(0, 0, width, height));
        const double gap = 2;
        double x = 0;
        // Slices at or below 0.1% are dropped before the floor applies, so a vanishing share is
        // not inflated to 2 pixels.
        var slices = (Segments ?? []).Where(s => s.Fraction > 0.001).ToList();
        for (int i = 0; i < slices.Count; i++)
        {
            // Each slice advances at least 2 pixels and at most the full width; on a 200-pixel bar
            // a 0.3 fraction advances 60.
            double advance = Math.Max(
                Math.Min(slices[i].Fraction, 1.0) * width, 2);
            if (x + advance > width)
            {
                // Floors can push the total past the bar; the slice that overflows is cut to the
                // remaining width.
                advance = width - x;
            }
            if (advance <= 0)
            {
                // Once the width is used up, later slices are skipped rather than drawn at zero or
                // negative width.
                break;
            }
            // The last slice forfeits the gap; there is nothing after it.
            double drawn = i < slices.Count - 1 ? Math.Max(advance - gap, 1) : advance;
            dc.DrawRectangle(slices[i].Brush, null, new Rect(x, 0, drawn, height));
            x += advance;
        }
        // Pops the rounded clip pushed above; every path past the size check must reach this.
        dc.Pop();
    }
}
