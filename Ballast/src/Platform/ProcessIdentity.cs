namespace Ballast.Platform;

using System.Runtime.InteropServices;
using Ballast.Core;

/// <summary>Identity by (pid, creation time): a recycled pid can never be the wrong process.</summary>
internal static class ProcessIdentity
{
    /// <summary>The identity of a running process, or null when it cannot be opened or has exited.</summary>
    public static ProcessRef? Of(int pid)
    {
        nint hnd = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (hnd == 0) return null;
        try
        {
            // A handle that still opens after the process has exited is rejected by IsRunning, so
            // a zombie gets no identity.
            return IsRunning(hnd) && Native.GetProcessTimes(hnd, out long created, out _, out _, out _)
                ? new ProcessRef(pid, DateTime.FromFileTimeUtc(created)) : null;
        }
        finally { Native.CloseHandle(hnd); }
    }
    
    /// <summary>
    /// Gone when the pid no longer exists or now belongs to a different process;
    /// Untouchable when it exists but cannot be opened.
    /// </summary>
    public static ProcessState Check(ProcessRef process)
    {
        nint hnd = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, process.Pid);
        // Only ERROR_INVALID_PARAMETER means the pid does not exist. Any other failure, such as
        // access denied, means the process exists but cannot be opened.
        if (hnd == 0)
            return Marshal.GetLastWin32Error() == 87 /* ERROR_INVALID_PARAMETER: no such pid */
                ? ProcessState.Gone : ProcessState.Untouchable;
        try { return Matches(hnd, process) ? ProcessState.Running : ProcessState.Gone; }
        finally { Native.CloseHandle(hnd); }
    }

    /// <summary>True only when this exact process was asked to terminate.</summary>
    public static bool Terminate(ProcessRef process)
    {
        nint hnd = Native.OpenProcess(
            Native.PROCESS_QUERY_LIMITED_INFORMATION | Native.PROCESS_TERMINATE,
            false, process.Pid);
        if (hnd == 0) return false;
        // The identity is checked on the same handle that terminates, so a pid reused between the
        // check and the kill cannot be hit.
        try { return Matches(hnd, process) && Native.TerminateProcess(hnd, 1); }
        finally { Native.CloseHandle(hnd); }
    }
    
    /// <remarks>
    /// A recycled pid is
    /// a different process and is never touched. The start time must match because pid reuse is real, and
    /// a later instance that happens to share an image name is still a different instance.
    /// </remarks>
    private static bool Matches(nint hnd, ProcessRef process)
    {
        // Creation times are compared exactly, at FILETIME precision.
        return IsRunning(hnd) && Native.GetProcessTimes(hnd, out long created, out _, out _, out _) &&
               DateTime.FromFileTimeUtc(created) == process.StartedAtUtc;
    }
    
    /// <summary>
    /// A process that exits with code 259 (STILL_ACTIVE) reads as running.
    /// </summary>
    private static bool IsRunning(nint hnd) =>
        Native.GetExitCodeProcess(hnd, out uint code) && code == Native.STILL_ACTIVE;
}
