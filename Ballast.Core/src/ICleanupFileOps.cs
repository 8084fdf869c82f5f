/*
 * Declares the system operations cleanup performs: deletions and recycling, plus the reads
 * IStorageProbe offers without mutation, so callers work through an interface.
 */
namespace Ballast.Core;

public interface ICleanupFileOps
{
    void DeleteDirectory(string path);
    void DeleteFile(string path);
    void Recycle(string path);
    void EmptyRecycleBin();
    bool IsLink(string path);
    IEnumerable<ContentEntry> ContentsOlderThan(string directory, TimeSpan age);
    DiskSample Disk();
    IReadOnlyDictionary<string, string> LiveDirectories();
    RunningProcesses Running();
}
