using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Ballast.Core;

/// <summary>
/// A shallow summary of what a directory holds, for at-a-glance context beside a size. One list level
/// only, recursion is deferred, each item sized; the folder area shows the largest few.
/// </summary>
public sealed record ContentPeek(
    IReadOnlyList<ContentPeek.Entry> Entries, int HiddenCount, ulong HiddenBytes, IReadOnlyList<string> Images)
{
    /// <summary>
    /// Caps how many direct children are listed and sized, so a huge folder cannot make the peek
    /// enumerate and measure without end.
    /// </summary>
    const int MaxChildren = 400;

    /// <summary>Entries visited while hunting images, so a treeful of sources cannot stall the peek.</summary>
    const int MaxImageVisits = 3000;

    /// <summary>
    /// Image search reaches only levels 0 to 3 below the folder, since a subfolder is queued only
    /// while depth + 1 stays under this.
    /// </summary>
    const int MaxDepth = 4;

    public static readonly ContentPeek Empty = new(Array.Empty<Entry>(), 0, 0, Array.Empty<string>());

    /// <summary>Extensions a preview can show, those the native image stack decodes without codec licensing.</summary>
    public static readonly IReadOnlySet<string> ImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff",
    };

    public sealed record Entry(string Path, string Name, ulong SizeBytes, bool IsDirectory);

    /// <summary>
    /// A missing path, or one that is not a directory, yields Empty rather than throwing.
    /// </summary>
    public static ContentPeek Load(string path, int limit = 8, CancellationToken ct = default)
    {
        if (!Directory.Exists(path))
            return Empty;
        return Summarize(Children(path, ct), limit, FindImages(path, ct));
    }

    /// <summary>Shapes raw children into the peek: largest first, capped at <paramref name="limit"/>.</summary>
    public static ContentPeek Summarize(IEnumerable<Entry> entries, int limit, IReadOnlyList<string> images)
    {
        // Name ties too, so the order does not depend on whatever the filesystem happened to enumerate first.
        var ranked = entries
            .OrderByDescending(e => e.SizeBytes).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Whatever falls past the limit is still counted and summed, so the summary can report "N
        // more, X bytes" for the rest.
        var hidden = ranked.Skip(limit).ToList();
        return new ContentPeek(ranked.Take(limit).ToList(), hidden.Count, hidden.Aggregate<Entry, ulong>(0, (sum, e) => sum + e.SizeBytes), images);
    }

    static List<Entry> Children(string path, CancellationToken ct)
    {
        List<FileSystemInfo> children;
        try
        {
            // Only the first MaxChildren entries in enumeration order are kept, so the hidden
            // count never includes entries past that cap.
            children = new DirectoryInfo(path)
                .EnumerateFileSystemInfos("*", DirectoryMeasure.Shallow).Take(MaxChildren).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new List<Entry>(); }

        var entries = new List<Entry>(children.Count);
        foreach (var child in children)
        {
            // Checked per child because sizing a directory can be slow; cancellation surfaces as
            // an exception, not a partial result.
            ct.ThrowIfCancellationRequested();
            var isDirectory = child is DirectoryInfo;
            ulong size;
            // A file's Length is clamped to zero before the cast to ulong, so a negative value
            // cannot wrap to a huge size.
            try { size = isDirectory ? (ulong)DirectoryMeasure.Size(child.FullName, ct)
                                     : (ulong)Math.Max(((FileInfo)child).Length, 0); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { size = 0; }
            entries.Add(new Entry(child.FullName, child.Name, size, isDirectory));
        }
        return entries;
    }

    /// <summary>
    /// Newest images under the folder, searched a bounded few levels deep so the free space preview finds the
    /// screenshots that live in a subfolder too. Hidden and dot-named entries are skipped: an image the file
    /// browser itself would hide is not whatever is in the folder.
    /// </summary>
    static List<string> FindImages(string path, CancellationToken ct, int limit = 9)
    {
        // Breadth-first with a queue, so shallow images are reached before the visit budget runs
        // out on deep trees.
        var found = new List<(string Full, DateTime When)>();
        var visits = 0;
        var pending = new Queue<(string Dir, int Depth)>();
        pending.Enqueue((path, 0));
        // An unreadable directory is skipped with continue, so one denied folder does not end the
        // whole search.
        while (pending.Count > 0 && visits < MaxImageVisits)
        {
            ct.ThrowIfCancellationRequested();
            var (dir, depth) = pending.Dequeue();
            List<FileSystemInfo> children;
            try
            {
                children = new DirectoryInfo(dir)
                    .EnumerateFileSystemInfos("*", DirectoryMeasure.Shallow).ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var child in children)
            {
                // Each visited child counts, a hard stop on how much one deep folder can cost to drain.
                if (++visits > MaxImageVisits) break;
                // Hidden and dot-named directories are skipped too, so their subtrees are never
                // queued.
                if (child.Name.StartsWith('.') || (child.Attributes & FileAttributes.Hidden) != 0)
                    continue;
                if (child is DirectoryInfo)
                {
                    if (depth + 1 < MaxDepth) pending.Enqueue((child.FullName, depth + 1));
                    continue;
                }
                if (!ImageExtensions.Contains(Path.GetExtension(child.Name))) continue;
                found.Add((child.FullName, child.LastWriteTimeUtc));
            }
        }
        // Newest first by last write time in UTC; with the default limit of 9, finding 20 images
        // returns the 9 most recent.
        return found.OrderByDescending(f => f.When).Take(limit).Select(f => f.Full).ToList();
    }
}
