namespace Ballast.Platform;

using Ballast.Core;

/// <summary>
/// The file system and the system facts that scanning and cleaning ask for, on Windows. Removal
/// goes through the shell when it should be undoable, so it lands in the user's own Recycle Bin.
/// </summary>
internal sealed class StorageSystem : IStorageProbe, ICleanupFileOps
{
    private readonly ProcessSampler _sampler = new();

    /// <summary>Deletes a folder and everything in it; links inside are removed, never followed.</summary>
    public void DeleteDirectory(string path) => Directory.Delete(path, recursive: true);

    public void DeleteFile(string path) => File.Delete(path);

    /// <summary>
    /// Sends a file or folder to the Recycle Bin without asking, and throws when the shell refuses.
    /// Only what the bin can't take (too big, or a drive without one) makes the shell ask first.
    /// </summary>
    public void Recycle(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            throw new FileNotFoundException("It is already gone", path);
        var operation = new Native.ShFileOpStruct
        {
            Func = Native.FO_DELETE,
            // The shell reads a list of names ended by an empty one.
            From = Path.GetFullPath(path) + "\0\0",
            Flags = Native.FOF_ALLOWUNDO | Native.FOF_NOCONFIRMATION | Native.FOF_SILENT | Native.FOF_NOERRORUI
                | Native.FOF_WANTNUKEWARNING,
        };
        int result = Native.SHFileOperation(ref operation);
        if (result != 0 || operation.AnyOperationsAborted != 0)
            throw new IOException($"Windows couldn't move {path} to the Recycle Bin (error {result}).");
    }

    public void EmptyRecycleBin()
    {
        int hr = Native.SHEmptyRecycleBin(0, null,
            Native.SHERB_NOCONFIRMATION | Native.SHERB_NOPROGRESSUI | Native.SHERB_NOSOUND);
        // E_UNEXPECTED is what an already empty bin answers.
        if (hr != 0 && hr != unchecked((int)0x8000FFFF))
            throw new IOException($"Windows couldn't empty the Recycle Bin (error 0x{hr:X8}).");
    }

    public ulong? RecycleBinSize() => Probes.RecycleBinSize();

    /// <summary>A symbolic link, junction or other reparse point; a missing path is no link.</summary>
    public bool IsLink(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    public IEnumerable<ContentEntry> ContentsOlderThan(string directory, TimeSpan age) =>
        DirectoryMeasure.ContentsOlderThan(directory, age, DateTime.UtcNow, CancellationToken.None);

    public DiskSample Disk() => Probes.Disk() ?? new DiskSample(0, 0);

    public IReadOnlyDictionary<string, string> LiveDirectories()
    {
        lock (_sampler) return Probes.LiveDirectories(_sampler.Sample());
    }

    public RunningProcesses Running()
    {
        lock (_sampler) return new RunningProcesses(_sampler.Sample());
    }
}
