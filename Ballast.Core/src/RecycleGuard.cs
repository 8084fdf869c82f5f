namespace Ballast.Core;

using System.IO;

/// <summary>Decides whether a path under the user's profile may be sent to the Recycle Bin.</summary>
public static class RecycleGuard
{
    private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

    // Direct children of the profile that are never recycled.
    private static readonly HashSet<string> Essentials = new(Ci)
    {
        "Desktop", "Documents", "Downloads", "Pictures", "Videos", "Music", "Favorites", "Contacts",
        "Links", "Saved Games", "Searches", "AppData", "OneDrive", "Dropbox",
        ".ssh", ".gnupg", ".aws", ".config", ".kube", ".docker", ".gitconfig", ".npmrc",
        ".claude", ".codex", ".cursor", ".agents", ".openai",
        "NTUSER.DAT", "ntuser.ini", "ntuser.dat.LOG1", "ntuser.dat.LOG2"
    };

    // Folders directly under AppData\Local, AppData\Roaming and the like that hold app and system data.
    private static readonly HashSet<string> AppDataSystem = new(Ci)
    {
        "Microsoft", "Packages", "Temp", "Programs", "Google", "Mozilla"
    };

    /// <summary>Returns a short reason the path must not be recycled, or <c>null</c> when it may be.</summary>
    public static string? Refusal(string path, string profile, Func<string, FileAttributes?>? attributes = null)
    {
        // Any ".." is refused, even inside a name, so the prefix check below cannot be escaped by
        // traversal.
        if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl) || path.Contains(".."))
            return "Unsafe path";

        var normalized = path.Replace('/', '\\').TrimEnd('\\');
        var root = profile.Replace('/', '\\').TrimEnd('\\');
        // The trailing separator stops a sibling such as a profile path followed by extra letters
        // from passing as inside the profile.
        if (!normalized.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
            return "Outside your user folder";

        // Empty segments are dropped, so doubled separators cannot shift which part is treated as
        // first-level.
        var parts = normalized.Substring(root.Length + 1).Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "Too close to your user folder";

        if (parts.Length == 1 && Essentials.Contains(parts[0]))
            return parts[0] + " is an essential folder";

        // Catches variants like "OneDrive - name" that the exact Essentials entry misses; only the
        // folder itself is refused, not its contents.
        if (parts[0].StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase) && parts.Length == 1)
            return "OneDrive syncs to the cloud";

        if (Ci.Equals(parts[0], "AppData"))
        {
            if (parts.Length == 2) return "Top-level AppData folders are managed by Windows";
            // parts[1] is the AppData subfolder such as Local or Roaming; only the system folder
            // itself is refused, its contents may be recycled.
            if (parts.Length == 3 && AppDataSystem.Contains(parts[2]))
                return $"AppData\\{parts[1]}\\{parts[2]} holds app and system data";
        }

        // The attribute lookup is injectable so tests can run without touching the disk; the
        // default maps any failure to null.
        attributes ??= p =>
        {
            try { return File.GetAttributes(p); }
            catch (Exception) { return null; }
        };

        if (attributes(path) is not FileAttributes attrs) return "It is already gone";
        // A link is refused so recycling never acts on a target outside the checks above.
        if ((attrs & FileAttributes.ReparsePoint) != 0) return "It is a link";
        return null;
    }
}
