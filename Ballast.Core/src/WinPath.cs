namespace Ballast.Core;

/// <summary>
/// Windows paths. Comparisons are ordinal and case-insensitive, but normalisation
/// never changes case.
/// </summary>
public static class WinPath
{
    public const char Separator = '\\';

    /// <summary>Forward slashes become backslashes; trailing separators go unless the path is a drive root.</summary>
    public static string Normalize(string path)
    {
        var result = path.Replace('/', Separator);
        while (result.Length > 3 && result.EndsWith(Separator)) result = result[..^1];
        return result;
    }

    /// <summary>Joins relative components under a root.</summary>
    public static string Join(string root, params string[] parts)
    {
        var result = Normalize(root);
        foreach (var part in parts)
        {
            // Slashes on either side of a part are trimmed, so "/a/" joins as "a"; a part that is
            // only separators adds nothing.
            var clean = part.Replace('/', Separator).Trim(Separator);
            if (clean.Length == 0) continue;
            // The separator check avoids doubling after a drive root such as "C:\".
            result = result.EndsWith(Separator) ? result + clean : result + Separator + clean;
        }
        return result;
    }

    /// <summary>The containing directory, without a trailing separator. A drive root returns itself.</summary>
    public static string Parent(string path)
    {
        var normal = Normalize(path);
        var cut = normal.LastIndexOf(Separator);
        // A bare name, or "\name", returns itself unchanged.
        if (cut <= 0) return normal;
        // "C:" is not a directory reference; keep the root separator.
        if (cut == 2 && normal[1] == ':') return normal[..3];
        return normal[..cut];
    }

    /// <summary>The last component of the path.</summary>
    public static string Leaf(string path)
    {
        var normal = Normalize(path);
        var cut = normal.LastIndexOf(Separator);
        return cut < 0 ? normal : normal[(cut + 1)..];
    }

    /// <summary>Components of the path, without empty entries.</summary>
    public static string[] Components(string path) =>
        Normalize(path).Split(Separator, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Whether the path has a drive letter and an absolute root.</summary>
    public static bool IsDriveRooted(string path)
    {
        // Forward slashes are accepted here, so "C:/x" counts as drive-rooted.
        var normal = path.Replace('/', Separator);
        return normal.Length >= 3 && char.IsAsciiLetter(normal[0]) && normal[1] == ':' && normal[2] == Separator;
    }

    public static bool SameAs(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="path"/> is strictly below <paramref name="root"/>.</summary>
    public static bool IsInside(string path, string root)
    {
        var normalPath = Normalize(path);
        var normalRoot = Normalize(root);
        // Adding the separator keeps "C:\foo" from matching "C:\foobar" as a child.
        var withSeparator = normalRoot.EndsWith(Separator) ? normalRoot : normalRoot + Separator;
        // The strict length check excludes the root itself, which IsSameOrInside handles.
        return normalPath.Length > withSeparator.Length
            && normalPath.StartsWith(withSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when <paramref name="path"/> is the root itself or strictly below it.</summary>
    public static bool IsSameOrInside(string path, string root) =>
        SameAs(path, root) || IsInside(path, root);

    /// <summary>
    /// The relative components under <paramref name="root"/>. Empty if
    /// <paramref name="path"/> is not strictly below <paramref name="root"/>.
    /// </summary>
    public static string[] RelativeComponents(string path, string root)
    {
        var normalPath = Normalize(path);
        var normalRoot = Normalize(root);
        if (!IsInside(normalPath, normalRoot)) return Array.Empty<string>();
        // A drive root already ends in a separator, so no extra character is skipped.
        var skip = normalRoot.EndsWith(Separator) ? normalRoot.Length : normalRoot.Length + 1;
        return normalPath[skip..].Split(Separator, StringSplitOptions.RemoveEmptyEntries);
    }
}
