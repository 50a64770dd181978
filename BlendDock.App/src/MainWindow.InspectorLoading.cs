/*
 * Loads the inspector panel for a selected file, file group or project, and moves a file group
 * between projects. Each Show method resolves its target from the in-memory project document,
 * awaits slower work such as metadata, thumbnail or health evaluation, and then asks the inspector
 * coordinator whether its target and generation are still current. Only then does it apply state,
 * so results that arrive after a newer selection are dropped. Cancellation is swallowed silently,
 * and the listed I/O and argument errors become a degraded inspector state instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BlendDock.App.Inspector;
using BlendDock.Core.Health;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.BlendFiles;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    private async Task ShowFileInspectorAsync(Guid projectId, Guid fileId, InspectorTarget target, int generation, CancellationToken cancellationToken)
    {
        try
        {
            var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
            var file = project?.Files.FirstOrDefault(candidate => candidate.Id == fileId);
            if (file is null) return;
            // Metadata and thumbnail are started before either is awaited so that both loads run
            // at the same time.
            var inspectTask = runtime.FileInspectorMetadata.InspectAsync(file.FilePath, cancellationToken);
            var thumbnailTask = LoadPreferredThumbnailAsync(file.FilePath, cancellationToken);
            // Both tasks are complete after this, so the next two awaits only unwrap their
            // results; if either task faults, the exception surfaces here and reaches the catch
            // filters below.
            await Task.WhenAll(inspectTask, thumbnailTask);
            var metadata = await inspectTask;
            var thumbnail = await thumbnailTask;
            // This check comes after the awaits and before any view update, because the selection
            // may have changed while the file was being read.
            if (!inspectorCoordinator.IsCurrent(target, generation)) return;
            var preview = ToPreviewFile(file);
            // The version counts as valid unless the preview status is exactly "Version missing",
            // compared without regard to case.
            var versionValid = !preview.Status.Equals("Version missing", StringComparison.OrdinalIgnoreCase);
            var health = FileHealthEvaluator.Evaluate(file, metadata.Exists, metadata.IsReadable, versionValid);
            // The non-null assertion holds because a found file implies its project was found.
            var history = BuildInspectorFileHistory(project!, file.Id, runtime.FileHistory.Build(project!, file.Id));
            // A null SizeBytes shows "Size unavailable" in place of a formatted size.
            InspectorView.ApplyState(BuildFileInspectorState(
                target, file, preview, metadata.FullPath,
                metadata.SizeBytes is { } size ? FormatFileSize(size) : "Size unavailable",
                ToInspectorTone(health.Severity), health.Title, health.Description,
                health.Checks.Select(check => new InspectorHealthCheckView(
                    check.Label, check.Value, ToInspectorTone(check.Tone))).ToArray(), thumbnail, history));
            // Analysis is loaded only after the basic state has been applied, so file details
            // appear before the analysis step finishes.
            await LoadInspectorAnalysisStateAsync(target, generation, file, metadata.Exists, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The project and file are looked up again because the try block's locals are out of
            // scope; the fallback uses the model's stored path, a Problem tone, a single
            // "Unavailable" check and no thumbnail.
            if (!inspectorCoordinator.IsCurrent(target, generation)) return;
            var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
            var file = project?.Files.FirstOrDefault(candidate => candidate.Id == fileId);
            if (file is null) return;
            var history = BuildInspectorFileHistory(project!, file.Id, runtime.FileHistory.Build(project!, file.Id));
            InspectorView.ApplyState(BuildFileInspectorState(
                target, file, ToPreviewFile(file), file.FilePath, "Size unavailable",
                InspectorHealthTone.Problem, "Details unavailable", exception.Message,
                [new InspectorHealthCheckView("File details", "Unavailable", InspectorHealthTone.Problem)], null, history));
        }
    }

    private async Task ShowGroupInspectorAsync(Guid projectId, Guid groupId, InspectorTarget target, int generation, CancellationToken cancellationToken)
    {
        try
        {
            var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
            var group = project?.FileGroups.FirstOrDefault(candidate => candidate.Id == groupId);
            // Returns without changing the view when either lookup fails, for example after the
            // group was deleted.
            if (project is null || group is null) return;
            // A file belongs to the group only when its ManualGroupId matches the group's id.
            var files = project.Files.Where(candidate => candidate.ManualGroupId == group.Id).ToArray();
            var health = await runtime.ProjectHealth.EvaluateGroupAsync(project, group.Id, cancellationToken);
            if (!inspectorCoordinator.IsCurrent(target, generation)) return;
            InspectorView.ApplyState(BuildGroupInspectorState(target, group, files, health));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            if (!inspectorCoordinator.IsCurrent(target, generation)) return;
            // The `with` copy replaces only the health fields, keeping whatever the inspector
            // currently shows for everything else.
            InspectorView.ApplyState(InspectorView.State with
            {
                HealthTitle = "Saved analysis summary unavailable",
                HealthDescription = exception.Message,
                HealthTone = InspectorHealthTone.Warning,
            });
        }
    }

    private async Task ShowProjectInspectorAsync(Guid projectId, InspectorTarget target, int generation, bool sourceResolved, CancellationToken cancellationToken)
    {
        try
        {
            var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
            // A missing project leaves the inspector untouched.
            if (project is null) return;
            var health = await runtime.ProjectHealth.EvaluateProjectAsync(project, cancellationToken);
            if (!inspectorCoordinator.IsCurrent(target, generation)) return;
            InspectorView.ApplyState(BuildProjectInspectorState(target, project, sourceResolved, health));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            if (!inspectorCoordinator.IsCurrent(target, generation)) return;
            // As with groups, a failed evaluation downgrades to a Warning over the existing state
            // rather than clearing it.
            InspectorView.ApplyState(InspectorView.State with
            {
                HealthTitle = "Saved analysis summary unavailable",
                HealthDescription = exception.Message,
                HealthTone = InspectorHealthTone.Warning,
            });
        }
    }

    private async Task MoveProjectFileGroupToProjectAsync(Guid sourceProjectId, Guid targetProjectId, Guid groupId)
    {
        var sourceProject = projectDocument.Projects.FirstOrDefault(project => project.Id == sourceProjectId);
        var targetProject = projectDocument.Projects.FirstOrDefault(project => project.Id == targetProjectId);
        var group = sourceProject?.FileGroups.FirstOrDefault(candidate => candidate.Id == groupId);
        // The guard runs before the runtime call, so a missing project or group, or a move onto
        // the same project, does nothing and reports no status.
        if (sourceProject is null || targetProject is null || group is null || sourceProjectId == targetProjectId) return;
        try
        {
            var movedFiles = await runtime.Projects.MoveFileGroupToProjectAsync(projectDocument, sourceProjectId, targetProjectId, groupId);
            // Selection, anchor and active group are cleared so no state still refers to files or
            // a group that have left the source project.
            selectedFileIds.Clear();
            selectionAnchorFileId = null;
            activeInspectorGroupId = null;
            // The reload selects the target project and resets navigation to its home view.
            ReloadProjects(targetProjectId, resetNavigationToHome: true);
            if (movedFiles.Count > 0) PingProjectFiles(movedFiles.Select(file => file.Id));
            // The noun follows the count, for example 1 gives "1 file" and 3 gives "3 files".
            SetMainToolbarStatus($"Moved {group.Name} and {movedFiles.Count} {(movedFiles.Count == 1 ? "file" : "files")} to {targetProject.Name}");
        }
        catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException) { SetMainToolbarStatus(exception.Message, isError: true); }
    }
}
