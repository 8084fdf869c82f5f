namespace Ballast.Core;

/// <summary>The live system facts used by scan policy/execution without exposing mutation.</summary>
public interface IStorageProbe
{
    /// <summary>
    /// Read-only counterpart to part of ICleanupFileOps, so scanning has no mutating calls
    /// available.
    /// </summary>
    IReadOnlyDictionary<string, string> LiveDirectories();
    /// <summary>
    /// Null when the size cannot be determined, which differs from an empty bin's zero.
    /// </summary>
    ulong? RecycleBinSize();
    bool IsLink(string path);
    RunningProcesses Running();
}
