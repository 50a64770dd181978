/*
 * Scan freshness, dependency kinds, and whether each dependency is packed, available, missing or
 * unverified.
 */
namespace BlendDock.Core.Inspection;

public enum BlendFileInspectionFreshness
{
    NotScanned,
    Current,
    Stale,
}

public enum BlendFileDependencyKind
{
    LinkedLibrary,
    Image,
    MovieClip,
    Font,
    Sound,
    Cache,
    Volume,
}

public enum BlendFileDependencyAvailability
{
    Packed,
    Available,
    Missing,
    Unverified,
}
