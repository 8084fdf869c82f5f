using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ballast.Core;

/// <summary>
/// Everything the user can change, persisted as JSON. Stored in
/// developer-friendly units: GB, MB per minute, minutes.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// Same binary units as Fmt, so a threshold entered in GB matches the displayed size.
    /// </summary>
    private const double Gigabyte = 1024.0 * 1024.0 * 1024.0;
    private const double Megabyte = 1024.0 * 1024.0;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
    };

    public double RefreshSeconds { get; set; } = 5;

    public double PerAppThresholdGB { get; set; } = 6;

    /// <summary>MB per minute.</summary>
    public double GrowthMBPerMinute { get; set; } = 120;

    public double LowDiskGB { get; set; } = 20;

    public double IdleMinutes { get; set; } = 20;
    public double CooldownMinutes { get; set; } = 15;

    public bool HeadsUpEnabled { get; set; } = true;

    /// <summary>
    /// The cast truncates toward zero; a negative GB value gives an undefined conversion, so the
    /// setting is expected to be non-negative.
    /// </summary>
    public ulong PerAppThresholdBytes => (ulong)(PerAppThresholdGB * Gigabyte);

    public ulong LowDiskBytes => (ulong)(LowDiskGB * Gigabyte);

    /// <summary>
    /// 120 MB per minute is 125,829,120 bytes / 60, about 2,097,152 bytes per second.
    /// </summary>
    public double GrowthBytesPerSecond => GrowthMBPerMinute * Megabyte / 60;

    /// <summary>Recurring storage scans.</summary>
    public bool AutoScanEnabled { get; set; } = true;

    public double AutoScanHours { get; set; } = 24;

    /// <summary>Clean ranks caches by size.</summary>
    public bool RankStorageBySize { get; set; } = true;

    /// <summary>A dependency folder belonging to a project used within this many days stays out of Clean.</summary>
    public double ActiveProjectDays { get; set; } = 10;

    public bool IncludeDependencyFolders { get; set; }

    /// <summary>Apps whose memory toasts you don't want.</summary>
    public List<string> IgnoredApps { get; set; } = new();

    /// <summary>
    /// Case-insensitive, so "Code" and "code" count as the same app.
    /// </summary>
    public bool IsIgnored(string name) => IgnoredApps.Contains(name, StringComparer.OrdinalIgnoreCase);

    public void SetIgnored(string name, bool ignored)
    {
        // Removing every case variant first keeps at most one entry per name, whatever casing was
        // stored before.
        IgnoredApps.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        if (ignored) IgnoredApps.Add(name);
        // Sorted so the saved JSON stays stable between saves.
        IgnoredApps.Sort(StringComparer.OrdinalIgnoreCase);
    }

    public bool StartAtLoginDecided { get; set; }

    public DateTime? LastScanAt { get; set; }

    public TrayStyle TrayStyle { get; set; } = TrayStyle.Gauge;

    public bool CheckForUpdates { get; set; } = true;

    /// <summary>The newest version already announced, so the tray dot and card don't return after being dismissed.</summary>
    public string AnnouncedUpdate { get; set; } = "";

    public static Settings Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // A file holding "null" deserialises to null and falls through to defaults.
                var loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json);
                if (loaded is not null) return loaded;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // A missing, unreadable or malformed file gives default settings instead of failing
        // startup.
        return new Settings();
    }

    /// <summary>Write to a sibling temp file then move over, so a crash mid-write cannot corrupt it.</summary>
    public void Save(string path)
    {
        try
        {
            // Path.GetDirectoryName returns null for a bare root, which the null-forgiving
            // operator does not guard.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
            // The overwriting move replaces the file in one step, so readers see either the old or
            // the new content.
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
