/*
 * Watches the file shown in the inspector for changes on disk, cancels and tears down inspector
 * analysis work, fills the inspector with fixed view states for screen captures, and loads and
 * rechecks the license plan. A timer polls a fingerprint (existence, length, last write time) of
 * the targeted file. A change reloads the file's metadata, then polls for an embedded preview
 * before refreshing the project list. The capture methods open the inspector, set the selection
 * and coordinator target, then pass InspectorView a view state built from literals. Several later
 * capture methods copy the state left by ShowInspectorFileForCapture with a with-expression and
 * change only one part of it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BlendDock.App.Inspector;
using BlendDock.Core.Licensing;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Blender;
using BlendDock.Infrastructure.Runtime;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cancels one target's analysis, whichever stage it is in. A running analysis is stopped
    /// through its shared cancellation source. A queued one is taken out of the queue. If the
    /// target is neither running nor queued, nothing happens.
    /// </summary>
    private void CancelInspectorAnalysis(InspectorTarget target)
    {
        // Only the running analysis is tied to inspectorAnalysisCancellation, so cancelling that
        // source must be limited to the target that owns it. Otherwise cancelling a queued file
        // would stop an unrelated scan.
        if (IsInspectorAnalysisRunningFor(target))
        {
            inspectorAnalysisCancellation?.Cancel();
        }
        else
        {
            // A negative index means the target is not queued, so the removal below is skipped.
            var queueIndex = GetQueuedInspectorAnalysisIndex(target);

            if (queueIndex >= 0)
            {
                // The request is read before RemoveAt so its file name is still at hand for the
                // status message.
                var request = inspectorAnalysisQueue[queueIndex];

                inspectorAnalysisQueue.RemoveAt(queueIndex);
                SetMainToolbarStatus($"Removed from analysis queue: {request.FileName}");

                // The inspector is redrawn only when it is visible, so its analysis panel stops
                // showing the removed queue entry.
                if (isInspectorOpen)
                {
                    RefreshInspectorTarget();
                }
            }
        }
    }

    /// <summary>
    /// Stops all analysis work at once. It first drops every waiting request so none can start
    /// after the running one ends, then cancels the running one. isDisposingInspector is set to
    /// true before either step and is never reset in this method.
    /// </summary>
    private void CancelInspectorAnalysisQueue()
    {
        isDisposingInspector = true;
        inspectorAnalysisQueue.Clear();
        inspectorAnalysisCancellation?.Cancel();
    }

    /// <summary>
    /// Tears down the inspector's background work. The file watch is stopped and the tick handler
    /// is detached first, so no new metadata or thumbnail refresh can begin while the other
    /// operations are cancelled.
    /// </summary>
    private void DisposeInspector()
    {
        StopInspectorFileWatch();
        inspectorFileRefreshTimer.Tick -= InspectorFileRefreshTimer_Tick;
        CancelInspectorAnalysisQueue();
        historyRestoreCancellation?.Cancel();
        historyRestoreCancellation = null;
        inspectorMetadataCancellation?.Cancel();
        // The metadata source is cancelled before it is disposed, so any operation still holding
        // its token sees the cancellation. The field is then cleared so nothing later reuses the
        // disposed source.
        inspectorMetadataCancellation?.Dispose();
        inspectorMetadataCancellation = null;
    }

    /// <summary>
    /// Takes a baseline fingerprint when the watch starts. The first tick compares against this
    /// baseline, so the file's existing state is not reported as a change.
    /// </summary>
    private void StartInspectorFileWatch(ProjectFileEntry file)
    {
        observedInspectorFile = ReadInspectorFileFingerprint(file.Id, file.FilePath);
        pendingInspectorFile = null;
        inspectorFileRefreshTimer.Start();
    }

    /// <summary>
    /// Clears both fingerprints along with the timer. A later StartInspectorFileWatch then begins
    /// from a fresh baseline instead of a value left over from another file.
    /// </summary>
    private void StopInspectorFileWatch()
    {
        inspectorFileRefreshTimer.Stop();
        observedInspectorFile = null;
        pendingInspectorFile = null;
    }

    /// <summary>
    /// Runs on each timer tick and returns early unless the inspector is open on a single file with
    /// both a project id and a file id. Because the handler is async void and the timer keeps
    /// running during its awaits, two ticks can overlap. A later tick that finds the file unchanged
    /// and still equal to pendingInspectorFile clears that value and refreshes only the metadata,
    /// so the earlier tick then skips its thumbnail refresh.
    /// </summary>
    private async void InspectorFileRefreshTimer_Tick(object? sender, EventArgs e)
    {
        if (!isInspectorOpen || inspectorCoordinator.Target.Kind != InspectorTargetKind.File ||
            inspectorCoordinator.Target.ProjectId is not { } projectId ||
            inspectorCoordinator.Target.ItemId is not { } fileId)
        {
            return;
        }

        // The path is looked up again on each tick, so a file that was renamed or removed from the
        // project is followed. An unknown id gives an empty path, which
        // ReadInspectorFileFingerprint reports as a missing file.
        var filePath = projectDocument.Projects.FirstOrDefault(project => project.Id == projectId)?
            .Files.FirstOrDefault(file => file.Id == fileId)?.FilePath ?? string.Empty;
        var current = ReadInspectorFileFingerprint(fileId, filePath);
        // A change counts only when a baseline exists. With observedInspectorFile null, as it is
        // right after StopInspectorFileWatch, the first reading only becomes the new baseline.
        var externallyChanged = observedInspectorFile is { } observed && observed != current;
        observedInspectorFile = current;

        // The tick goes on to refresh only in two cases: the file just changed, or an unchanged
        // file still matches the pending fingerprint field by field. Every other tick returns at
        // the next step.
        if (externallyChanged)
        {
            pendingInspectorFile = current;
        }
        else if (pendingInspectorFile is not { } pending ||
                 pending.FileId != current.FileId ||
                 pending.Exists != current.Exists ||
                 pending.Length != current.Length ||
                 pending.LastWriteUtcTicks != current.LastWriteUtcTicks)
        {
            return;
        }
        else
        {
            // The pending value is cleared before the await. In this case the refresh that follows
            // updates only the metadata, not the thumbnail.
            pendingInspectorFile = null;
        }

        await UpdateInspectorFileMetadataAsync(projectId, fileId);
        // This is checked again after the await because another tick may have replaced or cleared
        // pendingInspectorFile in the meantime. The thumbnail refresh runs only if the pending
        // value still matches this tick's reading.
        if (pendingInspectorFile is { } stablePending &&
            stablePending == current)
        {
            // This call passes externallyChanged, so a detected change makes the refresh wait
            // until the saved file yields a thumbnail.
            await RefreshInspectorThumbnailAfterSaveAsync(projectId, fileId, externallyChanged);
            pendingInspectorFile = null;
        }
    }

    /// <summary>
    /// Polls up to four times, 500 ms apart, which is about two seconds at most. When
    /// waitForEmbeddedPreview is false, the first poll refreshes at once. When it is true and no
    /// poll reads a thumbnail, the method returns without refreshing anything.
    /// </summary>
    private async Task RefreshInspectorThumbnailAfterSaveAsync(
        Guid projectId,
        Guid fileId,
        bool waitForEmbeddedPreview = true)
    {
        for (var attempt = 0; attempt < 4; attempt++)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            // Stops polling as soon as the inspector closes or moves to another target, so a late
            // refresh cannot overwrite the details of a different file.
            if (!isInspectorOpen || inspectorCoordinator.Target.Kind != InspectorTargetKind.File ||
                inspectorCoordinator.Target.ProjectId != projectId ||
                inspectorCoordinator.Target.ItemId != fileId)
            {
                return;
            }
            // Blender writes the embedded preview into the .blend as it saves, so once the saved
            // file reads with one, the thumbnail shown can be refreshed from it.
            var filePath = projectDocument.Projects.FirstOrDefault(project => project.Id == projectId)?
                .Files.FirstOrDefault(file => file.Id == fileId)?.FilePath;
            // A missing path counts as "no thumbnail" without calling the reader.
            // CancellationToken.None means a read already started is not cut short when the target
            // changes.
            var generatedFreshThumbnail = filePath is not null &&
                await runtime.FileThumbnails.ReadAsync(filePath, CancellationToken.None) is not null;
            if (!waitForEmbeddedPreview || generatedFreshThumbnail)
            {
                await UpdateInspectorFileMetadataAsync(projectId, fileId);
                // The project list is rebuilt without reopening the project inspector, so the file
                // inspector the user is looking at stays in place.
                RefreshProjects(showProjectInspector: false);
                return;
            }
        }
    }

    /// <summary>
    /// Builds a comparable snapshot of the file from its existence, size and last write time in UTC
    /// ticks. Length and timestamp are read only when the file exists, because FileInfo.Length
    /// throws for a missing file. A missing file is therefore always recorded with zero length and
    /// zero ticks.
    /// </summary>
    private static InspectorFileFingerprint ReadInspectorFileFingerprint(Guid fileId, string filePath)
    {
        try
        {
            var info = new FileInfo(filePath);
            return new InspectorFileFingerprint(fileId, info.Exists,
                info.Exists ? info.Length : 0,
                info.Exists ? info.LastWriteTimeUtc.Ticks : 0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException)
        {
            // Path and access errors, including an empty path, are turned into a "not existing"
            // fingerprint. A bad path then looks like a missing file instead of stopping the timer
            // handler.
            return new InspectorFileFingerprint(fileId, false, 0, 0);
        }
    }

    /// <summary>
    /// Opens the inspector without animation on the first file row that is not a group header. Only
    /// the selection visuals and coordinator target are real; the view state is built from literals
    /// here, not read from disk.
    /// </summary>
    public void ShowInspectorFileForCapture()
    {
        SetInspectorOpen(true, animate: false);
        // The width comes from an environment variable parsed with the invariant culture, so
        // "420.5" reads the same on every locale. If the variable is unset or cannot be parsed,
        // the current width is kept.
        if (double.TryParse(
            Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_INSPECTOR_WIDTH"),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var capturedWidth))
        {
            // Clamping keeps an out-of-range value inside the inspector's limits. The display
            // width is then recomputed from the requested width, not copied from it.
            inspectorRequestedWidth = Math.Clamp(capturedWidth, InspectorMinimumWidth, InspectorMaximumWidth);
            inspectorDisplayWidth = GetInitialInspectorWidth();
            AnimatedInspectorWidth = inspectorDisplayWidth;
        }

        // The displayed Files list is tried first. The selected project's files are the fallback
        // when that list has no file rows.
        var file = Files.FirstOrDefault(candidate => !candidate.IsManualGroupHeader) ??
            selectedProject?.Files.First(candidate => !candidate.IsManualGroupHeader);

        if (file is null)
        {
            return;
        }

        // Resets the selection to exactly this one file and makes it the anchor, so a later
        // shift-range selection starts from it.
        selectedFileIds.Clear();
        selectedFileIds.Add(file.Id);
        selectionAnchorFileId = file.Id;
        RefreshFileSelectionVisuals();
        var target = new InspectorTarget(
            InspectorTargetKind.File,
            selectedProject?.Id,
            file.Id);
        inspectorCoordinator.SetTarget(target);
        InspectorView.ApplyState(new InspectorViewState
        {
            Target = target,
            Title = file.Name,
            Subtitle = $"Blender {file.Version}",
            FullPath = $@"D:\Projects\Solstice Cinematic\Characters\{file.Name}",
            FileSize = "148.6 MB",
            HealthTone = InspectorHealthTone.Healthy,
            HealthTitle = "Basic checks passed",
            HealthDescription = "No issue was found by these four checks.",
            HealthChecks =
            [
                new("File", "Available", InspectorHealthTone.Healthy),
                new("Read access", "Readable", InspectorHealthTone.Healthy),
                new("Blender version", "Installed", InspectorHealthTone.Healthy),
                new("Version evidence", "Build hash", InspectorHealthTone.Healthy),
            ],
            Thumbnail = CreateCaptureThumbnail(),
            Remark = file.Remark,
            FileHistory = CreateCaptureFileHistory(),
            PrimaryAction = file.IsActionEnabled ? file.ActionText : string.Empty,
        });
    }

    /// <summary>
    /// Prefers a registered group of the selected project and goes through the normal
    /// RefreshInspectorTarget path. Only when there is none does it build a group view by hand from
    /// the first group header in Files.
    /// </summary>
    public void ShowInspectorGroupForCapture()
    {
        SetInspectorOpen(true, animate: false);
        var projectGroup = FindSelectedProjectGroup();
        var registeredGroup = projectGroup?.FileGroups.FirstOrDefault();

        if (projectGroup is not null && registeredGroup is not null)
        {
            activeInspectorGroupId = registeredGroup.Id;
            RefreshInspectorTarget();
            return;
        }

        var group = Files.FirstOrDefault(file => file.IsManualGroupHeader);

        if (group?.ManualGroupId is not { } groupId)
        {
            return;
        }

        // Counts the non-header rows that share the header's group id. This count drives the
        // saved-analyses ratio and whether group files can be selected.
        var fileCount = Files.Count(file => !file.IsManualGroupHeader && file.ManualGroupId == groupId);
        var target = new InspectorTarget(
            InspectorTargetKind.Group,
            selectedProject?.Id,
            groupId);
        inspectorCoordinator.SetTarget(target);
        // The saved-analyses value is min(2, count)/count: 5 files give "2/5", 1 file gives "1/1",
        // and 0 files give "0/0" with CanSelectGroupFiles false.
        InspectorView.ApplyState(new InspectorViewState
        {
            Target = target,
            Title = group.Name,
            Subtitle = group.IsIncrementalGroupHeader ? "Automatic incremental group" : "Manual file group",
            HealthTitle = "1 issue needs attention",
            HealthDescription =
                "Current project status plus saved file-analysis results. Blender is not started.",
            HealthTone = InspectorHealthTone.Problem,
            HealthChecks =
            [
                new("Registered files", "All available", InspectorHealthTone.Healthy),
                new("Blender versions", "1 missing", InspectorHealthTone.Problem),
                new("Saved analyses", $"{Math.Min(2, fileCount)}/{fileCount}", InspectorHealthTone.Healthy),
                new("External files", "No known issue", InspectorHealthTone.Healthy),
            ],
            Remark = group.Remark,
            PrimaryAction = group.IsManualGroupExpanded ? "Collapse group" : "Expand group",
            CanSelectGroupFiles = fileCount > 0,
        });
    }

    /// <summary>
    /// Shows the selected project's overview with fixed health rows. It returns with the inspector
    /// open but unchanged when no project is selected.
    /// </summary>
    public void ShowInspectorProjectForCapture()
    {
        SetInspectorOpen(true, animate: false);
        var project = selectedProject;

        if (project is null)
        {
            return;
        }

        // This target has no item id, only the "projects" selection key, so it differs from file
        // and group targets, which carry an item id.
        var target = new InspectorTarget(InspectorTargetKind.Project, project.Id, SelectionKey: "projects");
        inspectorCoordinator.SetTarget(target);
        InspectorView.ApplyState(new InspectorViewState
        {
            Target = target,
            Title = project.Name,
            Subtitle = "Project overview",
            ContextSectionTitle = "Project health",
            HealthTitle = "2 issues need attention",
            HealthDescription = "Registered-file status plus saved analysis results. Blender is not started.",
            HealthTone = InspectorHealthTone.Problem,
            HealthChecks =
            [
                new("Registered files", "1 unavailable", InspectorHealthTone.Problem),
                new("Blender versions", "1 missing", InspectorHealthTone.Problem),
                new("Saved analyses", "3/5", InspectorHealthTone.Neutral),
                new("External files", "1 unverified", InspectorHealthTone.Warning),
            ],
            PrimaryAction = "Refresh files",
            SecondaryAction = "Rename",
            TertiaryAction = "Show folder",
        });
    }

    /// <summary>
    /// These capture methods switch to their panel first, so the collection holds that panel's
    /// items before the first one is selected for the inspector.
    /// </summary>
    public void ShowInspectorInstallForCapture()
    {
        ShowInstallsPanelForCapture();
        SetInspectorOpen(true, animate: false);
        var install = InstallItems.FirstOrDefault();

        if (install is not null)
        {
            SetSecondarySelection(install, install.SelectionKey);
        }
    }

    public void ShowInspectorDownloadForCapture()
    {
        ShowDownloadsPanelForCapture();
        SetInspectorOpen(true, animate: false);
        var download = DownloadItems.FirstOrDefault();

        if (download is not null)
        {
            // Downloads do not go through SetSecondarySelection. The key, the list visuals and the
            // inspector are each updated here in turn.
            selectedDownloadKey = download.SelectionKey;
            RefreshSecondarySelectionVisuals(NavigationSection.Downloads);
            ShowDownloadInspector(download.Artifact);
        }
    }

    public void ShowInspectorFavoriteSourceForCapture()
    {
        ShowFavoritesPanelForCapture();
        SetInspectorOpen(true, animate: false);
        // Only a favorite whose kind is Project is picked, even if other kinds come earlier in the
        // list.
        var favorite = FavoriteItems.FirstOrDefault(candidate => candidate.Kind == FavoriteKind.Project);

        if (favorite is not null)
        {
            SetSecondarySelection(favorite, favorite.SelectionKey);
        }
    }

    /// <summary>
    /// Builds the file capture first, then replaces only its Analysis part according to state.
    /// "add-to-queue", "stale", "queued", "running" and "failed" each get their own stage. Any
    /// other string, "missing" included, gets the current stage. With "missing", the volume entry,
    /// the title and the tone switch to the problem form.
    /// </summary>
    public void ShowInspectorAnalysisForCapture(string state)
    {
        ShowInspectorFileForCapture();
        var facts = new[]
        {
            new InspectorFactView("Active scene", "Shot 010"),
            new InspectorFactView("Scenes", "3"), new InspectorFactView("Timeline", "1001-1100 | 24 fps"),
            new InspectorFactView("Output", "2560 x 1440 | 100%"), new InspectorFactView("Objects", "42 | 6 collections"),
            new InspectorFactView("Meshes / materials", "18 / 27"), new InspectorFactView("Cameras / lights", "2 / 5"),
            new InspectorFactView("Images / actions", "14 / 9"), new InspectorFactView("Units", "Metric | scale 1"),
            new InspectorFactView("Saved in", "Blender 4.5.3"), new InspectorFactView("Render engines", "Cycles, Eevee"),
            new InspectorFactView("Linked libraries", "2"), new InspectorFactView("External files", "3"),
            new InspectorFactView("Scanner", "Blender 4.5.3")
        };
        var libraries = new[]
        {
            new InspectorDependencyView("characters.blend", @"Library · D:\Assets\Characters\characters.blend", "Available", InspectorHealthTone.Healthy),
            new InspectorDependencyView("environment.blend", @"Library · D:\Assets\World\environment.blend", "Available", InspectorHealthTone.Healthy),
        };
        var dependencies = new[]
        {
            new InspectorDependencyView("hero_albedo.exr", @"Image · D:\Assets\Textures\hero_albedo.exr", "Available", InspectorHealthTone.Healthy),
            new InspectorDependencyView("studio.hdr", "Image · //textures/studio.hdr", "Packed", InspectorHealthTone.Healthy),
            new InspectorDependencyView("smoke.vdb", @"Volume · D:\Assets\Caches\smoke.vdb", state == "missing" ? "Missing" : "Available", state == "missing" ? InspectorHealthTone.Problem : InspectorHealthTone.Healthy),
        };
        // Only the stale and current stages carry facts, libraries and dependencies. The queued,
        // running and failed stages show a status line only.
        var analysis = state switch
        {
            "add-to-queue" => new InspectorAnalysisViewState
            {
                Stage = InspectorAnalysisStage.NotScanned,
                Title = "Not analyzed",
                Description = "Another file is being analyzed. Add this file to the queue.",
                ActionLabel = "Add to queue",
                CanAnalyze = true,
            },
            "stale" => new InspectorAnalysisViewState
            {
                Stage = InspectorAnalysisStage.Stale,
                Title = "Analysis out of date",
                Description = "The file or scanner changed. Refresh to confirm these saved results.",
                Tone = InspectorHealthTone.Warning,
                ActionLabel = "Refresh analysis",
                CanAnalyze = true,
                LastScanned = "Scanned 15 Aug 2026, 14:32",
                Facts = facts,
                Libraries = libraries,
                Dependencies = dependencies,
            },
            "queued" => new InspectorAnalysisViewState
            {
                Stage = InspectorAnalysisStage.Queued,
                Title = "Queued for analysis",
                Description = "Car.blend: waiting for City.blend to finish. Position 1 of 2.",
                CanCancel = true,
            },
            "running" => new InspectorAnalysisViewState
            {
                Stage = InspectorAnalysisStage.Running,
                Title = "Analyzing file",
                Description = "Blender 4.5.3 is inspecting the file without running its scripts.",
                CanCancel = true,
            },
            "failed" => new InspectorAnalysisViewState
            {
                Stage = InspectorAnalysisStage.Failed,
                Title = "Analysis failed",
                Description = "Blender returned no inspection result.",
                Tone = InspectorHealthTone.Problem,
                ActionLabel = "Retry",
                CanAnalyze = true,
            },
            _ => new InspectorAnalysisViewState
            {
                Stage = InspectorAnalysisStage.Current,
                Title = state == "missing" ? "1 missing dependency found" : "Analysis current",
                Description = state == "missing"
                    ? "One local dependency could not be found."
                    : "No missing local dependencies were found.",
                Tone = state == "missing" ? InspectorHealthTone.Problem : InspectorHealthTone.Healthy,
                ActionLabel = "Refresh analysis",
                CanAnalyze = true,
                LastScanned = "Scanned 15 Aug 2026, 14:32",
                Facts = facts,
                Libraries = libraries,
                Dependencies = dependencies,
                CompatibilitySignals = ["Non-default render engine identifier: OCTANE"],
            },
        };
        // The with-copy keeps the title, health and history set by ShowInspectorFileForCapture and
        // swaps in only the analysis section.
        InspectorView.ApplyState(InspectorView.State with
        {
            Analysis = analysis,
        });
    }

    public void SetInspectorOpenForCapture(bool open, int durationMilliseconds)
    {
        // A duration of zero or less turns animation off. The duration passed on is still raised
        // to at least 1 ms.
        SetInspectorOpen(open, focus: false, expandPanes: false, animate: durationMilliseconds > 0,
            durationMilliseconds: Math.Max(1, durationMilliseconds));
    }

    public void ScrollInspectorToBottomForCapture()
    {
        InspectorView.ScrollToBottomForCapture();
    }

    public void ScrollInspectorToMiddleForCapture()
    {
        InspectorView.ScrollToMiddleForCapture();
    }

    public void StartInspectorSmoothScrollForCapture()
    {
        InspectorView.StartSmoothScrollForCapture();
    }

    public void SetInspectorExternalFilesExpandedForCapture(bool expanded)
    {
        InspectorView.SetExternalFilesExpandedForCapture(expanded);
    }

    public void SetInspectorFileFactsExpandedForCapture(bool expanded)
    {
        InspectorView.SetFileFactsExpandedForCapture(expanded);
    }

    public void SetInspectorFileHistoryExpandedForCapture(bool expanded)
    {
        InspectorView.SetFileHistoryExpandedForCapture(expanded);
    }

    public void OpenInspectorFileHistoryRemarkForCapture()
    {
        InspectorView.OpenFileHistoryRemarkForCapture();
    }

    /// <summary>
    /// Starts from the normal file capture and then replaces only its file history with the
    /// manually linked variant.
    /// </summary>
    public void ShowInspectorManualHistoryForCapture()
    {
        ShowInspectorFileForCapture();
        InspectorView.ApplyState(InspectorView.State with
        {
            FileHistory = CreateCaptureManualFileHistory(),
        });
    }

    public void OpenInspectorFileHistoryLinkForCapture()
    {
        InspectorView.OpenFileHistoryLinkChooserForCapture();
    }

    public void SetInspectorAnalysisSectionsExpandedForCapture(bool expanded)
    {
        InspectorView.SetAnalysisSectionsExpandedForCapture(expanded);
    }

    public void ScrollInspectorExternalFilesForCapture()
    {
        InspectorView.ScrollExternalFilesIntoViewForCapture();
    }

    public void ScrollInspectorFileFactsForCapture()
    {
        InspectorView.ScrollFileFactsIntoViewForCapture();
    }

    public void ScrollInspectorFileHistoryForCapture()
    {
        InspectorView.ScrollFileHistoryIntoViewForCapture();
    }

    /// <summary>
    /// Selects up to the first three file rows that are not headers. The title count follows the
    /// real number, so with two files it reads "2 files selected".
    /// </summary>
    public void ShowInspectorMultiForCapture()
    {
        SetInspectorOpen(true, animate: false);
        var selectedIds = Files.Where(file => !file.IsManualGroupHeader).Take(3).Select(file => file.Id).ToArray();
        selectedFileIds.Clear();
        selectedFileIds.UnionWith(selectedIds);
        RefreshFileSelectionVisuals();
        // The ids are sorted, so the same set of files always gives the same selection key
        // whatever order they were picked in.
        var target = new InspectorTarget(
            InspectorTargetKind.MultipleFiles,
            selectedProject?.Id,
            SelectionKey: string.Join(',', selectedIds.Order()));
        inspectorCoordinator.SetTarget(target);
        InspectorView.ApplyState(new InspectorViewState
        {
            Target = target,
            Title = $"{selectedIds.Length} files selected",
            Description = "All selected files belong to a group.",
        });
    }

    /// <summary>
    /// Clears the file selection and sets an Empty target before showing the "nothing selected"
    /// state. Unlike the single-file capture, it does not call RefreshFileSelectionVisuals.
    /// </summary>
    public void ShowInspectorEmptyForCapture()
    {
        SetInspectorOpen(true, animate: false);
        selectedFileIds.Clear();
        var target = new InspectorTarget(InspectorTargetKind.Empty);
        inspectorCoordinator.SetTarget(target);
        InspectorView.ApplyState(new InspectorViewState
        {
            Target = target,
            Title = "Nothing selected",
            Description = "Choose a project, then select a Blender file to inspect it.",
        });
    }

    /// <summary>
    /// Returns three history entries, the first marked current and the other two previous.
    /// CreateCaptureManualFileHistory reads them by index.
    /// </summary>
    private static InspectorFileHistoryViewState CreateCaptureFileHistory()
    {
        return new InspectorFileHistoryViewState
        {
            IsVisible = true,
            Summary = "2 previous saves",
            Facts =
            [
                new InspectorFactView("Current", "Male_S2.blend"),
                new InspectorFactView("Previous saves", "2"),
                new InspectorFactView("Latest prior", "Male_S1.blend"),
            ],
            Entries =
            [
                new InspectorHistoryEntryView(
                    Guid.Parse("10000000-0000-0000-0000-000000000003"),
                    "Male_S2.blend",
                    "Save 2 | Today, 14:32",
                    "Current / selected",
                    InspectorHealthTone.Neutral,
                    "Current edit",
                    true,
                    true,
                    false,
                    false,
                    false),
                new InspectorHistoryEntryView(
                    Guid.Parse("10000000-0000-0000-0000-000000000002"),
                    "Male_S1.blend",
                    "Save 1 | Today, 14:16",
                    "Previous",
                    InspectorHealthTone.Neutral,
                    "",
                    true,
                    false,
                    true,
                    true,
                    false),
                new InspectorHistoryEntryView(
                    Guid.Parse("10000000-0000-0000-0000-000000000001"),
                    "Male_S.blend",
                    "Original | Today, 13:54",
                    "Previous",
                    InspectorHealthTone.Neutral,
                    "Approved base",
                    true,
                    false,
                    true,
                    true,
                    false),
            ],
        };
    }

    /// <summary>
    /// Copies the standard history and keeps each entry's id while changing names, details and
    /// unlink rights. The third entry becomes a missing file, with open, make-current and restore
    /// turned off. It relies on CreateCaptureFileHistory returning at least three entries.
    /// </summary>
    private static InspectorFileHistoryViewState CreateCaptureManualFileHistory()
    {
        var history = CreateCaptureFileHistory();
        return history with
        {
            Summary = "Manually linked saves",
            Entries =
            [
                history.Entries[0] with
                {
                    Name = "Scene.blend",
                    Detail = "Original | D:\\Studio\\Approved | Today, 14:32",
                    CanUnlink = true,
                },
                history.Entries[1] with
                {
                    Name = "Scene.blend",
                    Detail = "Original | D:\\Studio\\Client Review | Today, 14:16",
                    CanUnlink = true,
                },
                history.Entries[2] with
                {
                    Name = "Scene.blend",
                    Detail = "Original | D:\\Archive\\Missing | Today, 13:54",
                    Status = "Previous / missing",
                    Tone = InspectorHealthTone.Problem,
                    CanOpen = false,
                    CanMakeCurrent = false,
                    CanRestore = false,
                    CanUnlink = true,
                },
            ],
            CanLink = true,
            LinkCandidates =
            [
                new InspectorHistoryLinkCandidateView(
                    Guid.Parse("10000000-0000-0000-0000-000000000004"),
                    "Scene.blend",
                    "Registered file | D:\\Studio\\Lighting"),
                new InspectorHistoryLinkCandidateView(
                    Guid.Parse("10000000-0000-0000-0000-000000000005"),
                    "Scene.blend",
                    "Registered file | D:\\Studio\\Delivery"),
            ],
        };
    }

    private ImageSource CreateCaptureThumbnail()
    {
        // The buffer is 128 × 72 pixels at 4 bytes each, which is 36,864 bytes. Each row is 128 ×
        // 4 = 512 bytes, the stride passed to BitmapSource.Create.
        var pixels = new byte[128 * 72 * 4];
        for (var y = 0; y < 72; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                var offset = (y * 128 + x) * 4;
                // The road shape widens by one pixel on each side for every two rows below row 35,
                // using integer division. At y = 71 the half-width is 8 + 18 = 26, so pixels with
                // x from 39 to 89 are road.
                var road = y > 35 && Math.Abs(x - 64) < 8 + ((y - 35) / 2);
                // Bytes are written in Bgra32 order: blue, then green, then red, then alpha. The
                // background channels grow with y at different rates; at y = 71 they are 63, 67
                // and 69.
                pixels[offset] = road ? (byte)53 : (byte)(46 + y / 4);
                pixels[offset + 1] = road ? (byte)104 : (byte)(53 + y / 5);
                pixels[offset + 2] = road ? (byte)168 : (byte)(58 + y / 6);
                pixels[offset + 3] = 255;
            }
        }

        // Using the inspector's DPI makes the bitmap's size in device-independent units match its
        // pixel size on that monitor.
        var dpi = VisualTreeHelper.GetDpi(InspectorView);
        var bitmap = BitmapSource.Create(128, 72, dpi.PixelsPerInchX, dpi.PixelsPerInchY,
            PixelFormats.Bgra32, null, pixels, 128 * 4);
        // Freezing makes the bitmap read-only, which lets WPF share it across threads.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Loads the plan but ignores file-access and data-format errors, so UpdatePlanDisplay still
    /// runs and shows whatever state the runtime holds.
    /// </summary>
    private async Task LoadPlanAsync()
    {
        try
        {
            await runtime.LoadPlanAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
        }

        UpdatePlanDisplay();
        // The license recheck is started but not awaited, so loading the plan does not wait on it.
        _ = RecheckLicenseQuietlyAsync();
    }

    private async Task RecheckLicenseQuietlyAsync()
    {
        var document = runtime.Licensing.Current;
        // Returns when the license is not activated or was confirmed less than a day ago. An
        // activated license with no confirmation time is always rechecked, and so is one confirmed
        // 30 hours ago.
        if (!document.IsActivated() ||
            document.LastConfirmedAt is { } confirmedAt &&
            DateTimeOffset.UtcNow - confirmedAt < TimeSpan.FromDays(1))
        {
            return;
        }

        var result = await runtime.Licensing.RecheckAsync();
        if (result.Succeeded)
        {
            return;
        }

        // Only a failed recheck changes the UI: the plan display is refreshed and the result
        // message goes to the toolbar status.
        UpdatePlanDisplay();
        SetMainToolbarStatus(result.Message);
    }
}
