using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using BlendDock.App.Inspector;
using BlendDock.Core.Health;
using BlendDock.Core.Inspection;
using BlendDock.Core.Licensing;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.BlendFiles;
using BlendDock.Infrastructure.Installs;

namespace BlendDock.App;

public partial class MainWindow
{
    private const double InspectorMinimumWidth = 280;
    private const double InspectorMaximumWidth = 420;
    /// <summary>
    /// The main column keeps at least this much room when the inspector opens in a narrow window.
    /// </summary>
    private const double InspectorMainColumnMinimumWidth = 320;

    /// <summary>
    /// Wires the panel to the window. Every change of the section states or width is saved to
    /// appSettings; the saved ones are applied once MainWindow_Loaded has loaded the settings.
    /// </summary>
    private void InitializeInspector()
    {
        InspectorView.ActionRequested += InspectorView_ActionRequested;
        InspectorView.ResizeRequested += InspectorView_ResizeRequested;
        InspectorView.SectionStateChanged += InspectorView_SectionStateChanged;
        InspectorView.ToggleRequested += (_, _) => SetInspectorOpen(!isInspectorOpen);
        inspectorFileRefreshTimer.Interval = TimeSpan.FromSeconds(1);
        inspectorFileRefreshTimer.Tick += InspectorFileRefreshTimer_Tick;
        // The column starts as the closed rail; the animated width only writes it on a change.
        InspectorColumn.Width = new GridLength(AnimatedInspectorWidth);
    }

    private void InspectorView_ResizeRequested(object? sender, InspectorResizeEventArgs e)
    {
        // The closed rail keeps its width.
        if (!isInspectorOpen)
        {
            return;
        }

        inspectorRequestedWidth = Math.Clamp(inspectorDisplayWidth + e.Change, InspectorMinimumWidth, InspectorMaximumWidth);
        inspectorDisplayWidth = GetInitialInspectorWidth();
        // A drag ends any open animation, so its completion cannot put back the older width.
        ++inspectorAnimationGeneration;
        BeginAnimation(AnimatedInspectorWidthProperty, null);
        AnimatedInspectorWidth = inspectorDisplayWidth;
        appSettings.InspectorWidth = inspectorRequestedWidth;
        _ = SaveSettingsAsync();
    }

    private void InspectorView_SectionStateChanged(object? sender, InspectorSectionStateChangedEventArgs e)
    {
        appSettings.InspectorSectionStates[e.SectionId] = e.IsExpanded;
        _ = SaveSettingsAsync();
    }

    /// <summary>
    /// The requested width, narrowed so the main column keeps its minimum room but never below
    /// the inspector's own minimum. Before the first layout the requested width is used as is.
    /// </summary>
    private double GetInitialInspectorWidth()
    {
        if (WindowLayout.ActualWidth <= 0)
        {
            return inspectorRequestedWidth;
        }

        var room = WindowLayout.ActualWidth - SidebarColumn.ActualWidth - InspectorMainColumnMinimumWidth;
        return Math.Max(InspectorMinimumWidth, Math.Min(inspectorRequestedWidth, room));
    }

    /// <summary>
    /// Opens the inspector to its display width or closes it to the rail. An unchanged state does
    /// nothing, so a running animation is never cut short. expandPanes fills the panes for the
    /// current selection as the panel opens; focus then moves keyboard focus into it. Closing
    /// stops the file watch, since a closed panel shows no file.
    /// </summary>
    private void SetInspectorOpen(
        bool open,
        bool focus = true,
        bool expandPanes = true,
        bool animate = true,
        int durationMilliseconds = 250)
    {
        if (open == isInspectorOpen)
        {
            return;
        }

        // Like the sidebar, the user's motion preference turns the animation into a jump.
        animate &= MotionPreferences.ClientAreaAnimation;
        isInspectorOpen = open;
        var animationGeneration = ++inspectorAnimationGeneration;
        if (open)
        {
            inspectorDisplayWidth = GetInitialInspectorWidth();
        }
        else
        {
            StopInspectorFileWatch();
        }

        var startWidth = AnimatedInspectorWidth;
        var targetWidth = open ? inspectorDisplayWidth : InspectorCollapsedWidth;
        var targetOpacity = open ? 1.0 : 0.0;
        // Pinning the start value after removing the animation avoids a jump before the new one.
        BeginAnimation(AnimatedInspectorWidthProperty, null);
        AnimatedInspectorWidth = startWidth;
        BeginAnimation(InspectorLabelOpacityProperty, null);
        if (!animate)
        {
            AnimatedInspectorWidth = targetWidth;
            InspectorLabelOpacity = targetOpacity;
        }
        else
        {
            var duration = TimeSpan.FromMilliseconds(durationMilliseconds);
            var easing = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 4 };
            var widthAnimation = new DoubleAnimation(startWidth, targetWidth, duration)
            {
                EasingFunction = easing,
                FillBehavior = FillBehavior.Stop
            };
            // FillBehavior.Stop releases the property at the end, so the final value is written
            // here, unless a newer toggle or a drag has taken over.
            widthAnimation.Completed += (_, _) =>
            {
                if (animationGeneration != inspectorAnimationGeneration)
                {
                    return;
                }

                BeginAnimation(AnimatedInspectorWidthProperty, null);
                AnimatedInspectorWidth = targetWidth;
                BeginAnimation(InspectorLabelOpacityProperty, null);
                InspectorLabelOpacity = targetOpacity;
            };
            BeginAnimation(AnimatedInspectorWidthProperty, widthAnimation);
            BeginAnimation(
                InspectorLabelOpacityProperty,
                new DoubleAnimation(targetOpacity, duration) { EasingFunction = easing, FillBehavior = FillBehavior.Stop });
        }

        if (open && expandPanes)
        {
            RefreshInspectorTarget();
        }

        if (open && focus)
        {
            InspectorView.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
    }

    /// <summary>
    /// Shows a status line for the section the inspector serves: each secondary section has its
    /// own status line, and Projects uses the main toolbar.
    /// </summary>
    private void SetInspectorContextStatus(string message, bool isError)
    {
        switch (currentSection)
        {
            case NavigationSection.Installs:
                SetInstallsStatus(message, isError);
                break;
            case NavigationSection.Downloads:
                SetDownloadsStatus(message, warningOrError: isError);
                break;
            case NavigationSection.Favorites:
                SetFavoritesStatus(message);
                break;
            case NavigationSection.Settings:
                SetSettingsStatus(message, isError ? "DangerBrush" : "QuietTextBrush");
                break;
            case NavigationSection.Help:
                SetHelpStatus(message, isError);
                break;
            case NavigationSection.Assets:
                AssetsFooterStatus.Text = message;
                break;
            default:
                SetMainToolbarStatus(message, isError);
                break;
        }
    }

    /// <summary>
    /// Another process may hold the clipboard; that failure is shown as status text instead of
    /// being thrown.
    /// </summary>
    private void CopyInspectorText(string text, string copiedMessage)
    {
        try
        {
            Clipboard.SetText(text);
            SetInspectorContextStatus(copiedMessage, false);
        }
        catch (ExternalException exception)
        {
            SetInspectorContextStatus(exception.Message, true);
        }
    }

    /// <summary>
    /// Reloads the open inspector when it shows this file, so details and analysis follow a
    /// change on disk. Any other target is left alone.
    /// </summary>
    private async Task UpdateInspectorFileMetadataAsync(Guid projectId, Guid fileId)
    {
        var target = inspectorCoordinator.Target;
        if (!isInspectorOpen || target.Kind != InspectorTargetKind.File || target.ProjectId != projectId || target.ItemId != fileId)
        {
            return;
        }

        // A new generation for the same target drops any older load still running for it.
        var generation = inspectorCoordinator.SetTarget(target);
        inspectorMetadataCancellation?.Cancel();
        inspectorMetadataCancellation?.Dispose();
        inspectorMetadataCancellation = new CancellationTokenSource();
        await ShowFileInspectorAsync(projectId, fileId, target, generation, inspectorMetadataCancellation.Token);
    }

    /// <summary>
    /// The file's path, size, basic health and preview, read off the UI thread. A file no longer
    /// registered gives empty details, which the caller drops when it finds the file gone.
    /// </summary>
    private async Task<InspectorFileDetails> ResolveFileHealthAndThumbnail(Guid projectId, Guid fileId, CancellationToken cancellationToken)
    {
        var file = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId)?
            .Files.FirstOrDefault(candidate => candidate.Id == fileId);
        if (file is null)
        {
            return new InspectorFileDetails(string.Empty, string.Empty, false, new InspectorFileHealth(InspectorHealthTone.Neutral, string.Empty, string.Empty, []), null);
        }

        try
        {
            var metadata = await runtime.FileInspectorMetadata.InspectAsync(file.FilePath, cancellationToken);
            var thumbnail = await LoadPreferredThumbnailAsync(file.FilePath, cancellationToken);
            // The registry's status carries the version check; an override must also be among the
            // scanned installs.
            var versionAvailable = file.Status is not (ProjectFileStatus.ExactVersionMissing or ProjectFileStatus.VersionFamilyMissing)
                && (file.SelectedVersionOverride is not { } selected || installedBlenderBuilds?.Any(install => install.Version == selected) == true);
            var health = FileHealthEvaluator.Evaluate(file, metadata.Exists, metadata.IsReadable, versionAvailable);
            return new InspectorFileDetails(
                metadata.FullPath,
                metadata.SizeBytes is { } size ? FormatFileSize(size) : "Size unavailable",
                metadata.Exists,
                new InspectorFileHealth(
                    ToInspectorTone(health.Severity),
                    health.Title,
                    health.Description,
                    health.Checks.Select(check => new InspectorHealthCheckView(check.Label, check.Value, ToInspectorTone(check.Tone))).ToArray()),
                thumbnail);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new InspectorFileDetails(
                file.FilePath,
                "Size unavailable",
                false,
                new InspectorFileHealth(
                    InspectorHealthTone.Problem,
                    "Details unavailable",
                    exception.Message,
                    [new InspectorHealthCheckView("File details", "Unavailable", InspectorHealthTone.Problem)]),
                null);
        }
    }

    /// <summary>
    /// Prefers the viewport thumbnail stored at the file's latest save, then the preview Blender
    /// embeds in the file. Null means neither is there. The image is frozen, so any thread may
    /// build it.
    /// </summary>
    private async Task<ImageSource?> LoadPreferredThumbnailAsync(string filePath, CancellationToken cancellationToken)
    {
        try
        {
            if (FindCurrentViewportThumbnail(filePath) is { } viewportPath)
            {
                using var stream = new MemoryStream(await File.ReadAllBytesAsync(viewportPath, cancellationToken));
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or FormatException)
        {
            // An unreadable viewport thumbnail falls back to the embedded preview.
        }

        var thumbnail = await runtime.FileThumbnails.ReadAsync(filePath, cancellationToken);
        if (thumbnail is null)
        {
            return null;
        }

        var bitmap = BitmapSource.Create(thumbnail.Width, thumbnail.Height, 96, 96,
            PixelFormats.Bgra32, null, thumbnail.BgraPixels, thumbnail.Width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The viewport thumbnail kept for a .blend, when the plan includes viewport thumbnails and it
    /// was stored at or after the file's last write; an older one shows an earlier save.
    /// </summary>
    private string? FindCurrentViewportThumbnail(string blendPath)
    {
        var thumbnailPath = runtime.ViewportThumbnails.GetCacheFilePath(blendPath);
        return runtime.CurrentAccess.Has(PremiumFeature.ViewportThumbnails)
            && File.Exists(thumbnailPath)
            && File.GetLastWriteTimeUtc(thumbnailPath) >= File.GetLastWriteTimeUtc(blendPath)
            ? thumbnailPath
            : null;
    }

    /// <summary>
    /// The group's health with its members' saved analyses; the caller runs it off the UI thread.
    /// </summary>
    private async Task<ProjectHealthSummary?> ResolveGroupHealthCache(Guid projectId, Guid groupId, CancellationToken cancellationToken)
    {
        var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
        return project is null
            ? null
            : await runtime.ProjectHealth.EvaluateGroupAsync(project, groupId, cancellationToken);
    }

    /// <summary>
    /// For example "Ready", "1 issue needs attention", or "Unknown: 2/5 files analyzed" for a
    /// project with no problem found yet.
    /// </summary>
    private static string FormatProjectHealthTitle(ProjectHealthSummary health, string scope) => health.State switch
    {
        ProjectHealthState.Healthy => "Ready",
        ProjectHealthState.NotAnalyzed when health.TotalFiles == 0 => $"No files in this {scope}",
        ProjectHealthState.NotAnalyzed => $"Unknown: {health.AnalyzedFiles}/{health.TotalFiles} files analyzed",
        _ => health.IssueCount == 1 ? "1 issue needs attention" : $"{health.IssueCount} issues need attention"
    };

    /// <summary>
    /// Missing files or versions block, attention items warn, and an unknown state stays neutral.
    /// </summary>
    private static InspectorHealthTone ToInspectorTone(ProjectHealthState state) => state switch
    {
        ProjectHealthState.Healthy => InspectorHealthTone.Healthy,
        ProjectHealthState.NeedsAttention => InspectorHealthTone.Warning,
        ProjectHealthState.Missing => InspectorHealthTone.Problem,
        _ => InspectorHealthTone.Neutral
    };

    private static InspectorHealthTone ToInspectorTone(FileHealthSeverity severity) => severity switch
    {
        FileHealthSeverity.Healthy => InspectorHealthTone.Healthy,
        FileHealthSeverity.Warning => InspectorHealthTone.Warning,
        _ => InspectorHealthTone.Problem
    };

    private static InspectorHealthTone ToInspectorTone(FileHealthCheckTone tone) => tone switch
    {
        FileHealthCheckTone.Healthy => InspectorHealthTone.Healthy,
        FileHealthCheckTone.Warning => InspectorHealthTone.Warning,
        FileHealthCheckTone.Problem => InspectorHealthTone.Problem,
        _ => InspectorHealthTone.Neutral
    };

    /// <summary>
    /// The exact version the file was made with; with only the header's family known, the newest
    /// installed build of that family stands for it. Null when neither is known.
    /// </summary>
    private static BlenderVersion? ResolveLightweightMetadataVersion(ProjectFileEntry file, IReadOnlyCollection<BlenderInstall> installs)
    {
        return file.ResolvedCreatedVersion
            ?? installs.Where(install => install.Version.Family == file.Metadata?.FormatVersion.Family)
                .Select(install => (BlenderVersion?)install.Version)
                .Max();
    }

    /// <summary>
    /// The header's version when it is newer than every installed Blender, which could not read
    /// the file reliably; otherwise null.
    /// </summary>
    private static BlenderVersion? TryGetFutureBlenderVersion(ProjectFileEntry file, IReadOnlyCollection<BlenderInstall> installs)
    {
        return file.Metadata?.FormatVersion is { } formatVersion
            && installs.All(install => install.Version.CompareTo(formatVersion) < 0)
            ? formatVersion
            : null;
    }

    /// <summary>
    /// Stands for a matching Blender that is not installed. Its executable is a path under the
    /// managed install root where none exists, so a saved analysis reads as stale and a run fails
    /// with "could not be started" instead of using another version.
    /// </summary>
    private BlenderInstall CreatePlaceholderInspectionScanner(BlenderVersion version) => new(
        $"placeholder:{version}",
        version,
        Path.Combine(runtime.Paths.InstallRoot, $"Blender {version}", "blender.exe"),
        string.Empty,
        BuildChannel.Stable,
        CpuArchitecture.Unknown,
        IsManaged: false);

    /// <summary>
    /// Adds the file to the analysis queue and starts the queue when it is idle. A file already
    /// running or queued is not added twice.
    /// </summary>
    private void QueueInspectorAnalysis(InspectorTarget target, ProjectFileEntry file)
    {
        if (target is not { Kind: InspectorTargetKind.File, ProjectId: { } projectId, ItemId: { } fileId } ||
            IsInspectorAnalysisRunningFor(target) ||
            GetQueuedInspectorAnalysisIndex(target) >= 0)
        {
            return;
        }

        inspectorAnalysisTransientStates.Remove(new InspectorAnalysisKey(projectId, fileId));
        inspectorAnalysisQueue.Add(new InspectorAnalysisRequest(projectId, fileId, file.Name));
        inspectorAnalysisQueueTask ??= ProcessInspectorAnalysisQueueAsync();
        RefreshInspectorTarget();
    }

    /// <summary>
    /// Runs one queued analysis in the matching headless Blender and saves the snapshot. A failure
    /// is kept as the file's transient state, offering a retry; a cancelled run keeps nothing.
    /// </summary>
    private async Task AnalyzeInspectorFileAsync(InspectorAnalysisRequest request, ProjectFileEntry file)
    {
        var key = new InspectorAnalysisKey(request.ProjectId, request.FileId);
        using var cancellation = new CancellationTokenSource();
        inspectorAnalysisCancellation = cancellation;
        inspectorAnalysisProjectId = request.ProjectId;
        inspectorAnalysisFileId = request.FileId;
        inspectorAnalysisFileName = request.FileName;
        inspectorAnalysisTransientStates.Remove(key);
        RefreshInspectorIfShowing(request.ProjectId, request.FileId);
        try
        {
            var scanner = await ResolveInspectionScannerAsync(file, cancellation.Token)
                ?? throw new BlenderInspectionException("No installed Blender can analyze this file.");
            var snapshot = await runtime.FileInspections.InspectAsync(file.FilePath, scanner, cancellation.Token);
            await runtime.FileInspectionCache.SaveAsync(snapshot, cancellation.Token);
            SetMainToolbarStatus($"Analyzed {request.FileName}");
        }
        catch (OperationCanceledException)
        {
            SetMainToolbarStatus($"Analysis cancelled: {request.FileName}");
        }
        catch (Exception exception) when (exception is BlenderInspectionException or IOException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            inspectorAnalysisTransientStates[key] = new InspectorAnalysisViewState
            {
                Stage = InspectorAnalysisStage.Failed,
                Title = "Analysis failed",
                Description = exception.Message,
                Tone = InspectorHealthTone.Problem,
                ActionLabel = "Retry",
                CanAnalyze = true
            };
            SetMainToolbarStatus($"Analysis of {request.FileName} failed: {exception.Message}", true);
        }
        finally
        {
            inspectorAnalysisCancellation = null;
            inspectorAnalysisProjectId = null;
            inspectorAnalysisFileId = null;
            inspectorAnalysisFileName = string.Empty;
        }

        RefreshInspectorIfShowing(request.ProjectId, request.FileId);
    }

    private void RefreshInspectorIfShowing(Guid projectId, Guid fileId)
    {
        if (isInspectorOpen && !isDisposingInspector &&
            inspectorCoordinator.Target is { Kind: InspectorTargetKind.File } target &&
            target.ProjectId == projectId && target.ItemId == fileId)
        {
            RefreshInspectorTarget();
        }
    }

    /// <summary>
    /// Applies an analysis state unless the selection moved on since it was asked for.
    /// </summary>
    private void ApplyInspectorAnalysisState(InspectorTarget target, int generation, InspectorAnalysisViewState state)
    {
        if (inspectorCoordinator.IsCurrent(target, generation))
        {
            InspectorView.ApplyState(InspectorView.State with { Analysis = state });
        }
    }

    /// <summary>
    /// A stage with the snapshot's facts, libraries and external files. Without a saved analysis,
    /// or without a snapshot, only the texts are shown. An unavailable stage offers no run.
    /// </summary>
    private static InspectorAnalysisViewState BuildSnapshotAnalysisState(
        BlendFileInspectionSnapshot? snapshot,
        InspectorAnalysisStage stage,
        string title,
        string description,
        InspectorHealthTone tone,
        bool hasSavedAnalysis)
    {
        var state = new InspectorAnalysisViewState
        {
            Stage = stage,
            Title = title,
            Description = description,
            Tone = tone,
            ActionLabel = hasSavedAnalysis ? "Refresh analysis" : "Analyze file",
            CanAnalyze = stage != InspectorAnalysisStage.Unavailable
        };
        if (!hasSavedAnalysis || snapshot is null)
        {
            return state;
        }

        var content = snapshot.Content;
        var libraries = snapshot.Dependencies.Where(dependency => dependency.Kind == BlendFileDependencyKind.LinkedLibrary).ToArray();
        var externalFiles = snapshot.Dependencies.Where(dependency => dependency.Kind != BlendFileDependencyKind.LinkedLibrary).ToArray();
        return state with
        {
            LastScanned = $"Scanned {snapshot.InspectedUtc.ToLocalTime():dd MMM yyyy, HH:mm}",
            Facts =
            [
                new("Active scene", content.ActiveSceneName),
                new("Scenes", snapshot.SceneCount.ToString(CultureInfo.CurrentCulture)),
                new("Timeline", $"{content.FrameStart}-{content.FrameEnd} | {content.FramesPerSecond:0.##} fps"),
                new("Output", $"{content.ResolutionWidth} x {content.ResolutionHeight} | {content.ResolutionScalePercent}%"),
                new("Objects", $"{content.ObjectCount} | {content.CollectionCount} collections"),
                new("Meshes / materials", $"{content.MeshCount} / {content.MaterialCount}"),
                new("Cameras / lights", $"{content.CameraCount} / {content.LightCount}"),
                new("Images / actions", $"{content.ImageCount} / {content.ActionCount}"),
                new("Units", $"{CultureInfo.CurrentCulture.TextInfo.ToTitleCase(content.UnitSystem.ToLowerInvariant())} | scale {content.UnitScale:0.###}"),
                new("Saved in", $"Blender {snapshot.SavedBlenderVersion}"),
                new("Render engines", string.Join(", ", snapshot.RenderEngines.Select(FormatRenderEngine).Distinct())),
                new("Linked libraries", libraries.Length.ToString(CultureInfo.CurrentCulture)),
                new("External files", externalFiles.Length.ToString(CultureInfo.CurrentCulture)),
                new("Scanner", $"Blender {snapshot.Fingerprint.ScannerVersion}")
            ],
            Libraries = libraries.Select(ToInspectorDependency).ToArray(),
            Dependencies = externalFiles.Select(ToInspectorDependency).ToArray(),
            CompatibilitySignals = snapshot.CompatibilitySignals
        };
    }

    /// <summary>
    /// For example "Image · D:\Textures\wood.png", Missing with a problem tone.
    /// </summary>
    private static InspectorDependencyView ToInspectorDependency(BlendFileDependency dependency) => new(
        dependency.Name,
        $"{(dependency.Kind == BlendFileDependencyKind.LinkedLibrary ? "Library" : dependency.Kind.ToString())} · {(dependency.ResolvedPath.Length > 0 ? dependency.ResolvedPath : dependency.StoredPath)}",
        dependency.Availability.ToString(),
        dependency.Availability switch
        {
            BlendFileDependencyAvailability.Missing => InspectorHealthTone.Problem,
            BlendFileDependencyAvailability.Unverified => InspectorHealthTone.Warning,
            _ => InspectorHealthTone.Healthy
        });

    /// <summary>
    /// Blender's own engines get their display names; any other identifier is shown as stored.
    /// </summary>
    private static string FormatRenderEngine(string engine) => engine switch
    {
        "CYCLES" => "Cycles",
        "BLENDER_EEVEE" or "BLENDER_EEVEE_NEXT" => "Eevee",
        "BLENDER_WORKBENCH" => "Workbench",
        _ => engine
    };

    /// <summary>
    /// Missing local files are named first; unverified paths are mentioned when nothing is missing.
    /// </summary>
    private static string DescribeAnalysis(BlendFileInspectionSnapshot? snapshot)
    {
        var missing = snapshot?.Dependencies.Count(dependency => dependency.Availability == BlendFileDependencyAvailability.Missing) ?? 0;
        var unverified = snapshot?.Dependencies.Count(dependency => dependency.Availability == BlendFileDependencyAvailability.Unverified) ?? 0;
        return missing switch
        {
            1 => "One local dependency could not be found.",
            > 1 => $"{missing} local dependencies could not be found.",
            _ when unverified > 0 => $"No missing local dependencies were found; {unverified} could not be verified.",
            _ => "No missing local dependencies were found."
        };
    }

    /// <summary>
    /// What the file inspector resolves off the UI thread for one file.
    /// </summary>
    private sealed record InspectorFileDetails(
        string ResolvedPath,
        string SizeText,
        bool Exists,
        InspectorFileHealth Health,
        ImageSource? Thumbnail);

    private sealed record InspectorFileHealth(
        InspectorHealthTone Tone,
        string Title,
        string Description,
        IReadOnlyList<InspectorHealthCheckView> Checks);

    /// <summary>
    /// Handles group-level inspector actions; if the project or file group is gone, nothing
    /// happens.
    /// </summary>
    private async Task HandleInspectorActionAsync(Guid projectId, Guid groupId, InspectorActionEventArgs e)
    {
        var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
        var fileGroup = project?.FileGroups.FirstOrDefault(candidate => candidate.Id == groupId);
        if (project is null || fileGroup is null)
        {
            return;
        }

        if (e.Action == InspectorAction.SaveRemark)
        {
            // The value is compared as given, untrimmed, so whitespace changes still count.
            if (string.Equals(fileGroup.Remark, e.Value, StringComparison.Ordinal))
            {
                return;
            }

            await runtime.Projects.UpdateFileGroupRemarkAsync(projectDocument, project.Id, fileGroup.Id, e.Value);
            ReloadProjects(project.Id, preserveFilters: true);
            SetMainToolbarStatus("Group remark saved");
            return;
        }

        if (e.Action == InspectorAction.RenameGroup)
        {
            // The id is set first because the rename menu handler is reused to act on this group.
            activeFileGroupMenuId = groupId;
            RenameFileGroupMenu_Click(InspectorView, new RoutedEventArgs());
            return;
        }

        if (e.Action == InspectorAction.SelectGroupFiles)
        {
            await SelectFileGroupAsync(groupId);
            return;
        }

        if (e.Action == InspectorAction.ToggleGroup)
        {
            await ToggleProjectFileGroupAsync(groupId);
            // Refreshed so the inspector shows the group's toggled state.
            RefreshInspectorTarget();
            return;
        }

        if (e.Action == InspectorAction.ShowIssues)
        {
            await ShowProjectIssuesAsync(projectId, groupId);
        }
    }

    private async Task HandleInspectorActionAsync(Guid projectId, InspectorTarget target, InspectorActionEventArgs e)
    {
        var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
        if (project is null)
        {
            return;
        }

        // A favorite target only supports Primary, which jumps to the project in the Projects
        // list; other actions are ignored.
        if (target.SelectionKey == "favorite")
        {
            if (e.Action == InspectorAction.Primary)
            {
                ShowNavigationSection(NavigationSection.Projects);
                ProjectList.SelectedItem = allProjects.FirstOrDefault(project => project.Id == projectId);
            }

            return;
        }

        switch (e.Action)
        {
            case InspectorAction.Primary:
                await RefreshProjectFilesAsync(project);
                break;
            // Rename only runs for the currently selected project; otherwise Secondary does
            // nothing.
            case InspectorAction.Secondary when selectedProject?.Id == projectId:
                RenameProjectMenu_Click(InspectorView, new RoutedEventArgs());
                break;
            case InspectorAction.Tertiary:
                OpenProjectFolder(project);
                break;
            case InspectorAction.ShowIssues:
                await ShowProjectIssuesAsync(projectId);
                break;
        }
    }
}
