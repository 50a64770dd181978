/*
 * Models each project as a folder of tracked files plus its file groups and shared library paths,
 * with every ProjectGroup listed in a ProjectRegistryDocument that also holds the sort order for
 * the project list.
 */
using BlendDock.Core.Studio;
using BlendDock.Core.Versioning;

namespace BlendDock.Core.Models;

public sealed class ProjectGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string CustomInitials { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public bool IsExpanded { get; set; } = true;
    public bool IsFavorite { get; set; }
    public BlenderVersion? PreferredBlenderVersion { get; set; }
    public string ProviderId { get; set; } = ProjectProviderIds.Classic;
    public ProjectSortField SortField { get; set; } = ProjectSortField.Modified;
    public SortDirection SortDirection { get; set; } = SortDirection.Descending;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public Dictionary<string, Guid> FileHistoryCurrentIds { get; set; } = new();
    public List<ProjectLibraryMapping> SharedLibraries { get; set; } = [];
    public List<ProjectFileGroup> FileGroups { get; set; } = [];
    public List<ProjectFileEntry> Files { get; set; } = [];
    /// <summary>
    /// LatestEditUtc takes each file's LastActivityUtc, else its metadata's LastModifiedUtc, else
    /// DateTimeOffset.MinValue, and returns the largest of these; with no files it returns
    /// CreatedUtc, but files that lack both dates still count as MinValue, so the result can be
    /// MinValue.
    /// </summary>
    public DateTimeOffset LatestEditUtc => Files
        .Select(file => file.LastActivityUtc ?? file.Metadata?.LastModifiedUtc ?? DateTimeOffset.MinValue)
        .DefaultIfEmpty(CreatedUtc)
        .Max();
}

public sealed class ProjectRegistryDocument
{
    public const int CurrentSchemaVersion = 9;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public ProjectGroupSortField SortField { get; set; } = ProjectGroupSortField.LatestEdit;
    public SortDirection SortDirection { get; set; } = SortDirection.Descending;
    public List<ProjectGroup> Projects { get; set; } = [];
}
