namespace Ballast.Core;

/// <summary>One entry of a folder that is emptied by age.</summary>
public sealed record ContentEntry(string Path, bool IsDirectory, ulong SizeBytes, DateTime LastTouchedUtc);

/// <summary>
/// Sizes and ages of folders on disk. Links are never followed, so a junction into another tree
/// is neither counted nor walked, and what cannot be read is skipped.
/// </summary>
public static class DirectoryMeasure
{
    /// <summary>One level, hidden and system entries included, unreadable ones skipped.</summary>
    public static readonly EnumerationOptions Shallow = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
    };

    /// <summary>The bytes of every file below <paramref name="path"/>.</summary>
    public static ulong Size(string path, CancellationToken ct) => Tally(path, ct).Bytes;

    /// <summary>The newest change to anything below <paramref name="path"/>; null when it holds nothing readable.</summary>
    public static DateTime? LastTouched(string path) => Tally(path, CancellationToken.None).Newest;

    /// <summary>
    /// The entries of <paramref name="directory"/> that nothing touched for <paramref name="age"/>.
    /// A folder counts as touched when it or anything inside it changed.
    /// </summary>
    public static IEnumerable<ContentEntry> ContentsOlderThan(
        string directory, TimeSpan age, DateTime nowUtc, CancellationToken ct)
    {
        List<FileSystemInfo> entries;
        try
        {
            entries = [.. new DirectoryInfo(directory).EnumerateFileSystemInfos("*", Shallow)];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (FileSystemInfo entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                continue;
            }
            bool isDirectory = entry is DirectoryInfo;
            // A folder is walked once, for its size and its newest change together.
            var (size, inside) = isDirectory ? Tally(entry.FullName, ct) : ((ulong)Math.Max(((FileInfo)entry).Length, 0), null);
            DateTime touched = inside is { } newest && newest > entry.LastWriteTimeUtc ? newest : entry.LastWriteTimeUtc;
            if (nowUtc - touched < age)
            {
                continue;
            }
            yield return new ContentEntry(entry.FullName, isDirectory, size, touched);
        }
    }

    /// <summary>The bytes of every file below <paramref name="path"/> and the newest change to anything there.</summary>
    private static (ulong Bytes, DateTime? Newest) Tally(string path, CancellationToken ct)
    {
        ulong total = 0;
        DateTime? newest = null;
        foreach (FileSystemInfo entry in Walk(path, ct))
        {
            if (entry is FileInfo file)
            {
                total += (ulong)Math.Max(file.Length, 0);
            }
            if (newest is null || entry.LastWriteTimeUtc > newest)
            {
                newest = entry.LastWriteTimeUtc;
            }
        }
        return (total, newest);
    }

    /// <summary>Every readable entry below <paramref name="path"/>, without going through links.</summary>
    private static IEnumerable<FileSystemInfo> Walk(string path, CancellationToken ct)
    {
        var pending = new Stack<string>();
        pending.Push(path);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            List<FileSystemInfo> children;
            try
            {
                children = [.. new DirectoryInfo(pending.Pop()).EnumerateFileSystemInfos("*", Shallow)];
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (FileSystemInfo child in children)
            {
                if ((child.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                if (child is DirectoryInfo)
                {
                    pending.Push(child.FullName);
                }
                yield return child;
            }
        }
    }
}
