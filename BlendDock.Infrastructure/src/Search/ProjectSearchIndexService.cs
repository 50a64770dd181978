/*
 * Builds the flat search list for a project registry: one group document for each file group and
 * one file document for each registered file, with file documents then filled in from the
 * inspection cache. BuildAsync first creates every document in registry order and gives each file
 * a work item holding its slot index. The work items are then processed in parallel, and each one
 * overwrites only its own slot, so the output order does not depend on completion order. For each
 * file, ResolveScanner picks a Blender install, and the fingerprint made with that install keys
 * the cache lookup. Expected IO failures leave a file's registry-only document in place.
 */
using System.IO;
using BlendDock.Core.Health;
using BlendDock.Core.Inspection;
using BlendDock.Core.Models;
using BlendDock.Core.Search;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.BlendFiles;

namespace BlendDock.Infrastructure.Search;

public sealed class ProjectSearchIndexService
{
    private readonly IBlendFileInspectionCache inspectionCache;
    private readonly BlendFileInspectionService inspectionService;
    /// <summary>
    /// Caps how many files are enriched at once. The constructor rejects anything below 1, so the
    /// unlimited setting of -1 that ParallelOptions accepts can't reach it.
    /// </summary>
    private readonly int maxConcurrency;

    public ProjectSearchIndexService(
        IBlendFileInspectionCache inspectionCache,
        BlendFileInspectionService inspectionService,
        int maxConcurrency = 4)
    {
        ArgumentNullException.ThrowIfNull(inspectionCache);
        ArgumentNullException.ThrowIfNull(inspectionService);
        if (maxConcurrency < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxConcurrency));
        }

        this.inspectionCache = inspectionCache;
        this.inspectionService = inspectionService;
        this.maxConcurrency = maxConcurrency;
    }

    public async Task<IReadOnlyList<ProjectSearchDocument>> BuildAsync(
        ProjectRegistryDocument document,
        IReadOnlyList<BlenderInstall> installs,
        IReadOnlyCollection<string>? openFilePaths = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(installs);
        cancellationToken.ThrowIfCancellationRequested();

        // Copies the installs into an array so every parallel worker searches the same fixed list.
        var installed = installs.ToArray();
        // Open paths become full paths in a case-insensitive set, and IsOpen normalizes each
        // registered path the same way before it looks the path up.
        var openPaths = NormalizePaths(openFilePaths);
        var results = new List<ProjectSearchDocument>();
        var fileItems = new List<FileWorkItem>();

        foreach (var project in document.Projects)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // ToDictionary throws if a project holds two groups with the same id.
            var groupsById = project.FileGroups.ToDictionary(group => group.Id);
            foreach (var group in project.FileGroups)
            {
                results.Add(new ProjectSearchDocument
                {
                    Kind = ProjectSearchDocumentKind.Group,
                    ProjectId = project.Id,
                    ProjectName = project.Name,
                    GroupId = group.Id,
                    Name = group.Name,
                    GroupName = group.Name,
                    GroupRemark = group.Remark
                });
            }

            foreach (var file in project.Files)
            {
                // A file whose group id matches no group leaves group null.
                // CreateRegisteredDocument then gives that file empty group name and remark.
                groupsById.TryGetValue(file.ManualGroupId ?? Guid.Empty, out var group);
                var result = CreateRegisteredDocument(project, group, file, openPaths);
                // The index is taken before Add, so it is the slot this document occupies in
                // results and later in documents.
                var index = results.Count;
                results.Add(result);
                fileItems.Add(new FileWorkItem(
                    index,
                    result,
                    file.ResolvedCreatedVersion ?? (file.Metadata is not null ? null : file.SelectedVersionOverride),
                    file.Metadata?.FormatVersion.Family,
                    file.Status != ProjectFileStatus.FileMissing));
            }
        }

        // Workers write into this array, not the List. Group documents are never overwritten
        // because only file items carry indices.
        var documents = results.ToArray();

        // Each item has a distinct index, so concurrent writes never touch the same element and no
        // locking is needed.
        async ValueTask EnrichAsync(FileWorkItem item, CancellationToken token)
        {
            documents[item.Index] = await EnrichFromCacheAsync(item, installed, token)
                .ConfigureAwait(false);
        }

        // On cancellation this throws, and the partly enriched array is discarded.
        await Parallel.ForEachAsync(
            fileItems,
            new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = maxConcurrency
            },
            EnrichAsync).ConfigureAwait(false);

        return documents.Select(result => result).ToArray();
    }

    private async Task<ProjectSearchDocument> EnrichFromCacheAsync(
        FileWorkItem item,
        IReadOnlyList<BlenderInstall> installs,
        CancellationToken cancellationToken)
    {
        // The fingerprint stays null when no install fits, the file is marked missing, or
        // fingerprinting hits an expected failure. The cache is still asked, with a null
        // fingerprint.
        BlendFileInspectionFingerprint? fingerprint = null;
        var scanner = ResolveScanner(item, installs);
        if (scanner is not null && item.FileExists)
        {
            try
            {
                fingerprint = inspectionService.CreateFingerprint(item.Document.FilePath, scanner);
            }
            catch (Exception exception) when (IsExpectedFileFailure(exception))
            {
            }
        }

        BlendFileInspectionCacheResult cacheResult;
        try
        {
            cacheResult = await inspectionCache.LoadAsync(
                item.Document.FilePath,
                fingerprint,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsExpectedFileFailure(exception))
        {
            // A failed cache load keeps the registry document unchanged, including its
            // InspectionFreshness.
            return item.Document;
        }

        var snapshot = cacheResult.Snapshot;
        if (snapshot is null)
        {
            // With no snapshot, only the cache's freshness verdict is recorded.
            return item.Document with { InspectionFreshness = cacheResult.Freshness };
        }

        var dependencies = snapshot.Dependencies ?? [];
        var missingCount = dependencies.Count(dependency => dependency.Availability == BlendFileDependencyAvailability.Missing);
        var health = item.Document.Health;
        var healthText = item.Document.HealthText;
        // A missing dependency only raises a null or Healthy status to Warning. Worse severities and
        // their text are kept.
        if (missingCount > 0 && health is null or FileHealthSeverity.Healthy)
        {
            health = FileHealthSeverity.Warning;
            // Existing health text gets the note appended after a space instead of being replaced.
            healthText = string.IsNullOrWhiteSpace(healthText)
                ? "Missing external files"
                : $"{healthText} Missing external files.";
        }

        // A snapshot without content falls back to a default summary. Zero or negative frame rate
        // and resolution become null rather than being shown.
        var content = snapshot.Content ?? new BlendFileContentSummary();
        return item.Document with
        {
            Health = health,
            HealthText = healthText,
            InspectionFreshness = cacheResult.Freshness,
            RenderEngines = (snapshot.RenderEngines ?? [])
                .Where(engine => !string.IsNullOrWhiteSpace(engine))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            FramesPerSecond = content.FramesPerSecond > 0 ? content.FramesPerSecond : null,
            ResolutionWidth = content.ResolutionWidth > 0 ? content.ResolutionWidth : null,
            ResolutionHeight = content.ResolutionHeight > 0 ? content.ResolutionHeight : null,
            HasTimeline = content.FrameEnd > content.FrameStart,
            ExternalFileNames = dependencies
                .Select(dependency => string.IsNullOrWhiteSpace(dependency.Name)
                    ? Path.GetFileName(dependency.StoredPath)
                    : dependency.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            MissingExternalFileCount = missingCount
        };
    }

    private static ProjectSearchDocument CreateRegisteredDocument(
        ProjectGroup project,
        ProjectFileGroup? group,
        ProjectFileEntry file,
        IReadOnlySet<string> openPaths)
    {
        // Missing files count as neither existing nor name-matching, and unreadable files as
        // existing but not matching. Only the two version-missing statuses mark the scan as
        // failed.
        var fileExists = file.Status != ProjectFileStatus.FileMissing;
        var nameMatchesPath = fileExists && file.Status != ProjectFileStatus.UnreadableFile;
        var scanSucceeded = file.Status
            is not (ProjectFileStatus.ExactVersionMissing
            or ProjectFileStatus.VersionFamilyMissing);
        var health = FileHealthEvaluator.Evaluate(file, fileExists, nameMatchesPath, scanSucceeded);
        // A preferred-version mismatch raises only a Healthy severity to Warning, but its sentence
        // is appended to the health text whatever the severity.
        var preferredMismatch = ProjectHealthEvaluator.IsPreferredVersionMismatch(
            file,
            project.PreferredBlenderVersion);
        return new ProjectSearchDocument
        {
            Kind = ProjectSearchDocumentKind.File,
            ProjectId = project.Id,
            ProjectName = project.Name,
            GroupId = group?.Id,
            FileId = file.Id,
            Name = file.Name,
            FilePath = file.FilePath,
            Remark = file.Remark,
            GroupName = group?.Name ?? string.Empty,
            GroupRemark = group?.Remark ?? string.Empty,
            IsFavorite = file.IsFavorite,
            LastOpenedUtc = file.LastOpenedUtc,
            IsCurrentlyOpen = IsOpen(file.FilePath, openPaths),
            FileStatus = file.Status,
            Health = preferredMismatch && health.Severity == FileHealthSeverity.Healthy
                ? FileHealthSeverity.Warning
                : health.Severity,
            StatusText = StatusText(file.Status),
            HealthText = preferredMismatch
                ? $"{health.Title}. {health.Description} Project prefers Blender {project.PreferredBlenderVersion}."
                : $"{health.Title}. {health.Description}",
            BlenderVersion = file.SelectedVersionOverride ??
                             file.ResolvedCreatedVersion ??
                             file.Metadata?.FormatVersion
        };
    }

    /// <summary>
    /// An install with exactly the requested version wins. Otherwise the family comes from the
    /// requested version or else the metadata, and the highest version in that family is chosen,
    /// with a managed install preferred on equal versions. If neither family is known,
    /// string.Equals against null fails for any install with a non-null family, so usually no
    /// install is chosen.
    /// </summary>
    private static BlenderInstall? ResolveScanner(FileWorkItem item, IReadOnlyList<BlenderInstall> installs)
    {
        if (item.RequestedVersion is { } version &&
            installs.FirstOrDefault(install => install.Version == version) is { } exact)
        {
            return exact;
        }

        var family = item.RequestedVersion?.Family ?? item.MetadataFamily;
        return installs
            .Where(install => string.Equals(install.Version.Family, family, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(install => install.Version)
            .ThenByDescending(install => install.IsManaged)
            .FirstOrDefault();
    }

    private static HashSet<string> NormalizePaths(IReadOnlyCollection<string>? paths)
    {
        var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (paths is null)
        {
            return normalized;
        }

        // Paths that GetFullPath rejects are skipped, so one bad entry doesn't stop the others
        // from being matched.
        foreach (var path in paths)
        {
            try
            {
                normalized.Add(System.IO.Path.GetFullPath(path));
            }
            catch (Exception exception) when (exception is ArgumentException or
                                                       NotSupportedException or
                                                       PathTooLongException)
            {
            }
        }

        return normalized;
    }

    /// <summary>
    /// A registered path that can't be normalized is reported as not open rather than throwing.
    /// </summary>
    private static bool IsOpen(string path, IReadOnlySet<string> openPaths)
    {
        try
        {
            return openPaths.Contains(System.IO.Path.GetFullPath(path));
        }
        catch (Exception exception) when (exception is ArgumentException or
                                                   NotSupportedException or
                                                   PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only these exception types are absorbed. Any other exception escapes the enrichment worker
    /// and fails the whole BuildAsync call.
    /// </summary>
    private static bool IsExpectedFileFailure(Exception exception)
        => exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;

    /// <summary>
    /// Any status not listed here, including healthy ones, reads "Ready".
    /// </summary>
    private static string StatusText(ProjectFileStatus status) => status switch
    {
        ProjectFileStatus.FileMissing => "File missing",
        ProjectFileStatus.UnreadableFile => "File unreadable",
        ProjectFileStatus.ExactVersionMissing or ProjectFileStatus.VersionFamilyMissing => "Blender version missing",
        ProjectFileStatus.ExactPatchUnknown => "Exact patch unknown",
        ProjectFileStatus.AlreadyOpen => "Currently open",
        _ => "Ready"
    };

    /// <summary>
    /// Carries a file document's slot index along with the version hints ResolveScanner needs, so
    /// the parallel phase never has to go back to the registry.
    /// </summary>
    private sealed record FileWorkItem(
        int Index,
        ProjectSearchDocument Document,
        BlenderVersion? RequestedVersion,
        string? MetadataFamily,
        bool FileExists);
}
