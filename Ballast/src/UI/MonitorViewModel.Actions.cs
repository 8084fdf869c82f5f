using Ballast.Core;
using Ballast.Platform;

namespace Ballast.UI;

// Everything the window can do about what it is showing: quitting apps, restarting them, opening the
// storage pane. Each action samples again afterwards, so the list shows what is still running.
public sealed partial class MonitorViewModel
{
    public void Act(Advice advice)
    {
        switch (advice.Kind)
        {
            // A restart with no path to relaunch matches no case and does nothing, as do any other
            // kinds.
            case AdviceKind.Quit: QuitAsync(advice.QuitName ?? "That app", advice.QuitProcesses); break;
            case AdviceKind.Restart when advice.RestartPath is { } path:
                RestartAsync(advice.QuitName ?? "That app", advice.QuitProcesses, path);
                break;
            case AdviceKind.OpenStorage: RequestPane(Pane.Storage); break;
        }
    }

    // What the groups holding any of these processes take up: the number on their rows, and what quitting
    // them should give back.
    private ulong Footprint(IReadOnlyList<ProcessRef> processes)
    {
        var wanted = processes.Select(p => p.Pid).ToHashSet();
        // A group counts whole if it holds any of the pids. A group shared with other processes is
        // counted in full.
        return _groups.Where(g => g.Pids.Any(wanted.Contains)).Aggregate(0UL, (sum, g) => sum + g.MemoryBytes);
    }

    // Marks apps as being asked to quit (or done with it), and has the rows and the advice re-read it at once
    // rather than waiting on a sample.
    private void SetBusy(IEnumerable<string> names, bool busy)
    {
        foreach (var n in names)
        {
            if (busy) _busy.Add(n);
            else _busy.Remove(n);
        }

        foreach (var g in Groups) g.Refresh();
        foreach (var a in Advice) a.Refresh();
    }

    public async Task QuitAsync(string name, IReadOnlyList<ProcessRef> processes)
    {
        if (_busy.Contains(name)) return;     // a second ask while it is still asking would confirm nothing
        SetBusy(new[] { name }, true);
        try
        {
            // The footprint is read before the quit, while the groups still hold the processes.
            // After they exit there is nothing left to measure.
            var holding = Footprint(processes);
            ShowToast("Asking " + name + " to dip…", ToastTone.Neutral);
            var outcome = await Quitter.QuitAsync(name, processes, TimeSpan.FromSeconds(6));
            if (outcome.StillRunning == 0)
            {
                RecordQuit(holding);
                ShowToast(holding > 0
                    ? outcome.Summary + " Got back " + Fmt.Bytes(holding) + "."
                    : outcome.Summary, ToastTone.Good);
            }
            else
            {
                ShowToast(outcome.Summary, ToastTone.Bad);
            }
        }
        finally
        {
            SetBusy(new[] { name }, false);   // a row that stays busy after the ask has gone nowhere is a row that cannot be asked again
        }

        // The resample runs outside the try, so it also follows a quit that threw, once the busy
        // mark is cleared.
        await SampleAsync();
    }

    // Quit, then start it again.
    public async Task RestartAsync(string name, IReadOnlyList<ProcessRef> processes, string path)
    {
        if (_busy.Contains(name)) return;
        SetBusy(new[] { name }, true);
        try
        {
            var holding = Footprint(processes);
            ShowToast("Restarting " + name + "…", ToastTone.Neutral);
            var outcome = await Quitter.QuitAsync(name, processes, TimeSpan.FromSeconds(6));
            if (outcome.StillRunning > 0)
            {
                ShowToast(outcome.Summary, ToastTone.Bad);
                // An early return still passes through finally, so the busy mark is always
                // cleared, but the closing resample is skipped.
                return;
            }

            if (!SystemShell.Launch(path))
            {
                RecordQuit(holding);
                ShowToast(name + " quit, but Windows wouldn't open it again. Start it yourself when you need it.", ToastTone.Bad);
                // The app is gone all the same, so the list is sampled again before returning.
                await SampleAsync();
                return;
            }

            ShowToast(name + " restarted fresh. It was holding " + Fmt.Bytes(holding) + ".", ToastTone.Good);
            // Sampling straight after launch would show the new copy at almost nothing and
            // overstate the gain. For example, 900 MB held before and 300 MB after eight seconds
            // records 600 MB.
            await Task.Delay(TimeSpan.FromSeconds(8));   // let the new processes take their working set
            await SampleAsync();
            // What the restart gave back is what the old copy held, less what the new one already takes.
            var after = _groups.Where(g => string.Equals(g.ExecutablePath, path, StringComparison.OrdinalIgnoreCase))
                .Aggregate(0UL, (s, g) => s + g.MemoryBytes);
            // If the new copy already holds more than the old one did, the gain is recorded as
            // zero rather than wrapping around below zero.
            RecordQuit(holding > after ? holding - after : 0);
        }
        finally
        {
            SetBusy(new[] { name }, false);
        }

        await SampleAsync();
    }

    // Adds the quit apps and the memory they gave back to the running totals, saves them, and tells
    // whoever shows them.
    private void RecordQuit(ulong freed, int apps = 1)
    {
        _wins = _wins.AddQuit(freed, apps, DateTime.UtcNow);
        _ledger.Save(_wins);
        WinsChanged?.Invoke();
    }

    private async Task MakeRoomAsync()
    {
        var targets = RoomTargets;
        if (_makingRoom || targets.Count == 0) return;
        _makingRoom = true;
        // The field is written directly because ConfirmingRoom would raise on its own. RaiseRoom
        // refreshes everything in one go.
        _confirmingRoom = false;
        RaiseRoom();
        var names = targets.Select(a => a.QuitName).ToList();
        SetBusy(names, true);
        try
        {
            var usedBefore = _memory?.UsedBytes ?? 0UL;
            // Keyed by name without case, to match the names that come back in the outcomes. Two
            // targets with the same quit name would make ToDictionary throw.
            var holding = targets.ToDictionary(a => a.QuitName, t => Footprint(t.QuitProcesses), StringComparer.OrdinalIgnoreCase);
            ShowToast("Clearing out " + ListOf(names) + "…", ToastTone.Neutral);
            var outcomes = await Task.WhenAll(targets.Select(t => Quitter.QuitAsync(t.QuitName, t.QuitProcesses, TimeSpan.FromSeconds(6))));
            var gone = outcomes.Where(o => o.StillRunning == 0).Select(o => o.Name).ToList();
            var freed = gone.Aggregate(0UL, (sum, n) => sum + holding.GetValueOrDefault(n));
            if (gone.Count > 0) RecordQuit(freed, gone.Count);
            // The busy marks are cleared before resampling, so the rows rebuilt by the sample are
            // not shown as busy. Finally clears them again harmlessly.
            SetBusy(names, false);
            await SampleAsync();

            // What Windows reported afterwards is the number nobody can argue with: processes released
            // memory on the way down too, and the sum above misses that. Keep whichever is larger.
            var usedAfter = _memory?.UsedBytes ?? usedBefore;
            // The drop is zero when usage rose, for example because something else started during
            // the quit. It never goes negative.
            var drop = usedBefore > usedAfter ? usedBefore - usedAfter : 0;
            var stillRunning = outcomes.Where(o => o.StillRunning > 0).Select(o => o.Name).ToList();
            var headline = gone.Count == 0
                ? "Nobody left."
                : "Made room. Got back " + Fmt.Bytes(Math.Max(freed, drop)) + " from " + Fmt.Plural(gone.Count, "app") + ".";
            if (stillRunning.Count > 0) headline += " " + ListOf(stillRunning) + " wouldn't leave.";
            ShowToast(headline, stillRunning.Count == 0 ? ToastTone.Good : ToastTone.Bad);
        }
        finally
        {
            SetBusy(names, false);
            _makingRoom = false;
            RaiseRoom();
        }
    }

    private static string ListOf(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        2 => names[0] + " and " + names[1],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1],
    };
}
