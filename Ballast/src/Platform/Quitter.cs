namespace Ballast.Platform;

using Ballast.Core;

/// <summary>The one honest mid-tier action: a window closing is the app's own permission slip.</summary>
internal sealed record QuitOutcome(string Name, int Requested, int StillRunning, bool Forced, bool WaitingOnYou)
{
    public string Summary => WaitingOnYou
        ? $"{Name} is still open. It might be asking you something."
        : StillRunning == 0
            ? Forced ? $"{Name} got force quit." : $"{Name} has left the chat."
            : $"{Name} won't leave. {Fmt.Plural(StillRunning, "process", "processes")} still running.";
}

internal static class Quitter
{
    public static async Task<QuitOutcome> QuitAsync(string name, IReadOnlyList<ProcessRef> processes, TimeSpan grace)
    {
        // Each process is checked once up front. Untouchable processes count as live for the final
        // tally, but only Running ones are asked to close.
        var before = processes.Select(p => (Ref: p, State: ProcessIdentity.Check(p))).ToList();
        var live = before.Where(s => s.State != ProcessState.Gone).Select(s => s.Ref).ToList();

        var running = before.Where(s => s.State == ProcessState.Running).Select(s => s.Ref).ToList();

        // If every process is already gone, the result is a clean exit with nothing sent.
        if (live.Count == 0) return new QuitOutcome(name, processes.Count, 0, false, false);

        var pids = running.Select(p => p.Pid).ToList();
        var windows = Probes.AppWindows(pids);

        foreach (nint hwnd in windows)
            Native.PostMessage(hwnd, Native.WM_CLOSE, 0, 0); // async; returns once queued, never waits on the UI thread

        // Console processes own no window, so no message reaches them:
        // they get Ctrl+C through an attached helper instead.
        var windowed = Probes.WindowOwners(windows);
        int interrupted = 0;
        foreach (var p in running.Where(p => !windowed.Contains(p.Pid)))
            if (await ConsoleInterrupt.SendAsync(p.Pid)) interrupted++;

        // Wait only when a window was asked to close or a Ctrl+C was delivered.
        if (windows.Count > 0 || interrupted > 0) await WaitForExitAsync(live, grace);

        var remaining = live.Where(p => ProcessIdentity.Check(p) != ProcessState.Gone).ToList();
        if (remaining.Count == 0) return new QuitOutcome(name, processes.Count, 0, false, false);

        // If a window survived the grace period, the app may be showing a prompt, so force quit is
        // withheld and the user is asked instead.
        var survivingWindows = Probes.AppWindows(remaining.Select(p => p.Pid).ToList());
        if (survivingWindows.Count > 0)
            return new QuitOutcome(name, processes.Count, remaining.Count, false, WaitingOnYou: true);

        bool forced = false;
        foreach (var p in remaining) forced |= ProcessIdentity.Terminate(p);
        // After a forced termination there is a short pause so the recount sees the exits.
        if (forced) await Task.Delay(TimeSpan.FromSeconds(1));

        remaining = remaining.Where(p => ProcessIdentity.Check(p) != ProcessState.Gone).ToList();
        return new QuitOutcome(name, processes.Count, remaining.Count, forced, false);
    }

    private static async Task WaitForExitAsync(IReadOnlyList<ProcessRef> processes, TimeSpan grace)
    {
        var deadline = DateTime.UtcNow + grace;
        while (DateTime.UtcNow < deadline)
        {
            // Polling every 250 ms means exits are noticed up to 250 ms late, and the wait can
            // overrun the deadline by one interval.
            await Task.Delay(250);
            if (processes.All(p => ProcessIdentity.Check(p) == ProcessState.Gone)) return;
        }
    }
}
