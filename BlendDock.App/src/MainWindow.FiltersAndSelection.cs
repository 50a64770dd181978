/*
 * Runs search filtering and selection for the window's panels: the project list (or category list
 * outside Projects), the selected project's file panel, and the Installs, Downloads and Favorites
 * panels. Search handlers rebuild the bound collections from source data (selectedProject.Files,
 * allProjects, BuildCategories) and keep the earlier selection when it survives the filter.
 * Selection in the three secondary panels is held as one string key per section; entries are
 * replaced by record copies with IsSelected recomputed, and the inspector is refreshed afterwards.
 * A preview mouse-down on the root grid closes floating menus clicked outside and clears file or
 * panel selection on blank space. It also places the project-add and install-settings menus and
 * adds user-chosen folders to the saved Blender scan roots.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BlendDock.Core.Models;
using BlendDock.Core.Search;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Downloads;
using System.IO;
using System.Net.Http;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resets the project pane to its empty state: no selected project, no files, no sort
    /// indicator, add and refresh disabled, and the active-project highlight visuals hidden.
    /// RefreshInspectorTarget runs last so the inspector sees the already-cleared state.
    /// </summary>
    private void ClearProjectDisplay()
    {
        selectedProject = null;
        SelectedProjectName.Text = "No projects";
        SelectedProjectPath.Text = string.Empty;
        ProjectFileCount.Text = "0 files";
        SelectedProjectFavoriteIcon.Fill = new SolidColorBrush(Color.FromRgb(0x85, 0x85, 0x85));
        Files.Clear();
        UpdateProjectSortIndicators(null, null);
        MainAddButton.IsEnabled = false;
        MainRefreshButton.IsEnabled = false;
        ActiveProjectDividerMask.Visibility = Visibility.Collapsed;
        ActiveProjectGlow.Visibility = Visibility.Collapsed;
        ActiveProjectConnector.Visibility = Visibility.Collapsed;
        RefreshInspectorTarget();
    }

    private void FileSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFileFilter();
    }

    /// <summary>
    /// The continuation stays on the UI thread (ConfigureAwait(true)) because the awaited work
    /// touches controls.
    /// </summary>
    private async void FileSearchClearButton_Click(object sender, RoutedEventArgs e)
    {
        await ClearFileSearchAndRestoreSelectionAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Filters the file panel by name.
    /// File-name matches reveal their containing manual group; group-name matches reveal all of the group's files.
    /// </summary>
    private void ApplyFileFilter()
    {
        // With no project there is nothing to filter, so the panel is just emptied.
        if (selectedProject == null)
        {
            Files.Clear();
            return;
        }

        var query = FileSearch.Text.Trim();
        // An empty query restores the normal view: every header plus only the files flagged
        // IsManualGroupVisible, with IsSelected taken from selectedFileIds for each file.
        if (query.Length == 0)
        {
            ReplaceProjectFiles(
                selectedProject.Files
                    .Where(file => file.IsManualGroupHeader || file.IsManualGroupVisible)
                    .Select(file => file.IsManualGroupHeader
                        ? file
                        : file with { IsSelected = selectedFileIds.Contains(file.Id) }));
            return;
        }

        // Ids of non-header files whose own name matches the query.
        var directMatches = selectedProject.Files
            .Where(file => !file.IsManualGroupHeader && BlendDock.Core.Search.ProjectSearch.MatchesFileName(file.Name, query))
            .Select(file => file.Id)
            .ToHashSet();
        // Group ids whose header name matches; this relies on every header carrying a
        // ManualGroupId.
        var groupNameMatches = selectedProject.Files
            .Where(file => file.IsManualGroupHeader && BlendDock.Core.Search.ProjectSearch.MatchesFileName(file.Name, query))
            .Select(file => file.ManualGroupId!.Value)
            .ToHashSet();

        // Per group, the member files that match directly or sit in a name-matched group, kept in
        // project order. Example: header "Renders" (group 7) matches "rend", so all of group 7's
        // files are kept; in group 3 only "rend_a.blend" matches, so group 3 keeps just that file.
        var groupMembers = selectedProject.Files
            .Where(file => !file.IsManualGroupHeader
                && file.ManualGroupId is { } groupId
                && (directMatches.Contains(file.Id) || groupNameMatches.Contains(groupId)))
            .GroupBy(file => file.ManualGroupId!.Value)
            .ToDictionary(group => group.Key, group => group.ToList());
        // A matching header whose group has no files still gets an empty entry, so it is shown
        // with a count of 0.
        foreach (var groupId in groupNameMatches)
        {
            groupMembers.TryAdd(groupId, []);
        }

        // Walking the project's files in their original order keeps each header ahead of its
        // members.
        var results = new List<PreviewFile>();
        foreach (var file in selectedProject.Files)
        {
            if (file.IsManualGroupHeader)
            {
                if (file.ManualGroupId is { } groupId &&
                    groupMembers.TryGetValue(groupId, out var members))
                {
                    // Matching headers are forced expanded and visible and show the filtered
                    // member count. HasGroupTopSpacing is false only when the header is the first
                    // result, so the list gets no leading gap.
                    results.Add(file with
                    {
                        IsManualGroupExpanded = true,
                        IsManualGroupVisible = true,
                        ManualGroupFileCount = members.Count,
                        Status = "Search results",
                        HasGroupTopSpacing = results.Count > 0
                    });
                }

                continue;
            }

            // Files outside any group appear only on a direct name match.
            if (!file.ManualGroupId.HasValue)
            {
                if (directMatches.Contains(file.Id))
                {
                    results.Add(file with { IsSelected = selectedFileIds.Contains(file.Id) });
                }

                continue;
            }

            if (groupMembers.TryGetValue(file.ManualGroupId.Value, out var matchingMembers))
            {
                // The file's position among its group's kept members sets the first/last flags, so
                // the group outline wraps the filtered subset. With 3 kept members, index 0 is
                // first and index 2 is last; a single kept member is both.
                var index = matchingMembers.FindIndex(member => member.Id == file.Id);
                if (index >= 0)
                {
                    results.Add(file with
                    {
                        IsManualGroupExpanded = true,
                        IsManualGroupVisible = true,
                        IsFirstManualGroupMember = index == 0,
                        IsLastManualGroupMember = index == matchingMembers.Count - 1,
                        IsSelected = selectedFileIds.Contains(file.Id)
                    });
                }
            }
        }

        ReplaceProjectFiles(results);
    }

    /// <summary>
    /// Outside the Projects section, the same box filters the category list by name,
    /// case-insensitively.
    /// </summary>
    private void ProjectSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = ProjectSearch.Text.Trim();
        if (currentSection != NavigationSection.Projects)
        {
            // The selected category key is read before rebuilding, so that category stays selected
            // if it survives the filter; otherwise the first category is chosen, or none when the
            // list is empty.
            var selectedKey = GetSelectedCategoryKey(currentSection);
            var categories = BuildCategories(currentSection)
                .Where(category => query.Length == 0 || category.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();
            ProjectList.ItemsSource = categories;
            ProjectList.SelectedItem = categories.FirstOrDefault(category => category.Key == selectedKey) ?? categories.FirstOrDefault();
            return;
        }

        // An empty query uses allProjects itself; otherwise projects are matched by
        // case-insensitive substring on the name.
        var filteredProjects = string.IsNullOrEmpty(query)
            ? allProjects
            : allProjects.Where(project => project.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        // The selection is captured before Replace, so the comparison uses the project that was
        // selected before filtering.
        var previousProject = selectedProject;
        Replace(Projects, filteredProjects);

        // The earlier project is kept if it passes the filter, else the first match; with no match
        // the display is cleared.
        selectedProject = previousProject is not null && filteredProjects.Contains(previousProject)
            ? previousProject
            : filteredProjects.FirstOrDefault();
        ProjectList.SelectedItem = selectedProject;
        if (selectedProject is not null)
        {
            DisplayProject(selectedProject);
        }
        else
        {
            ClearProjectDisplay();
        }
    }

    private void InstallsSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyInstallFilter();
    }

    private void DownloadsSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyDownloadFilter();
    }

    private void FavoritesSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFavoriteFilter();
    }

    private async void InstallsSearchClearButton_Click(object sender, RoutedEventArgs e)
    {
        await ClearPanelSearchAndRestoreSelectionAsync(NavigationSection.Installs).ConfigureAwait(true);
    }

    private async void DownloadsSearchClearButton_Click(object sender, RoutedEventArgs e)
    {
        await ClearPanelSearchAndRestoreSelectionAsync(NavigationSection.Downloads).ConfigureAwait(true);
    }

    private async void FavoritesSearchClearButton_Click(object sender, RoutedEventArgs e)
    {
        await ClearPanelSearchAndRestoreSelectionAsync(NavigationSection.Favorites).ConfigureAwait(true);
    }

    /// <summary>
    /// Clears one panel's search box, then brings the earlier selected row back into view and gives
    /// it keyboard focus. A section without a search box, or a box that is already empty, leaves
    /// things as they are.
    /// </summary>
    private async Task ClearPanelSearchAndRestoreSelectionAsync(NavigationSection section)
    {
        var search = section switch
        {
            NavigationSection.Installs => InstallsSearch,
            NavigationSection.Downloads => DownloadsSearch,
            NavigationSection.Favorites => FavoritesSearch,
            _ => null
        };
        if (search is null || search.Text.Length == 0)
        {
            return;
        }

        // The key is read before Clear, because clearing raises TextChanged and re-filters the
        // panel.
        var selectedKey = GetSelectedSecondaryKey(section);
        search.Clear();
        // Loaded priority lets the re-filtered list lay out before its rows are looked up.
        await Dispatcher.InvokeAsync(() =>
        {
            GetSecondaryList(section)?.UpdateLayout();
            // Only Downloads is first scrolled to the selected item, so its row can then be found
            // in the visual tree.
            if (section == NavigationSection.Downloads &&
                selectedKey is not null &&
                DownloadItems.FirstOrDefault(item => item.SelectionKey == selectedKey) is { } selectedDownload)
            {
                DownloadsList.ScrollIntoView(selectedDownload);
                DownloadsList.UpdateLayout();
            }

            var row = FindSecondaryRow(section, selectedKey);
            var scrollViewer = GetSecondaryScrollViewer(section);
            // If the row or its scroll viewer can't be found, focus goes back to the search box
            // instead.
            if (row is null || scrollViewer is null)
            {
                search.Focus();
                Keyboard.Focus(search);
                return;
            }

            row.Focus();
            Keyboard.Focus(row);
            scrollViewer.UpdateLayout();
            CenterRowInScrollViewer(row, scrollViewer);
        }, DispatcherPriority.Loaded);

        // One layout pass can update the panel viewport and another can measure the selected row.
        await Dispatcher.InvokeAsync(() =>
        {
            var row = FindSecondaryRow(section, selectedKey);
            var scrollViewer = GetSecondaryScrollViewer(section);
            if (row is not null && scrollViewer is not null)
            {
                CenterRowInScrollViewer(row, scrollViewer);
            }
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Selects the clicked panel row and restores keyboard focus to it once pending input has been processed.
    /// </summary>
    private void SecondaryRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Ignores double-clicks, presses that IsInteractiveRowTarget reports as landing on an
        // interactive element inside the row, and rows whose data isn't an install, download or
        // favorite item.
        if (e.ClickCount != 1 ||
            sender is not Border row ||
            IsInteractiveRowTarget(e.OriginalSource as DependencyObject, row) ||
            GetSecondaryItemKey(row.DataContext) is not { } selectionKey)
        {
            return;
        }

        // Marking the press handled stops other handlers later on the route from acting on it.
        e.Handled = true;
        SetSecondarySelection(row.DataContext, selectionKey);
        // The row is looked up again by key after input is processed, because the selection change
        // replaces the collection entries and the sender Border may no longer be the displayed
        // row.
        Dispatcher.BeginInvoke(() =>
        {
            var selectedRow = FindSecondaryRow(currentSection, selectionKey);
            selectedRow?.Focus();
            if (selectedRow is not null)
            {
                Keyboard.Focus(selectedRow);
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Stores the key for the section matching the item's type. For any other item type no key
    /// changes, but the inspector is still refreshed.
    /// </summary>
    private void SetSecondarySelection(object? item, string selectionKey)
    {
        switch (item)
        {
            case InstallItem:
                selectedInstallKey = selectionKey;
                RefreshSecondarySelectionVisuals(NavigationSection.Installs);
                break;
            case DownloadItem:
                selectedDownloadKey = selectionKey;
                RefreshSecondarySelectionVisuals(NavigationSection.Downloads);
                break;
            case FavoriteItem:
                selectedFavoriteKey = selectionKey;
                RefreshSecondarySelectionVisuals(NavigationSection.Favorites);
                break;
        }

        RefreshInspectorTarget();
    }

    /// <summary>
    /// Sections without a secondary panel return early, so neither visuals nor inspector are
    /// refreshed for them.
    /// </summary>
    private void ClearSecondarySelection(NavigationSection section)
    {
        switch (section)
        {
            case NavigationSection.Installs:
                selectedInstallKey = null;
                break;
            case NavigationSection.Downloads:
                selectedDownloadKey = null;
                break;
            case NavigationSection.Favorites:
                selectedFavoriteKey = null;
                break;
            default:
                return;
        }

        RefreshSecondarySelectionVisuals(section);
        RefreshInspectorTarget();
    }

    /// <summary>
    /// Each entry is replaced by a copy whose IsSelected is true only where its key equals the
    /// stored key; with a null stored key, every entry that has a key is unselected.
    /// </summary>
    private void RefreshSecondarySelectionVisuals(NavigationSection section)
    {
        switch (section)
        {
            case NavigationSection.Installs:
                for (var index = 0; index < InstallItems.Count; index++)
                {
                    InstallItems[index] = InstallItems[index] with
                    {
                        IsSelected = InstallItems[index].SelectionKey == selectedInstallKey
                    };
                }

                break;
            case NavigationSection.Downloads:
                for (var index = 0; index < DownloadItems.Count; index++)
                {
                    DownloadItems[index] = DownloadItems[index] with
                    {
                        IsSelected = DownloadItems[index].SelectionKey == selectedDownloadKey
                    };
                }

                break;
            case NavigationSection.Favorites:
                for (var index = 0; index < FavoriteItems.Count; index++)
                {
                    FavoriteItems[index] = FavoriteItems[index] with
                    {
                        IsSelected = FavoriteItems[index].SelectionKey == selectedFavoriteKey
                    };
                }

                break;
        }
    }

    private string? GetSelectedSecondaryKey(NavigationSection section)
    {
        return section switch
        {
            NavigationSection.Installs => selectedInstallKey,
            NavigationSection.Downloads => selectedDownloadKey,
            NavigationSection.Favorites => selectedFavoriteKey,
            _ => null
        };
    }

    /// <summary>
    /// Returns null for anything that isn't a panel item; callers use this to tell blank space from
    /// a row.
    /// </summary>
    private static string? GetSecondaryItemKey(object? item)
    {
        return item switch
        {
            InstallItem install => install.SelectionKey,
            DownloadItem download => download.SelectionKey,
            FavoriteItem favorite => favorite.SelectionKey,
            _ => null
        };
    }

    /// <summary>
    /// Searches the section's list visual tree for a Border with the section's row name whose data
    /// carries the key. A null key, or a section with no list, gives null.
    /// </summary>
    private Border? FindSecondaryRow(NavigationSection section, string? selectionKey)
    {
        if (selectionKey is null)
        {
            return null;
        }

        var (root, rowName) = section switch
        {
            NavigationSection.Installs => ((DependencyObject)InstallsList, "InstallRow"),
            NavigationSection.Downloads => ((DependencyObject)DownloadsList, "DownloadRow"),
            NavigationSection.Favorites => ((DependencyObject)FavoritesList, "FavoriteRow"),
            _ => ((DependencyObject)null!, string.Empty)
        };

        return root is null
            ? null
            : FindVisualChildren<Border>(root).FirstOrDefault(row =>
                row.Name == rowName && GetSecondaryItemKey(row.DataContext) == selectionKey);
    }

    /// <summary>
    /// Downloads has no named scroll viewer, so the first ScrollViewer found inside its list is
    /// used.
    /// </summary>
    private ScrollViewer? GetSecondaryScrollViewer(NavigationSection section)
    {
        return section switch
        {
            NavigationSection.Installs => InstallsScrollViewer,
            NavigationSection.Downloads => FindVisualChildren<ScrollViewer>(DownloadsList).FirstOrDefault(),
            NavigationSection.Favorites => FavoritesScrollViewer,
            _ => null
        };
    }

    private FrameworkElement? GetSecondaryList(NavigationSection section)
    {
        return section switch
        {
            NavigationSection.Installs => InstallsList,
            NavigationSection.Downloads => DownloadsList,
            NavigationSection.Favorites => FavoritesList,
            _ => null
        };
    }

    /// <summary>
    /// One sidebar button acts by section: new-project menu, install settings menu, or a download
    /// reload. Any other section does nothing.
    /// </summary>
    private async void SidebarActionButton_Click(object sender, RoutedEventArgs e)
    {
        switch (currentSection)
        {
            case NavigationSection.Projects:
                NewProjectButton_Click(sender, e);
                break;
            case NavigationSection.Installs:
                ToggleInstallSettingsMenu();
                break;
            case NavigationSection.Downloads:
                // refresh reloads downloads for the currently requested version, not from
                // cached results.
                await LoadDownloadsPanelAsync(requestedDownloadVersion, refresh: true).ConfigureAwait(true);
                break;
        }
    }

    /// <summary>
    /// Toggles the project-add menu: other menus close first; an open menu closes; otherwise it
    /// opens 4 px below NewProjectButton, in WindowLayout coordinates.
    /// </summary>
    private void NewProjectButton_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        SidebarProjectMenu.Visibility = Visibility.Collapsed;
        MainAddMenu.Visibility = Visibility.Collapsed;
        if (ProjectAddMenu.Visibility == Visibility.Visible)
        {
            ProjectAddMenu.Visibility = Visibility.Collapsed;
            return;
        }

        var point = NewProjectButton.TransformToAncestor(WindowLayout).Transform(new Point(0, NewProjectButton.ActualHeight + 4));
        ShowProjectAddMenu(point, NewProjectButton);
    }

    /// <summary>
    /// In Projects, a right-click on empty list space opens the menu at the cursor; clicks on an
    /// item or the scrollbar are left alone.
    /// </summary>
    private void ProjectList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (currentSection != NavigationSection.Projects ||
            e.OriginalSource is not DependencyObject source ||
            FindVisualParent<ListBoxItem>(source) is not null ||
            FindVisualParent<ScrollBar>(source) is not null)
        {
            return;
        }

        e.Handled = true;
        ShowProjectAddMenu(Mouse.GetPosition(WindowLayout), ProjectList);
    }

    /// <summary>
    /// Opens the empty-space project import menu at the cursor and clamps it inside the window for every workspace page.
    /// </summary>
    private void ShowProjectAddMenu(Point cursor, FrameworkElement anchor)
    {
        SidebarProjectMenu.Visibility = Visibility.Collapsed;
        MainAddMenu.Visibility = Visibility.Collapsed;
        InstallSettingsMenu.Visibility = Visibility.Collapsed;
        ActionMenu.Visibility = Visibility.Collapsed;

        // Measuring with unbounded height gives the menu's full DesiredSize before it is placed.
        ProjectAddMenu.Measure(new Size(ProjectAddMenu.Width, double.PositiveInfinity));
        // Math.Max(8, …) keeps the upper bound from falling below 8, which Math.Clamp would
        // reject. Example: window 800 wide, menu 200 wide gives an upper bound of 592, so a cursor
        // at X 700 puts the menu at 592 rather than 702.
        var left = Math.Clamp(cursor.X + 2, 8, Math.Max(8, WindowLayout.ActualWidth - ProjectAddMenu.DesiredSize.Width - 8));
        var top = Math.Clamp(cursor.Y + 2, 8, Math.Max(8, WindowLayout.ActualHeight - ProjectAddMenu.DesiredSize.Height - 8));
        ProjectAddMenu.Margin = new Thickness(left, top, 0, 0);
        ProjectAddMenu.Visibility = Visibility.Visible;
        // A 100 ms fade from transparent to opaque.
        ProjectAddMenu.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100)));
        FocusFirstMenuItem(ProjectAddMenu, anchor);
    }

    /// <summary>
    /// Preview (tunneling) handling runs before the clicked child's own handlers. Each open menu
    /// closes when the press is outside both the menu and the button that opens it.
    /// </summary>
    private void RootGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ProjectAddMenu.Visibility == Visibility.Visible && !ProjectAddMenu.IsMouseOver && !NewProjectButton.IsMouseOver)
        {
            ProjectAddMenu.Visibility = Visibility.Collapsed;
        }

        if (MainAddMenu.Visibility == Visibility.Visible && !MainAddMenu.IsMouseOver && !MainAddButton.IsMouseOver)
        {
            MainAddMenu.Visibility = Visibility.Collapsed;
        }

        // Dismiss the floating filter menu before processing file-selection clicks.
        if (GlobalSearchFilterMenu.Visibility == Visibility.Visible &&
            !GlobalSearchFilterMenu.IsMouseOver &&
            !GlobalSearchFilterButton.IsMouseOver)
        {
            CloseGlobalSearchFilters(restoreFocus: false);
        }

        if (InstallSettingsMenu.Visibility == Visibility.Visible && !InstallSettingsMenu.IsMouseOver && !NewProjectButton.IsMouseOver)
        {
            InstallSettingsMenu.Visibility = Visibility.Collapsed;
        }

        if (SidebarProjectMenu.Visibility == Visibility.Visible && !SidebarProjectMenu.IsMouseOver)
        {
            SidebarProjectMenu.Visibility = Visibility.Collapsed;
        }

        // File selection clears when the press is inside the file scroll viewer, not in a
        // scrollbar, and its nearest Border ancestor isn't a file row.
        var source = e.OriginalSource as DependencyObject;
        if (selectedFileIds.Count > 0 &&
            IsWithin(source, ProjectFilesScrollViewer) &&
            FindVisualParent<Border>(source!)?.DataContext is not PreviewFile &&
            FindVisualParent<ScrollBar>(source!) is null)
        {
            ClearFileSelection();
        }

        ClearSecondarySelectionOnBlankSpace(source);
    }

    /// <summary>
    /// Clears the current panel's selection when a press inside its list lands on neither a row nor
    /// a scrollbar. Nothing happens when no key is selected in that section.
    /// </summary>
    private void ClearSecondarySelectionOnBlankSpace(DependencyObject? source)
    {
        if (GetSelectedSecondaryKey(currentSection) is null)
        {
            return;
        }

        var listRoot = currentSection switch
        {
            NavigationSection.Installs => (DependencyObject)InstallsList,
            NavigationSection.Downloads => DownloadsList,
            NavigationSection.Favorites => FavoritesList,
            _ => null
        };
        if (listRoot is null ||
            !IsWithin(source, listRoot) ||
            GetSecondaryItemKey(FindVisualParent<Border>(source!)?.DataContext) is not null ||
            FindVisualParent<ScrollBar>(source!) is not null)
        {
            return;
        }

        ClearSecondarySelection(currentSection);
    }

    /// <summary>
    /// Toggles the install settings menu below NewProjectButton, placed in RootGrid coordinates
    /// and, unlike the project-add menu, not clamped to the window.
    /// </summary>
    private void ToggleInstallSettingsMenu()
    {
        ProjectAddMenu.Visibility = Visibility.Collapsed;
        SidebarProjectMenu.Visibility = Visibility.Collapsed;
        MainAddMenu.Visibility = Visibility.Collapsed;
        if (InstallSettingsMenu.Visibility == Visibility.Visible)
        {
            InstallSettingsMenu.Visibility = Visibility.Collapsed;
            return;
        }

        var point = NewProjectButton.TransformToAncestor(RootGrid).Transform(new Point(0, NewProjectButton.ActualHeight + 4));
        InstallSettingsMenu.Margin = new Thickness(point.X, point.Y, 0, 0);
        InstallSettingsMenu.Visibility = Visibility.Visible;
        FocusFirstMenuItem(InstallSettingsMenu, NewProjectButton);
    }

    private async void RefreshInstallLocations_Click(object sender, RoutedEventArgs e)
    {
        InstallSettingsMenu.Visibility = Visibility.Collapsed;
        // force: true makes the panel reload instead of keeping what it already shows.
        await LoadInstallsPanelAsync(force: true).ConfigureAwait(true);
    }

    /// <summary>
    /// The chosen folder joins the saved scan folders, so this scan and every later one looks in
    /// it, and the Settings list shows it.
    /// </summary>
    private async void LocateInstallFolder_Click(object sender, RoutedEventArgs e)
    {
        InstallSettingsMenu.Visibility = Visibility.Collapsed;
        var folder = ChooseSettingsFolder("Locate a Blender folder", null);
        // A null folder ends the handler with no change to settings.
        if (folder is null)
        {
            return;
        }

        // Folders are compared case-insensitively, so the settings are saved only when the folder
        // is new.
        if (!appSettings.BlenderScanRoots.Contains(folder, StringComparer.OrdinalIgnoreCase))
        {
            appSettings.BlenderScanRoots.Add(folder);
            await SaveSettingsAsync().ConfigureAwait(true);
            // The Settings list gets the folder only if that panel has already been built.
            if (settingsPanelInitialized && !SettingsScanRoots.Contains(folder, StringComparer.OrdinalIgnoreCase))
            {
                SettingsScanRoots.Add(folder);
                UpdateSettingsScanRootsEmptyState();
            }
        }
        // Rescans installs after the scan roots change, so the count below reflects the new
        // folder.
        var installs = await RefreshBlenderInstallsAsync().ConfigureAwait(true);
        // Exactly one trailing separator is kept, so "D:\Blender" becomes "D:\Blender\" and
        // doesn't match executables under "D:\Blender2\".
        var prefix = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var found = installs.Count(install =>
            install.ExecutablePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        // The message reports how many installs lie under the folder, with found == 0 passed as
        // the second argument.
        SetInstallsStatus(found == 0
            ? $"No Blender installation was found in {folder}"
            : $"{found} Blender {(found == 1 ? "installation" : "installations")} found in {folder}",
            found == 0);
    }
}
