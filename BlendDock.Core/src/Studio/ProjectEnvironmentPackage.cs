/*
 * Immutable records describe an exported project environment: a package carries a schema version,
 * export time, provider id, the project, its health, and lists of groups, files and libraries, and
 * each file carries its own dependency list.
 */
namespace BlendDock.Core.Studio;

using BlendDock.Core.Versioning;

/// <summary>
/// Portable authored-project environment definition.
/// </summary>
public sealed record ProjectEnvironmentPackage
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Defaults to CurrentSchemaVersion, so a package built without setting it reports version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    /// <summary>
    /// Defaults to the UTC time at which this instance is constructed.
    /// </summary>
    public DateTimeOffset ExportedUtc { get; init; } = DateTimeOffset.UtcNow;
    public required string ProviderId { get; init; }
    public required ProjectEnvironmentProject Project { get; init; }
    public required ProjectEnvironmentHealth Health { get; init; }
    /// <summary>
    /// List properties default to empty arrays, so an unset list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<ProjectEnvironmentGroup> Groups { get; init; } = Array.Empty<ProjectEnvironmentGroup>();
    public IReadOnlyList<ProjectEnvironmentFile> Files { get; init; } = Array.Empty<ProjectEnvironmentFile>();
    public IReadOnlyList<ProjectEnvironmentLibrary> Libraries { get; init; } = Array.Empty<ProjectEnvironmentLibrary>();
}

public sealed record ProjectEnvironmentProject(Guid Id, string Name, string FolderName, BlenderVersion? PreferredBlenderVersion);
public sealed record ProjectEnvironmentGroup(Guid Id, string Name, string Remark);

public sealed record ProjectEnvironmentFile(
    Guid Id, string Name, string RelativePath, string OriginalPath, Guid? GroupId, BlenderVersion? SavedBlenderVersion, string Remark,
    IReadOnlyList<ProjectEnvironmentDependency> Dependencies);

public sealed record ProjectEnvironmentDependency(string Kind, string Name, string StoredPath, string ResolvedPath, string Availability);
