using Ballast.Core;
using Ballast.Platform;

namespace Ballast.UI;

// The read side of the monitor view model: what the meter, the app list, the vitals, the advice and the
// pressure record are built from. Split out so the model file is about lifecycle rather than presentation.
public sealed partial class MonitorViewModel
{
    private void RecordTimeline(MemorySample memory, DiskSample? disk, IReadOnlyList<AppGroup> groups, DateTime now)
    {
        // What the apps as a whole were doing for their slice of the processor: usage is cumulative across
        // cores, so it is capped at 100 rather than passed through raw.
        var appCpu = Math.Min(groups.Sum(g => g.CpuPercent), 100);
        // The sample's own level, never a forced one, so the history and the journal keep only
        // what really happened.
        var pressure = memory.Pressure;
        _history.Record(new HistoryPoint(now, Math.Min(memory.UsedFraction, 1), pressure, memory.CommitFraction, appCpu));
        // The groups are assumed to be sorted biggest first, so Take(3) gives the three largest
        // non-essential apps.
        var biggest3 = groups.Where(g => !Grouping.IsEssential(g)).Take(3)
            .Select(g => new Culprit(g.Name, g.ExecutablePath, g.MemoryBytes)).ToArray();

        // The journal is saved when it says an episode changed, and otherwise at most once a minute while
        // one is open: the files stay current, but not every sample touches the disk.
        var opened = _journal.Observe(pressure, memory.UsedFraction, biggest3, now);
        // While an episode is open, sixty seconds without a save forces one, so a crash loses at
        // most a minute of it.
        var moreDue = _journal.Open != null && now - _journalSavedAt > TimeSpan.FromSeconds(60);
        if (opened || moreDue)
        {
            _ledger.Save(_journal);
            _journalSavedAt = now;
        }

        // Record returning true means the point was kept, and only then is the disk history
        // written.
        if (disk is not null && _diskHistory.Record(disk.AvailableBytes, now)) _ledger.Save(_diskHistory);
    }

    private IReadOnlyList<Vital> BuildVitals(MemorySample memory, DiskSample? disk, IReadOnlyList<AppGroup> groups)
    {
        var cpu = Math.Min(groups.Sum(g => g.CpuPercent), 100);
        var list = new List<Vital>
        {
            new("CPU", Fmt.Percent(cpu / 100), cpu >= 90 ? Palette.Warning : Palette.Neutral),
            new("Commit", Fmt.Percent(memory.CommitFraction),
                memory.CommitFraction >= MemorySample.CriticalCommit ? Palette.Critical
                    : memory.CommitFraction >= MemorySample.WarningCommit ? Palette.Warning : Palette.Neutral),
        };
        if (disk is not null)
        {
            var tight = disk.AvailableBytes <= Settings.LowDiskBytes;
            list.Add(new Vital("Disk", Fmt.Bytes(disk.AvailableBytes) + " free", tight ? Palette.Warning : Palette.Neutral));
        }

        return list;
    }

    private void RebuildAdvice(DateTime now)
    {
        if (_memory is not { } realMemory) return;
        // A forced level also drives the advice, by pretending free memory is scarce. Only
        // AvailableBytes changes, and the rest of the sample stays real.
        var memory = _pressureOverride is { } forced
            ? realMemory with
            {
                // 2% of the machine free when forced critical, 10% for any other forced level.
                AvailableBytes = forced == Pressure.Critical ? realMemory.TotalBytes / 50 : realMemory.TotalBytes / 10,
            }
            : realMemory;
        _advice = Advisor.Advise(new AdvisorInput
        {
            Memory = memory, Disk = _disk, Groups = _groups, Growth = _growth, LastActive = _lastActive,
            ReclaimableStorage = Storage.Reclaimable, DiskForecast = DiskForecast,
        }, Settings, now);
        CollectionSync.Sync(Advice, _advice, a => a.Id, vm => vm.Id, a => new AdviceItem(a, this), (vm, a) => vm.Update(a));
        RaiseRoom();
    }

    private void SyncGroups()
    {
        var all = _groups.Where(g => g.MemoryBytes >= ListFloor).ToList();
        _listedCount = all.Count;
        var query = _query.Trim();
        var source = query.Length > 0
            ? all.Where(g => g.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                          || g.ProcessName.Contains(query, StringComparison.OrdinalIgnoreCase))
            : _showAll ? all : all.Take(TopCount);

        // Capped so an extreme search (one letter matching hundreds of process rows) cannot bind hundreds
        // of live view models on the UI thread.
        var visible = source.Take(80).ToList();
        // The bars are scaled against the biggest listed group, assuming the groups come sorted
        // descending. The floor of one prevents dividing by zero when nothing is listed.
        double top = Math.Max(all.Count > 0 ? all[0].MemoryBytes : 1UL, 1UL);
        CollectionSync.Sync(Groups, visible, g => g.Id, vm => vm.Id, g => new GroupItem(g, g.MemoryBytes / top, this), (vm, g) => vm.Update(g, g.MemoryBytes / top));
        Raise(nameof(ListedText)); Raise(nameof(ShowAllVisible)); Raise(nameof(ShowAllText));
        Raise(nameof(NoMatches)); Raise(nameof(NoMatchesText));
    }

    private void RebuildEpisodes(DateTime now)
    {
        var since = now.AddDays(-1);
        var today = DateTime.Now.Date;
        // An episode still open has no end, so it is treated as ending now and always falls inside
        // the last day.
        var rows = _journal.Episodes.Where(e => (e.End ?? now) >= since).OrderByDescending(e => e.Start)
            .Select(e =>
            {
                var local = e.Start.ToLocalTime();
                var when = local.Date == today ? local.ToString("t") : $"{local:ddd} {local:t}";
                var ended = e.End.HasValue ? Fmt.Duration(e.Duration(now)) : Fmt.Duration(e.Duration(now)) + " so far";
                var suspects = e.Culprits.Count == 0
                    ? "No one app stood out" : string.Join(", ", e.Culprits.Select(c => c.Name + " " + Fmt.Bytes(c.Bytes)));
                return new EpisodeItem(e.Start, when, ended, PressureText.Label(e.Peak), Palette.Pressure(e.Peak), suspects);
            }).ToList();
        // An identity per start time, so the sync keeps the same rows instead of re-rendering them all.
        CollectionSync.Sync(Episodes, rows, e => e.Start.Ticks.ToString(), vm => vm.Start.Ticks.ToString(), e => e, (_, _) => { });
        // Rows the sync kept are swapped for this minute's, so their text is current.
        for (var i = 0; i < rows.Count; i++) if (Episodes[i] != rows[i]) Episodes[i] = rows[i];
    }

    private void RaiseRoom()
    {
        Raise(nameof(CanMakeRoom)); Raise(nameof(ShowMakeRoom)); Raise(nameof(MakeRoomText));
        Raise(nameof(ConfirmRoomText)); Raise(nameof(ConfirmRoomButton)); Raise(nameof(ConfirmingRoom));
    }
}
