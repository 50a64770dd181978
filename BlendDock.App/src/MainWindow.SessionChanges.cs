/*
 * Turns Blender session changes into project state. Thumbnails are stored where a viewport preview
 * is present and allowed, and a change at an unchanged path triggers an incremental write. Other
 * changes re-point the launch from the file at its previous path to the file at its current path
 * in its origin project. The result tells whether any launch open-state entry was added or
 * removed.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using BlendDock.Core.Models;
using BlendDock.Core.Licensing;
using BlendDock.Infrastructure.Licensing;
using BlendDock.Infrastructure.Projects;
using BlendDock.Infrastructure.Processes;
using Microsoft.Win32;


namespace BlendDock.App;

public partial class MainWindow : Window
{
    private async Task<bool> RefreshChangedTrackedFilesAsync(IReadOnlyList<BlenderFileSessionChange> changes)
    {
        var openStateChanged = false;
        foreach (var change in changes)
        {
            // A preview counts only when the viewport thumbnails feature is available; without it,
            // the change is handled as if it had no preview.
            if (!string.IsNullOrWhiteSpace(change.ViewportPreviewPath)
                && runtime.CurrentAccess.Has(PremiumFeature.ViewportThumbnails))
            {
                // Storage failures of the listed kinds are ignored, so one bad preview does not
                // stop the remaining changes.
                try
                {
                    await runtime.ViewportThumbnails.StoreAsync(
                        change.CurrentFilePath,
                        change.ViewportPreviewPath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
                {
                }

                // With a preview at an unchanged path, the write runs even if the change is not a
                // save; a preview at a changed path falls through to the checks below.
                if (string.Equals(
                    change.PreviousFilePath,
                    change.CurrentFilePath,
                    StringComparison.OrdinalIgnoreCase))
                {
                    // The first project holding a file at that path receives the write, compared
                    // case-insensitively after PathForCompare; a path in no project is skipped.
                    var saveProject = projectDocument.Projects.FirstOrDefault(project =>
                        project.Files.Any(file => string.Equals(
                            PathForCompare(file.FilePath),
                            PathForCompare(change.CurrentFilePath),
                            StringComparison.OrdinalIgnoreCase)));
                    if (saveProject is not null)
                    {
                        await ApplyIncrementalProjectFileWriteAsync(new TrackedBlendFileChangedEventArgs(
                            saveProject.Id,
                            change.CurrentFilePath));
                    }

                    continue;
                }
            }

            if (change.IsSave
                && string.Equals(
                change.PreviousFilePath,
                change.CurrentFilePath,
                StringComparison.OrdinalIgnoreCase))
            {
                var saveProject = projectDocument.Projects.FirstOrDefault(project =>
                    project.Files.Any(file => string.Equals(
                        PathForCompare(file.FilePath),
                        PathForCompare(change.CurrentFilePath),
                        StringComparison.OrdinalIgnoreCase)));
                if (saveProject is not null)
                {
                    await ApplyIncrementalProjectFileWriteAsync(new TrackedBlendFileChangedEventArgs(
                        saveProject.Id,
                        change.CurrentFilePath));
                }

                continue;
            }

            // Every change reaching here drops the launch's incremental-save tracking, which is
            // restored below only when the new path belongs to the origin project and the setting
            // is on.
            runtime.IncrementalSaves.Untrack(change.Launch);
            var originProject = projectDocument.Projects.FirstOrDefault(project =>
                project.Id == change.Launch.OriginProjectId);
            // The launch does not name its file, so the origin file is the one at the path it left.
            var originFile = originProject?.Files.FirstOrDefault(file =>
                PathForCompare(file.FilePath) == PathForCompare(change.PreviousFilePath));
            if (originFile is not null)
            {
                // The flag is set here only when Remove reports that an entry existed.
                openStateChanged |= projectLaunchStates.Remove(originFile.Id);
            }

            // The new path counts as registered only when it is a file of the origin project.
            var candidate = originProject?.Files.FirstOrDefault(file =>
                    PathForCompare(file.FilePath) == PathForCompare(change.CurrentFilePath));
            if (originProject is null || candidate is null)
            {
                // When the origin project is not found, the launch's own project id is passed on
                // instead.
                QueueUnregisteredFileNotification(change, originProject?.Id ?? change.Launch.OriginProjectId);
                continue;
            }

            projectLaunchStates[candidate.Id] = ProjectLaunchState.Open;
            openStateChanged = true;
            if (appSettings.TrackIncrementalSaves)
            {
                runtime.IncrementalSaves.Track(originProject.Id, candidate.FilePath, change.Launch);
            }

            try
            {
                // If persisting fails with an IO or access error, the in-memory open state set
                // above is kept.
                await runtime.Projects.MarkFileOpenedAsync(projectDocument, originProject.Id, candidate.Id);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return openStateChanged;
    }
}
