/*
 * These public methods drive the window into specific visual states from outside: collapsed
 * groups, group selections, open menus, restored searches, drop targets, a smooth scroll and
 * startup frames. They work on preview projects built in memory by CreatePreviewProjects. Most of
 * them change shared window state (selectedProject, selectedFileIds, the search boxes, the active
 * menu ids) and then call the window's own refresh or menu methods, so the visuals come from the
 * same paths as normal interaction. Several call UpdateLayout first, because the row lookups walk
 * generated containers that exist only after a layout pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BlendDock.Core;
using BlendDock.Infrastructure;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace BlendDock.App;

public partial class MainWindow
{
    /// <summary>
    /// Builds four in-memory projects. Only the first one has groups. Each group is a header
    /// PreviewFile followed by its members, all sharing one ManualGroupId. First/last member flags
    /// mark where a group starts and ends, and ManualGroupFileCount equals the member count that
    /// follows (3 and 2). The other projects are flat lists of ready or missing-version files.
    /// </summary>
    private static List<PreviewProject> CreatePreviewProjects()
    {
        // The same Guid becomes the header row's Id and the ManualGroupId of the header and its
        // members. That is why the lookups below can find members by comparing ManualGroupId with
        // the header's.
        var changeRequestGroup = Guid.NewGuid();
        var reviewPassGroup = Guid.NewGuid();

        return
        [
            new(
                "Solstice Cinematic",
                "5 files  |  Edited 18 min ago",
                @"D:\Projects\Solstice Cinematic",
                [
                    new PreviewFile(
                        "Male_S",
                        string.Empty,
                        "Today",
                        "14:32",
                        "5.0.1",
                        "Expanded",
                        "#C78A5C",
                        string.Empty,
                        false,
                        "#858585",
                        "#E6E6E6") with
                    {
                        Id = changeRequestGroup,
                        Remark = "Character progression",
                        ManualGroupId = changeRequestGroup,
                        IsManualGroupHeader = true,
                        IsManualGroupExpanded = true,
                        IsIncrementalGroupHeader = true,
                        ManualGroupFileCount = 3
                    },
                    PreviewFile.Ready("Male_S2.blend", @"...\Solstice Cinematic\Characters", "Today", "14:32", "5.0.1") with
                    {
                        Id = Guid.NewGuid(),
                        ManualGroupId = changeRequestGroup,
                        IsManualGroupExpanded = true,
                        IsFirstManualGroupMember = true,
                        Remark = "Current edit",
                        Status = "Open",
                        StatusBrush = "#73A66B"
                    },
                    PreviewFile.Ready("Male_S1.blend", @"...\Solstice Cinematic\Characters", "Today", "14:16", "5.0.1") with
                    {
                        Id = Guid.NewGuid(),
                        ManualGroupId = changeRequestGroup,
                        IsManualGroupExpanded = true,
                        Remark = "Body pass"
                    },
                    PreviewFile.Ready("Male_S.blend", @"...\Solstice Cinematic\Characters", "Today", "13:54", "5.0.1") with
                    {
                        Id = Guid.NewGuid(),
                        ManualGroupId = changeRequestGroup,
                        IsManualGroupExpanded = true,
                        IsLastManualGroupMember = true,
                        Remark = "Character source"
                    },
                    new PreviewFile(
                        "Review passes",
                        string.Empty,
                        "Yesterday",
                        "18:46",
                        "Mixed",
                        "Expanded",
                        "#C78A5C",
                        string.Empty,
                        false,
                        "#858585",
                        "#E6E6E6") with
                    {
                        Id = reviewPassGroup,
                        Remark = "Client review set",
                        ManualGroupId = reviewPassGroup,
                        IsManualGroupHeader = true,
                        IsManualGroupExpanded = true,
                        ManualGroupFileCount = 2,
                        HasGroupTopSpacing = true
                    },
                    PreviewFile.MissingVersion("lighting_v12.blend", @"...\Solstice Cinematic\Lighting", "Yesterday", "18:46", "3.6.2") with
                    {
                        Id = Guid.NewGuid(),
                        Remark = "Night lighting",
                        ManualGroupId = reviewPassGroup,
                        IsManualGroupExpanded = true,
                        IsFirstManualGroupMember = true
                    },
                    PreviewFile.MissingFile("old_blockout.blend", @"...\Solstice Cinematic\Archive", "12 Jul 2026", "09:14", "3.3.1") with
                    {
                        Id = Guid.NewGuid(),
                        Remark = "Archive only",
                        ManualGroupId = reviewPassGroup,
                        IsManualGroupExpanded = true,
                        IsLastManualGroupMember = true
                    }
                ]),
            new(
                "Creature Lab",
                "3 files  |  Edited yesterday",
                @"D:\Projects\Creature Lab",
                [
                    PreviewFile.Ready("creature_sculpt.blend", @"...\Creature Lab\Sculpt", "Yesterday", "17:20", "5.0.1"),
                    PreviewFile.Ready("retopology.blend", @"...\Creature Lab\Production", "19 Jul 2026", "11:42", "4.5.0"),
                    PreviewFile.Ready("fur_tests.blend", @"...\Creature Lab\Lookdev", "18 Jul 2026", "16:05", "4.5.0")
                ]),
            new(
                "Museum Interior",
                "5 files  |  Edited 18 Jul",
                @"D:\Projects\Museum Interior",
                [
                    PreviewFile.Ready("museum_main.blend", @"...\Museum Interior", "18 Jul 2026", "20:18", "4.5.0"),
                    PreviewFile.Ready("gallery_props.blend", @"...\Museum Interior\Props", "18 Jul 2026", "19:02", "4.5.0"),
                    PreviewFile.Ready("lighting_day.blend", @"...\Museum Interior\Lighting", "17 Jul 2026", "14:27", "4.5.0")
                ]),
            new(
                "Archive Study",
                "2 files  |  Edited 11 Jul",
                @"D:\Projects\Archive Study",
                [
                    PreviewFile.Ready("archive_restoration.blend", @"...\Archive Study", "11 Jul 2026", "10:16", "3.6.21"),
                    PreviewFile.MissingVersion("legacy_assets.blend", @"...\Archive Study\Legacy", "8 Jul 2026", "15:40", "2.93.18")
                ])
        ];
    }

    /// <summary>
    /// Makes the same call as ShowManualGroupCollapsedForCapture except that the first argument is
    /// true.
    /// </summary>
    public void ShowIncrementalGroupCollapsedForCapture()
    {
        SetPreviewGroupExpanded(true, false);
    }

    public void ShowManualGroupCollapsedForCapture()
    {
        SetPreviewGroupExpanded(false, false);
    }

    public void ShowCollapsedGroupSearchForCapture()
    {
        SetPreviewGroupExpanded(false, false);
        // The search text is set after collapsing, so the filter applies on top of the collapsed
        // group state.
        FileSearch.Text = "old";
    }

    public void ShowManualGroupSelectionForCapture()
    {
        // Takes the first manual header that is not also an incremental header. In the Solstice
        // Cinematic preview data this is the "Review passes" group. With no project or no such
        // header, nothing changes.
        var header = selectedProject?.Files.FirstOrDefault(file =>
            file.IsManualGroupHeader && !file.IsIncrementalGroupHeader);
        if (header is null)
        {
            return;
        }

        // Replaces the whole selection with the group's member ids and leaves out the header row.
        // Re-running the filter then rebuilds the visible rows with the new selection.
        selectedFileIds.Clear();
        selectedFileIds.UnionWith(selectedProject!.Files
            .Where(file => !file.IsManualGroupHeader &&
                file.ManualGroupId == header.ManualGroupId)
            .Select(file => file.Id));
        ApplyFileFilter();
    }

    public void ShowIncrementalGroupSelectionForCapture()
    {
        var header = selectedProject?.Files.FirstOrDefault(file =>
            file.IsManualGroupHeader && file.IsIncrementalGroupHeader);
        if (header is null)
        {
            return;
        }

        selectedFileIds.Clear();
        selectedFileIds.UnionWith(selectedProject!.Files
            .Where(file => !file.IsManualGroupHeader &&
                file.ManualGroupId == header.ManualGroupId)
            .Select(file => file.Id));
        ApplyFileFilter();
        // Forces a layout pass so the selection outlines are measured against the rows' current
        // positions, not stale ones.
        ProjectFilesList.UpdateLayout();
        UpdateFileSelectionOutlines();
    }

    public void RefreshFileSelectionOutlineForCapture()
    {
        // While the sidebar width is animating, row positions are still moving, so the outline
        // refresh is skipped rather than measured mid-animation.
        if (isSidebarWidthAnimating)
        {
            return;
        }

        ProjectFilesList.UpdateLayout();
        UpdateFileSelectionOutlines();
    }

    public void ShowEmptyManualGroupForCapture()
    {
        var header = selectedProject?.Files.FirstOrDefault(file =>
            file.IsManualGroupHeader && !file.IsIncrementalGroupHeader);
        if (header is null)
        {
            return;
        }

        // Keeps every header and every row outside the group, and drops the group's members. The
        // header itself is swapped for a copy with a zero count and placeholder date, version and
        // status. For the Solstice preview this removes lighting_v12 and old_blockout, so 7 rows
        // become 5.
        var files = selectedProject!.Files
            .Where(file => file.IsManualGroupHeader ||
                file.ManualGroupId != header.ManualGroupId)
            .Select(file => file.Id == header.Id
                ? file with { ManualGroupFileCount = 0, IsManualGroupExpanded = true, ModifiedDate = "—", ModifiedTime = string.Empty, Version = "—", Status = "Empty" }
                : file)
            .ToList();

        UpdatePreviewProjectFiles(files);
    }

    public void ShowLongManualGroupForCapture()
    {
        var header = selectedProject?.Files.FirstOrDefault(file =>
            file.IsManualGroupHeader && !file.IsIncrementalGroupHeader);
        if (header is null)
        {
            return;
        }

        // Only the matched header gets the long name and remark. Every other row passes through
        // unchanged, so the group keeps its members.
        var files = selectedProject!.Files
            .Select(file => file.Id == header.Id
                ? file with
                {
                    Name = "Environment review versions awaiting final production approval",
                    Remark = "Awaiting final lighting, material, and composition notes"
                }
                : file)
            .ToList();
        UpdatePreviewProjectFiles(files);
    }

    public void ShowFileGroupMenuForCapture()
    {
        // Row containers must be generated before GetProjectFileRows can find the header row.
        ProjectFilesList.UpdateLayout();
        var header = GetProjectFileRows()
            .FirstOrDefault(candidate => candidate.DataContext is PreviewFile { IsManualGroupHeader:true, IsIncrementalGroupHeader:false });
        if (header?.DataContext is not PreviewFile file)
        {
            return;
        }

        // The group menu id is set and the file menu id cleared, so the menu is treated as
        // belonging to the group and not to a single file.
        activeFileGroupMenuId = file.ManualGroupId;
        activeFileMenuId = null;
        // The anchor is FileDragAutoScrollEdge pixels in from the header's left edge, halfway down
        // the row, converted into MainPanel coordinates for ShowActionMenu.
        var target = header.TransformToAncestor(MainPanel)
            .Transform(new Point(FileDragAutoScrollEdge,
                header.ActualHeight / 2));
        ShowActionMenu(FileGroupMenuItems, header, target);
    }

    public void ShowSelectedFileMenuForCapture()
    {
        // Selects the manual group first, so the predicate finds the first selected member whose
        // status is not "File missing".
        ShowManualGroupSelectionForCapture();
        ShowFileMenuForCapture(file => file.IsSelected && file.Status != "File missing");
    }

    public void ShowFileContextMenuForCapture()
    {
        // Uses the same group selection as ShowSelectedFileMenuForCapture, but opens the context
        // menu rather than the options menu.
        ShowManualGroupSelectionForCapture();
        ProjectFilesList.UpdateLayout();
        var row = GetProjectFileRows()
            .FirstOrDefault(candidate => candidate.DataContext is PreviewFile { IsSelected:true, Status:not "File missing" });
        if (row?.DataContext is not PreviewFile file)
        {
            return;
        }

        activeFileMenuId = file.Id;
        activeFileGroupMenuId = null;
        // The menu is configured for the chosen row, and the group actions are then switched on
        // directly rather than left to that configuration.
        ConfigureFileSelectionMenu(file, true);
        ContextMenuGroupSelectedFilesButton.IsEnabled = true;
        ContextMenuMoveFileToGroupButton.IsEnabled = true;
        ContextMenuRemoveFileFromGroupButton.Visibility = Visibility.Visible;
        // The menu is placed at a fixed point: 58% of the panel width and 250 pixels down.
        ShowActionMenu(FileContextMenuItems, row, new Point(MainPanel.ActualWidth * .58, 250));
    }

    public async Task ShowSearchRestoredSelectionForCaptureAsync()
    {
        // Collapses the groups and searches "old", then selects the first non-header row whose
        // name contains it, ignoring case. In the preview data that is old_blockout.blend.
        SetPreviewGroupExpanded(false, false);
        FileSearch.Text = "old";
        var archiveFile = Files.FirstOrDefault(file =>
            !file.IsManualGroupHeader && file.Name.Contains("old", StringComparison.OrdinalIgnoreCase));
        if (archiveFile is null)
        {
            return;
        }

        selectedFileIds.Clear();
        selectedFileIds.Add(archiveFile.Id);
        // The anchor is set to the same file so that ClearFileSearchAndRestoreSelectionAsync has a
        // single selected, anchored row to bring back after the search text is cleared.
        selectionAnchorFileId = archiveFile.Id;
        RefreshFileSelectionVisuals();
        await ClearFileSearchAndRestoreSelectionAsync();
    }

    public async Task ShowCenteredSearchRestoredSelectionForCaptureAsync()
    {
        // Adds the 24 production rows first, so the file named production_asset_12.blend exists to
        // be found by an exact, case-insensitive name match.
        ShowScrollableProjectForCapture();
        FileSearch.Text = "production asset 12";
        var targetFile = Files.FirstOrDefault(file =>
            !file.IsManualGroupHeader &&
            file.Name.Equals("production_asset_12.blend", StringComparison.OrdinalIgnoreCase));
        if (targetFile is null)
        {
            return;
        }

        selectedFileIds.Clear();
        selectedFileIds.Add(targetFile.Id);
        selectionAnchorFileId = targetFile.Id;
        RefreshFileSelectionVisuals();
        await ClearFileSearchAndRestoreSelectionAsync();
    }

    public void ShowMainSearchForCapture()
    {
        // Only the Installs, Downloads and Favorites sections have a search box here. Any other
        // section leaves the window unchanged.
        var searchBox = currentSection switch
        {
            NavigationSection.Installs => InstallsSearch,
            NavigationSection.Downloads => DownloadsSearch,
            NavigationSection.Favorites => FavoritesSearch,
            _ => null
        };
        if (searchBox is null)
        {
            return;
        }

        // Each text holds two comma-separated terms. Favorites falls through to the default arm.
        searchBox.Text = currentSection switch
        {
            NavigationSection.Installs => "4.5, 3.6",
            NavigationSection.Downloads => "5.2, 4.5",
            _ => "light, 5.0"
        };
        // Focus is requested on the element and also given keyboard focus explicitly, so the caret
        // shows in the box.
        searchBox.Focus();
        Keyboard.Focus(searchBox);
    }

    public async Task ShowSecondarySearchRestoredSelectionForCaptureAsync()
    {
        // Picks the middle item of the full list; for example, 5 items give index 2. An empty list
        // makes ElementAtOrDefault return null, and the method stops. The object? cast gives the
        // three arms one common type.
        var target = currentSection switch
        {
            NavigationSection.Installs => (object?)allInstallItems.ElementAtOrDefault(allInstallItems.Count / 2),
            NavigationSection.Downloads => allDownloadItems.ElementAtOrDefault(allDownloadItems.Count / 2),
            NavigationSection.Favorites => FavoriteItems.ElementAtOrDefault(FavoriteItems.Count / 2),
            _ => null
        };
        if (target is null)
        {
            return;
        }

        var searchBox = currentSection switch
        {
            NavigationSection.Installs => InstallsSearch,
            NavigationSection.Downloads => DownloadsSearch,
            NavigationSection.Favorites => FavoritesSearch,
            _ => null
        };
        if (searchBox is null)
        {
            return;
        }

        // The search text is the target's own version or name, so the target should stay among the
        // filtered items.
        searchBox.Text = target switch
        {
            InstallItem item => item.Version,
            DownloadItem item => item.Version,
            FavoriteItem item => item.Name,
            _ => string.Empty
        };
        // Looks the target up again in the visible collections by SelectionKey. If the search
        // filtered it out, nothing is selected or restored.
        var restoredSelection = currentSection switch
        {
            NavigationSection.Installs => (object?)InstallItems.FirstOrDefault(item =>
                item.SelectionKey == GetSecondaryItemKey(target)),
            NavigationSection.Downloads => DownloadItems.FirstOrDefault(item =>
                item.SelectionKey == GetSecondaryItemKey(target)),
            NavigationSection.Favorites => FavoriteItems.FirstOrDefault(item =>
                item.SelectionKey == GetSecondaryItemKey(target)),
            _ => null
        };
        if (restoredSelection is null)
        {
            return;
        }

        // The selection is set while the search is active.
        // ClearPanelSearchAndRestoreSelectionAsync then clears the search for the current section.
        SetSecondarySelection(restoredSelection, GetSecondaryItemKey(restoredSelection));
        await ClearPanelSearchAndRestoreSelectionAsync(currentSection);
    }

    public void ShowScrollableProjectForCapture()
    {
        if (selectedProject is null)
        {
            return;
        }

        // Copies the existing rows and appends 24 generated ones, giving the list enough rows to
        // scroll.
        var files = selectedProject.Files.ToList();
        // For each index, the hour is 18 minus index/6 (integer division) and the minute is
        // (index*7)%60. Index 12 gives 18-2=16 and 84%60=24, so "16:24"; index 24 gives "14:48".
        // Every third index uses 4.5.3 and every fourth gets the "Review pass" remark.
        for (var index = 1; index <= 24; index++)
        {
            files.Add(PreviewFile.Ready(
                $"production_asset_{index:00}.blend",
                @"...\Solstice Cinematic\Production",
                "Yesterday",
                $"{18 - (index / 6):00}:{(index * 7) % 60:00}",
                index % 3 == 0 ? "4.5.3" : "5.0.1") with
            {
                Id = Guid.NewGuid(),
                Remark = index % 4 == 0 ? "Review pass" : string.Empty
            });
        }

        UpdatePreviewProjectFiles(files);
        ProjectFilesList.UpdateLayout();
    }

    public void StartSmoothProjectScrollForCapture(double targetOffset)
    {
        // Ends any smooth scroll in progress, then refreshes layout so VerticalOffset and
        // ScrollableHeight are current before they are read.
        StopSmoothProjectScroll();
        ProjectFilesScrollViewer.UpdateLayout();
        smoothProjectScrollPosition = ProjectFilesScrollViewer.VerticalOffset;
        // Clamps the target into the scrollable range. For example, a request of 5000 with a
        // ScrollableHeight of 1200 scrolls to 1200, and a negative request scrolls to 0.
        smoothProjectScrollTarget = Math.Clamp(
            targetOffset,
            0,
            ProjectFilesScrollViewer.ScrollableHeight);
        // Velocity and last-frame time start at zero, so the per-frame handler begins from rest.
        // The handler is attached to CompositionTarget.Rendering, which fires once per rendered
        // frame.
        smoothProjectScrollVelocity = 0;
        smoothProjectScrollLastFrame = TimeSpan.Zero;
        isSmoothProjectScrollActive = true;
        Media.CompositionTarget.Rendering += SmoothProjectScroll_Rendering;
    }

    public void ShowMissingFileMenuForCapture()
    {
        ShowFileMenuForCapture(file => file.Status == "File missing");
    }

    public void ShowExactVersionMenuForCapture()
    {
        // Uses the first non-header row. If there is none, no status is changed and no menu opens.
        var file = Files.FirstOrDefault(candidate => !candidate.IsManualGroupHeader);
        if (file is null)
        {
            return;
        }

        // Records are immutable, so the row is replaced in Files with a changed copy. The list
        // then shows the new status.
        Files[Files.IndexOf(file)] = file with
        {
            Status = "Exact patch unknown"
        };
        selectedFileIds.Clear();
        selectedFileIds.Add(file.Id);
        ShowFileMenuForCapture(candidate => candidate.Id == file.Id);
        // The rescan button is made visible after the menu has been opened.
        RescanExactVersionButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Opens the options menu of the first row matching the predicate by calling the click handler
    /// directly with a fresh RoutedEventArgs. If no row matches, nothing happens.
    /// </summary>
    private void ShowFileMenuForCapture(Func<PreviewFile, bool> predicate)
    {
        ProjectFilesList.UpdateLayout();
        // Among the row's buttons, the options button is the one whose ToolTip equals the file's
        // OptionsToolTip. This keeps other buttons bound to the same PreviewFile from matching.
        var menuButton = FindVisualChildren<Button>(ProjectFilesList)
            .FirstOrDefault(candidate => candidate.DataContext is PreviewFile file &&
                predicate(file) &&
                Equals(candidate.ToolTip, file.OptionsToolTip));
        if (menuButton is not null)
        {
            FileMenu_Click(menuButton, new RoutedEventArgs());
        }
    }

    public void ShowFileGroupDropTargetForCapture()
    {
        ProjectFilesList.UpdateLayout();
        // Takes the first grouped member row. If there is none, row is null and the drop target is
        // set to null.
        var row = GetProjectFileRows()
            .FirstOrDefault(candidate => candidate.DataContext is PreviewFile
            {
                IsManualGroupHeader: false,
                ManualGroupId: not null
            });
        // The drag flag is set before the target is marked, so the target shows as it would during
        // a real drag.
        IsFileDragActive = true;
        SetActiveFileDropTarget(row, false);
    }

    public void ShowFileUngroupedDropTargetForCapture()
    {
        // Starts from the grouped drop-target state. It then marks the group's last member, found
        // among the animated rows, with the second argument set to true.
        ShowFileGroupDropTargetForCapture();
        ProjectFilesList.UpdateLayout();
        var row = GetAnimatedProjectFileRows()
            .FirstOrDefault(candidate => candidate.DataContext is PreviewFile
            {
                IsLastManualGroupMember: true
            });
        SetActiveFileDropTarget(row, true);
    }

    public void HideFileGroupDropTargetForCapture()
    {
        SetActiveFileDropTarget(null, false);
    }

    public void ShowProjectDropTargetForCapture()
    {
        ProjectList.UpdateLayout();
        // With no projects there is no row to mark.
        if (ProjectList.Items.Count == 0)
        {
            return;
        }

        // Chooses the second project row, or the first when only one exists: Math.Min(1, 0) gives
        // 0. If no container has been generated for that index, the pattern fails and nothing is
        // marked.
        if (ProjectList.ItemContainerGenerator.ContainerFromIndex(
            Math.Min(1, ProjectList.Items.Count - 1)) is ListBoxItem row)
        {
            SetActiveProjectDropTarget(row);
        }
    }

    public void ShowStartupForCapture()
    {
        BeginStartupAnimation();
    }

    /// <summary>
    /// Starts the startup animation, then stops the logo growth and freezes each element. Each
    /// BeginAnimation(..., null) removes the running animation so that the value set right after it
    /// takes effect.
    /// </summary>
    public void ShowStartupTransitionForCapture()
    {
        BeginStartupAnimation();
        StopStartupLogoGrowth();
        StartupBrand.BeginAnimation(OpacityProperty, null);
        StartupBrand.Opacity = 1;
        StartupName.BeginAnimation(OpacityProperty, null);
        StartupName.Opacity = 1;
        StartupCompany.BeginAnimation(OpacityProperty, null);
        StartupCompany.Opacity = StartupInitialScale;
        StartupNameTranslate.BeginAnimation(Media.TranslateTransform.YProperty, null);
        StartupNameTranslate.Y = 0;
        StartupContentScale.ScaleX = 1.08;
        StartupContentScale.ScaleY = 1.08;
        StartupBrandScale.ScaleX = 1;
        StartupBrandScale.ScaleY = 1;
        // The completion runs without being awaited, timed by a new stopwatch.
        _ = CompleteStartupAnimationAsync(Stopwatch.StartNew(), false);
    }

    public void ShowFileGrabbedForCapture()
    {
        ProjectFilesList.UpdateLayout();
        // Takes the first generated non-header row and marks it alone as grabbed. If there is
        // none, nothing is marked.
        var file = GetProjectFileRows()
            .Select(row => row.DataContext)
            .OfType<PreviewFile>()
            .FirstOrDefault(candidate => !candidate.IsManualGroupHeader);
        if (file is not null)
        {
            SetGrabbedFileRows([file.Id], true);
        }
    }
}
