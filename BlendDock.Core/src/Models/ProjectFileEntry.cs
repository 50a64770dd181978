/*
 * Records one tracked file inside a project: its path, user labels, grouping links and resolved
 * Blender version data.
 */
using System.IO;
using BlendDock.Core.Versioning;

namespace BlendDock.Core.Models;

public sealed class ProjectFileEntry
{
    /// <summary>
    /// Id gets a fresh Guid on construction, so each new entry is distinct unless the property is
    /// set afterward.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FilePath { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Remark { get; set; } = string.Empty;
    public bool IsFavorite { get; set; }
    public Guid? ManualGroupId { get; set; }
    public Guid? ManualHistoryFamilyId { get; set; }
    public bool IsIncrementalGroupingExcluded { get; set; }
    public BlenderVersion? SelectedVersionOverride { get; set; }
    public BlendFileMetadata? Metadata { get; set; }
    public BlenderVersion? ResolvedCreatedVersion { get; set; }
    public VersionMatchConfidence VersionConfidence { get; set; } = VersionMatchConfidence.Unknown;
    public ProjectFileStatus Status { get; set; } = ProjectFileStatus.Ready;
    public DateTimeOffset? LastSeenUtc { get; set; }
    public DateTimeOffset? LastActivityUtc { get; set; }
    public DateTimeOffset? LastOpenedUtc { get; set; }
    /// <summary>
    /// Name falls back to the file name taken from FilePath when DisplayName is empty or
    /// whitespace; for example, FilePath "art/scene.blend" gives "scene.blend".
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(DisplayName) ? Path.GetFileName(FilePath) : DisplayName;
}
