/*
 * Keeps the main window's project list and inspector in step with .blend files that change on disk
 * or that the user relinks, and picks the installed Blender build used to open a file. Writes
 * reported for tracked files pass one at a time through a semaphore. Each is refreshed through the
 * project runtime and reloaded into the view, and then the inspector thumbnail is refreshed.
 * Thumbnail attachment checks the inspector target again after each await, so a result that
 * arrives after the user has moved to another file is dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BlendDock.App.Inspector;
using Microsoft.Win32;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Projects;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    private async Task AttachEmbeddedPreviewWhenReadyAsync(Guid projectId, Guid fileId, bool waitForEmbeddedPreview)
    {
        // When requested, waits a fixed 300 ms before reading the thumbnail.
        if (waitForEmbeddedPreview)
            await Task.Delay(300);

        // Stops unless the inspector is still open on this exact project and file; the pattern
        // also rejects a target whose ids are null.
        if (!isInspectorOpen ||
            inspectorCoordinator.Target is not { Kind: InspectorTargetKind.File, ProjectId: { } inspectedProjectId, ItemId: { } inspectedFileId } ||
            inspectedProjectId != projectId ||
            inspectedFileId != fileId)
        {
            return;
        }

        var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
        var file = project?.Files.FirstOrDefault(candidate => candidate.Id == fileId);
        if (file is null)
            return;

        // The load cannot be cancelled, so the second target check below is what discards a
        // thumbnail for a file no longer inspected.
        var thumbnail = await LoadPreferredThumbnailAsync(file.FilePath, CancellationToken.None);
        if (!isInspectorOpen ||
            inspectorCoordinator.Target is not { Kind: InspectorTargetKind.File, ProjectId: { } currentProjectId, ItemId: { } currentFileId } ||
            currentProjectId != projectId ||
            currentFileId != fileId)
        {
            return;
        }

        InspectorView.ApplyState(InspectorView.State with { Thumbnail = thumbnail });
        // The fingerprint is taken only after the thumbnail has been applied, and the pending file
        // is then cleared.
        observedInspectorFile = ReadInspectorFileFingerprint(file.Id, file.FilePath);
        pendingInspectorFile = null;
    }

    private async Task ApplyIncrementalProjectFileWriteAsync(TrackedBlendFileChangedEventArgs changed)
    {
        // Only one change is processed at a time; the release sits in finally so a failing refresh
        // still frees the gate.
        await incrementalSaveGate.WaitAsync();
        try
        {
            var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == changed.ProjectId);
            // The event carries a path rather than a file id, so files are matched on normalized
            // paths.
            var file = project?.Files.FirstOrDefault(candidate =>
                PathForCompare(candidate.FilePath) == PathForCompare(changed.FilePath));
            if (project is null || file is null)
                return;

            var installedBuilds = await GetInstalledBlenderBuildsAsync();
            // The release catalog is loaded once and then reused by later refreshes and relinks.
            cachedReleases ??= await runtime.Catalog.LoadCachedAsync();
            await runtime.Projects.RefreshFileAsync(projectDocument, project.Id, file.Id, installedBuilds, cachedReleases);
            // Keeps the current selection if there is one, otherwise selects the changed file's
            // project.
            ReloadProjects(selectedProject?.Id ?? project.Id, refreshRuntime: true);
            await RefreshInspectorThumbnailAfterSaveAsync(project.Id, file.Id, waitForEmbeddedPreview: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only IO, access and data errors become a toolbar message; other exceptions propagate
            // after the gate is released.
            SetMainToolbarStatus($"Could not update saved file: {ex.Message}", isError: true);
        }
        finally
        {
            incrementalSaveGate.Release();
        }
    }

    private async void RelinkMissingFile_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        var project = FindSelectedProjectGroup();
        var file = project?.Files.FirstOrDefault(candidate => candidate.Id == activeFileMenuId);
        if (project is null || file is null)
            return;

        // The dialog opens on the old file name, in its old folder only if that folder still
        // exists.
        var dialog = new OpenFileDialog
        {
            Title = "Relink missing Blender file",
            Filter = "Blender files (*.blend)|*.blend",
            FileName = Path.GetFileName(file.FilePath),
            CheckFileExists = true,
            InitialDirectory = Path.GetDirectoryName(file.FilePath) is { } directory && Directory.Exists(directory)
                ? directory
                : string.Empty
        };
        if (dialog.ShowDialog(this) != true)
            return;

        SetMainToolbarStatus("Relinking file...");
        try
        {
            var installedBuilds = await GetInstalledBlenderBuildsAsync();
            cachedReleases ??= await runtime.Catalog.LoadCachedAsync();
            await runtime.Projects.RelinkFileAsync(projectDocument, project.Id, file.Id, dialog.FileName, installedBuilds, cachedReleases);
            ReloadProjects(project.Id, refreshRuntime: true);
            // Pings only the relinked file, after the reload has rebuilt the list.
            PingProjectFiles([file.Id]);
            SetMainToolbarStatus($"Relinked {Path.GetFileName(dialog.FileName)}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            SetMainToolbarStatus(ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Tries an exact version match first. Failing that, it takes the newest install in the same
    /// family, preferring a managed build on equal versions, or returns null when none fits.
    /// </summary>
    private async Task<BlenderInstall?> ResolveOpenTargetAsync(ProjectFileEntry file, CancellationToken cancellationToken)
    {
        var installedBuilds = installedBlenderBuilds ?? await GetInstalledBlenderBuildsAsync();
        var metadata = file.Metadata;
        cancellationToken.ThrowIfCancellationRequested();

        // The selected override is used only when the file has no metadata.
        var requestedVersion = file.ResolvedCreatedVersion ?? (metadata is null ? file.SelectedVersionOverride : null);
        var exact = requestedVersion is null ? null : installedBuilds.FirstOrDefault(install => install.Version == requestedVersion);
        if (exact is not null)
            return exact;

        // With no version and no metadata the family is null, and the filter admits every install.
        var family = requestedVersion?.Family ?? metadata?.FormatVersion.Family;
        return installedBuilds
            .Where(install => family is null || install.Version.Family == family)
            .OrderByDescending(install => install.Version)
            .ThenByDescending(install => install.IsManaged)
            .FirstOrDefault();
    }
}
