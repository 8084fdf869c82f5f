using System.Text.Json;

namespace Ballast.Core;

/// <summary>One path the cleaner did not touch, and why.</summary>
public sealed record CleanFailure(string Path, string Reason);

/// <summary>
/// What a clean actually achieved.
/// </summary>
/// <remarks>
/// <para>
/// Recycled bytes are reported separately from freed ones because they have
/// not been freed yet.
/// </para>
/// </remarks>
public sealed record CleanReport
{
    /// <summary>Bytes the sweep removed or parked, counted item by item.</summary>
    public ulong FreedBytes { get; init; }

    /// <summary>Folders removed outright.</summary>
    public int Removed { get; init; }

    /// <summary>Folders parked in the Recycle Bin.</summary>
    public int Recycled { get; init; }

    /// <summary>Bytes those will return once the bin is emptied.</summary>
    public ulong RecycledBytes { get; init; }

    public IReadOnlyList<CleanFailure> Failures { get; init; } = [];

    public DiskSample? Before { get; init; }

    public DiskSample? After { get; init; }

    /// <summary>A line good enough to show verbatim after the spinner stops.</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (Removed > 0)
            {
                parts.Add($"{Removed} deleted");
            }

            if (Recycled > 0)
            {
                parts.Add($"{Recycled} in the Recycle Bin");
            }

            if (Failures.Count > 0)
            {
                parts.Add($"{Failures.Count} skipped");
            }

            // Counts alone decide this, so a run that only emptied by age still counts as one
            // deletion.
            if (parts.Count == 0)
            {
                return "Nothing to clear, you're good";
            }

            // Recycled bytes are already inside FreedBytes, so they are subtracted; the Math.Min
            // keeps the unsigned subtraction from wrapping if RecycledBytes ever exceeds it.
            // Example: 5 GB freed with 2 GB recycled shows 3 GB.
            var freed = FreedBytes - Math.Min(RecycledBytes, FreedBytes);
            return $"Freed {Fmt.Bytes(freed)} · {string.Join(", ", parts)}";
        }
    }
}

/// <summary>
/// Deletes what the user selected.
/// </summary>
/// <remarks>
/// <para>
/// It calls the guard before every delete, because the selection handed here
/// does not have to come from a fresh scan. A folder can be measured
/// yesterday and handed here by a caller with a stale selection.
/// </para>
/// <para>
/// Cancellation stops between items, and between the entries of an item that
/// is emptied by age, rather than in the middle of a single delete.
/// </para>
/// <para>
/// Every deletion is appended to a local log. There is no remote log: if
/// someone needs to know what a run removed it is on their own disk.
/// </para>
/// </remarks>
public sealed class Cleaner
{
    private readonly KnownFolders _folders;
    private readonly ICleanupFileOps _ops;
    private readonly string _logPath;

    private readonly DeletionGuard _guard;

    public Cleaner(KnownFolders folders, ICleanupFileOps ops, string logPath)
    {
        _folders = folders;
        _ops = ops;
        _logPath = logPath;
        // Dependency targets are always included, so the guard accepts every target a selection
        // could contain, whatever the scan showed.
        _guard = new DeletionGuard(
            folders.Home,
            CleanupTarget.All(folders, includeDependencies: true),
            ops.IsLink);
    }

    /// <summary>
    /// Deletes the selected items and reports what actually came off the disk.
    /// <paramref name="nowUtc" /> is injected so the log entries sort the same
    /// way they landed.
    /// </summary>
    public CleanReport Clean(
        IReadOnlyList<CleanupItem> items,
        Action<ScanProgress> onProgress,
        CancellationToken ct,
        DateTime nowUtc)
    {
        var before = _ops.Disk();
        ulong freed = 0, recycledBytes = 0;
        var removed = 0;
        var recycled = 0;
        var failures = new List<CleanFailure>();
        var log = new List<object>();

        // Live project directories are looked up only when some item names a project root, and
        // processes are read once for the whole run, so both are snapshots taken before the first
        // delete.
        var live = items.Any(i => i.ProjectRoot is not null)
            ? _ops.LiveDirectories()
            : new Dictionary<string, string>();
        var running = _ops.Running();

        for (var index = 0; index < items.Count; index++)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            var item = items[index];
            onProgress(new ScanProgress(item.Title, index, items.Count));

            // The selection came from a scan that may be minutes old, and a
            // caller handing a hand-built list skips the scan altogether.
            if (!item.Risk.IsSelectable())
            {
                // Report-only items are recorded as failures, so they show up in the skipped
                // count.
                failures.Add(new CleanFailure(item.Path, "report only"));
                continue;
            }

            if (item.IsProtected)
            {
                failures.Add(new CleanFailure(item.Path, "in use by " + item.HeldBy));
                continue;
            }

            if (item.ProjectRoot is not null && LiveProjects.Holder(item.ProjectRoot, live) is { } holder)
            {
                failures.Add(new CleanFailure(item.Path, "in use by " + holder));
                continue;
            }

            if (running.Holder(item.HoldPatterns) is { } lockedBy)
            {
                failures.Add(new CleanFailure(item.Path, "in use by " + lockedBy));
                continue;
            }

            try
            {
                string verb;
                ulong bytes;
                if (item.IsRecycleBin)
                {
                    _ops.EmptyRecycleBin();
                    verb = "emptied";
                    // The recycle bin call returns nothing here, so the freed figure is the size
                    // the scan measured.
                    bytes = item.SizeBytes; // what was reported back, not what the call returned
                    removed++;
                }
                else
                {
                    // This guard check happens after the holder checks and inside the try, so a
                    // rejection skips the item without touching the disk and without counting as
                    // an exception.
                    if (Rejection(item, running) is { } blocked)
                    {
                        failures.Add(new CleanFailure(item.Path, blocked));
                        continue;
                    }

                    if (item.Action == CleanupAction.AndroidVirtualDevice)
                    {
                        // Rejection returns non-null for an image whose companion is missing or
                        // not an .ini file, so reaching this line means Companion is set.
                        var settings = item.Companion!; // Rejection guaranteed the shape here
                        bytes = item.SizeBytes;
                        if (item.UsesRecycleBin)
                        {
                            // Both go to the bin so restoring one can never
                            // leave the other behind.
                            _ops.Recycle(item.Path);
                            _ops.Recycle(settings);
                            verb = "recycled";
                            recycled++;
                            recycledBytes += bytes;
                        }
                        else
                        {
                            _ops.DeleteDirectory(item.Path);
                            // The folder is deleted first; if that throws, the settings file stays
                            // and the item is reported as failed.
                            _ops.DeleteFile(settings);
                            verb = "deleted";
                            removed++;
                        }
                    }
                    else if (item.MinimumAge is { } age)
                    {
                        // Bytes are summed per entry actually removed, not taken from the item's
                        // measured size.
                        bytes = 0;
                        var missed = 0;
                        // This check runs between entries, so a cancelled run still logs and
                        // counts what it already emptied.
                        foreach (var entry in _ops.ContentsOlderThan(item.Path, age))
                        {
                            if (ct.IsCancellationRequested)
                            {
                                break;
                            }

                            // Every entry gets the same check as a folder would have
                            // had.
                            if (_guard.Rejection(entry.Path) is not null)
                            {
                                missed++;
                                continue;
                            }

                            try
                            {
                                if (entry.IsDirectory)
                                {
                                    _ops.DeleteDirectory(entry.Path);
                                }
                                else
                                {
                                    _ops.DeleteFile(entry.Path);
                                }

                                bytes += entry.SizeBytes;
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                            {
                                // Still being read, so quite possibly a sync in
                                // progress. Counted rather than forced, the same
                                // as a locked folder.
                                missed++;
                            }
                        }

                        verb = missed > 0 ? $"emptied, {missed} in use" : "emptied";
                        // The item counts as removed even if every entry was missed or nothing was
                        // old enough.
                        removed++; // something was emptied
                    }
                    else if (item.UsesRecycleBin)
                    {
                        _ops.Recycle(item.Path);
                        verb = "recycled";
                        bytes = item.SizeBytes;
                        recycled++;
                        recycledBytes += bytes;
                    }
                    else
                    {
                        // A file can be the whole item.
                        if (item.IsFile)
                        {
                            _ops.DeleteFile(item.Path);
                        }
                        else
                        {
                            _ops.DeleteDirectory(item.Path);
                        }

                        verb = "deleted";
                        bytes = item.SizeBytes;
                        removed++;
                    }
                }

                // Log entries are collected in memory and written once at the end, so a crash
                // mid-run writes no log for that run.
                freed += bytes;
                log.Add(new
                {
                    When = nowUtc.ToString("o"),
                    item.Path,
                    Bytes = bytes,
                    Verb = verb,
                    Risk = item.Risk.Label(),
                    item.Category,
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // One item that fails must never take the run with it.
                failures.Add(new CleanFailure(item.Path, ex.Message));
            }
        }

        // Runs after a cancel too, so items already removed are still logged.
        AppendLog(log);
        onProgress(new ScanProgress("Done", items.Count, items.Count));

        return new CleanReport
        {
            FreedBytes = freed,
            Removed = removed,
            Recycled = recycled,
            RecycledBytes = recycledBytes,
            Failures = failures,
            Before = before,
            After = _ops.Disk(),
        };
    }

    /// <summary>The guard's verdict on an item, with extra checks for emulator images.</summary>
    /// <remarks>
    /// Emulator images need two checks the guard has no business knowing
    /// about: where the settings file sits, and whether the emulator is
    /// running.
    ///
    /// Deleting the settings out from under a running emulator leaves the
    /// window open pointing at nothing. The scan's holder filter is a
    /// snapshot, so this re-checks at clean time.
    /// </remarks>
    private string? Rejection(CleanupItem item, RunningProcesses running)
    {
        // Every item other than an emulator image gets only the guard's path check.
        if (item.Action != CleanupAction.AndroidVirtualDevice)
        {
            return _guard.Rejection(item.Path);
        }

        var settings = item.Companion;
        if (settings is null || !settings.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
        {
            return "emulator settings sit somewhere unexpected";
        }

        // The emulator name is taken from the settings file name without .ini, and the running
        // check comes before the folder check, so a running emulator reports as in use even if its
        // settings sit elsewhere.
        var name = Path.GetFileNameWithoutExtension(WinPath.Leaf(settings));
        if (running.IsEmulatorRunning(name))
        {
            return "in use by Emulator";
        }

        // The settings file must sit in the same folder as the image's parent; otherwise the pair
        // is not removed.
        if (!WinPath.SameAs(WinPath.Parent(settings), WinPath.Parent(item.Path)))
        {
            return "emulator settings sit somewhere unexpected";
        }

        // Both paths must pass the guard; the image's reason is reported first.
        return _guard.Rejection(item.Path) ?? _guard.Rejection(settings);
    }

    /// <summary>
    /// Best effort: a run that deleted files and then failed to write a log is
    /// still a run that did its job.
    /// </summary>
    private void AppendLog(List<object> entries)
    {
        if (entries.Count == 0)
        {
            return;
        }

        try
        {
            // The log path is assumed to have a directory part; a bare file name would give null
            // here.
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            // One JSON object per line, appended, so earlier runs stay in the file.
            File.AppendAllLines(_logPath, entries.Select(e => JsonSerializer.Serialize(e)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
