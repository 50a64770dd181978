/*
 * Holds immutable project search criteria set through init properties, and HasCriteria reports
 * whether any of them is actually set.
 */
using BlendDock.Core.Versioning;

namespace BlendDock.Core.Search;

public sealed record ProjectSearchQuery
{
    public Guid? ProjectId { get; init; }

    public Guid? GroupId { get; init; }

    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// None means no quick filter is set, and any other flag value makes HasCriteria true.
    /// </summary>
    public ProjectSearchQuickFilter QuickFilters { get; init; }

    public DateTimeOffset? OpenedSinceUtc { get; init; }

    public BlenderVersion? BlenderVersion { get; init; }

    public ProjectSearchVersionMatch VersionMatch { get; init; }

    public string RenderEngine { get; init; } = string.Empty;

    public double? FramesPerSecond { get; init; }

    public int? ResolutionWidth { get; init; }

    public int? ResolutionHeight { get; init; }

    /// <summary>
    /// Text and RenderEngine count as unset when they are empty or whitespace only. VersionMatch is
    /// not checked, so setting only it leaves this false.
    /// </summary>
    public bool HasCriteria =>
        ProjectId.HasValue
        || GroupId.HasValue
        || !string.IsNullOrWhiteSpace(Text)
        || QuickFilters != ProjectSearchQuickFilter.None
        || OpenedSinceUtc.HasValue
        || BlenderVersion.HasValue
        || !string.IsNullOrWhiteSpace(RenderEngine)
        || FramesPerSecond.HasValue
        || ResolutionWidth.HasValue
        || ResolutionHeight.HasValue;
}
