namespace Ballast.Platform;

using Ballast.Core;
using Microsoft.Win32;

/// <summary>Starting at sign-in, as a value under this user's Run key.</summary>
internal static class StartupItem
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Ballast";

    /// <summary>The program sign-in starts: the installed copy when there is one, else this one.</summary>
    public static string ExecutablePath =>
        File.Exists(Installer.ExePath) ? Installer.ExePath : Environment.ProcessPath ?? Installer.ExePath;

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string { Length: > 0 };
        }
    }

    /// <summary>Throws when Windows refuses the change, so the setting can say so.</summary>
    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled) key.SetValue(ValueName, "\"" + ExecutablePath + "\"");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}

/// <summary>
/// Copies this program, one file, to the user's own programs folder and starts it at sign-in there
/// unless the user has chosen otherwise.
/// </summary>
internal static class Installer
{
    public static string ExePath { get; } = Path.Combine(Probes.Folders.LocalAppData, "Programs", "Ballast", "Ballast.exe");

    public static bool IsRunningInstalled => WinPath.SameAs(Environment.ProcessPath ?? "", ExePath);

    /// <summary>
    /// Copies beside the installed program first, then swaps it in, so a copy that is running
    /// is renamed aside rather than written over.
    /// </summary>
    public static void Install()
    {
        var source = Environment.ProcessPath ?? throw new InvalidOperationException("Can't tell where this program is.");
        Directory.CreateDirectory(Path.GetDirectoryName(ExePath)!);
        var staged = ExePath + ".new";
        File.Copy(source, staged, overwrite: true);
        if (File.Exists(ExePath)) SelfReplace.Swap(ExePath, staged);
        else File.Move(staged, ExePath);
        // An update keeps the user's own choice; only an undecided one gets the default.
        if (!Settings.Load(UI.SettingsViewModel.SettingsPath).StartAtLoginDecided) StartupItem.SetEnabled(true);
    }
}

/// <summary>Errors that would otherwise vanish, appended to a file in the data folder.</summary>
internal static class CrashLog
{
    private static int _written;

    /// <summary>How many errors this run has logged.</summary>
    public static int Written => _written;

    public static void Write(string tag, Exception ex)
    {
        Interlocked.Increment(ref _written);
        try
        {
            Directory.CreateDirectory(Probes.DataFolder);
            File.AppendAllText(Path.Combine(Probes.DataFolder, "crash.log"),
                $"{DateTime.Now:O} [{tag}] {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
