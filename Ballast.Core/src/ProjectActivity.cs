namespace Ballast.Core;

/// <summary>
/// Which project a found cache belongs to, and whether that project was worked on lately. A
/// project is a folder below home that holds one of the marker files a build tool writes.
/// </summary>
public sealed class ProjectActivity(string home, double activeDays, DateTime nowUtc)
{
    private static readonly string[] Markers =
    [
        ".git", "package.json", "Cargo.toml", "go.mod", "pyproject.toml", "pom.xml",
        "build.gradle", "build.gradle.kts", "settings.gradle", "settings.gradle.kts", "*.sln", "*.csproj",
    ];

    /// <summary>The nearest folder above <paramref name="path"/> that holds a marker, below home; else null.</summary>
    public string? Root(string path)
    {
        for (string? dir = Path.GetDirectoryName(path); dir is not null && WinPath.IsInside(dir, home);
             dir = Path.GetDirectoryName(dir))
        {
            if (Markers.Any(marker => Has(dir, marker)))
            {
                return dir;
            }
        }
        return null;
    }

    /// <summary>
    /// Whether anything directly in the project root changed within the active days: its files,
    /// or a folder there that gained or lost an entry.
    /// </summary>
    public bool IsActive(string root)
    {
        DateTime since = nowUtc - TimeSpan.FromDays(activeDays);
        try
        {
            return new DirectoryInfo(root).EnumerateFileSystemInfos("*", DirectoryMeasure.Shallow)
                .Any(entry => entry.LastWriteTimeUtc >= since);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool Has(string dir, string marker)
    {
        try
        {
            return Directory.EnumerateFileSystemEntries(dir, marker, DirectoryMeasure.Shallow).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
