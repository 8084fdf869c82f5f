namespace Ballast.Core;

/// <summary>
/// A snapshot of what is running, taken once so a scan or a clean asks the same question of the
/// same list. Built by the platform from its process rows.
/// </summary>
public sealed class RunningProcesses(IEnumerable<RawProcess> processes)
{
    private readonly IReadOnlyList<RawProcess> _processes = [.. processes];

    /// <summary>
    /// The name of the first running process that a pattern matches, else null. A pattern that
    /// starts with a backslash matches the end of an executable path ("\LM Studio.exe"); any
    /// other matches a process name, with or without ".exe" ("GradleDaemon").
    /// </summary>
    public string? Holder(IReadOnlyList<string> patterns)
    {
        foreach (string pattern in patterns)
        {
            foreach (RawProcess process in _processes)
            {
                bool match = pattern.StartsWith(WinPath.Separator)
                    ? process.ExecutablePath?.EndsWith(pattern, StringComparison.OrdinalIgnoreCase) == true
                    : Grouping.StemOf(process.ImageName).Equals(Grouping.StemOf(pattern), StringComparison.OrdinalIgnoreCase);
                if (match)
                {
                    return Grouping.StemOf(process.ImageName);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Whether the emulator of that virtual device may be running. The process list holds no
    /// command lines, so any running Android emulator counts for every device: the answer is
    /// never false while the named one runs.
    /// </summary>
    public bool IsEmulatorRunning(string avdName) =>
        _processes.Any(p => EmulatorNames.Any(name =>
            Grouping.StemOf(p.ImageName).StartsWith(name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The patterns of the app that owns a roaming app-data folder: the folder is named for the
    /// app, and so is its process.
    /// </summary>
    public static IReadOnlyList<string> AppPatterns(string appFolder) => [appFolder];

    private static readonly string[] EmulatorNames = ["emulator", "qemu-system-"];
}

/// <summary>Projects that a running program works in.</summary>
public static class LiveProjects
{
    /// <summary>
    /// The program whose working directory is <paramref name="projectRoot"/> or inside it, else
    /// null. <paramref name="live"/> maps each working directory to its program.
    /// </summary>
    public static string? Holder(string projectRoot, IReadOnlyDictionary<string, string> live)
    {
        foreach ((string directory, string program) in live)
        {
            if (WinPath.IsSameOrInside(directory, projectRoot))
            {
                return program;
            }
        }
        return null;
    }
}
