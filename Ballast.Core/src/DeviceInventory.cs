namespace Ballast.Core;

/// <summary>
/// The Android emulators and system images on disk. Each virtual device is a <c>name.ini</c> in
/// the AVD folder whose <c>path=</c> names its <c>name.avd</c> folder; that folder's
/// <c>config.ini</c> names the system image it runs as <c>image.sysdir.1</c>, relative to the SDK.
/// </summary>
public static class DeviceInventory
{
    public sealed record Device(string Name, string Folder, string Ini, string? SystemImage);

    /// <summary>The devices whose settings sit in <paramref name="avdFolder"/> and whose folder exists.</summary>
    public static IReadOnlyList<Device> VirtualDevices(string avdFolder)
    {
        var devices = new List<Device>();
        foreach (string ini in Files(avdFolder, "*.ini"))
        {
            string name = Path.GetFileNameWithoutExtension(ini);
            string folder = Value(ini, "path") ?? Path.Combine(avdFolder, name + ".avd");
            if (!Directory.Exists(folder))
            {
                continue;
            }
            string? image = Value(Path.Combine(folder, "config.ini"), "image.sysdir.1");
            devices.Add(new Device(name, folder, ini, image is null ? null : WinPath.Normalize(image).TrimEnd(WinPath.Separator)));
        }
        return devices;
    }

    /// <summary>The installed images, as <c>system-images\api\tag\abi</c> relative to <paramref name="sdk"/>.</summary>
    public static IReadOnlyList<string> SystemImages(string sdk)
    {
        var images = new List<string>();
        string root = Path.Combine(sdk, "system-images");
        foreach (string api in Folders(root))
        {
            foreach (string tag in Folders(api))
            {
                foreach (string abi in Folders(tag))
                {
                    images.Add(WinPath.Join("system-images", Path.GetFileName(api), Path.GetFileName(tag), Path.GetFileName(abi)));
                }
            }
        }
        return images;
    }

    /// <summary>For each image some device runs, the names of those devices.</summary>
    public static Dictionary<string, List<string>> ImageUsers(IReadOnlyList<string> images, IReadOnlyList<Device> devices)
    {
        var users = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (string image in images)
        {
            List<string> names = [.. devices.Where(d => d.SystemImage is { } used && WinPath.SameAs(used, image)).Select(d => d.Name)];
            if (names.Count > 0)
            {
                users[image] = names;
            }
        }
        return users;
    }

    /// <summary>"Pixel_7_API_34" reads as "Pixel 7 API 34".</summary>
    public static string DisplayName(string name) => name.Replace('_', ' ');

    /// <summary>"system-images\android-34\google_apis\x86_64" reads as "API 34 · google apis · x86_64".</summary>
    public static string ImageTitle(string image)
    {
        string[] parts = WinPath.Components(image);
        if (parts.Length > 0 && parts[0].Equals("system-images", StringComparison.OrdinalIgnoreCase))
        {
            parts = parts[1..];
        }
        if (parts.Length > 0 && parts[0].StartsWith("android-", StringComparison.OrdinalIgnoreCase))
        {
            parts[0] = "API " + parts[0]["android-".Length..];
        }
        if (parts.Length > 1)
        {
            parts[1] = parts[1].Replace('_', ' ');
        }
        return string.Join(" · ", parts);
    }

    /// <summary>"a", "a and b", "a, b and c".</summary>
    public static string Names(IReadOnlyList<string> names) => Advisor.Sentence(names);

    /// <summary>The value of <c>key=</c> in a settings file, or null when the file or the key is missing.</summary>
    private static string? Value(string file, string key)
    {
        try
        {
            foreach (string line in File.ReadLines(file))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && line[..equals].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    string value = line[(equals + 1)..].Trim();
                    return value.Length > 0 ? value : null;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    private static IEnumerable<string> Files(string folder, string pattern) =>
        Directory.Exists(folder) ? Directory.EnumerateFiles(folder, pattern, DirectoryMeasure.Shallow) : [];

    private static IEnumerable<string> Folders(string folder) =>
        Directory.Exists(folder) ? Directory.EnumerateDirectories(folder, "*", DirectoryMeasure.Shallow) : [];
}
