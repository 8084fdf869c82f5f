namespace Ballast.Core;

/// <summary>
/// The grouping each target is shown under, decided in one place so the two
/// surfaces cannot drift apart.
/// </summary>
public static class StorageGroups
{
    /// <summary>
    /// The section heading a group is shown under.
    /// </summary>
    public static string Title(this StorageGroup group)
    {
        // Any group without its own arm, including values added later, falls under "Your files".
        return group switch
        {
            StorageGroup.Caches => "Caches",
            StorageGroup.Builds => "Build output",
            StorageGroup.Dependencies => "Dependencies",
            StorageGroup.Devices => "Emulators & VMs",
            StorageGroup.Ai => "AI tools",
            StorageGroup.Apps => "App data",
            _ => "Your files",
        };
    }

    /// <summary>
    /// Ordered by the enum's underlying values, so reordering the enum reorders the sections.
    /// </summary>
    public static IReadOnlyList<StorageGroup> All { get; } = [.. Enum.GetValues<StorageGroup>()];
}
