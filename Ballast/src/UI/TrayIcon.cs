using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Ballast.Core;
using Ballast.Platform;
using Forms = System.Windows.Forms;

namespace Ballast.UI;

/// <summary>
/// The notification-area icon: memory in use drawn as a gauge, a graph or a number, the reading
/// as its tooltip, a click to open the panel and a menu for its panes and for quitting.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly MonitorViewModel _monitor;
    private readonly Forms.NotifyIcon _icon;
    private nint _handle;

    public TrayIcon(MonitorViewModel monitor)
    {
        _monitor = monitor;
        var menu = new Forms.ContextMenuStrip();
        foreach (var pane in Enum.GetValues<Pane>())
            menu.Items.Add(pane.ToString(), null, (_, _) => _monitor.RequestPane(pane));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Quit Ballast", null, (_, _) => System.Windows.Application.Current.Shutdown());

        _icon = new Forms.NotifyIcon { ContextMenuStrip = menu, Visible = true };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) _monitor.RequestPane(Pane.Memory);
        };
        Update();
    }

    /// <summary>Redraws the glyph in the chosen style and refreshes the tooltip.</summary>
    public void Update()
    {
        var text = _monitor.Tooltip;
        // The shell keeps at most 127 characters of a tooltip.
        _icon.Text = text.Length > 127 ? text[..127] : text;

        var size = Forms.SystemInformation.SmallIconSize;
        using var bitmap = new Bitmap(size.Width, size.Height);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            Draw(g, size.Width, size.Height);
        }

        var handle = bitmap.GetHicon();
        using (var old = _icon.Icon) _icon.Icon = Icon.FromHandle(handle);
        if (_handle != 0) Native.DestroyIcon(_handle);
        _handle = handle;
    }

    private void Draw(Graphics g, int width, int height)
    {
        var used = Math.Clamp(_monitor.UsedFraction, 0, 1);
        using var pen = new Pen(ColorOf(Palette.Pressure(_monitor.Pressure)), Math.Max(width / 8f, 2));
        using var brush = new SolidBrush(pen.Color);
        using var track = new Pen(Color.FromArgb(90, 128, 128, 128), pen.Width);
        switch (_monitor.Settings.TrayStyle)
        {
            case TrayStyle.Graph:
                // The last samples as bars, newest on the right.
                var points = _monitor.History.Points;
                var bars = Math.Min(points.Count, width / 2);
                for (var i = 0; i < bars; i++)
                {
                    var fraction = Math.Clamp(points[points.Count - bars + i].UsedFraction, 0, 1);
                    var barHeight = (float)(fraction * height);
                    g.FillRectangle(brush, width - (bars - i) * 2, height - barHeight, 2, barHeight);
                }
                break;
            case TrayStyle.Percent:
                using (var font = new Font("Segoe UI", height * 0.5f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(((int)Math.Round(used * 100)).ToString(), font, brush, new RectangleF(0, 0, width, height), format);
                break;
            default:
                // A ring filled clockwise from the top by the share of memory in use.
                var inset = pen.Width / 2 + 0.5f;
                var ring = new RectangleF(inset, inset, width - 2 * inset, height - 2 * inset);
                g.DrawEllipse(track, ring);
                if (used > 0) g.DrawArc(pen, ring, -90, (float)(used * 360));
                break;
        }
    }

    private static Color ColorOf(System.Windows.Media.SolidColorBrush brush) =>
        Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Icon?.Dispose();
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        if (_handle != 0) Native.DestroyIcon(_handle);
        _handle = 0;
    }
}
