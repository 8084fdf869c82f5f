using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ballast.Platform;

namespace Ballast.UI;

/// <summary>Hand-offs to the Windows shell: open a program, show a file in Explorer, copy text.</summary>
public static class SystemShell
{
    /// <summary>Starts a program or opens a file the way a double-click would; false when Windows refuses.</summary>
    public static bool Launch(string path)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException) { return false; }
    }

    /// <summary>Opens Explorer with the file or folder selected; nothing for a path that is gone.</summary>
    public static void Reveal(string? path)
    {
        if (string.IsNullOrEmpty(path) || (!File.Exists(path) && !Directory.Exists(path))) return;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Win32Exception) { }
    }

    public static void Copy(string text)
    {
        // The clipboard can be held by another program for a moment; then the copy is dropped.
        try { Clipboard.SetText(text); }
        catch (COMException) { }
    }
}

/// <summary>Small shell icons of programs and files, read once per path.</summary>
public static class IconCache
{
    private static readonly Dictionary<string, ImageSource?> Icons = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? For(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        lock (Icons)
        {
            if (Icons.TryGetValue(path, out var known)) return known;
            ImageSource? image = null;
            var info = new Native.ShFileInfo();
            if (Native.SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<Native.ShFileInfo>(),
                    Native.SHGFI_ICON | Native.SHGFI_SMALLICON) != 0 && info.Icon != 0)
            {
                try
                {
                    var source = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();
                    image = source;
                }
                finally { Native.DestroyIcon(info.Icon); }
            }
            Icons[path] = image;
            return image;
        }
    }
}

/// <summary>The frame Windows draws around the program's windows, and where on screen they may sit.</summary>
public static class WindowStyling
{
    /// <summary>Round corners, and for a card, a window that never takes focus or shows in Alt+Tab.</summary>
    public static void Apply(Window window, bool card)
    {
        ApplyFrame(window);
        if (!card) return;
        var handle = new WindowInteropHelper(window).Handle;
        long style = Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE);
        Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE, (nint)(style | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW));
    }

    /// <summary>Round corners where Windows offers them; older versions ignore the request.</summary>
    public static void ApplyFrame(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        int preference = Native.DWMWCP_ROUND;
        Native.DwmSetWindowAttribute(handle, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));
    }

    /// <summary>The work area of the monitor the window is on, in the window's own units.</summary>
    public static Rect WorkAreaInDips(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var info = new Native.MonitorInfo { Size = (uint)Marshal.SizeOf<Native.MonitorInfo>() };
        var monitor = handle == 0 ? 0 : Native.MonitorFromWindow(handle, Native.MONITOR_DEFAULTTONEAREST);
        if (monitor == 0 || !Native.GetMonitorInfo(monitor, ref info)) return SystemParameters.WorkArea;
        var fromDevice = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        return new Rect(fromDevice.Transform(new Point(info.Work.Left, info.Work.Top)),
            fromDevice.Transform(new Point(info.Work.Right, info.Work.Bottom)));
    }
}
