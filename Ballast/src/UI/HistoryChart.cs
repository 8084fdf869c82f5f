/*
 * Draws a memory-use trend as a run of line segments, each with a tinted area beneath it and
 * coloured by memory pressure, and ends it with a dot on the latest reading. Whenever Points
 * changes, the accessible name is rebuilt from Describe so screen readers get the same trend as a
 * sentence. Rendering maps time across the width and UsedFraction within the bounds from
 * MemoryHistory.Range up the height.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using Ballast.Core;

namespace Ballast.UI;

/// <summary>The trend as a whole: how it moved, how much room is left, and
/// when things changed. A reading touching the top reads differently when
/// it was reached in thirty seconds than over the last ten minutes.</summary>
public sealed class HistoryChart : FrameworkElement
{
    public static readonly DependencyProperty PointsProperty =
        DependencyProperty.Register(nameof(Points), typeof(IReadOnlyList<HistoryPoint>),
            typeof(HistoryChart), new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender, OnPointsChanged));

    public IReadOnlyList<HistoryPoint>? Points
    {
        get => (IReadOnlyList<HistoryPoint>?)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    private static void OnPointsChanged(DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is HistoryChart chart)
        {
            // The drawn shape carries nothing to assistive technology, so the name must be updated
            // with the data.
            AutomationProperties.SetName(chart, Describe(chart.Points));
        }
    }

    /// <summary>The trend as a sentence: clean in speech where the shape that
    /// makes it readable at a glance does not carry.</summary>
    public static string Describe(IReadOnlyList<HistoryPoint>? points)
    {
        // Without readings there is no span, current value or peak to report, so a generic label
        // stands in.
        if (points == null || points.Count == 0)
        {
            return "Memory history";
        }
        var span = points[^1].At - points[0].At;
        double current = points[^1].UsedFraction;
        double peak = points.Max(p => p.UsedFraction);
        return $"Memory over the last {Fmt.Duration(span)}. " +
            $"Now {Fmt.Percent(current)}, peak {Fmt.Percent(peak)}.";
    }

    /// <summary>
    /// With unbounded width or no explicit Height, it asks for 100 by 40.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 100 : availableSize.Width,
            double.IsNaN(Height) ? 40 : Height);

    protected override void OnRender(DrawingContext dc)
    {
        var points = Points;
        // Holding back 3 pixels leaves room for the end dot, whose radius is 3 and whose centre
        // sits at x = width.
        double width = ActualWidth - 3;
        double height = ActualHeight;
        // Fewer than two points give no segment to draw.
        if (points == null || points.Count < 2 || width <= 0 || height <= 0)
        {
            return;
        }
        var first = points[0].At;
        // The one-second floor keeps the x division defined when every point shares one timestamp.
        double span = Math.Max((points[^1].At - first).TotalSeconds, 1);
        var (lower, upper) = MemoryHistory.Range(points);
        Point Position(HistoryPoint point)
        {
            // Example: with lower 0.4, upper 0.8 and UsedFraction 0.6, t is 0.5, so y falls
            // halfway inside the 3-pixel margins. Values outside the range pin to an edge.
            double t = Math.Clamp((point.UsedFraction - lower) / (upper - lower), 0, 1.0);
            return new Point(
                width * (point.At - first).TotalSeconds / span,
                3 + (height - 6) * (1 - t));
        }

        for (int i = 1; i < points.Count; i++)
        {
            var a = Position(points[i - 1]);
            var b = Position(points[i]);
            // Each segment takes the pressure colour of its later point.
            var color = points[i].Pressure == Pressure.Normal
                ? Palette.AppMemory : Palette.Pressure(points[i].Pressure);
            var area = new StreamGeometry();
            using (var context = area.Open())
            {
                // The figure closes down to the baseline, so the fill sits beneath the segment.
                context.BeginFigure(new Point(a.X, height), isFilled: true,
                    isClosed: true);
                context.LineTo(a, isStroked: false, isSmoothJoin: false);
                context.LineTo(b, isStroked: false, isSmoothJoin: false);
                context.LineTo(new Point(b.X, height), isStroked: false,
                    isSmoothJoin: false);
            }
            area.Freeze();
            dc.DrawGeometry(Palette.Tint(color, 41), null, area);
            var pen = new Pen(color, 1.5)
            {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            pen.Freeze();
            dc.DrawLine(pen, a, b);
        }

        // The dot marks the latest reading in its pressure colour.
        var last = Position(points[^1]);
        var lastColor = points[^1].Pressure == Pressure.Normal
            ? Palette.AppMemory : Palette.Pressure(points[^1].Pressure);
        dc.DrawEllipse(lastColor, null, last, 3, 3);
    }
}
