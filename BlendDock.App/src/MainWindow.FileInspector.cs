/*
 * Fills the inspector panel for a selected file group or project file in two passes. The first
 * pass builds a state from in-memory project data and applies it at once. A background task then
 * resolves health, size and thumbnail for files, or cached health for groups, and applies a fuller
 * state. Each pass takes a generation from inspectorCoordinator.SetTarget and checks IsCurrent
 * after awaiting, so results for a selection the user has left are dropped. For files, the
 * saved-analysis section comes last: a running job, a queue slot or a transient state wins over
 * the inspection cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using BlendDock.App.Inspector;
using BlendDock.Core.History;
using BlendDock.Core.Health;
using BlendDock.Core.Inspection;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Runtime;
using BlendDock.Infrastructure.Updates;
using Microsoft.Win32;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    private void ShowGroupInspector(ProjectGroup project, ProjectFileGroup group)
    {
        // Group targets carry the group id as their item id, which is how the background load and
        // the coordinator tell groups apart from files.
        var target = new InspectorTarget(InspectorTargetKind.Group, project.Id, group.Id);
        // The generation returned here is handed to the background load so it can tell whether
        // this selection is still the one on screen when its work finishes.
        var generation = inspectorCoordinator.SetTarget(target);
        // Members are the project's files whose ManualGroupId equals this group's id; an empty
        // group gives zero members and the "No members" row with Neutral tone.
        var members = project.Files.Where(file => file.ManualGroupId == group.Id).ToArray();
        // No health is passed in, so this first pass evaluates group health synchronously from the
        // members with no preferred Blender version.
        InspectorView.ApplyState(BuildGroupInspectorState(target, group, members));
        // The background load below observes the token of the source stored in this field.
        inspectorMetadataCancellation = new CancellationTokenSource();
        // The load is started without awaiting, so the window is not held up; it reapplies the
        // state only if this target is still current.
        _ = LoadGroupInspectorCacheAsync(target, generation, project.Id, group.Id, inspectorMetadataCancellation.Token);
    }

    /// <summary>
    /// Health is optional: the first pass lets it be evaluated here, while the cached load passes
    /// the value it resolved in the background.
    /// </summary>
    private static InspectorViewState BuildGroupInspectorState(
        InspectorTarget target,
        ProjectFileGroup group,
        IReadOnlyCollection<ProjectFileEntry> members,
        ProjectHealthSummary? health = null)
    {
        health ??= ProjectHealthEvaluator.Evaluate(members, preferredVersion: null);
        // Three rows are always present. For example, TotalFiles 3, AvailableFiles 2 and
        // MissingFiles 1 give "2/3 available" with Problem tone. The saved-analyses row is Healthy
        // only when every member is analyzed and none is stale; otherwise it is Neutral, never
        // Problem.
        var checks = new List<InspectorHealthCheckView>
        {
            new(
                "Registered files",
                health.TotalFiles == 0
                    ? "No members"
                    : $"{health.AvailableFiles}/{health.TotalFiles} available",
                health.TotalFiles == 0
                    ? InspectorHealthTone.Neutral
                    : health.MissingFiles == 0
                        ? InspectorHealthTone.Healthy
                        : InspectorHealthTone.Problem),
            new(
                "Blender versions",
                health.TotalFiles == 0
                    ? "Not applicable"
                    : health.MissingBlenderVersions == 0
                        ? "Available"
                        : $"{health.MissingBlenderVersions} missing",
                health.TotalFiles == 0
                    ? InspectorHealthTone.Neutral
                    : health.MissingBlenderVersions == 0
                        ? InspectorHealthTone.Healthy
                        : InspectorHealthTone.Problem),
            new(
                "Saved analyses",
                health.TotalFiles == 0
                    ? "Not applicable"
                    : $"{health.AnalyzedFiles}/{health.TotalFiles}",
                health.TotalFiles > 0 && health.AnalyzedFiles == health.TotalFiles && health.StaleAnalyses == 0
                    ? InspectorHealthTone.Healthy
                    : InspectorHealthTone.Neutral)
        };
        // The external-files row appears only once at least one member has a saved analysis.
        // Missing outranks unverified, so 1 missing and 4 unverified show "1 missing" with Problem
        // tone.
        if (health.AnalyzedFiles > 0)
        {
            checks.Add(new InspectorHealthCheckView(
                "External files",
                health.MissingDependencies > 0
                    ? $"{health.MissingDependencies} missing"
                    : health.UnverifiedDependencies > 0
                        ? $"{health.UnverifiedDependencies} unverified"
                        : "No known issue",
                health.MissingDependencies > 0
                    ? InspectorHealthTone.Problem
                    : health.UnverifiedDependencies > 0
                        ? InspectorHealthTone.Warning
                        : InspectorHealthTone.Healthy));
        }

        // HealthAction is an empty string when no issue file ids were found. The primary action
        // label flips with the group's expanded flag, and file selection is offered only for a
        // group with members.
        return new InspectorViewState
        {
            Target = target,
            Title = group.Name,
            Subtitle = group.IsIncrementalGroup ? "Automatic incremental group" : "Manual file group",
            HealthTitle = FormatProjectHealthTitle(health, "group"),
            HealthDescription = "Ready, Needs Attention, Blocked, or Unknown from registered and saved analysis facts. Blender is not started.",
            HealthTone = ToInspectorTone(health.State),
            HealthChecks = checks,
            HealthAction = health.IssueFileIds.Count > 0 ? "Show issues" : string.Empty,
            Remark = group.Remark,
            PrimaryAction = group.IsExpanded ? "Collapse group" : "Expand group",
            CanSelectGroupFiles = members.Count > 0
        };
    }

    /// <summary>
    /// This is the second pass for a group: it swaps the synchronously evaluated health for the
    /// cached health resolved off the UI thread.
    /// </summary>
    private async Task LoadGroupInspectorCacheAsync(
        InspectorTarget target,
        int generation,
        Guid projectId,
        Guid groupId,
        CancellationToken cancellationToken)
    {
        // The token is also given to Task.Run, so a cancellation before the work starts ends this
        // await with OperationCanceledException instead of running it.
        var health = await Task.Run(
            () => ResolveGroupHealthCache(projectId, groupId, cancellationToken),
            cancellationToken);
        // A newer selection or generation means this result belongs to an old target, so nothing
        // is applied.
        if (!inspectorCoordinator.IsCurrent(target, generation))
        {
            return;
        }

        // Project, group and members are read again from projectDocument after the await, so edits
        // made during the background work appear in the final state.
        var project = projectDocument.Projects.Single(project => project.Id == projectId);
        var group = project.FileGroups.Single(group => group.Id == groupId);
        var members = project.Files.Where(file => file.ManualGroupId == groupId).ToArray();
        InspectorView.ApplyState(BuildGroupInspectorState(target, group, members, health));
    }

    /// <summary>
    /// When sourceResolved is true, the target's selection key is "favorite".
    /// BuildFileInspectorState then blanks the primary action and refuses relinking.
    /// </summary>
    private void ShowFileInspector(
        ProjectGroup project,
        ProjectFileEntry file,
        bool sourceResolved = false)
    {
        var target = new InspectorTarget(
            InspectorTargetKind.File,
            project.Id,
            file.Id,
            sourceResolved ? "favorite" : "projects");
        var generation = inspectorCoordinator.SetTarget(target);
        StartInspectorFileWatch(file);
        // The first preview passes no preferred version; the background pass rebuilds it with the
        // project's PreferredBlenderVersion.
        var preview = ToPreviewFile(file, null);
        // History is built synchronously from the project in memory, so the history section is
        // filled in the first pass.
        var history = runtime.FileHistory.Build(project, file.Id);
        var inspectorHistory = BuildInspectorFileHistory(project, file.Id, history);
        // This placeholder shows "Checking size...", four Neutral "Checking" rows and no
        // thumbnail. With no analysis passed, the analysis section gets the "Checking analysis
        // cache" default.
        InspectorView.ApplyState(BuildFileInspectorState(
            target,
            file,
            preview,
            file.FilePath,
            "Checking size...",
            InspectorHealthTone.Neutral,
            "Checking basic health",
            "Confirming the file and selected Blender version.",
            new[]
            {
                new InspectorHealthCheckView("File", "Checking", InspectorHealthTone.Neutral),
                new InspectorHealthCheckView("Read access", "Checking", InspectorHealthTone.Neutral),
                new InspectorHealthCheckView("Blender version", "Checking", InspectorHealthTone.Neutral),
                new InspectorHealthCheckView("Version evidence", "Checking", InspectorHealthTone.Neutral)
            },
            null,
            inspectorHistory));
        inspectorMetadataCancellation = new CancellationTokenSource();
        _ = LoadFileInspectorMetadataAsync(
            target, generation, project.Id, file.Id, inspectorMetadataCancellation.Token);
    }

    /// <summary>
    /// This is the second pass for a file: it applies resolved health, size, path and thumbnail,
    /// then resolves the analysis section.
    /// </summary>
    private async Task LoadFileInspectorMetadataAsync(
        InspectorTarget target,
        int generation,
        Guid projectId,
        Guid fileId,
        CancellationToken cancellationToken)
    {
        var metadata = await Task.Run(
            () => ResolveFileHealthAndThumbnail(projectId, fileId, cancellationToken),
            cancellationToken);
        // A cancellation that arrives after the background work finishes ends this task with an
        // exception here, before any state is applied.
        cancellationToken.ThrowIfCancellationRequested();
        // The coordinator check is paired with a direct comparison of the target's ids to the ids
        // this load was started for.
        if (!inspectorCoordinator.IsCurrent(target, generation)
            || target.ProjectId != projectId
            || target.ItemId != fileId)
        {
            return;
        }

        // The file or project may have been removed during the background work; SingleOrDefault
        // lets that case end quietly with no state applied.
        var latestProject = projectDocument.Projects.SingleOrDefault(candidate => candidate.Id == projectId);
        var latestFile = latestProject?.Files.SingleOrDefault(candidate => candidate.Id == fileId);
        if (latestProject is null || latestFile is null)
        {
            return;
        }

        // This pass uses the project's PreferredBlenderVersion, which the first pass left out.
        var latestPreview = ToPreviewFile(latestFile, latestProject.PreferredBlenderVersion);
        var latestHistory = BuildInspectorFileHistory(
            latestProject,
            fileId,
            runtime.FileHistory.Build(latestProject, fileId));
        // The path shown is the resolved path from the metadata, not the entry's stored FilePath
        // used in the first pass.
        var inspectorHealth = metadata.Health;
        InspectorView.ApplyState(BuildFileInspectorState(
            target,
            latestFile,
            latestPreview,
            metadata.ResolvedPath,
            metadata.SizeText,
            inspectorHealth.Tone,
            inspectorHealth.Title,
            inspectorHealth.Description,
            inspectorHealth.Checks,
            metadata.Thumbnail,
            latestHistory));
        // The saved analysis is read after the basic details are shown, as ShowFileInspectorAsync
        // does, so the analysis section does not stay at its placeholder.
        await LoadInspectorAnalysisStateAsync(target, generation, latestFile, metadata.Exists, cancellationToken);
    }

    /// <summary>
    /// Both passes share this builder, which maps file facts and health values onto one view state.
    /// </summary>
    private static InspectorViewState BuildFileInspectorState(
        InspectorTarget target,
        ProjectFileEntry file,
        PreviewFile preview,
        string path,
        string size,
        InspectorHealthTone tone,
        string healthTitle,
        string healthDescription,
        IReadOnlyList<InspectorHealthCheckView> healthChecks,
        ImageSource? thumbnail,
        InspectorFileHistoryViewState? fileHistory = null,
        InspectorAnalysisViewState? analysis = null)
    {
        // The primary action is empty for favorite selections or when the preview action is
        // disabled; otherwise it takes the preview's action text. Relinking is offered only
        // outside favorites and only for FileMissing entries.
        return new InspectorViewState
        {
            Target = target,
            Title = file.Name,
            FullPath = path,
            FileSize = size,
            HealthTone = tone,
            HealthTitle = healthTitle,
            HealthDescription = healthDescription,
            HealthChecks = healthChecks,
            Thumbnail = thumbnail,
            Remark = file.Remark,
            PrimaryAction = target.SelectionKey == "favorite"
                || !preview.IsActionEnabled
                ? string.Empty
                : preview.ActionText,
            CanRelink = target.SelectionKey != "favorite"
                && file.Status == ProjectFileStatus.FileMissing,
            FileHistory = fileHistory ?? new InspectorFileHistoryViewState(),
            Analysis = analysis ?? new InspectorAnalysisViewState
            {
                Title = "Checking analysis cache",
                Description = "Looking for a previous controlled file analysis."
            }
        };
    }

    /// <summary>
    /// Builds the history section: the chain of saves when history exists, and the files that could
    /// be linked manually when the selected file has no reliable automatic family.
    /// </summary>
    private InspectorFileHistoryViewState BuildInspectorFileHistory(
        ProjectGroup project,
        Guid selectedFileId,
        FileHistorySnapshot? history)
    {
        // An id not found in the project yields an empty default history state.
        var selected = project.Files.FirstOrDefault(file => file.Id == selectedFileId);
        if (selected is null)
        {
            return new InspectorFileHistoryViewState();
        }

        // A reliable automatic family makes manual linking unnecessary, so no link candidates are
        // built.
        var canUseAutomaticHistory = runtime.FileHistory.HasReliableAutomaticFamily(project, selectedFileId);
        // Candidates exclude the selected file and files in reliable automatic families, and at
        // least one side of each pair must have no manual family. They are ordered by latest
        // activity, falling back to metadata modified time, newest first. Entries with neither
        // date sort last, with names as a case-insensitive tie-break.
        var linkCandidates = canUseAutomaticHistory
            ? Array.Empty<InspectorHistoryLinkCandidateView>()
            : project.Files
                .Where(file => file.Id != selectedFileId
                    && !runtime.FileHistory.HasReliableAutomaticFamily(project, file.Id)
                    && (selected.ManualHistoryFamilyId is null || file.ManualHistoryFamilyId is null))
                .OrderByDescending(file => file.LastActivityUtc ?? file.Metadata?.LastModifiedUtc)
                .ThenBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .Select(file => new InspectorHistoryLinkCandidateView(
                    file.Id,
                    file.Name,
                    FormatHistoryLinkDetail(file)))
                .ToArray();

        // With no history, the section is visible only when there is something to link.
        if (history is null)
        {
            return new InspectorFileHistoryViewState
            {
                IsVisible = linkCandidates.Length > 0,
                Summary = "No linked saves",
                CanLink = linkCandidates.Length > 0,
                LinkCandidates = linkCandidates
            };
        }

        // A family key starting with "manual:" marks manually linked history, and its entries then
        // include their folder location in the detail text.
        var manualHistory = history.FamilyKey.StartsWith(
            "manual:",
            StringComparison.OrdinalIgnoreCase);
        // For example, PreviousCount 1 gives "1 previous save" and 0 gives "0 previous saves".
        var summary = history.PreviousCount == 1
            ? "1 previous save"
            : $"{history.PreviousCount} previous saves";
        // Each entry's remark and open check look up the project file by the entry's FileId, so
        // every history entry must match exactly one registered file. An entry can be opened only
        // when available and when CanOpenHistoryFile agrees.
        return new InspectorFileHistoryViewState
        {
            IsVisible = true,
            Summary = summary,
            Facts = new[]
            {
                new InspectorFactView("Current", history.Current.Name),
                new InspectorFactView(
                    "Previous saves",
                    history.PreviousCount.ToString(CultureInfo.InvariantCulture)),
                new InspectorFactView("Latest prior", history.LatestPrior?.Name ?? "None")
            },
            Entries = history.Entries.Select(entry => new InspectorHistoryEntryView(
                    entry.FileId,
                    entry.Name,
                    FormatHistoryEntryDetail(entry, manualHistory),
                    FormatHistoryEntryStatus(entry),
                    entry.IsAvailable
                        ? InspectorHealthTone.Neutral
                        : InspectorHealthTone.Problem,
                    project.Files.Single(file => file.Id == entry.FileId).Remark,
                    entry.IsAvailable
                        && CanOpenHistoryFile(project.Files.Single(file => file.Id == entry.FileId)),
                    entry.IsCurrent,
                    entry.IsAvailable && !entry.IsCurrent,
                    entry.IsAvailable && entry.Relation ==
                        FileHistoryRelation.Prior,
                    manualHistory))
                .ToArray(),
            CanLink = linkCandidates.Length > 0,
            LinkCandidates = linkCandidates
        };
    }

    /// <summary>
    /// Opening is refused while a launch state exists for the file and for missing, unreadable or
    /// version-missing statuses. With no version override, opening is allowed; with one, that exact
    /// version must be in the installed list, and a null list refuses it.
    /// </summary>
    private bool CanOpenHistoryFile(ProjectFileEntry file)
    {
        if (projectLaunchStates.ContainsKey(file.Id)
            || file.Status is
                ProjectFileStatus.FileMissing
                or ProjectFileStatus.UnreadableFile
                or ProjectFileStatus.ExactVersionMissing
                or ProjectFileStatus.VersionFamilyMissing)
        {
            return false;
        }

        if (file.SelectedVersionOverride is not { } selectedVersion)
        {
            return true;
        }

        return installedBlenderBuilds is not null
            && installedBlenderBuilds.Any(install => install.Version == selectedVersion);
    }

    /// <summary>
    /// Sequence 3 gives "Save 3" and a null sequence gives "Original"; location and time are
    /// appended, and the parts are joined with " | ".
    /// </summary>
    private static string FormatHistoryEntryDetail(
        FileHistoryEntry entry,
        bool includeLocation)
    {
        var sequence = entry.Sequence is { } value
            ? $"Save {value}"
            : "Original";
        var parts = new List<string> { sequence };
        if (includeLocation)
        {
            parts.Add(FormatHistoryLocation(entry.FilePath));
        }

        // The UTC time is converted to local time and formatted with the current culture's month
        // names.
        if (entry.ModifiedUtc is { } modified)
        {
            parts.Add(modified
                .ToLocalTime()
                .ToString("dd MMM yyyy, HH:mm", CultureInfo.CurrentCulture));
        }

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// A file with no manual family reads "Registered file" and one with a family reads "Linked
    /// history", followed by its folder.
    /// </summary>
    private static string FormatHistoryLinkDetail(ProjectFileEntry file)
    {
        // UnreadableFile is also shown as "Missing" here.
        var status = file.Status is ProjectFileStatus.FileMissing or ProjectFileStatus.UnreadableFile
            ? "Missing"
            : file.ManualHistoryFamilyId is null
                ? "Registered file"
                : "Linked history";
        return $"{status} | {FormatHistoryLocation(file.FilePath)}";
    }

    /// <summary>
    /// GetFullPath resolves a relative path against the current directory before the folder is
    /// taken. A root path has no directory, and invalid paths throw; both give "Location
    /// unavailable".
    /// </summary>
    private static string FormatHistoryLocation(string filePath)
    {
        try
        {
            return System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filePath))
                ?? "Location unavailable";
        }
        catch (Exception ex) when (ex is ArgumentException
            or NotSupportedException
            or PathTooLongException)
        {
            return "Location unavailable";
        }
    }

    /// <summary>
    /// Checks run in priority order, current before selected before relation. For example, a
    /// selected later save that is unavailable reads "Later save / selected / missing".
    /// </summary>
    private static string FormatHistoryEntryStatus(FileHistoryEntry entry)
    {
        var status = entry.IsCurrent && entry.IsSelected
            ? "Current / selected"
            : entry.IsCurrent
                ? "Current"
                : entry.IsSelected && entry.Relation == FileHistoryRelation.Later
                    ? "Later save / selected"
                    : entry.IsSelected
                        ? "Previous / selected"
                        : entry.Relation == FileHistoryRelation.Later
                            ? "Later save"
                            : "Previous";
        return entry.IsAvailable ? status : $"{status} / missing";
    }

    /// <summary>
    /// The sources are tried in order: a running analysis, then a queue position, then a transient
    /// state, and only then the on-disk cache. The first hit is applied, so a running job hides any
    /// saved result.
    /// </summary>
    private async Task LoadInspectorAnalysisStateAsync(
        InspectorTarget target,
        int generation,
        ProjectFileEntry file,
        bool fileExists,
        CancellationToken cancellationToken)
    {
        if (IsInspectorAnalysisRunningFor(target))
        {
            ApplyInspectorAnalysisState(
                target,
                generation,
                BuildRunningInspectorAnalysisState());
            return;
        }

        var queuedIndex = GetQueuedInspectorAnalysisIndex(target);
        if (queuedIndex >= 0)
        {
            ApplyInspectorAnalysisState(
                target,
                generation,
                BuildQueuedInspectorAnalysisState(file.Name, queuedIndex));
            return;
        }

        if (TryGetTransientInspectorAnalysisState(target, out var transientState))
        {
            ApplyInspectorAnalysisState(target, generation, transientState);
            return;
        }

        try
        {
            var scanner = await ResolveInspectionScannerAsync(file, cancellationToken);
            BlendFileInspectionFingerprint? fingerprint = null;
            // A fingerprint is made only when a scanner exists and the file is on disk; otherwise
            // null goes to the cache load.
            if (scanner is not null && fileExists)
            {
                fingerprint = runtime.FileInspections.CreateFingerprint(file.FilePath, scanner);
            }

            var cached = await runtime.FileInspectionCache.LoadAsync(
                file.FilePath,
                fingerprint,
                cancellationToken);
            // The state is applied through ApplyInspectorAnalysisState with this target and
            // generation.
            ApplyInspectorAnalysisState(
                target,
                generation,
                BuildAnalysisState(fileExists, scanner, cached));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Cancellation is ignored silently, while the listed I/O and path errors become a
            // Failed state with a Retry action that is enabled only if the file exists.
            ApplyInspectorAnalysisState(target, generation, new InspectorAnalysisViewState
            {
                Stage = InspectorAnalysisStage.Failed,
                Title = "Analysis unavailable",
                Description = ex.Message,
                Tone = InspectorHealthTone.Problem,
                ActionLabel = "Retry",
                CanAnalyze = fileExists
            });
        }
    }

    /// <summary>
    /// With an empty queue the text says the file is in the background; with 1 queued it says "1
    /// more file is queued", and with 2 it says "2 more files are queued".
    /// </summary>
    private InspectorAnalysisViewState BuildRunningInspectorAnalysisState()
    {
        var description = inspectorAnalysisQueue.Count == 0
            ? $"{inspectorAnalysisFileName} is being inspected in the background. You can change selection or tabs."
            : $"{inspectorAnalysisFileName} is being inspected. {inspectorAnalysisQueue.Count} more {(inspectorAnalysisQueue.Count == 1 ? "file is" : "files are")} queued.";
        return new InspectorAnalysisViewState
        {
            Stage = InspectorAnalysisStage.Running,
            Title = "Analyzing file",
            Description = description,
            Tone = InspectorHealthTone.Neutral,
            ActionLabel = "Processing",
            CanAnalyze = false,
            CanCancel = true
        };
    }

    /// <summary>
    /// The queue index is zero-based, so index 0 in a queue of 3 reads "Position 1 of 3". If no
    /// running file name is set, the text says "Waiting to start."
    /// </summary>
    private InspectorAnalysisViewState BuildQueuedInspectorAnalysisState(string fileName, int index)
    {
        var position = index + 1;
        var waitingFor = string.IsNullOrWhiteSpace(inspectorAnalysisFileName)
            ? "Waiting to start."
            : $"Waiting for {inspectorAnalysisFileName} to finish.";
        return new InspectorAnalysisViewState
        {
            Stage = InspectorAnalysisStage.Queued,
            Title = "Queued for analysis",
            Description = $"{fileName}: {waitingFor} Position {position} of {inspectorAnalysisQueue.Count}.",
            Tone = InspectorHealthTone.Neutral,
            ActionLabel = "Queued",
            CanCancel = true
        };
    }

    /// <summary>
    /// The field is copied to a local so the null and cancelled checks test the same source. Only
    /// file targets whose ids match the tracked running job count.
    /// </summary>
    private bool IsInspectorAnalysisRunningFor(InspectorTarget target)
    {
        var cancellation = inspectorAnalysisCancellation;
        return cancellation is not null
            && !cancellation.IsCancellationRequested
            && target.Kind == InspectorTargetKind.File
            && target.ProjectId == inspectorAnalysisProjectId
            && target.ItemId == inspectorAnalysisFileId;
    }

    /// <summary>
    /// Group targets and targets without both ids give -1, the same value FindIndex returns when
    /// the file is not queued.
    /// </summary>
    private int GetQueuedInspectorAnalysisIndex(InspectorTarget? target)
    {
        return target?.Kind == InspectorTargetKind.File
            && target.ProjectId is { } projectId
            && target.ItemId is { } fileId
            ? inspectorAnalysisQueue.FindIndex(request =>
                request.ProjectId == projectId && request.FileId == fileId)
            : -1;
    }

    /// <summary>
    /// Transient states are keyed by project and file id. On a miss, the out value is null and the
    /// method returns false.
    /// </summary>
    private bool TryGetTransientInspectorAnalysisState(
        InspectorTarget? target,
        out InspectorAnalysisViewState state)
    {
        if (target?.Kind == InspectorTargetKind.File
            && target.ProjectId is { } projectId
            && target.ItemId is { } fileId)
        {
            var key = new InspectorAnalysisKey(projectId, fileId);
            if (inspectorAnalysisTransientStates.TryGetValue(key, out state!))
            {
                return true;
            }
        }

        state = null!;
        return false;
    }

    /// <summary>
    /// An installed build of the file's exact version is preferred, and a placeholder for that
    /// version is used when none is installed. A future version also gets a placeholder. Otherwise
    /// the first installed build is used, or null when nothing is installed.
    /// </summary>
    private async Task<BlenderInstall?> ResolveInspectionScannerAsync(
        ProjectFileEntry file,
        CancellationToken cancellationToken)
    {
        var installs = await GetInstalledBlenderBuildsAsync();
        cancellationToken.ThrowIfCancellationRequested();
        var effectiveVersion = ResolveLightweightMetadataVersion(file, installs);
        if (effectiveVersion is { } exactVersion)
        {
            return installs.FirstOrDefault(install => install.Version == exactVersion)
                ?? CreatePlaceholderInspectionScanner(exactVersion);
        }

        // A file made by a version newer than every installed Blender still gets a placeholder
        // scanner for that version.
        if (TryGetFutureBlenderVersion(file, installs) is { } futureVersion)
        {
            return CreatePlaceholderInspectionScanner(futureVersion);
        }

        return installs.FirstOrDefault();
    }

    /// <summary>
    /// Cases are tried in order: a missing file, then no scanner, then a current cache, then a
    /// stale cache, and otherwise "Not analyzed". The first two still show any cached snapshot but
    /// mark it as not saved analysis.
    /// </summary>
    private static InspectorAnalysisViewState BuildAnalysisState(
        bool fileExists,
        BlenderInstall? scanner,
        BlendFileInspectionCacheResult cached)
    {
        return fileExists switch
        {
            false => BuildSnapshotAnalysisState(
                cached.Snapshot,
                InspectorAnalysisStage.Unavailable,
                "File unavailable",
                "Relink the missing file before running analysis.",
                InspectorHealthTone.Problem,
                hasSavedAnalysis: false),
            _ when scanner is null => BuildSnapshotAnalysisState(
                cached.Snapshot,
                InspectorAnalysisStage.Unavailable,
                "Matching Blender unavailable",
                "Install a matching Blender version before analyzing this file.",
                InspectorHealthTone.Warning,
                hasSavedAnalysis: false),
            _ when cached.Freshness == BlendFileInspectionFreshness.Current => BuildCurrentAnalysisState(
                cached.Snapshot),
            _ when cached.Freshness == BlendFileInspectionFreshness.Stale => BuildSnapshotAnalysisState(
                cached.Snapshot,
                InspectorAnalysisStage.Stale,
                "Analysis out of date",
                "The file or scanner changed. Refresh to confirm these saved results.",
                InspectorHealthTone.Warning,
                hasSavedAnalysis: true),
            _ => new InspectorAnalysisViewState
            {
                Stage = InspectorAnalysisStage.NotScanned,
                Title = "Not analyzed",
                Description = "Inspect linked libraries, external files and compatibility signals.",
                ActionLabel = "Analyze file",
                CanAnalyze = true
            }
        };
    }

    /// <summary>
    /// For example, 2 missing and 1 unverified give "2 missing dependencies found" with Problem
    /// tone. 0 missing and 1 unverified give "Analysis current" with Warning tone.
    /// </summary>
    private static InspectorAnalysisViewState BuildCurrentAnalysisState(
        BlendFileInspectionSnapshot? snapshot)
    {
        // A null snapshot counts as zero missing and zero unverified, giving "Analysis current"
        // with Healthy tone.
        var missing = snapshot?.Dependencies.Count(dependency =>
            dependency.Availability == BlendFileDependencyAvailability.Missing) ?? 0;
        var unverified = snapshot?.Dependencies.Count(dependency =>
            dependency.Availability == BlendFileDependencyAvailability.Unverified) ?? 0;
        var title = missing > 0
            ? $"{missing} missing {(missing == 1 ? "dependency" : "dependencies")} found"
            : "Analysis current";
        var tone = missing > 0
            ? InspectorHealthTone.Problem
            : unverified > 0
                ? InspectorHealthTone.Warning
                : InspectorHealthTone.Healthy;
        return BuildSnapshotAnalysisState(
            snapshot,
            InspectorAnalysisStage.Current,
            title,
            DescribeAnalysis(snapshot),
            tone,
            hasSavedAnalysis: true);
    }
}
