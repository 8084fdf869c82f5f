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
        StorageGroup.Builds    => "\uE8F1",
        StorageGroup.Apps      => "\uE90F",
        StorageGroup.Files     => "\uE7B8",
        StorageGroup.Caches    => "\uE99A",
        _                      => "\uE8B7",
    };
}
