using System.Globalization;

namespace Ballast.Core;

/// <summary>Display formatting for memory sizes and rates.</summary>
public static class Fmt
{
    /// <summary>
    /// Binary units, so one gigabyte here is 1,073,741,824 bytes and matches the sizes shown
    /// elsewhere.
    /// </summary>
    private const double Gigabyte = 1024.0 * 1024.0 * 1024.0;
    private const double Megabyte = 1024.0 * 1024.0;
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Binary sizes with whole numbers or one decimal: "2.4 GB", "640 MB".</summary>
    public static string Bytes(this ulong value) => Bytes((double)value);

    public static string Bytes(double value)
    {
        // Ten or more gigabytes drops the decimal: 12.6 GB of bytes prints as "13 GB", 2.44 GB as
        // "2.4 GB".
        var gigabytes = value / Gigabyte;
        if (gigabytes >= 10) return gigabytes.ToString("0", Invariant) + " GB";
        if (gigabytes >= 1) return gigabytes.ToString("0.0", Invariant) + " GB";
        var megabytes = value / Megabyte;
        if (megabytes >= 1) return megabytes.ToString("0", Invariant) + " MB";
        // Negative input clamps to "0 KB" instead of printing a minus sign.
        return Math.Max(value / 1024.0, 0).ToString("0", Invariant) + " KB";
    }

    /// <summary>Bytes per second as a per-minute rate, the same scale growth settings use.</summary>
    public static string Rate(double bytesPerSecond) => Bytes(bytesPerSecond * 60) + "/min";

    /// <summary>
    /// A fraction of 0.425 prints as "43%"; values above one are not capped.
    /// </summary>
    public static string Percent(double fraction) =>
        Math.Round(fraction * 100).ToString("0", Invariant) + "%";

    public static string Duration(TimeSpan span)
    {
        // Negative spans read as "0s"; 89 seconds stays "89s" and 90 becomes "1m".
        var seconds = (long)Math.Max(span.TotalSeconds, 0);
        if (seconds < 90) return $"{seconds}s";
        var minutes = seconds / 60;
        if (minutes < 90) return $"{minutes}m";
        var hours = minutes / 60;
        // Durations under two days stay in hours, so 47 hours is "47h" and 48 hours is "2d".
        if (hours < 48) return $"{hours}h";
        return $"{hours / 24}d";
    }

    /// <summary>Plural helper: "1 app, 2 apps". Irregular plurals pass explicitly.</summary>
    public static string Plural(int count, string noun, string? plural = null) =>
        $"{count} {(count == 1 ? noun : plural ?? noun + "s")}";
}
