/*
 * Builds a health summary for a whole project or for one manual group. For each file it records
 * whether the file exists on disk and whether a cached inspection snapshot is present. It also
 * records whether that snapshot no longer matches the file and how many of its dependencies are
 * missing or unverified. These results go with the file list and the preferred Blender version to
 * ProjectHealthEvaluator.
 */
using BlendDock.Core.Health;
using BlendDock.Core.Inspection;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.BlendFiles;

namespace BlendDock.Infrastructure.Health;

public sealed class ProjectHealthService
{
    private readonly IBlendFileInspectionCache inspectionCache;

    public ProjectHealthService(IBlendFileInspectionCache inspectionCache)
    {
        this.inspectionCache = inspectionCache;
    }

    public Task<ProjectHealthSummary> EvaluateProjectAsync(ProjectGroup project, CancellationToken cancellationToken = default)
    {
        return EvaluateAsync(project, project.Files, cancellationToken);
    }

    public Task<ProjectHealthSummary> EvaluateGroupAsync(
        ProjectGroup project,
        Guid groupId,
        CancellationToken cancellationToken = default)
    {
        return EvaluateAsync(
            project,
            project.Files.Where(file => file.ManualGroupId == groupId).ToArray(),
            cancellationToken);
    }

    private async Task<ProjectHealthSummary> EvaluateAsync(
        ProjectGroup project,
        IReadOnlyCollection<ProjectFileEntry> files,
        CancellationToken cancellationToken)
    {
        var fileAnalyses = new List<ProjectHealthFileAnalysis>(files.Count);

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var exists = File.Exists(file.FilePath);
            var cacheResult = await inspectionCache.LoadAsync(
                file.FilePath,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            var snapshot = cacheResult.Snapshot;
            // Staleness is tested only when a snapshot exists; without one it stays false.
            var sourceChanged = snapshot is not null && IsSourceStale(snapshot.Fingerprint, file.FilePath);

            fileAnalyses.Add(new ProjectHealthFileAnalysis(
                file.Id,
                exists,
                snapshot is not null,
                sourceChanged,
                snapshot?.Dependencies.Count(dependency => dependency.Availability == BlendFileDependencyAvailability.Missing) ?? 0,
                snapshot?.Dependencies.Count(dependency => dependency.Availability == BlendFileDependencyAvailability.Unverified) ?? 0));
        }

        return ProjectHealthEvaluator.Evaluate(files, project.PreferredBlenderVersion, fileAnalyses);
    }

    private static bool IsSourceStale(BlendFileInspectionFingerprint fingerprint, string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);

            // The write time must match to the exact tick, so any rewrite, even one that keeps the
            // same size, marks the snapshot stale.
            return !fileInfo.Exists
                || fileInfo.Length != fingerprint.FileSize
                || fileInfo.LastWriteTimeUtc.Ticks != fingerprint.FileLastWriteUtcTicks;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A file whose metadata cannot be read is reported as changed.
            return true;
        }
    }
}
