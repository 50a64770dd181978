/*
 * Holds one project or file flattened into plain fields, which ProjectSearchEvaluator reads
 * directly. Its text fields feed word-start text matching, while its flags, status, version and
 * inspection values feed the quick filters and exact criteria. Every property is init-only, so a
 * snapshot is fixed once built.
 */
using BlendDock.Core.Health;
using BlendDock.Core.Inspection;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;

namespace BlendDock.Core.Search;

/// <summary>An immutable snapshot of one searchable project or file.</summary>
public sealed record ProjectSearchDocument
{
    /// <summary>
    /// For File documents the evaluator matches Name without its extension.
    /// </summary>
    public required ProjectSearchDocumentKind Kind { get; init; }
    public required Guid ProjectId { get; init; }
    public required string ProjectName { get; init; }
    public Guid? GroupId { get; init; }
    public Guid? FileId { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Only the directory part of this path is text-searched, so the file name itself matches
    /// through Name.
    /// </summary>
    public string FilePath { get; init; } = string.Empty;
    public string Remark { get; init; } = string.Empty;
    public string GroupName { get; init; } = string.Empty;
    public string GroupRemark { get; init; } = string.Empty;
    public bool IsFavorite { get; init; }
    /// <summary>
    /// Null fails any opened-since filter.
    /// </summary>
    public DateTimeOffset? LastOpenedUtc { get; init; }
    public bool IsCurrentlyOpen { get; init; }
    public ProjectFileStatus? FileStatus { get; init; }
    public FileHealthSeverity? Health { get; init; }
    public string StatusText { get; init; } = string.Empty;
    public string HealthText { get; init; } = string.Empty;
    public BlenderVersion? BlenderVersion { get; init; }
    public BlendFileInspectionFreshness InspectionFreshness { get; init; }
    /// <summary>
    /// The render engine filter needs an exact case-insensitive entry here, while text search only
    /// needs a term at a word start.
    /// </summary>
    public IReadOnlyList<string> RenderEngines { get; init; } = [];
    public double? FramesPerSecond { get; init; }
    public int? ResolutionWidth { get; init; }
    public int? ResolutionHeight { get; init; }
    public bool HasTimeline { get; init; }
    public IReadOnlyList<string> ExternalFileNames { get; init; } = [];
    /// <summary>
    /// Only a value above zero satisfies the MissingExternalFiles quick filter.
    /// </summary>
    public int MissingExternalFileCount { get; init; }
    /// <summary>
    /// The batch a copy of the document was stamped with. Matching and filtering ignore it.
    /// </summary>
    public int QueryCacheBucket { get; init; }
}
