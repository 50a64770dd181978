/*
 * Handles three concerns of the main window: registering incremental saves and refreshed files
 * reported by file tracking, toggling favourites for projects, files and Blender versions, and
 * showing and navigating the in-window action menus. The favourite and save handlers all change
 * the in-memory projectDocument or appSettings first. They then persist through
 * runtime.Projects.UpdateFileAsync or SaveSettingsAsync, and finally call ReloadProjects and
 * RefreshFavoritesView so the views read the new state. The menu handlers share activeFileMenuId,
 * activeFileMenuRoot and selectedFileIds, which decide which file or files a menu command acts on.
 */
using System.Windows.Shell;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using BlendDock.Core.Models;
using System.Windows.Threading;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Projects;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace BlendDock.App;

public partial class MainWindow
{
    /// <summary>
    /// Registers a newly detected incremental save as a project file and moves the "open" launch
    /// state from the previous file to the new one.
    /// </summary>
    private async Task AddIncrementalSaveAsync(IncrementalSaveDetectedEventArgs detected)
    {
        // The gate serialises detections, so the check for an existing entry and the add that
        // follows cannot interleave and add the same path twice.
        await incrementalSaveGate.WaitAsync();
        try
        {
            // The setting is read after the wait, so a detection queued before tracking was
            // switched off is still dropped.
            if (!appSettings.TrackIncrementalSaves)
            {
                return;
            }

            var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == detected.ProjectId);
            if (project is null)
            {
                return;
            }

            var installs = await GetInstalledBlenderBuildsAsync();
            // Cached releases are loaded once and kept in the field for later calls; they are
            // passed to AddFileAsync together with the installed builds.
            cachedReleases ??= await runtime.Catalog.LoadCachedAsync();
            // The path match ignores case, so a repeated detection of the same file reuses its
            // entry instead of adding a second one.
            var existing = project.Files.FirstOrDefault(file =>
                string.Equals(file.FilePath, detected.FilePath, StringComparison.OrdinalIgnoreCase));
            var added = existing ?? await runtime.Projects.AddFileAsync(
                projectDocument,
                project.Id,
                detected.FilePath,
                installs,
                cachedReleases);
            // Reconciliation returns true only when it changed the project, and only then is the
            // registry written.
            if (ProjectRegistryService.ReconcileIncrementalFamilies(project, added.Id))
            {
                await runtime.Projects.UpdateFileAsync(projectDocument);
            }

            // When the detection carries a launch, that launch is pointed at the new path so later
            // status checks follow the new file.
            if (detected.Launch is { } launch)
            {
                await runtime.Launcher.UpdateOpenFilePathAsync(launch, detected.FilePath);
            }

            // The previous file's launch state is removed and the new file is marked open; the
            // timer then keeps polling open-file status.
            var oldEntry = project.Files.FirstOrDefault(file =>
                string.Equals(file.FilePath, detected.PreviousFilePath, StringComparison.OrdinalIgnoreCase));
            if (oldEntry is not null)
            {
                projectLaunchStates.Remove(oldEntry.Id);
            }
            projectLaunchStates[added.Id] = ProjectLaunchState.Open;
            openFileStatusTimer.Start();

            // Reload keeps the currently selected project when one exists, otherwise it selects
            // the project that received the save.
            ReloadProjects(selectedProject?.Id ?? project.Id, true);
            SetMainToolbarStatus(string.Empty, false);
            QueueIncrementalNotification(project.Id, added.Id, added.Name);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            // Only the listed exception types are reported in the toolbar; any other exception
            // propagates, and the gate is still released by the finally block.
            SetMainToolbarStatus(
                $"Could not add incremental save: {exception.Message}",
                true);
        }
        finally
        {
            incrementalSaveGate.Release();
        }
    }

    private async Task RefreshSavedFileAsync(TrackedBlendFileChangedEventArgs changed)
    {
        // Both paths pass through PathForCompare and are then compared ordinally, so any
        // normalisation comes from that helper.
        var project = projectDocument.Projects.FirstOrDefault(
            candidate => candidate.Id == changed.ProjectId);
        var file = project?.Files.FirstOrDefault(candidate => string.Equals(
            PathForCompare(candidate.FilePath), PathForCompare(changed.FilePath), StringComparison.Ordinal));
        // Events for a file or project that is no longer tracked are ignored.
        if (project is null || file is null)
        {
            return;
        }

        await runtime.Projects.RefreshFileAsync(
            projectDocument,
            project.Id,
            file.Id,
            await GetInstalledBlenderBuildsAsync(),
            cachedReleases);
        // The inspector is rebuilt only when the refreshed file is part of the current selection.
        if (selectedFileIds.Contains(file.Id))
        {
            RefreshInspectorTarget();
        }
    }

    private async void ToggleProjectFavorite_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the selected project's favourite flag, persists the registry, reloads with that
        // project selected and refreshes the favourites list.
        var project = FindSelectedProjectGroup();
        if (project is null)
        {
            return;
        }

        project.IsFavorite = !project.IsFavorite;
        await runtime.Projects.UpdateFileAsync(projectDocument);
        ReloadProjects(project.Id, true);
        RefreshFavoritesView();
    }

    private async void ToggleFileFavorite_Click(object sender, RoutedEventArgs e)
    {
        // Returns unless the clicked element is bound to a PreviewFile whose id exists in the
        // selected project group.
        if (sender is not FrameworkElement { DataContext: PreviewFile preview }
            || FindSelectedProjectGroup()?.Files.FirstOrDefault(file => file.Id == preview.Id) is not { } activeFile)
        {
            return;
        }
        // The new state is taken from the clicked file once and applied to every group member. For
        // example, if the clicked file is not a favourite and its sibling is, both end up as
        // favourites rather than each flipping.
        var updatedState = !activeFile.IsFavorite;
        var groupedIds = ExpandGroupMemberIds(activeFile.Id);
        foreach (var fileId in groupedIds)
        {
            // Each member is searched for across all projects, not only the selected one.
            var project = projectDocument.Projects.FirstOrDefault(candidate =>
                candidate.Files.Any(file => file.Id == fileId));
            var file = project?.Files.FirstOrDefault(item => item.Id == fileId);
            if (file is not null)
            {
                file.IsFavorite = updatedState;
            }
        }
        await runtime.Projects.UpdateFileAsync(projectDocument);
        ReloadProjects(preserveSelection: true);
        RefreshFavoritesView();
    }

    /// <summary>
    /// The file's id and those of the other members of its manual group, in registry order. An
    /// ungrouped or unknown file gives only its own id.
    /// </summary>
    private IReadOnlyList<Guid> ExpandGroupMemberIds(Guid fileId)
    {
        var project = projectDocument.Projects.FirstOrDefault(candidate =>
            candidate.Files.Any(file => file.Id == fileId));
        // First cannot miss here because the project was found by containing fileId; a null
        // project or a null ManualGroupId both fall back to the single id.
        if (project?.Files.First(file => file.Id == fileId).ManualGroupId is not { } groupId)
        {
            return [fileId];
        }

        return project.Files
            .Where(file => file.ManualGroupId == groupId)
            .Select(file => file.Id)
            .ToList();
    }

    private async void ToggleVersionFavorite_Click(object sender, RoutedEventArgs e)
    {
        // The version comes from an installed-build row or a download row, whichever the sender is
        // bound to; any other sender yields null and nothing happens.
        BlenderVersion? version = sender is FrameworkElement { DataContext: InstallItem install }
            ? install.Install.Version
            : (sender as FrameworkElement)?.DataContext is DownloadItem download
                ? download.Artifact.Version
                : null;
        if (version is null)
        {
            return;
        }

        await SetVersionFavoriteAsync(version.Value, !IsVersionFavorite(version.Value));
    }

    private async Task SetVersionFavoriteAsync(BlenderVersion version, bool favorite)
    {
        var value = version.ToString();
        // Removing every case-insensitive match before adding keeps at most one entry per version.
        // For example, "4.2.1" stored twice is removed both times, then added once if favourite is
        // true.
        appSettings.FavoriteBlenderVersions.RemoveAll(
            item => item.Equals(value, StringComparison.OrdinalIgnoreCase));
        if (favorite)
        {
            appSettings.FavoriteBlenderVersions.Add(value);
        }

        // Settings are saved before the rows are updated, so a failed save throws before any brush
        // changes.
        await SaveSettingsAsync();
        // One brush string marks favourites and the other marks non-favourites on matching rows.
        var brush = favorite ? "#A85F2A" : "#858585";
        for (var index = 0; index < allInstallItems.Count; index++)
        {
            if (allInstallItems[index].Install.Version == version)
            {
                // Rows are replaced with a `with` copy rather than changed in place, and the
                // filters are reapplied afterwards so the visible lists pick up the new copies.
                allInstallItems[index] = allInstallItems[index] with
                {
                    FavoriteBrush = brush
                };
            }
        }

        for (var index = 0; index < allDownloadItems.Count; index++)
        {
            if (allDownloadItems[index].Artifact.Version == version)
            {
                allDownloadItems[index] = allDownloadItems[index] with
                {
                    FavoriteBrush = brush
                };
            }
        }

        ApplyInstallFilter();
        ApplyDownloadFilter();
        RefreshFavoritesView();
    }

    private bool IsVersionFavorite(BlenderVersion version)
    {
        // Matches the same ToString form, ignoring case, that SetVersionFavoriteAsync stores.
        return appSettings.FavoriteBlenderVersions.Contains(
            version.ToString(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects favourite projects, favourite files from every project and stored favourite
    /// versions into one list sorted by kind, then by name ignoring case.
    /// </summary>
    private List<FavoriteItem> BuildFavoriteItems()
    {
        var items = new List<FavoriteItem>();
        items.AddRange(projectDocument.Projects
            .Where(project => project.IsFavorite)
            .Select(project => FavoriteItem.Project(project.Id, project.Name, project.FolderPath)));

        foreach (var project in projectDocument.Projects)
        {
            items.AddRange(project.Files
                .Where(file => file.IsFavorite)
                .Select(new FavoriteFileFactory { project = project }.CreateFavorite));
        }

        // Stored strings that BlenderVersion.TryParse rejects are skipped rather than failing the
        // whole list.
        items.AddRange(appSettings.FavoriteBlenderVersions
            .Select(item => BlenderVersion.TryParse(item, out var version) ? (BlenderVersion?)version : null)
            .Where(item => item is not null)
            .Select(CreateBlenderFavorite));

        return items
            .OrderBy(item => item.Kind)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void RefreshFavoritesView()
    {
        // Does nothing unless the Favorites section is showing; other sections rebuild their own
        // lists.
        if (currentSection != NavigationSection.Favorites)
        {
            return;
        }

        RefreshSidebarCategories();
        ApplyFavoriteFilter();
        RefreshInspectorTarget();
    }

    /// <summary>
    /// Removes one item from favourites, depending on its kind.
    /// </summary>
    private async void ToggleFavoriteItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FavoriteItem item })
        {
            return;
        }

        switch (item.Kind)
        {
            case FavoriteKind.Project:
                var project = projectDocument.Projects.FirstOrDefault(candidate =>
                    candidate.Id == item.ProjectId);
                // A project or file that no longer exists is skipped, but the registry is still
                // saved and reloaded.
                if (project is not null)
                {
                    project.IsFavorite = false;
                }
                await runtime.Projects.UpdateFileAsync(projectDocument);
                ReloadProjects(preserveSelection: true);
                break;
            case FavoriteKind.File:
                var file = projectDocument.Projects.SelectMany(project => project.Files)
                    .FirstOrDefault(file => file.Id == item.FileId);
                if (file is not null)
                {
                    file.IsFavorite = false;
                }
                await runtime.Projects.UpdateFileAsync(projectDocument);
                ReloadProjects(preserveSelection: true);
                break;
            case FavoriteKind.Version:
                if (item.Version is { } version)
                {
                    await SetVersionFavoriteAsync(version, false);
                    // Returns early because SetVersionFavoriteAsync already refreshes the
                    // favourites view.
                    return;
                }
                break;
        }
        RefreshFavoritesView();
    }

    private void FavoriteAction_Click(object sender, RoutedEventArgs e) => FavoriteItem_OnClick(sender, e);

    /// <summary>
    /// Shows one of the four menu panels inside ActionMenu and collapses the others. A null content
    /// collapses all four, and a cursorPoint switches from anchor placement to placement at the
    /// cursor.
    /// </summary>
    private void ShowActionMenu(
        FrameworkElement? content,
        FrameworkElement anchor,
        Point? cursorPoint = null)
    {
        MainAddMenu.Visibility = Visibility.Collapsed;
        SidebarProjectMenu.Visibility = Visibility.Collapsed;

        foreach (var panel in new[]
        {
            FileMenuItems,
            FileContextMenuItems,
            FileGroupMenuItems,
            GroupMoveMenuItems
        })
        {
            panel.Visibility = ReferenceEquals(panel, content)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Only the two file menus record their root and cursor point; the group menus leave the
        // previous values.
        if (content is { } selectedContent
            && (ReferenceEquals(selectedContent, FileMenuItems)
                || ReferenceEquals(selectedContent, FileContextMenuItems)))
        {
            activeFileMenuRoot = selectedContent;
            activeActionMenuCursorPoint = cursorPoint;
        }

        // The margin is reset and the menu is measured with unlimited height so DesiredSize is
        // current before the placement maths uses it.
        ActionMenu.Margin = new Thickness();
        ActionMenu.Visibility = Visibility.Visible;
        ActionMenu.InvalidateMeasure();
        ActionMenu.Measure(new Size(ActionMenu.Width, double.PositiveInfinity));

        if (cursorPoint is { } menuPoint)
        {
            // A right-click menu should appear in the cursor's local area: below and
            // slightly to the right normally, flipping above or left at window edges.
            ActionMenu.HorizontalAlignment = HorizontalAlignment.Left;
            var desiredWidth = ActionMenu.DesiredSize.Width;
            var desiredHeight = ActionMenu.DesiredSize.Height;
            // Example: a panel 800 wide and a menu 200 wide give maxX 592. A click at X 700 fails
            // 702 <= 592, so x is 700 - 200 - 2 = 498, to the left of the cursor.
            var maxX = Math.Max(8, MainPanel.ActualWidth - desiredWidth - 8);
            var maxY = Math.Max(8, MainPanel.ActualHeight - desiredHeight - 8);
            var x = menuPoint.X + 2 <= maxX ? menuPoint.X + 2 : menuPoint.X - desiredWidth - 2;
            var y = menuPoint.Y + 2 <= maxY ? menuPoint.Y + 2 : menuPoint.Y - desiredHeight - 2;
            // Clamping keeps the menu at least 8 pixels inside the panel even when the flipped
            // position would go negative.
            x = Math.Clamp(x, 8, maxX);
            y = Math.Clamp(y, 8, maxY);
            ActionMenu.Margin = new Thickness(x, y, 0, 0);
        }
        else
        {
            // Anchored menus open 4 pixels below the anchor and are right-aligned with a 20-pixel
            // right margin.
            var point = anchor.TransformToAncestor(MainPanel)
                .Transform(new Point(0, anchor.ActualHeight + 4));
            ActionMenu.HorizontalAlignment = HorizontalAlignment.Right;
            // The top is capped so the menu ends 8 pixels above the panel bottom. For example, a
            // panel 600 high and a menu 300 high give a cap of 292, so an anchor point at 400
            // becomes 292.
            var y = Math.Min(
                point.Y,
                Math.Max(8, MainPanel.ActualHeight - ActionMenu.DesiredSize.Height - 8));
            ActionMenu.Margin = new Thickness(0, y, 20, 0);
        }

        ActionMenu.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100)));
        FocusFirstMenuItem(ActionMenu, anchor);
    }

    private void FocusFirstMenuItem(FrameworkElement menu, FrameworkElement anchor)
    {
        activeMenuAnchor = anchor;
        // Focus is queued on the dispatcher so it runs after this handler, once the newly shown
        // panels report IsVisible.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            FindVisualChildren<Button>(menu)
                .FirstOrDefault(button => button.IsVisible && button.IsEnabled)?.Focus();
        });
    }

    /// <summary>
    /// Moves focus between the enabled, visible menu buttons with Up, Down, Home and End, and wraps
    /// at both ends.
    /// </summary>
    private void InAppMenu_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not FrameworkElement menu || Keyboard.FocusedElement is not Button
            || e.Key is not (Key.Up or Key.Down or Key.Home or Key.End))
        {
            return;
        }

        var buttons = FindVisualChildren<Button>(menu)
            .Where(button => button.IsVisible && button.IsEnabled)
            .ToList();
        if (buttons.Count == 0)
        {
            return;
        }

        var current = buttons.FindIndex(button => button.IsKeyboardFocused);
        // With 4 buttons, Up from index 0 goes to 3 and Down from 3 goes to 0; when no button is
        // focused (index -1), Down picks 0 and Up picks 3.
        var target = e.Key switch
        {
            Key.Home => 0,
            Key.End => buttons.Count - 1,
            Key.Up => current <= 0 ? buttons.Count - 1 : current - 1,
            _ => current < 0 || current == buttons.Count - 1 ? 0 : current + 1
        };
        buttons[target].Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Walks the visual tree depth first, yielding each match before its descendants; it is lazy,
    /// so callers see the tree as it is when enumerated.
    /// </summary>
    internal static IEnumerable<T> FindVisualChildren<T>(DependencyObject root)
        where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
            {
                yield return typed;
            }
            foreach (var nested in FindVisualChildren<T>(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// The Preview handler runs before any child sees the click, so a click outside an open menu
    /// closes it.
    /// </summary>
    private void MainPanel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ActionMenu.Visibility == Visibility.Visible && !ActionMenu.IsMouseOver)
        {
            ActionMenu.Visibility = Visibility.Collapsed;
        }

        // Clicks on a menu's own toggle button are excluded, leaving that button's handler to
        // toggle the menu.
        if (MainAddMenu.Visibility == Visibility.Visible &&
            !MainAddMenu.IsMouseOver && !MainAddButton.IsMouseOver)
        {
            MainAddMenu.Visibility = Visibility.Collapsed;
        }

        if (GlobalSearchFilterMenu.Visibility == Visibility.Visible &&
            !GlobalSearchFilterMenu.IsMouseOver && !GlobalSearchFilterButton.IsMouseOver)
        {
            CloseGlobalSearchFilters(false);
        }
    }

    private void CloseMenu_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
    }

    private void RenameProjectMenu_Click(object sender, RoutedEventArgs e)
    {
        // All three menus are closed before the rename dialog opens, which is prefilled with the
        // current name and initials.
        ActionMenu.Visibility = Visibility.Collapsed;
        SidebarProjectMenu.Visibility = Visibility.Collapsed;
        MainAddMenu.Visibility = Visibility.Collapsed;
        if (selectedProject is null)
        {
            return;
        }

        ShowProjectNameDialog(
            PendingProjectAction.RenameProject,
            "Rename project",
            "Enter a new project name.",
            selectedProject.Name,
            "Rename",
            initialCustomInitials: selectedProject.CustomInitials);
    }

    private void OpenProjectFolderMenu_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        SidebarProjectMenu.Visibility = Visibility.Collapsed;
        MainAddMenu.Visibility = Visibility.Collapsed;
        var project = FindSelectedProjectGroup();
        if (project is not null)
        {
            OpenProjectFolder(project);
        }
    }

    private void OpenProjectFolder(ProjectGroup? project)
    {
        // Falls back to the folder of the first file when the project has no folder path; with
        // neither, OpenFolder receives null.
        var folder = project?.FolderPath
            ?? project?.Files.Select(file => Path.GetDirectoryName(file.FilePath)).FirstOrDefault();
        OpenFolder(folder, "Project folder is unavailable.");
    }

    private async void RescanExactVersionMenu_Click(object sender, RoutedEventArgs e)
    {
        // With no menu file, it returns without closing the menu.
        if (activeFileMenuId is null)
        {
            return;
        }
        ActionMenu.Visibility = Visibility.Collapsed;
        try
        {
            SetMainToolbarStatus("Scanning Blender builds...");
            // A fresh discovery finds builds installed since the last one; the file is then read
            // again and its build hash looked up, so an exact version can be settled.
            installedBlenderBuilds = null;
            var installs = await GetInstalledBlenderBuildsAsync();
            // The file is looked up only in the selected project group; when it is gone, the scan
            // still completes and the status still reports the build count.
            if (FindSelectedProjectGroup() is { } project
                && project.Files.FirstOrDefault(file => file.Id == activeFileMenuId) is { } file)
            {
                await runtime.Projects.RefreshFileAsync(projectDocument, project.Id, file.Id, installs, cachedReleases);
                await EnrichExactVersionsAsync([file], installs);
                ReloadProjects(project.Id, preserveSelection: true);
            }
            SetMainToolbarStatus($"Blender scan complete. {installs.Count} builds found.");
        }
        catch (Exception exception)
        {
            // Any exception from the scan or refresh is caught here and shown in the toolbar.
            SetMainToolbarStatus($"Blender scan failed: {exception.Message}", true);
        }
    }

    private void RenameFileMenu_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        var project = FindSelectedProjectGroup();
        // Like the other file-menu commands, this looks for activeFileMenuId only in the selected
        // project group.
        var file = project?.Files.FirstOrDefault(candidate => candidate.Id == activeFileMenuId);
        if (file is null)
        {
            return;
        }

        ShowProjectNameDialog(
            PendingProjectAction.RenameFile,
            "Rename Blender file",
            "The file will be renamed on disk and in this project.",
            file.Name,
            "Rename");
    }

    private void ShowFileInFolderMenu_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        var project = FindSelectedProjectGroup();
        var file = project?.Files.FirstOrDefault(candidate => candidate.Id == activeFileMenuId);
        if (file is not null)
        {
            RevealFileInFolder(file);
        }
    }

    private void RevealFileInFolder(ProjectFileEntry file)
        => RevealPathInFolder(file.FilePath, "File folder is unavailable.", SetMainToolbarStatus);

    /// <summary>
    /// Opens Explorer with the file selected when the file exists, otherwise opens its parent
    /// folder.
    /// </summary>
    private static void RevealPathInFolder(
        string path,
        string unavailableMessage,
        Action<string, bool> reportError)
    {
        try
        {
            var start = new ProcessStartInfo("explorer.exe") { UseShellExecute = true };
            if (File.Exists(path))
            {
                start.ArgumentList.Add("/select,");
                start.ArgumentList.Add(path);
            }
            else
            {
                var fallback = Path.GetDirectoryName(path);
                // A missing parent throws DirectoryNotFoundException, which is an IOException, so
                // the catch below reports unavailableMessage through reportError.
                if (string.IsNullOrWhiteSpace(fallback) || !Directory.Exists(fallback))
                {
                    throw new DirectoryNotFoundException(unavailableMessage);
                }
                start.ArgumentList.Add(fallback);
            }
            Process.Start(start);
        }
        catch (Exception exception) when (exception is Win32Exception or IOException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            reportError(exception.Message, true);
        }
    }

    /// <summary>
    /// RelinkMissingFile_Click asks for the moved file, relinks it against the installed builds and
    /// reports a failure.
    /// </summary>
    private void RelinkMissingFileMenu_Click(object sender, RoutedEventArgs e) => RelinkMissingFile_Click(sender, e);

    /// <summary>
    /// When the right-clicked file is part of the current selection, a command acts on the whole
    /// selection; otherwise it acts only on that file. With no menu file the list is empty.
    /// </summary>
    private IReadOnlyList<Guid> GetMenuFileIds()
    {
        if (activeFileMenuId is not { } activeId)
        {
            return [];
        }

        return selectedFileIds.Contains(activeId) ? [.. selectedFileIds] : [activeId];
    }
}
