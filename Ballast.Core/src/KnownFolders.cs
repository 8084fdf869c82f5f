namespace Ballast.Core;

public sealed record KnownFolders(string Home, string LocalAppData, string RoamingAppData, string Temp)
{
    /// <summary>
    /// The default runs for every construction, even when ForHome then overrides it with an
    /// initializer.
    /// </summary>
    public string AndroidSdk {
        get;
        init;
    } = ResolveAndroidSdk(LocalAppData, System.Environment.GetEnvironmentVariable);

    public string AndroidAvd => WinPath.Join(Home, ".android", "avd");

    public static KnownFolders ForHome(string home)
    {
        string local = WinPath.Join(home, "AppData", "Local");
        return new(home, local, WinPath.Join(home, "AppData", "Roaming"), WinPath.Join(local, "Temp")) {
            AndroidSdk = WinPath.Join(local, "Android", "Sdk")
        };
    }

    /// ANDROID_HOME/ANDROID_SDK_ROOT win outright, but only when they are valid
    /// Windows paths once surrounding quotes are stripped — a Unix-style value falls
    /// back to the LOCALAPPDATA default rather than yielding a path that names nothing.
    public static string ResolveAndroidSdk(string localAppData, System.Func<string, string?> environment)
    {
        // ANDROID_HOME is checked first, so it wins when both are valid.
        foreach (string name in new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" }) {
            // Outer whitespace is trimmed before the quotes, so a value like " "C:\sdk" " still
            // reduces to C:\sdk; an unset variable gives null and moves on to the next name.
            string? value = environment(name)?.Trim().Trim('"');
            if (!string.IsNullOrEmpty(value) && WinPath.IsDriveRooted(value))
                return WinPath.Normalize(value);
        }
        return WinPath.Join(localAppData, "Android", "Sdk");
    }
}
