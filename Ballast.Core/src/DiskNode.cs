namespace Ballast.Core;

/// <summary>
/// One entry of the home folder's size tree. <paramref name="Other"/> counts the entries folded
/// into an "other" node, which has no name.
/// </summary>
public sealed record DiskNode(string Name, ulong Size, bool IsDir, int Other = 0, IReadOnlyList<DiskNode>? Kids = null)
{
    public IReadOnlyList<DiskNode> Children => Kids ?? [];

    public bool IsOther => Name.Length == 0;
}

/// <summary>A single file large enough to list on its own.</summary>
public sealed record LargeFile(string Path, ulong Bytes);

/// <summary>
/// The running totals of a disk scan, written by its workers and read by the view's timer, and
/// the scan's stop switch.
/// </summary>
public sealed class ScanCounters
{
    private readonly object _gate = new();
    private long _files;
    private ulong _bytes;
    private string _current = "";
    private volatile bool _cancelled;

    public bool IsCancelled => _cancelled;

    public void Cancel() => _cancelled = true;

    public void Add(long files, ulong bytes)
    {
        lock (_gate)
        {
            _files += files;
            _bytes += bytes;
        }
    }

    public void SetCurrent(string path)
    {
        lock (_gate) _current = path;
    }

    public (long Files, ulong Bytes, string Current) Snapshot()
    {
        lock (_gate) return (_files, _bytes, _current);
    }
}
