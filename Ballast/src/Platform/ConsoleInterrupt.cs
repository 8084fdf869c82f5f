namespace Ballast.Platform;

using System.Diagnostics;

/// <summary>
/// The graceful close for console workloads, which OWN NO WINDOW: `cmd`, `node`,
/// and every package-manager shim. A window message cannot reach them, so a
/// helper process attaches to the target's console and sends Ctrl+C.
/// The verdict is the attach and signal results themselves, never `GetLastError`.
/// </summary>
internal static class ConsoleInterrupt
{
    /// <summary>The helper's only process contract: ordinary dispatch, no private pipe or service.</summary>
    public const string Flag = "--interrupt";

    /// <summary>True when the console acknowledged (attach and signal); false is per-attempt refusal data, not an error.</summary>
    public static async Task<bool> SendAsync(int pid)
    {
        // The helper is this same executable, started with `--interrupt <pid>`.
        try
        {
            // The helper is a separate process because attaching to another console means giving
            // up this process's own console first.
            var start = new ProcessStartInfo(StartupItem.ExecutablePath, $"{Flag} {pid}")
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            using Process? helper = Process.Start(start);
            if (helper == null) return false;
            
            // A worker masking Ctrl+C must not stall quit forever. On timeout
            // the caller falls through to force quit, which is the user's
            // chosen last resort in any case.
            
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await helper.WaitForExitAsync(timeout.Token);
            // If the wait timed out, the OperationCanceledException is caught below and reported
            // as false, and the helper is not waited on again.
            return helper.ExitCode == 0;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                                     or OperationCanceledException) { return false; }
    }
    
    /// <summary>
    /// The helper itself: attach to the target's console, send Ctrl+C, detach.
    /// Process group 0 reaches every process on that console, so the helper ignores the signal itself first.
    /// </summary>
    public static int RunHelper(string[] args)
    {
        int i = Array.IndexOf(args, Flag);
        // Exit code 2 means the arguments were missing or the pid was not a number.
        if (i < 0 || i + 1 >= args.Length || !int.TryParse(args[i + 1], out int pid)) return 2;
        Native.FreeConsole(); // never hold a console ourselves
        if (!Native.AttachConsole(pid)) return 1; // exit 1 = refused; 2 = usage; 0 = acknowledged
        // The handler is set after attaching and before the event, because group 0 includes the
        // helper itself and it would otherwise exit on its own signal.
        Native.SetConsoleCtrlHandler(0, true); // this helper ignores the Ctrl+C it is about to send
        bool delivered = Native.GenerateConsoleCtrlEvent(Native.CTRL_C_EVENT, 0);
        Native.FreeConsole();
        return delivered ? 0 : 1;
    }
}
