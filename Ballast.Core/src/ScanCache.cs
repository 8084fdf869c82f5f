using System.Text.Json;

namespace Ballast.Core;

/// <summary>
/// Keeps the last scan's items on disk so they can be shown again without a new scan.
/// </summary>
/// <remarks>
/// The Recycle Bin entry is never stored: its size changes with every delete.
/// Items whose path has gone since are dropped on load.
/// </remarks>
public static class ScanCache
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static void Save(IEnumerable<CleanupItem> items, string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Write failures are swallowed: a missing cache only means the next view needs a fresh
            // scan.
            File.WriteAllText(path, JsonSerializer.Serialize(items.Where(i => !i.IsRecycleBin).ToList(), Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static IReadOnlyList<CleanupItem> Load(string path, Func<string, bool> exists)
    {
        try
        {
            // A missing file is an empty list, the same as an unreadable or malformed one.
            if (!File.Exists(path))
            {
                return [];
            }

            // A JSON null literal deserializes to null and is treated as no items.
            var items = JsonSerializer.Deserialize<List<CleanupItem>>(File.ReadAllText(path), Json) ?? [];
            // Recycle Bin entries are filtered again on load in case a file written some other way
            // contains one.
            return items.Where(i => !i.IsRecycleBin && exists(i.Path)).ToList();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
