namespace Ballast.Platform;

using System.Diagnostics;
using Ballast.Core;

/// <summary>One machine sample per refresh, never one native call per process.</summary>
internal sealed class ProcessSampler
{
    private readonly Dictionary<(int Pid, long Created), long> _cpu = [];
    private readonly Dictionary<(int Pid, long Created), string?> _paths = [];
    private readonly Dictionary<string, string?> _descriptions = new(StringComparer.OrdinalIgnoreCase);
    private long _lastSampleTicks;

    /// <summary>The store's resident bytes: the single most important number on this machine.</summary>
    public ulong CompressedBytes { get; private set; }

    /// <summary>A file's own FileDescription, cached per path.</summary>
    public string? Describe(string path)
    {
        // The lock serializes callers, but a slow version-info read also blocks every other
        // Describe call until it returns.
        lock (_descriptions)
        {
            if (_descriptions.TryGetValue(path, out var known)) return known;

            // Never on a network share or a non-fixed drive: reading version info there can stall.
            string? description = null;
            // The null result is cached, so the drive check and the skip happen once per path.
            if (!IsLocalFixedPath(path)) { _descriptions[path] = null; return null; }

            try
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                description = string.IsNullOrWhiteSpace(info.FileDescription)
                    ? info.ProductName : info.FileDescription;
                if (string.IsNullOrWhiteSpace(description)) description = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }

            // A description that is whitespace only was already turned into null, so Trim only
            // touches real text.
            _descriptions[path] = description?.Trim();
            return _descriptions[path];
        }
    }

    private static bool IsLocalFixedPath(string path)
    {
        // UNC paths are refused before DriveInfo, which cannot describe a share root.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
        try
        {
            string? root = Path.GetPathRoot(path);
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch (ArgumentException) { return false; }
    }

    public unsafe List<RawProcess> Sample()
    {
        // The process-information class 5 buffer: grow until it fits, it is a
        // one-call O(processes) snapshot with no handles opened.
        int size = 1 << 20;
        byte[] buffer;
        int status;
        int needed;
        while (true)
        {
            buffer = new byte[size];
            fixed (byte* p = buffer)
                status = Native.NtQuerySystemInformation(Native.SystemProcessInformation, p, size, out needed);
            // NtQuerySystemInformation reports the needed size in 'needed'; growing to at least
            // that plus 64 KiB leaves room for processes that start between calls, and doubling
            // guarantees progress if 'needed' comes back small.
            if (status != unchecked((int)0xC0000004)) break;     // STATUS_INFO_LENGTH_MISMATCH
            size = Math.Max(size * 2, needed + 65536);
        }
        if (status != 0) return [];

        long now = Stopwatch.GetTimestamp();
        // Stopwatch ticks are converted to 100-ns units so they compare directly with UserTime and
        // KernelTime. The first sample has no baseline, so every process reads 0% CPU. At
        // 10,000,000 Stopwatch ticks per second, a gap of 5,000,000 ticks gives elapsed =
        // 5,000,000.
        double elapsed = _lastSampleTicks == 0 ? 0 : (now - _lastSampleTicks) * 1e7 / Stopwatch.Frequency;
        _lastSampleTicks = now;
        int cpus = Math.Max(Environment.ProcessorCount, 1);

        var result = new List<RawProcess>(512);
        var seen = new HashSet<(int, long)>();
        ulong compressed = 0;

        fixed (byte* start = buffer)
        {
            int offset = 0;
            while (true)
            {
                // Entries are chained by NextEntryOffset from the buffer start; an offset of zero
                // marks the last entry.
                var entry = (Native.SystemProcessInfo*)(start + offset);
                int pid = (int)entry->UniqueProcessId;

                string image = entry->ImageName.Buffer == 0
                    ? (pid == 0 ? "Idle" : "System")
                    : new string((char*)entry->ImageName.Buffer, 0, entry->ImageName.Length / 2);

                if (pid != 0)
                {
                    // Keying by (pid, create time) keeps a reused pid from picking up another
                    // process's CPU baseline or cached path.
                    var key = (pid, entry->CreateTime);
                    seen.Add(key);
                    long cpuTime = entry->UserTime + entry->KernelTime;
                    double cpu = 0;
                    if (elapsed > 0 && _cpu.TryGetValue(key, out long previous))
                        // 100-ns ticks summed over all CPUs, normalized to 0..100
                        cpu = Math.Clamp((cpuTime - previous) / (elapsed * cpus) * 100.0, 0, 100);
                    _cpu[key] = cpuTime;

                    // Private is the honest number; the full working set is only the fallback.
                    ulong memory = (ulong)(entry->WorkingSetPrivateSize > 0
                        ? entry->WorkingSetPrivateSize : 0);
                    // A zero private working set means the field was not reported, so the full
                    // working set stands in and the row is flagged approximate.
                    bool approx = memory == 0;
                    if (approx) memory = entry->WorkingSetSize;

                    // The compressed store's size is this process's working set, published through
                    // CompressedBytes after the loop.
                    if (image.Equals("Memory Compression", StringComparison.OrdinalIgnoreCase))
                        compressed = entry->WorkingSetSize;

                    result.Add(new RawProcess
                    {
                        Pid = pid,
                        ParentPid = (int)entry->InheritedFromUniqueProcessId,
                        ImageName = image,
                        ExecutablePath = PathFor(key),
                        MemoryBytes = memory,
                        MemoryIsApproximate = approx,
                        CpuPercent = cpu,
                        SessionId = (int)entry->SessionId,
                        StartedAt = entry->CreateTime > 0
                            ? DateTime.FromFileTimeUtc(entry->CreateTime) : DateTime.UtcNow,
                    });
                }

                if (entry->NextEntryOffset == 0) break;
                offset += (int)entry->NextEntryOffset;
            }
        }

        // Drop cache entries for processes that are gone, so a long-running session
        // does not leak. Identity is (pid, create time), so a
        // recycled pid can never inherit a dead process's CPU delta or path.
        foreach (var key in _cpu.Keys.Where(k => !seen.Contains(k)).ToArray()) _cpu.Remove(key);
        foreach (var key in _paths.Keys.Where(k => !seen.Contains(k)).ToArray()) _paths.Remove(key);

        CompressedBytes = compressed;
        return result;
    }

    private unsafe string? PathFor((int Pid, long Created) key)
    {
        if (_paths.TryGetValue(key, out var cached)) return cached;
        string? path = null;

        // System (pid 4) and the Idle/phantom entries never have a queryable image path.
        if (key.Pid > 4)
        {
            nint process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, key.Pid);
            if (process != 0)
            {
                try
                {
                    // 1024 chars covers ordinary paths. When a path is longer the call fails and
                    // the path stays null, and that null is cached for this process identity.
                    char* buffer = stackalloc char[1024];
                    int length = 1024;
                    if (Native.QueryFullProcessImageName(process, 0, buffer, ref length))
                        path = new string(buffer, 0, length);
                }
                finally { Native.CloseHandle(process); }
            }
        }
        // Failures are cached too, so a process that cannot be opened is not retried on every
        // refresh.
        _paths[key] = path;
        return path;
    }
}
