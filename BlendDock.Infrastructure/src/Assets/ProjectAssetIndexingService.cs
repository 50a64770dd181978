using BlendDock.Core.Assets;
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Assets;

/// <summary>
/// Indexes the registered files of one project, or of all, one file at a time. A file whose saved
/// index is still current is not scanned again, and each finished file is cached at once, so a
/// cancelled run keeps what it completed.
/// </summary>
public sealed class ProjectAssetIndexingService
{
    private readonly BlendAssetIndexService service;
    private readonly IBlendAssetIndexCache cache;
    private readonly BlendAssetIndexCoordinator coordinator;

    public ProjectAssetIndexingService(
        BlendAssetIndexService service,
        IBlendAssetIndexCache cache,
        BlendAssetIndexCoordinator coordinator)
    {
        this.service = service;
        this.cache = cache;
        this.coordinator = coordinator;
    }

    /// <summary>
    /// A null projectId covers every project. Progress gets one Started report before any file,
    /// then an Indexing report before each scan and one report with each file's outcome. Read
    /// and Blender failures count the file as Failed and the run goes on; cancellation throws.
    /// </summary>
    public async Task<ProjectAssetIndexingResult> IndexAsync(
        ProjectRegistryDocument document,
        IReadOnlyList<BlenderInstall> installs,
        Guid? projectId,
        IProgress<ProjectAssetIndexingProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(installs);
        var files = document.Projects
            .Where(project => projectId is null || project.Id == projectId)
            .SelectMany(project => project.Files)
            .ToArray();
        var counts = new Dictionary<ProjectAssetIndexingFileState, int>();
        progress?.Report(new ProjectAssetIndexingProgress(
            0,
            files.Length,
            string.Empty,
            ProjectAssetIndexingFileState.Started,
            $"Indexing {files.Length:N0} {(files.Length == 1 ? "file" : "files")}"));

        for (var index = 0; index < files.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = files[index];
            var (state, message) = await IndexFileAsync(file, installs, index, files.Length, progress, cancellationToken)
                .ConfigureAwait(false);
            counts[state] = counts.GetValueOrDefault(state) + 1;
            progress?.Report(new ProjectAssetIndexingProgress(index + 1, files.Length, file.Name, state, message));
        }

        return new ProjectAssetIndexingResult(
            files.Length,
            counts.GetValueOrDefault(ProjectAssetIndexingFileState.Indexed),
            counts.GetValueOrDefault(ProjectAssetIndexingFileState.AlreadyCurrent),
            counts.GetValueOrDefault(ProjectAssetIndexingFileState.Missing),
            counts.GetValueOrDefault(ProjectAssetIndexingFileState.ScannerUnavailable),
            counts.GetValueOrDefault(ProjectAssetIndexingFileState.Failed));
    }

    private async Task<(ProjectAssetIndexingFileState State, string Message)> IndexFileAsync(
        ProjectFileEntry file,
        IReadOnlyList<BlenderInstall> installs,
        int completed,
        int total,
        IProgress<ProjectAssetIndexingProgress>? progress,
        CancellationToken cancellationToken)
    {
        // As in the search catalogue, a recorded FileMissing status is trusted without a disk probe.
        if (file.Status == ProjectFileStatus.FileMissing || !File.Exists(file.FilePath))
        {
            return (ProjectAssetIndexingFileState.Missing, "File missing");
        }

        var scanner = BlendAssetScannerResolver.Resolve(file, installs);
        if (scanner is null)
        {
            return (ProjectAssetIndexingFileState.ScannerUnavailable, "No compatible Blender installed");
        }

        try
        {
            var fingerprint = service.CreateFingerprint(file.FilePath, scanner);
            var cached = await cache.LoadAsync(file.FilePath, fingerprint, cancellationToken).ConfigureAwait(false);
            if (cached.Freshness == BlendAssetIndexFreshness.Current)
            {
                return (ProjectAssetIndexingFileState.AlreadyCurrent, "Already current");
            }

            progress?.Report(new ProjectAssetIndexingProgress(
                completed,
                total,
                file.Name,
                ProjectAssetIndexingFileState.Indexing,
                $"Reading with Blender {scanner.Version}"));
            var snapshot = await coordinator.IndexAsync(file.FilePath, scanner, cancellationToken).ConfigureAwait(false);
            return (ProjectAssetIndexingFileState.Indexed, $"{snapshot.Assets.Count:N0} assets");
        }
        catch (Exception exception) when (exception is BlendAssetIndexException or IOException or UnauthorizedAccessException)
        {
            return (ProjectAssetIndexingFileState.Failed, exception.Message);
        }
    }
}
