/*
 * Enumerations describing storage entries: the shape by which a path is discovered and removed,
 * its risk level, its group, the cleanup action to take, and which inventory to list.
 */
namespace Ballast.Core;

/// <summary>How a path is discovered and safely removed.</summary>
public enum ShapeKind
{
    Directory,
    Children,
    Search,
    Contents,
    RecycleBin,
    File,
    Nested,
    Inventory,
}

public enum Risk
{
    Safe,
    Review,
    Caution,
    ReportOnly,
}

public enum StorageGroup
{
    Caches,
    Builds,
    Dependencies,
    Devices,
    Ai,
    Apps,
    Files,
}

public enum CleanupAction
{
    RemovePath,
    AndroidVirtualDevice,
}

public enum InventoryKind
{
    AndroidVirtualDevices,
    AndroidSystemImages,
}
