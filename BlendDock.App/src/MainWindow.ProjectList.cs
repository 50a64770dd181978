using System.Windows.Automation;
using BlendDock.Core.Search;
using BlendDock.Infrastructure.Projects;

namespace BlendDock.App;

/// <summary>
/// The project list: the sidebar and file rows built from the registry document, creating,
/// importing, refreshing and renaming projects, and the toolbar status and notification that
/// report on them.
/// </summary>
public partial class MainWindow
{
    private static readonly Brush ToolbarStatusBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xA8, 0xA8, 0xA8)));
    private static readonly Brush ToolbarErrorBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xF2, 0x9B, 0x84)));

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// The registry entry behind the selected sidebar project. Capture projects and a project
    /// removed since the list was built have none.
    /// </summary>
    private ProjectGroup? FindSelectedProjectGroup() =>
        selectedProject is null
            ? null
            : projectDocument.Projects.FirstOrDefault(project => project.Id == selectedProject.Id);

    /// <summary>
    /// Rebuilds the sidebar and the file rows from projectDocument and selects projectId, or keeps
    /// the current project when it is null. The sidebar search stays applied, so a project it hides
    /// is not selected. Without a selection to keep, the first project is selected; a requested
    /// project that is gone selects the first one only with selectFirstWhenMissing. The preserve
    /// flags keep the file list where it was scrolled; otherwise a newly selected project starts
    /// at the top. The refresh flags run work the change calls for: reconciling statuses against
    /// the known installs, polling Blender sessions, re-reading every file, or rebuilding the
    /// inspector, which otherwise follows only a change of project. persist saves the document in
    /// the background and reports a failed save.
    /// </summary>
    private void ReloadProjects(
        Guid? projectId = null,
        bool preserveSelection = false,
        bool preserveSearch = false,
        bool preserveFilters = false,
        bool preserveListScroll = false,
        bool selectFirstWhenMissing = false,
        bool resetNavigationToHome = false,
        bool refreshInspectorAnalysis = false,
        bool refreshInstalls = false,
        bool refreshExactVersions = false,
        bool refreshRuntime = false,
        bool triggerMetadataRefresh = false,
        bool persist = false)
    {
        if ((refreshInstalls || refreshExactVersions) && installedBlenderBuilds is { } installs)
        {
            persist |= ProjectRegistryService.ReconcileInstallStatuses(
                projectDocument.Projects.SelectMany(project => project.Files),
                installs);
        }

        if (persist)
        {
            _ = PersistProjectsAsync();
        }

        if (resetNavigationToHome && currentSection != NavigationSection.Projects)
        {
            ShowNavigationSection(NavigationSection.Projects);
        }

        var previousId = selectedProject?.Id;
        var scrollOffset = ProjectFilesScrollViewer.VerticalOffset;
        allProjects.Clear();
        allProjects.AddRange(ProjectSorting.SortProjects(projectDocument).Select(ToPreviewProject));
        // The sidebar search box filters categories in other sections, so it only applies here.
        var query = currentSection == NavigationSection.Projects ? ProjectSearch.Text.Trim() : string.Empty;
        var listed = query.Length == 0
            ? allProjects
            : allProjects.Where(project => project.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        var target = listed.FirstOrDefault(project => project.Id == (projectId ?? previousId));
        if (target is null && (selectFirstWhenMissing || (projectId ?? previousId) is null))
        {
            target = listed.FirstOrDefault();
        }

        if (target?.Id != previousId)
        {
            selectedFileIds.Clear();
            selectionAnchorFileId = null;
            activeInspectorGroupId = null;
        }
        else if (target is not null)
        {
            // Files that left the project no longer count as selected.
            selectedFileIds.IntersectWith(target.Files.Select(file => file.Id));
        }

        selectedProject = target;
        SelectSidebarProjectQuietly(() => Replace(Projects, listed), target);
        if (target is null)
        {
            ClearProjectDisplay();
        }
        else
        {
            if (target.Id != previousId)
            {
                ShowProjectContentPanel();
                refreshInspectorAnalysis = true;
            }

            DisplayProject(target);
            var keepScroll = preserveSelection || preserveSearch || preserveFilters || preserveListScroll;
            if (keepScroll || target.Id == previousId)
            {
                // Rebuilt rows are laid out first, so the old offset still fits the new extent.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ProjectFilesScrollViewer.ScrollToVerticalOffset(
                    keepScroll ? scrollOffset : Math.Min(scrollOffset, ProjectFilesScrollViewer.ScrollableHeight)));
            }
            else
            {
                ProjectFilesScrollViewer.ScrollToTop();
            }
        }

        if (refreshRuntime && projectLaunchStates.Count > 0)
        {
            // The status poll picks up a changed or relinked open file on its next tick.
            openFileStatusTimer.Start();
        }

        if (refreshInspectorAnalysis)
        {
            RefreshInspectorTarget();
        }

        if (triggerMetadataRefresh)
        {
            _ = RefreshProjectsAsync(showProjectInspector: false);
        }
    }

    /// <summary>
    /// The sidebar's selection handler leaves global search and rebuilds the inspector, which
    /// belongs to the user's own picks, so a rebuild replaces the list and reselects without it.
    /// </summary>
    private void SelectSidebarProjectQuietly(Action changeList, PreviewProject? project)
    {
        ProjectList.SelectionChanged -= ProjectList_SelectionChanged;
        try
        {
            changeList();
            if (currentSection == NavigationSection.Projects)
            {
                ProjectList.SelectedItem = project;
            }
        }
        finally
        {
            ProjectList.SelectionChanged += ProjectList_SelectionChanged;
        }

        UpdateActiveProjectConnector();
    }

    private async Task PersistProjectsAsync()
    {
        try
        {
            await runtime.Projects.SaveAsync(projectDocument);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SetMainToolbarStatus($"Could not save projects: {exception.Message}", true);
        }
    }

    /// <summary>
    /// Files are shown in the project's sort order. A group is placed where its first member
    /// sorts, followed by its members; groups without files come last so they can still be filled
    /// by dragging.
    /// </summary>
    private PreviewProject ToPreviewProject(ProjectGroup project)
    {
        var sorted = ProjectSorting.Sort(project);
        var groups = project.FileGroups.ToDictionary(group => group.Id);
        var rows = new List<PreviewFile>();
        var placed = new HashSet<Guid>();
        foreach (var file in sorted)
        {
            if (file.ManualGroupId is not { } groupId || !groups.TryGetValue(groupId, out var group))
            {
                rows.Add(ToPreviewFile(file, project.PreferredBlenderVersion));
            }
            else if (placed.Add(groupId))
            {
                AddGroupRows(rows, project, group, sorted);
            }
        }

        foreach (var group in project.FileGroups.Where(group => !placed.Contains(group.Id)))
        {
            AddGroupRows(rows, project, group, sorted);
        }

        var count = project.Files.Count;
        return new PreviewProject(
            project.Name,
            $"{count} {(count == 1 ? "file" : "files")}  |  Edited {FormatDate(project.LatestEditUtc)}",
            project.FolderPath,
            rows)
        {
            Id = project.Id,
            CustomInitials = project.CustomInitials
        };
    }

    /// <summary>
    /// The header row takes the group's Id, so it is found by Id and its members by
    /// ManualGroupId. Members of a collapsed group are built but hidden.
    /// </summary>
    private void AddGroupRows(List<PreviewFile> rows, ProjectGroup project, ProjectFileGroup group, IReadOnlyList<ProjectFileEntry> sorted)
    {
        var members = sorted.Where(file => file.ManualGroupId == group.Id)
            .Select(file => ToPreviewFile(file, project.PreferredBlenderVersion))
            .ToList();
        var versions = members.Select(member => member.Version).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var latest = members.OrderByDescending(member => member.ModifiedAt).FirstOrDefault();
        rows.Add(new PreviewFile(
            group.Name,
            string.Empty,
            latest?.ModifiedDate ?? FormatDate(group.CreatedUtc),
            latest?.ModifiedTime ?? string.Empty,
            versions.Count == 1 ? versions[0] : versions.Count == 0 ? string.Empty : "Mixed",
            group.IsExpanded ? "Expanded" : "Collapsed",
            "#C78A5C",
            string.Empty,
            false,
            FavoriteBrush(sorted.Any(file => file.ManualGroupId == group.Id && file.IsFavorite)),
            "#E6E6E6") with
        {
            Id = group.Id,
            Remark = group.Remark,
            ManualGroupId = group.Id,
            IsManualGroupHeader = true,
            IsManualGroupExpanded = group.IsExpanded,
            IsIncrementalGroupHeader = group.IsIncrementalGroup,
            ManualGroupFileCount = members.Count,
            HasGroupTopSpacing = rows.Count > 0
        });
        rows.AddRange(members.Select((member, index) => member with
        {
            ManualGroupId = group.Id,
            IsManualGroupExpanded = group.IsExpanded,
            IsManualGroupVisible = group.IsExpanded,
            IsFirstManualGroupMember = index == 0,
            IsLastManualGroupMember = index == members.Count - 1
        }));
    }

    /// <summary>
    /// Re-reads every registered file from disk against the known installs, then rebuilds the
    /// list. showProjectInspector then shows the selected project in the inspector.
    /// </summary>
    private async Task RefreshProjectsAsync(bool showProjectInspector = true)
    {
        SetMainToolbarStatus("Refreshing projects...");
        try
        {
            var installs = await GetInstalledBlenderBuildsAsync();
            cachedReleases ??= await runtime.Catalog.LoadCachedAsync();
            await runtime.Projects.RefreshAsync(projectDocument, installs, cachedReleases);
            ReloadProjects(preserveListScroll: true);
            if (showProjectInspector && FindSelectedProjectGroup() is { } project)
            {
                ShowProjectInspector(project, false);
            }

            SetMainToolbarStatus(string.Empty);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SetMainToolbarStatus($"Could not refresh projects: {exception.Message}", true);
        }
    }

    private void RefreshProjects(bool showProjectInspector = true) => _ = RefreshProjectsAsync(showProjectInspector);

    /// <summary>
    /// Re-reads one project's files from disk, including saves that appeared beside them.
    /// </summary>
    private async Task RefreshProjectFilesAsync(ProjectGroup project)
    {
        SetMainToolbarStatus($"Refreshing {project.Name}...");
        try
        {
            var installs = await GetInstalledBlenderBuildsAsync();
            cachedReleases ??= await runtime.Catalog.LoadCachedAsync();
            await runtime.Projects.RefreshProjectAsync(projectDocument, project.Id, installs, cachedReleases);
            await EnrichExactVersionsAsync(project.Files, installs);
            ReloadProjects(project.Id, preserveSelection: true);
            SetMainToolbarStatus($"Refreshed {project.Name}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or KeyNotFoundException)
        {
            SetMainToolbarStatus($"Could not refresh {project.Name}: {exception.Message}", true);
        }
    }

    /// <summary>
    /// Redraws one project from the document without touching the disk, so launch states and
    /// edits show at once. The inspector is left as it is.
    /// </summary>
    private void RefreshProjectFiles(PreviewProject? project)
    {
        var group = project is null ? null : projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == project.Id);
        var index = group is null ? -1 : allProjects.FindIndex(candidate => candidate.Id == group.Id);
        if (group is null || index < 0)
        {
            return;
        }

        var updated = ToPreviewProject(group);
        var listed = Projects.ToList().FindIndex(candidate => candidate.Id == group.Id);
        allProjects[index] = updated;
        var selected = selectedProject?.Id == group.Id;
        if (selected)
        {
            selectedProject = updated;
        }

        if (listed >= 0)
        {
            SelectSidebarProjectQuietly(() => Projects[listed] = updated, selectedProject);
        }

        if (selected)
        {
            DisplayProject(updated);
        }
    }

    /// <summary>
    /// Saves edits made on the rows of the selected project, then redraws them.
    /// </summary>
    private async Task RefreshProjectPreviewAsync()
    {
        await runtime.Projects.SaveAsync(projectDocument);
        RefreshProjectFiles(selectedProject);
    }

    private void ShowProjectContentPanel()
    {
        ProjectContentPanel.Visibility = Visibility.Visible;
        if (CreateFilePanel.Visibility == Visibility.Visible)
        {
            CloseCreateFilePanel();
        }
    }

    private void SetMainToolbarStatus(string text, bool isError = false)
    {
        SetLiveRegionText(MainToolbarStatus, text);
        MainToolbarStatus.Foreground = isError ? ToolbarErrorBrush : ToolbarStatusBrush;
    }

    /// <summary>
    /// One notification is shown at a time; a newer one replaces it. The action names what the
    /// notification's button does when clicked.
    /// </summary>
    private void ShowNotification(string title, string message, string actionText, string actionDescription, NotificationAction action)
    {
        notificationAction = action;
        UpdateNotificationTitle.Text = title;
        SetLiveRegionText(UpdateNotificationMessage, message);
        if (UpdateNotificationAction.Content is TextBlock label)
        {
            label.Text = actionText;
        }
        else
        {
            UpdateNotificationAction.Content = actionText;
        }

        UpdateNotificationAction.ToolTip = actionDescription;
        AutomationProperties.SetName(UpdateNotificationAction, actionDescription);
        UpdateNotification.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A dismissed incremental-save notice is forgotten, and a dismissed update progress notice
    /// stays hidden until the update finishes.
    /// </summary>
    private void DismissNotification()
    {
        UpdateNotification.Visibility = Visibility.Collapsed;
        if (notificationAction == NotificationAction.IncrementalFile)
        {
            pendingIncrementalNotice = null;
        }

        if (appUpdateInProgress)
        {
            appUpdateProgressDismissed = true;
        }

        notificationAction = NotificationAction.None;
    }

    private void CreateBlankProject_Click(object sender, RoutedEventArgs e)
    {
        ProjectAddMenu.Visibility = Visibility.Collapsed;
        if (!EnsurePlanAllowsNewProject())
        {
            return;
        }

        ShowProjectNameDialog(PendingProjectAction.CreateBlank, "New project",
            "Name the project. Blender files can be added to it afterwards.", string.Empty, "Create");
    }

    private void AddFolderProject_Click(object sender, RoutedEventArgs e)
    {
        ProjectAddMenu.Visibility = Visibility.Collapsed;
        if (!EnsurePlanAllowsNewProject()
            || ChooseSettingsFolder("Open a folder as a project", null) is not { } folder)
        {
            return;
        }

        ShowProjectNameDialog(PendingProjectAction.ImportFolder, "Open folder as project",
            "Every .blend file in this folder and its subfolders is added.",
            Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), "Create", folderPath: folder);
    }

    private async void RefreshProjects_Click(object sender, RoutedEventArgs e)
    {
        ProjectAddMenu.Visibility = Visibility.Collapsed;
        // A rescan also picks up Blender versions installed since the last one.
        installedBlenderBuilds = null;
        await RefreshProjectsAsync(showProjectInspector: false);
    }

    private async void RefreshProjectFiles_Click(object sender, RoutedEventArgs e)
    {
        if (FindSelectedProjectGroup() is { } project)
        {
            await RefreshProjectFilesAsync(project);
        }
    }

    /// <summary>
    /// Runs the action the name dialog was opened for. A failure is shown in the dialog, which
    /// stays open so the name can be corrected.
    /// </summary>
    private async void ConfirmProjectName_Click(object sender, RoutedEventArgs e)
    {
        var action = pendingProjectAction;
        if (action is PendingProjectAction.None or PendingProjectAction.OpenPlanSettings)
        {
            CloseProjectNameDialog();
            if (action == PendingProjectAction.OpenPlanSettings)
            {
                OpenPlanSettings();
            }

            return;
        }

        var name = ProjectNameInput.Text.Trim();
        // Empty initials let the project derive them from its name.
        var initials = ProjectInitialsAutoToggle.IsChecked == true ? string.Empty : ProjectInitialsInput.Text;
        if (name.Length == 0)
        {
            SetLiveRegionText(ProjectNameError, "Enter a name.");
            return;
        }

        if (action is (PendingProjectAction.CreateBlank or PendingProjectAction.ImportFolder or PendingProjectAction.RenameProject)
            && projectDocument.Projects.Any(project => project.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && (action != PendingProjectAction.RenameProject || project.Id != selectedProject?.Id)))
        {
            SetLiveRegionText(ProjectNameError, "A project with this name already exists.");
            return;
        }

        var project = FindSelectedProjectGroup();
        var fileId = activeFileMenuId;
        var groupId = activeFileGroupMenuId;
        var groupFileIds = pendingGroupFileIds;
        ConfirmProjectNameButton.IsEnabled = false;
        ProjectNameInput.IsEnabled = false;
        try
        {
            Guid? reloadId = project?.Id;
            string status;
            switch (action)
            {
                case PendingProjectAction.CreateBlank:
                    reloadId = (await runtime.Projects.AddProjectAsync(projectDocument, name, initials)).Id;
                    status = $"Created {name}";
                    break;
                case PendingProjectAction.ImportFolder when pendingFolderPath is { } folder:
                    SetLiveRegionText(ProjectNameError, "Reading Blender files...");
                    var installs = await GetInstalledBlenderBuildsAsync();
                    cachedReleases ??= await runtime.Catalog.LoadCachedAsync();
                    var imported = await runtime.Projects.ImportFolderAsync(projectDocument, name, folder, installs, cachedReleases, initials);
                    reloadId = imported.Id;
                    status = $"Created {name} with {imported.Files.Count} {(imported.Files.Count == 1 ? "file" : "files")}";
                    break;
                case PendingProjectAction.RenameProject when project is not null:
                    await runtime.Projects.RenameProjectAsync(projectDocument, project.Id, name, initials);
                    status = $"Renamed project to {name}";
                    break;
                case PendingProjectAction.RenameFile when project?.Files.FirstOrDefault(file => file.Id == fileId) is { } file:
                    await RenameFileAsync(project, file, name);
                    status = $"Renamed file to {file.Name}";
                    break;
                case PendingProjectAction.RenameFileGroup when project is not null && groupId is { } renamedGroupId:
                    await runtime.Projects.RenameFileGroupAsync(projectDocument, project.Id, renamedGroupId, name);
                    status = $"Renamed group to {name}";
                    break;
                case PendingProjectAction.CreateFileGroup or PendingProjectAction.GroupSelectedFiles when project is not null:
                    await runtime.Projects.CreateFileGroupAsync(projectDocument, project.Id, name,
                        action == PendingProjectAction.GroupSelectedFiles ? groupFileIds : null);
                    status = action == PendingProjectAction.GroupSelectedFiles
                        ? $"Grouped {groupFileIds.Count} files as {name}"
                        : $"Created group {name}";
                    break;
                default:
                    // The project or file the dialog was opened for has gone.
                    CloseProjectNameDialog();
                    return;
            }

            CloseProjectNameDialog();
            if (action is PendingProjectAction.CreateBlank or PendingProjectAction.ImportFolder)
            {
                // A filter could otherwise hide the new project from the selection.
                ProjectSearch.Text = string.Empty;
            }

            ReloadProjects(reloadId, preserveSelection: action is not (PendingProjectAction.CreateBlank or PendingProjectAction.ImportFolder));
            SetMainToolbarStatus(status);
        }
        catch (ProjectLimitReachedException)
        {
            CloseProjectNameDialog();
            ShowProjectLimitMessage();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
            or InvalidOperationException or ArgumentException or KeyNotFoundException)
        {
            SetLiveRegionText(ProjectNameError, exception.Message);
        }
        finally
        {
            ConfirmProjectNameButton.IsEnabled = true;
            ProjectNameInput.IsEnabled = ProjectNameField.Visibility == Visibility.Visible;
        }
    }
}
