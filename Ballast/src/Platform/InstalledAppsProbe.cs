namespace Ballast.Platform;

using System.Diagnostics;
using Ballast.Core;
using Microsoft.Win32;

/// <summary>Installed programs, read from the registry's Uninstall keys for the machine and for this user.</summary>
internal static class InstalledAppsProbe
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Wow64UninstallKey = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    public static IReadOnlyList<InstalledApp> Scan(CancellationToken ct)
    {
        var apps = new List<InstalledApp>();
        foreach (var (hive, path) in new[]
                 {
                     (Registry.LocalMachine, UninstallKey), (Registry.LocalMachine, Wow64UninstallKey),
                     (Registry.CurrentUser, UninstallKey),
                 })
        {
            using var root = Open(hive, path);
            if (root is null) continue;
            foreach (var name in root.GetSubKeyNames())
            {
                ct.ThrowIfCancellationRequested();
                using var key = Open(root, name);
                if (key is null) continue;
                var values = key.GetValueNames().ToDictionary(v => v, v => key.GetValue(v), StringComparer.OrdinalIgnoreCase);
                if (AppEntries.FromRegistry(name, values) is { } app) apps.Add(app);
            }
        }
        return AppList.Dedupe(apps);
    }

    /// <summary>
    /// Starts the app's registered uninstaller, exactly as registered, through the shell the
    /// command was written for. Null when there is none or it was not judged safe to run.
    /// </summary>
    public static Process? Launch(InstalledApp app)
    {
        if (app.LockedReason is not null || app.UninstallCommand is not { } command || !UninstallCommand.IsSafe(command))
            return null;
        return Process.Start(new ProcessStartInfo("cmd.exe", "/d /s /c \"" + command + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    private static RegistryKey? Open(RegistryKey parent, string name)
    {
        try { return parent.OpenSubKey(name); }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }
}
