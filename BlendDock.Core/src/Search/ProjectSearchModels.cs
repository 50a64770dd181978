/*
 * Defines the search document kinds, the version match modes and a combinable quick-filter set.
 */
namespace BlendDock.Core.Search;

public enum ProjectSearchDocumentKind
{
    File,
    Group
}

public enum ProjectSearchVersionMatch
{
    Exact,
    Family
}

/// <summary>
/// Each filter is its own bit, so filters combine with OR. For example, Favorites | Ready is 3, and
/// None is 0.
/// </summary>
[Flags]
public enum ProjectSearchQuickFilter
{
    None = 0,
    Favorites = 1 << 0,
    Ready = 1 << 1,
    CurrentlyOpen = 1 << 2,
    MissingFile = 1 << 3,
    MissingBlenderVersion = 1 << 4,
    MissingExternalFiles = 1 << 5,
    HealthWarnings = 1 << 6,
    AnalysisOutdated = 1 << 7,
    HasTimeline = 1 << 8
}
