/*
 * Draws battery charge history as a line over 25, 50 and 75 percent gridlines, with time spread
 * across the width and charge percent on the height. It also hosts the XAML-defined battery view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ballast.Core;

namespace Ballast.UI;

/// <summary>Charge over time.</summary>
public sealed class BatteryChart : FrameworkElement
{
    /// <summary>
    /// With `AffectsRender`, assigning a new list redraws the chart, but changing items inside the
    /// same list does not.
    /// </summary>
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(IReadOnlyList<BatteryHistory.Point>), typeof(BatteryChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<BatteryHistory.Point>? Points
    {
        get => (IReadOnlyList<BatteryHistory.Point>?)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    /// <summary>
    /// Falls back to 100 wide under infinite width and 54 high when no Height is set.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(double.IsInfinity(availableSize.Width) ? 100 : availableSize.Width,
               double.IsNaN(Height) ? 54 : Height);

    protected override void OnRender(DrawingContext dc)
    {
        // A line needs at least two points and a nonzero drawing area.
        if (Points is not { Count: >= 2 } s || ActualWidth <= 0 || ActualHeight <= 0)
            return;

        var w = ActualWidth;
        var h = ActualHeight;
        var rule = TryFindResource("Hairline") as Brush ?? Brushes.Gray;
        var grid = new Pen(rule, 1);

        foreach (var level in new[] { 25, 50, 75 })
        {
            // Measured from the bottom, so level 25 in a 100-high chart sits at y = 75.
            var y = h - h * level / 100;
            dc.DrawLine(grid, new Point(0, y), new Point(w, y));
        }

        var start = s[0].At;
        // Kept at one second or more, so points that share a timestamp don't cause a division by
        // zero.
        var span = Math.Max((s[^1].At - start).TotalSeconds, 1);

        // X grows linearly from the first point's time, and 0 percent maps to the bottom edge
        // while 100 maps to the top.
        Point At(BatteryHistory.Point p) =>
            new(w * (p.At - start).TotalSeconds / span, h - h * p.Percent / 100);

        var figure = new PathFigure { StartPoint = At(s[0]) };
        for (var i = 1; i < s.Count; i++)
            figure.Segments.Add(new LineSegment(At(s[i]), true));

        var geometry = new PathGeometry([figure]);
        geometry.Freeze();

        dc.DrawGeometry(null, new Pen(Palette.AppMemory, 1.6)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        }, geometry);
    }
}

public partial class BatteryView : UserControl
{
    public BatteryView()
    {
        InitializeComponent();
    }
}
