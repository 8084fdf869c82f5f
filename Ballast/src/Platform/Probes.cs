namespace Ballast.Platform;

using System.Diagnostics;
using System.Runtime.InteropServices;
using Ballast.Core;

/// <summary>Windows truth that never needs elevation. Everything is observable by standard user.</summary>
internal static class Probes
{
    /// <summary>The user's profile folder.</summary>
    public static string Home { get; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public static KnownFolders Folders { get; } = new(
        Home,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        WinPath.Normalize(Path.GetTempPath()));

    /// <summary>
    /// Registered once for the process lifetime and only queried, never waited on:
    /// it tells whether Windows currently reports low physical memory.
    /// </summary>
    private static readonly nint LowMemoryHandle =
        Native.CreateMemoryResourceNotification(Native.MemoryResourceNotificationType.Low);
    public static string DataFolder { get; } = Path.Combine(Folders.LocalAppData, "Ballast");

    /// <summary>
    /// Physical memory, commit, system cache and kernel use, plus whether Windows
    /// signals low memory. The compressed store's size comes from the process sample.
    /// </summary>
    public static MemorySample? Memory(ulong compressedBytes)
    {
        // GlobalMemoryStatusEx rejects the struct unless Length is set to its size first.
        var status = new Native.MemoryStatusEx { Length = (uint)Marshal.SizeOf<Native.MemoryStatusEx>() };
        if (!Native.GlobalMemoryStatusEx(ref status)) return null;

        // If GetPerformanceInfo fails these stay 0 while the physical numbers are still returned.
        ulong commit = 0, commitLimit = 0, cached = 0, kernel = 0;
        if (Native.GetPerformanceInfo(out var performance, (uint)Marshal.SizeOf<Native.PerformanceInformation>()))
        {
            // The performance counters are in pages. With 4096-byte pages, a CommitTotal of
            // 1,000,000 pages is 4,096,000,000 bytes.
            ulong page = performance.PageSize;
            commit = performance.CommitTotal * page;
            commitLimit = performance.CommitLimit * page;
            cached = performance.SystemCache * page;
            kernel = performance.KernelNonpaged * page;
        }

        // A handle of 0 means the notification could not be created; low memory then always reads
        // false.
        bool low = LowMemoryHandle != 0
            && Native.QueryMemoryResourceNotification(LowMemoryHandle, out int signaled) && signaled != 0;

        return new MemorySample
        {
            TotalBytes = status.TotalPhys,
            AvailableBytes = status.AvailPhys,
            CommitBytes = commit,
            CommitLimitBytes = commitLimit,
            CachedBytes = cached,
            KernelBytes = kernel,
            CompressedBytes = compressedBytes,
            LowMemorySignaled = low,
        };
    }

    /// <summary>Total and free space on the drive that holds the user profile.</summary>
    public static DiskSample? Disk()
    {
        try
        {
            // If the profile path has no root, the code falls back to the C: drive.
            var drive = new DriveInfo(Path.GetPathRoot(Home) ?? "C:\\");
            return new DiskSample((ulong)drive.TotalSize, (ulong)drive.AvailableFreeSpace);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Which processes own a real application window, whether all of those windows are
    /// minimized, and which process owns the foreground window.
    /// </summary>
    public static Dictionary<int, WindowPresence> Windows(out int? foregroundPid)
    {
        var map = new Dictionary<int, WindowPresence>();

        // The delegate is held in a local and kept alive past EnumWindows, because the native side
        // calls back through a pointer that is not tracked by the garbage collector.
        Native.EnumWindowsProc callback = (hwnd, _) =>
        {
            if (!IsAppWindow(hwnd)) return true;

            Native.GetWindowThreadProcessId(hwnd, out int pid);
            bool minimized = Native.IsIconic(hwnd);

            // All windows of one process fold together: minimized only if EVERY one is.
            map[pid] = map.TryGetValue(pid, out var current)
                ? new WindowPresence(true, current.AllMinimized && minimized)
                : new WindowPresence(true, minimized);
            return true;
        };
        Native.EnumWindows(callback, 0);
        GC.KeepAlive(callback); // do not let the callback be collected mid-enumeration

        nint fg = Native.GetForegroundWindow();
        foregroundPid = null;
        // When GetWindowThreadProcessId returns 0 the window has gone, so foregroundPid stays
        // null.
        if (fg != 0 && Native.GetWindowThreadProcessId(fg, out int fgPid) != 0)
            foregroundPid = fgPid;

        return map;
    }

    /// <summary>
    /// The real application windows owned by the given processes, by the same rule as Windows().
    /// </summary>
    public static List<nint> AppWindows(IReadOnlyCollection<int> pids)
    {
        var wanted = pids.ToHashSet();
        var windows = new List<nint>();

        Native.EnumWindowsProc callback = (hwnd, _) =>
        {
            // The owner is checked before IsAppWindow so that windows of other processes skip the
            // style and DWM queries.
            Native.GetWindowThreadProcessId(hwnd, out int pid);
            if (wanted.Contains(pid) && IsAppWindow(hwnd)) windows.Add(hwnd);
            return true;
        };
        Native.EnumWindows(callback, 0);
        GC.KeepAlive(callback);
        return windows;
    }

    /// <summary>The processes that own the given windows.</summary>
    public static HashSet<int> WindowOwners(IEnumerable<nint> windows)
    {
        var owners = new HashSet<int>();
        foreach (nint hwnd in windows)
        {
            Native.GetWindowThreadProcessId(hwnd, out int pid);
            owners.Add(pid);
        }
        return owners;
    }

    /// <summary>
    /// A window the user could switch to: visible, not owned, not a tool window,
    /// not cloaked, titled. Cloaked is checked
    /// because `IsWindowVisible` means the bit is set, not that the window is on screen.
    /// </summary>
    private static unsafe bool IsAppWindow(nint hwnd)
    {
        if (!Native.IsWindowVisible(hwnd)) return false;
        if (Native.GetWindow(hwnd, Native.GW_OWNER) != 0) return false; // owned: a dialog, drawn into its parent

        long ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE);
        // The tool-window flag excludes a window only when WS_EX_APPWINDOW does not force it onto
        // the taskbar.
        if ((ex & Native.WS_EX_TOOLWINDOW) != 0 && (ex & Native.WS_EX_APPWINDOW) == 0) return false;

        int cloaked = 0; // suspended UWP, another virtual desktop: visible, not ours
        if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_CLOAKED, out cloaked,
            sizeof(int)) == 0 && cloaked != 0) return false;

        // Untitled windows are plumbing; one character is enough to tell.
        Span<char> title = stackalloc char[2];
        // A 2-char buffer holds one character plus its terminator, enough to tell titled from
        // untitled.
        fixed (char* buffer = title)
            return Native.InternalGetWindowText(hwnd, buffer, 2) > 0;
    }

    /// <summary>The Recycle Bin's size as the shell reports it, or null when the query fails.</summary>
    public static ulong? RecycleBinSize()
    {
        var info = new Native.ShQueryRbInfo { Size = (uint)Marshal.SizeOf<Native.ShQueryRbInfo>() };
        int hr = Native.SHQueryRecycleBin(null, ref info);
        // The shell reports a signed size, so a negative value is clamped to 0.
        return hr == 0 ? (ulong)Math.Max(info.SizeBytes, 0) : null;
    }

    /// <summary>
    /// The working directories inside the user profile held by processes in this session,
    /// each mapped to the name of the program that holds it.
    /// </summary>
    public static Dictionary<string, string> LiveDirectories(IEnumerable<RawProcess> processes)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int our = Process.GetCurrentProcess().SessionId, self = Environment.ProcessId;

        foreach (var process in processes)
        {
            // Pids 4 and below are System and Idle, and processes in other sessions are skipped.
            // The tool's own process is excluded too.
            if (process.SessionId != our || process.Pid == self || process.Pid <= 4) continue;
            string? cwd = WorkingDirectory(process.Pid);
            if (cwd == null || !WinPath.IsInside(cwd, Home)) continue;
            // If two processes share a directory, the later one in the enumeration wins.
            map[WinPath.Normalize(cwd)] = Grouping.StemOf(process.ImageName);
        }
        return map;
    }

    /// <summary>
    /// Reads the working directory out of one process's PEB.
    /// </summary>
    private static unsafe string? WorkingDirectory(int pid)
    {
        nint hnd = Native.OpenProcess(Native.PROCESS_QUERY_INFORMATION | Native.PROCESS_VM_READ, false, pid);
        if (hnd == 0) return null;
        try
        {
            int status = Native.NtQueryInformationProcess(hnd, 0 /* ProcessBasicInformation */,
                out var pbi, Marshal.SizeOf<Native.ProcessBasicInformation>(), out _);
            if (status != 0 || pbi.PebBaseAddress == 0) return null;

            nint parameters;
            // The offsets 0x20 (ProcessParameters in the PEB) and 0x38 (CurrentDirectory in the
            // parameters) match the 64-bit layout. Reading a process whose layout differs gives
            // wrong data or fails.
            if (!Native.ReadProcessMemory(hnd, pbi.PebBaseAddress + 0x20, &parameters, nint.Size, out _) || parameters == 0)
                return null;

            Native.UnicodeString cwd;
            if (!Native.ReadProcessMemory(hnd, parameters + 0x38, &cwd,
                sizeof(Native.UnicodeString), out _))
                return null;

            // Length is in bytes and capped at 32000, which bounds the allocation. A length of 64
            // bytes gives 32 chars.
            if (cwd.Length == 0 || cwd.Length > 32000 || cwd.Buffer == 0) return null;

            var buffer = new char[cwd.Length / 2];
            fixed (char* target = buffer)
                if (!Native.ReadProcessMemory(hnd, cwd.Buffer, target, cwd.Length, out _)) return null;

            return WinPath.Normalize(new string(buffer));
        }
        finally { Native.CloseHandle(hnd); }
    }
}
