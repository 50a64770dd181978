/*
 * Restores a history save as a new file by planning and creating a safety copy of its path, then
 * registering that copy against the project. If registration throws, the created copy is deleted
 * and the original exception is rethrown, so no unregistered copy stays on disk. Unknown project
 * or file ids throw KeyNotFoundException before any copy is made.
 */
using BlendDock.Core.Models;
using BlendDock.Infrastructure.BlendFiles;

namespace BlendDock.Infrastructure.Projects;

/// <summary>
/// Returns the copy plan together with the registry entry created for the restored copy.
/// </summary>
public sealed record FileHistoryRestoreResult(
    BlendFileSafetyCopyPlan Plan,
    ProjectFileEntry File
);

public sealed class ProjectFileHistoryRestoreService(
    BlendFileSafetyCopyService copies,
    ProjectRegistryService projects
)
{
    public async Task<FileHistoryRestoreResult> RestoreAsCopyAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid sourceFileId,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases = null,
        CancellationToken cancellationToken = default
    )
    {
        var project = document.Projects.FirstOrDefault(candidate =>
            candidate.Id == projectId
        ) ?? throw new KeyNotFoundException("Project was not found.");
        // The source is searched only among the files of the chosen project, so a file id from
        // another project is reported as not found.
        var source =
            project.Files.FirstOrDefault(candidate => candidate.Id == sourceFileId)
            ?? throw new KeyNotFoundException("History save was not found.");
        var plan = copies.PlanRestoreAsCopy(source.FilePath);
        var createdPath = await copies.CreateAsync(plan, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            var restored = await projects
                .RegisterHistoryRestoreCopyAsync(
                    document,
                    projectId,
                    sourceFileId,
                    createdPath,
                    installs,
                    releases,
                    cancellationToken
                )
                .ConfigureAwait(false);
            return new FileHistoryRestoreResult(plan, restored);
        }
        catch
        {
            try
            {
                File.Delete(createdPath);
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
}
