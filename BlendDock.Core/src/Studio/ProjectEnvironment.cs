namespace BlendDock.Core.Studio;

using BlendDock.Core.Health;

/// <summary>Unique Blender library path required by one or more Studio projects.</summary>
public sealed record ProjectEnvironmentLibrary(string Name);

/// <summary>Combined health totals across an installed project or project workspace.</summary>
public sealed record ProjectEnvironmentHealth(
    ProjectHealthState State,
    int TotalFiles,
    int IssueCount,
    int MissingFiles,
    int MissingBlenderVersions,
    int PreferredVersionMismatches,
    int StaleAnalyses,
    int MissingDependencies,
    int UnverifiedDependencies);

/// <summary>Summary returned after adopting an existing project file tree.</summary>
public sealed record ProjectEnvironmentImportResult(
    int GroupsAdded,
    int FilesAdded,
    int FilesAlreadyRegistered,
    int MissingFileReferences,
    int LibrariesAdded);

/// <summary>Archive created from a project and any allowed external libraries.</summary>
public sealed record ProjectPackageResult(
    string OutputPath,
    IReadOnlyList<string> Warnings);
