using Ballast.Core;

namespace Ballast.UI;

/// <summary>
/// What the group should look like in the sidebar. Plain strokes, the way the
/// rest of the window draws a row.
/// </summary>
public static class StorageGlyphs
{
    public const string Everything = "\uE8A9";

    /// <summary>
    /// Groups without their own glyph share the folder glyph.
    /// </summary>
    public static string For(StorageGroup group) => group switch
    {
        StorageGroup.Developer => "\uE8F1",
        StorageGroup.Apps      => "\uE90F",
        StorageGroup.Downloads => "\uE7B8",
        StorageGroup.Media     => "\uE8EA",
        StorageGroup.Browsers  => "\uE99A",
        StorageGroup.License   => "\uE71D",
        _                      => "\uE8B7",
    };
}
