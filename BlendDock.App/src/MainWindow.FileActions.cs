/*
 * Handles the main window's sidebar and project-file interactions: collapsing and expanding the
 * sidebar, the per-file and per-group action menus, version choice and remarks, and opening files
 * in Blender. The sidebar toggle animates width, label opacity, artwork, icon sizes and list
 * margin together, and a shared generation counter lets only the newest toggle finish the work.
 * Opening a file records its launch state in projectLaunchStates and starts openFileStatusTimer.
 * Each tick of that timer compares running Blender sessions with project files, applies saves and
 * renames, clears files whose sessions ended, and stops the timer once no launch state remains.
 * Incremental-save events are moved onto the dispatcher before any project data is changed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Blender;
using BlendDock.Infrastructure.Catalog;
using BlendDock.Infrastructure.Downloads;
using BlendDock.Infrastructure.Processes;
using BlendDock.Infrastructure.Projects;
using BlendDock.Infrastructure.Runtime;
using System.Text.Json;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BlendDock.App;

public partial class MainWindow : Window
{
        /// <summary>
        /// Every animation uses FillBehavior.Stop, so each property falls back to its local value
        /// when it ends; the method therefore sets start values first and final values in the
        /// completion handler. A newer call bumps sidebarAnimationGeneration, and completion
        /// handlers from older calls then do nothing.
        /// </summary>
        public void SetSidebarCollapsed(bool collapsed, bool animate = true, int durationMilliseconds = 250)
        {
            // User motion preference wins: when the client-area "animation" is off,
            // the toggle still changes state but jumps straight to the end.
            animate &= MotionPreferences.ClientAreaAnimation;

            // Only an animated call in the current state returns early. A non-animated call always
            // runs, so it can snap every value back to its endpoint even when the state is
            // unchanged.
            if (collapsed == isSidebarCollapsed && animate)
            {
                return;
            }

            ProjectAddMenu.Visibility = Visibility.Collapsed;
            // Before the panel has been measured its ActualWidth is 0, so the column's width is
            // used as the starting point.
            var startWidth = SidebarPanel.ActualWidth > 0 ? SidebarPanel.ActualWidth : SidebarColumn.ActualWidth;
            var startLabelOpacity = SidebarLabelOpacity;
            var startArtworkOpacity = SidebarCollapsedArtworkImage.Opacity;
            var startProjectListMargin = ProjectList.Margin;
            // This captured value is what the completion lambdas compare against, to tell whether
            // a later toggle has replaced this one.
            var animationGeneration = ++sidebarAnimationGeneration;
            isSidebarCollapsed = collapsed;
            // The expanded width is saved only when collapsing from a real width, and it is kept
            // within 178 to 320. For example, a 400 wide sidebar reopens at 320 and a 150 wide one
            // at 178; a width of 100 or less leaves the earlier value in place.
            if (collapsed && startWidth > 100)
            {
                expandedSidebarWidth = Math.Clamp(startWidth, 178, 320);
            }

            var targetWidth = collapsed ? InspectorCollapsedWidth : expandedSidebarWidth;
            var targetOpacity = collapsed ? 0.0 : 1.0;
            var targetNewProjectIconSize = collapsed ? 22.0 : 20.0;
            var targetSectionIconSize = collapsed ? 26.0 : 24.0;
            var targetSearchIconSize = collapsed ? 20.0 : 18.0;
            var targetToggleIconSize = collapsed ? 22.0 : 20.0;
            var targetProjectListMargin = collapsed ? new Thickness(3, 0, 0, 0) : new Thickness(14, 0, 0, 0);
            // While collapsed, the splitter is disabled so the narrow rail cannot be dragged
            // wider.
            SidebarSplitter.IsEnabled = !collapsed;

            // Reset any in-flight animation before establishing the animated endpoint.
            BeginAnimation(AnimatedSidebarWidthProperty, null);
            AnimatedSidebarWidth = startWidth;
            // NaN is WPF's Auto width, so the panel's fixed width gives way to whatever the
            // animated width property drives.
            SidebarPanel.Width = double.NaN;
            BeginAnimation(SidebarLabelOpacityProperty, null);
            SidebarLabelOpacity = startLabelOpacity;
            SidebarCollapsedArtworkImage.BeginAnimation(OpacityProperty, null);
            SidebarCollapsedArtworkImage.Opacity = startArtworkOpacity;
            // When collapsing, the artwork is shown before its fade-in so the fade is visible.
            // When expanding, it stays visible until the fade-out handler below hides it.
            if (collapsed)
            {
                SidebarCollapsedArtworkImage.Visibility = Visibility.Visible;
            }
            ProjectList.BeginAnimation(FrameworkElement.MarginProperty, null);
            ProjectList.Margin = startProjectListMargin;

            if (!animate)
            {
                isSidebarWidthAnimating = false;
                AnimatedSidebarWidth = targetWidth;
                SidebarLabelOpacity = targetOpacity;
                // The collapsed artwork rests at 0.78 opacity, the same end value the animated
                // path uses.
                SidebarCollapsedArtworkImage.Opacity = collapsed ? 0.78 : 0;
                SidebarCollapsedArtworkImage.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
                SetIconSize(SidebarSectionIcon, targetSectionIconSize);
                SetIconSize(SidebarSectionSettingsIcon, targetSectionIconSize);
                SetIconSize(NewProjectIcon, targetNewProjectIconSize);
                SetIconSize(SidebarSearchIcon, targetSearchIconSize);
                SetIconSize(SidebarToggleIcon, targetToggleIconSize);
                ProjectList.Margin = targetProjectListMargin;
                RefreshLayoutAfterSidebarAnimation();
                QueueFileSelectionOutlineUpdate();
                return;
            }

            // File selection outlines are measured once at the start of a run of animations. A
            // toggle that interrupts a running animation skips this, because layout is still
            // moving.
            if (!isSidebarWidthAnimating)
            {
                ProjectFilesList.UpdateLayout();
                UpdateFileSelectionOutlines();
            }
            isSidebarWidthAnimating = true;

            var easing = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 4 };
            var duration = TimeSpan.FromMilliseconds(durationMilliseconds);
            var widthAnimation = new DoubleAnimation(startWidth, targetWidth, duration) { EasingFunction = easing };
            // With Stop, the width snaps back to the start value that was set above when the
            // animation ends, unless the Completed handler writes the target first.
            widthAnimation.FillBehavior = FillBehavior.Stop;
            widthAnimation.Completed += (_, _) =>
            {
                // A stale completion returns without touching state, so it cannot overwrite the
                // targets of a newer toggle that is still running.
                if (animationGeneration != sidebarAnimationGeneration)
                {
                    return;
                }

                isSidebarWidthAnimating = false;
                BeginAnimation(AnimatedSidebarWidthProperty, null);
                AnimatedSidebarWidth = targetWidth;
                BeginAnimation(SidebarLabelOpacityProperty, null);
                SidebarLabelOpacity = targetOpacity;
                SetIconSize(SidebarSectionIcon, targetSectionIconSize);
                SetIconSize(SidebarSectionSettingsIcon, targetSectionIconSize);
                SetIconSize(NewProjectIcon, targetNewProjectIconSize);
                SetIconSize(SidebarSearchIcon, targetSearchIconSize);
                SetIconSize(SidebarToggleIcon, targetToggleIconSize);
                ProjectList.BeginAnimation(FrameworkElement.MarginProperty, null);
                ProjectList.Margin = targetProjectListMargin;
                RefreshLayoutAfterSidebarAnimation();
                QueueFileSelectionOutlineUpdate();
            };
            BeginAnimation(SidebarLabelOpacityProperty, new DoubleAnimation(startLabelOpacity, targetOpacity, duration) { EasingFunction = easing, FillBehavior = FillBehavior.Stop });
            var artworkOpacityAnimation = new DoubleAnimation(startArtworkOpacity, collapsed ? 0.78 : 0.0, duration) { EasingFunction = easing, FillBehavior = FillBehavior.Stop };
            // Only an expand hides the artwork at the end, and only if no newer toggle has since
            // made it visible again.
            if (!collapsed)
            {
                artworkOpacityAnimation.Completed += (_, _) =>
                {
                    if (animationGeneration == sidebarAnimationGeneration)
                    {
                        SidebarCollapsedArtworkImage.Visibility = Visibility.Collapsed;
                    }
                };
            }
            SidebarCollapsedArtworkImage.BeginAnimation(OpacityProperty, artworkOpacityAnimation);
            AnimateIconSize(SidebarSectionIcon, targetSectionIconSize, duration, easing);
            AnimateIconSize(SidebarSectionSettingsIcon, targetSectionIconSize, duration, easing);
            AnimateIconSize(NewProjectIcon, targetNewProjectIconSize, duration, easing);
            AnimateIconSize(SidebarSearchIcon, targetSearchIconSize, duration, easing);
            AnimateIconSize(SidebarToggleIcon, targetToggleIconSize, duration, easing);
            ProjectList.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(startProjectListMargin, targetProjectListMargin, duration) { EasingFunction = easing, FillBehavior = FillBehavior.Stop });
            // The width animation starts last; its Completed handler is the one that fixes every
            // final value, not only the width.
            BeginAnimation(AnimatedSidebarWidthProperty, widthAnimation);
        }

        /// <summary>
        /// A click on the search box of the collapsed sidebar opens the sidebar and puts the caret
        /// in the box; an open sidebar leaves the click to the box.
        /// </summary>
        private async void SidebarSearch_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!isSidebarCollapsed)
            {
                return;
            }

            e.Handled = true;
            await ExpandSidebarAndFocusSearchAsync();
        }

        /// <summary>
        /// Opens a collapsed sidebar with the default animation and puts the caret in the project
        /// search once the sidebar has its full width.
        /// </summary>
        public async Task ExpandSidebarAndFocusSearchAsync()
        {
            // The wait matches the animation length, so focus lands after the width settles. With
            // motion off the sidebar opens at once and there is no wait.
            if (isSidebarCollapsed)
            {
                const int durationMilliseconds = 250;
                SetSidebarCollapsed(false, animate: true, durationMilliseconds);
                if (MotionPreferences.ClientAreaAnimation)
                {
                    await Task.Delay(durationMilliseconds);
                }
            }
            ProjectSearch.Focus();
            Keyboard.Focus(ProjectSearch);
        }

        /// <summary>
        /// Both dimensions start from the current width, so the icon is treated as square. The
        /// local values are set to the start size so that FillBehavior.Stop falls back to the start
        /// rather than to a stale size until SetIconSize writes the target.
        /// </summary>
        private static void AnimateIconSize(FrameworkElement icon, double target, TimeSpan duration, IEasingFunction easing)
        {
            var start = icon.ActualWidth > 0 ? icon.ActualWidth : icon.Width;
            icon.BeginAnimation(FrameworkElement.WidthProperty, null);
            icon.BeginAnimation(FrameworkElement.HeightProperty, null);
            icon.Width = start;
            icon.Height = start;
            var widthAnimation = new DoubleAnimation(start, target, duration) { EasingFunction = easing, FillBehavior = FillBehavior.Stop };
            var heightAnimation = new DoubleAnimation(start, target, duration) { EasingFunction = easing, FillBehavior = FillBehavior.Stop };
            icon.BeginAnimation(FrameworkElement.WidthProperty, widthAnimation);
            icon.BeginAnimation(FrameworkElement.HeightProperty, heightAnimation);
        }

        private static void SetIconSize(FrameworkElement icon, double size)
        {
            // Running animations are cleared first; an active animation would otherwise hide the
            // new local value.
            icon.BeginAnimation(FrameworkElement.WidthProperty, null);
            icon.BeginAnimation(FrameworkElement.HeightProperty, null);
            icon.Width = size;
            icon.Height = size;
        }

        /// <summary>
        /// Layout is forced at once and again at Render priority, so bindings and measures queued
        /// after the width change are also picked up.
        /// </summary>
        private void RefreshLayoutAfterSidebarAnimation()
        {
            void RefreshLayout()
            {
                // The panel of the current section is refreshed, and any section not listed falls
                // back to MainPanel.
                var panel = currentSection switch
                {
                    NavigationSection.Assets => AssetsPanel,
                    NavigationSection.Installs => InstallsPanel,
                    NavigationSection.Downloads => DownloadsPanel,
                    NavigationSection.Favorites => FavoritesPanel,
                    NavigationSection.Settings => SettingsPanel,
                    NavigationSection.Help => HelpPanel,
                    _ => MainPanel
                };
                WindowLayout.InvalidateMeasure();
                WindowLayout.InvalidateArrange();
                panel.InvalidateMeasure();
                panel.InvalidateArrange();
                WindowLayout.UpdateLayout();
                panel.InvalidateVisual();
                WindowLayout.InvalidateVisual();
            }

            RefreshLayout();
            Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)RefreshLayout);
        }

        private void FileMenu_Click(object sender, RoutedEventArgs e)
        {
            // A group header opens the group menu and a file opens the file menu. Only one of the
            // two active ids is set at a time, so later menu actions can tell which one was
            // clicked.
            if (sender is FrameworkElement { DataContext: PreviewFile file })
            {
                if (file.IsManualGroupHeader)
                {
                    activeFileGroupMenuId = file.ManualGroupId;
                    activeFileMenuId = null;
                    ShowActionMenu(FileGroupMenuItems, (FrameworkElement)sender);
                    return;
                }

                activeFileMenuId = file.Id;
                activeFileGroupMenuId = null;
                ConfigureFileSelectionMenu(file, false);
                ShowActionMenu(FileMenuItems, (FrameworkElement)sender);
            }
        }

        /// <summary>
        /// The same flags are applied to the popup menu buttons and the context menu buttons. A
        /// context-menu call stops after them, so the per-file buttons below are only set for the
        /// popup menu.
        /// </summary>
        private void ConfigureFileSelectionMenu(PreviewFile file, bool contextMenu)
        {
            var group = FindSelectedProjectGroup();
            var entry = group?.Files.FirstOrDefault(candidate => candidate.Id == file.Id);
            var actionIds = GetMenuFileIds();
            // Grouping needs at least two files; moving needs the project to have at least one
            // group. A null project gives false through the lifted comparison.
            var hasSelection = actionIds.Count >= 2;
            var hasGroups = group?.FileGroups.Count > 0;
            var moveLabel = actionIds.Count > 1 ? "Move selected to group..." : "Move to group...";
            // The remove button shows when any file in the project belongs to a manual group, not
            // only when this file does.
            var removeVisibility = group?.Files.Any(candidate => candidate.ManualGroupId is not null) == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            ContextGroupSelectedFilesButton.IsEnabled = hasSelection;
            MoveFileToGroupButton.IsEnabled = hasGroups;
            MoveFileToGroupButton.Content = moveLabel;
            RemoveFileFromGroupButton.Visibility = removeVisibility;
            ContextMenuGroupSelectedFilesButton.IsEnabled = hasSelection;
            ContextMenuMoveFileToGroupButton.IsEnabled = hasGroups;
            ContextMenuMoveFileToGroupButton.Content = moveLabel;
            ContextMenuRemoveFileFromGroupButton.Visibility = removeVisibility;
            if (contextMenu)
            {
                return;
            }

            var fileGroup = group?.FileGroups.FirstOrDefault(candidate => candidate.Id == entry?.ManualGroupId);
            // Detach shows only for a file that sits in an incremental group and has not already
            // been excluded; Restore shows for an excluded file.
            DetachIncrementalFileButton.Visibility = entry is not null && !entry.IsIncrementalGroupingExcluded && fileGroup?.IsIncrementalGroup == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            RestoreIncrementalFileButton.Visibility = entry?.IsIncrementalGroupingExcluded == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            // A missing file is detected either from the stored entry status or from the preview's
            // status text, so either source shows Relink.
            RelinkMissingFileButton.Visibility = entry?.Status == ProjectFileStatus.FileMissing
                || file.Status == "File missing" ? Visibility.Visible : Visibility.Collapsed;
            RescanExactVersionButton.Visibility = entry?.Status == ProjectFileStatus.ExactVersionMissing
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private async void FileVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The disabled combo blocks re-entry while this handler runs, including across the
            // await below.
            if (sender is ComboBox { DataContext: PreviewFile file, IsEnabled: true } combo &&
                combo.SelectedItem is VersionOption { Label: var item })
            {
                combo.IsEnabled = false;
                try
                {
                    // Labels are checked in a fixed order: the uncertain list, a possible match,
                    // use compatible, download latest, and finally a plain label with
                    // BlenderPrefix removed. A label that no branch parses changes nothing.
                    if (string.Equals(item, UncertainCandidatesLabel, StringComparison.OrdinalIgnoreCase))
                    {
                        ShowUncertainVersionChoices(file);
                    }
                    else if (item.StartsWith(PossibleMatchPrefix, StringComparison.OrdinalIgnoreCase) &&
                        BlenderVersion.TryParse(item[PossibleMatchPrefix.Length..], out var candidate))
                    {
                        SetSelectedVersionOverride(file.Id, candidate);
                    }
                    else if (string.Equals(item, UseCompatibleLabel, StringComparison.OrdinalIgnoreCase))
                    {
                        SetSelectedVersionOverride(file.Id, null);
                    }
                    else if (string.Equals(item, DownloadLatestLabel, StringComparison.OrdinalIgnoreCase))
                    {
                        // ConfigureAwait(true) resumes on the UI thread, which the override setter
                        // and the finally block need. If no latest version is found, the override
                        // stays as it was.
                        var latest = await GetLatestStableVersionAsync().ConfigureAwait(true);
                        if (latest.HasValue)
                        {
                            SetSelectedVersionOverride(file.Id, latest.Value);
                        }
                    }
                    else if (BlenderVersion.TryParse(item[BlenderPrefix.Length..], out var version))
                    {
                        SetSelectedVersionOverride(file.Id, version);
                    }
                }
                finally
                {
                    combo.IsEnabled = true;
                }
            }
        }

        private void FileRemark_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter only drops keyboard focus; the LostKeyboardFocus handlers then do the saving.
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            Keyboard.ClearFocus();
        }

        private async void FileRemark_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox { DataContext: PreviewFile file })
            {
                return;
            }

            // The remark is saved before the refresh. A read or write error during the refresh is
            // shown in a dialog instead of escaping this async void handler.
            PersistProjectFileRemark(file);
            try
            {
                await RefreshProjectPreviewAsync();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                ShowProjectNameDialog(PendingProjectAction.None, "Could not update file", exception.Message, string.Empty, "Close");
            }
        }

        private async void GroupRemark_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Only a group header row that carries a manual group id can save a group remark.
            if (sender is not TextBox { DataContext: PreviewFile file } ||
                file.ManualGroupId is not { } manualGroupId)
            {
                return;
            }

            var group = FindSelectedProjectGroup();
            var manualGroup = group?.FileGroups.FirstOrDefault(item => item.Id == manualGroupId);
            // The typed remark is normalized and compared with the stored one, and the write is
            // skipped when nothing would change.
            var remark = NormalizeRemark(file.Remark);
            // A missing group record with the same id is still written, since there is no stored
            // remark to compare against.
            if (group is not null &&
                (manualGroup is null || !string.Equals(manualGroup.Remark, remark, StringComparison.Ordinal)))
            {
                await SetManualGroupRemarkAsync(group.Id, manualGroupId, remark);
            }
            try
            {
                await RefreshProjectPreviewAsync();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                ShowProjectNameDialog(PendingProjectAction.None, "Could not update group", exception.Message, string.Empty, "Close");
            }
        }

        private async void FileAction_Click(object sender, RoutedEventArgs e)
        {
            if (sender is ContentControl { DataContext: ProjectFileEntry entry } button)
            {
                // The action is chosen by the button's content text, such as "Open" or "Install".
                await RequestFileActionAsync(entry, button.Content?.ToString() ?? string.Empty);
            }
        }

        private async Task RequestFileActionAsync(ProjectFileEntry file, string actionText)
        {
            // Opening with a user-chosen version goes through the safe-open decision instead of
            // launching directly.
            if (actionText == "Open" && file.SelectedVersionOverride is { } overrideVersion)
            {
                ShowSafeOpenDecision(file, overrideVersion);
                return;
            }
            await ExecuteFileActionAsync(file, actionText);
        }

        /// <summary>
        /// Returns true only when Blender was launched. The version is the user override if there
        /// is one, otherwise the resolved creation version; Install and a missing install both go
        /// to Downloads, falling back to the file format version.
        /// </summary>
        private async Task<bool> ExecuteFileActionAsync(ProjectFileEntry file, string actionText)
        {
            var version = file.SelectedVersionOverride ?? file.ResolvedCreatedVersion;
            if (actionText == "Install")
            {
                await ShowDownloadsAsync(version ?? file.Metadata?.FormatVersion).ConfigureAwait(true);
                return false;
            }

            try
            {
                var installs = await GetInstalledBlenderBuildsAsync().ConfigureAwait(true);
                // Only an install with exactly that version is used. A file with no known version
                // has no install and is sent to Downloads.
                var install = version.HasValue
                    ? installs.FirstOrDefault(candidate => candidate.Version == version.Value)
                    : null;
                if (install is null)
                {
                    await ShowDownloadsAsync(version ?? file.Metadata?.FormatVersion).ConfigureAwait(true);
                    return false;
                }

                // The file shows as Opening while the launcher runs, and as Open once it returns.
                SetProjectLaunchState(file.Id, ProjectLaunchState.Opening);
                SetMainToolbarStatus($"Opening {file.Name} in Blender {install.Version}");
                var project = projectDocument.Projects.FirstOrDefault(candidate =>
                    candidate.Files.Any(candidateFile => candidateFile.Id == file.Id));
                var launch = await runtime.Launcher.OpenAsync(file, install, project?.Id).ConfigureAwait(true);
                var activityPersisted = true;
                // A failure to record the open time does not undo the launch; it only changes the
                // status message to an error.
                if (project is not null)
                {
                    try
                    {
                        await runtime.Projects.MarkFileOpenedAsync(
                            projectDocument,
                            project.Id,
                            file.Id).ConfigureAwait(true);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        activityPersisted = false;
                    }
                }
                SetProjectLaunchState(file.Id, ProjectLaunchState.Open);
                // The timer polls sessions so the Open state clears when Blender exits.
                openFileStatusTimer.Start();
                // When incremental-save tracking is on but cannot attach, that message takes
                // precedence over the activity message.
                if (appSettings.TrackIncrementalSaves && project is not null &&
                    !runtime.IncrementalSaves.Track(project.Id, file.FilePath, launch))
                {
                    SetMainToolbarStatus($"Opened {file.Name}; incremental-save monitoring is unavailable", true);
                    return true;
                }
                SetMainToolbarStatus(activityPersisted
                    ? $"Opened {file.Name} in Blender {install.Version}"
                    : $"Opened {file.Name}; activity time could not be saved", !activityPersisted);
                return true;
            }
            catch (BlendDock.Infrastructure.Processes.ProjectAlreadyOpenException exception)
            {
                // An already-open file is marked Open and the timer is started, so its state
                // clears once the existing session ends.
                SetProjectLaunchState(file.Id, ProjectLaunchState.Open);
                openFileStatusTimer.Start();
                ShowConfirmation("File already open", exception.Message, "Close", PendingConfirmation.None);
                return false;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Any other launch failure removes the launch state entirely, which ends the
                // Opening indicator.
                SetProjectLaunchState(file.Id, ProjectLaunchState.None);
                ShowProjectNameDialog(PendingProjectAction.None, "Could not open file", exception.Message, string.Empty, "Close");
                return false;
            }
        }

        /// <summary>
        /// The None state removes the key instead of storing it, so the dictionary's count can
        /// reach zero and the timer can stop. Every call reloads the project list around the
        /// selected project.
        /// </summary>
        private void SetProjectLaunchState(Guid fileId, ProjectLaunchState state)
        {
            if (state == ProjectLaunchState.None)
            {
                projectLaunchStates.Remove(fileId);
            }
            else
            {
                projectLaunchStates[fileId] = state;
            }
            ReloadProjects(selectedProject?.Id, true);
        }

        private async void OpenFileStatusTimer_Tick(object? sender, EventArgs e)
        {
            var sessions = await runtime.Launcher.RefreshOpenSessionsAsync();
            // Running launches are matched to project files by path, ignoring case.
            var openPaths = sessions.ActiveLaunches
                .Select(launch => PathForCompare(launch.FilePath))
                .ToHashSet();
            // Files in all projects are matched, not only the selected one, because launch states
            // can belong to any project.
            var openFileIds = projectDocument.Projects
                .SelectMany(project => project.Files)
                .Where(file => openPaths.Contains(PathForCompare(file.FilePath)))
                .Select(file => file.Id)
                .ToHashSet();
            // Saves and renames are applied before exited files are cleared, so a session that
            // ended since the last scan still has its changes applied.
            var changed = await ApplyBlenderSessionChangesAsync(sessions.Changes);
            // The ids are copied to an array first, because SetProjectLaunchState changes the
            // dictionary during the loop. Any file with a launch state but no running session
            // counts as exited, Opening included.
            var exitedIds = projectLaunchStates.Keys.Except(openFileIds).ToArray();
            foreach (var fileId in exitedIds)
            {
                SetProjectLaunchState(fileId, ProjectLaunchState.None);
            }
            RefreshProjectFiles(selectedProject);
            // The preview is rebuilt only when a session change was actually applied.
            if (changed)
            {
                await RefreshProjectPreviewAsync();
            }
            // Polling ends once no file has a launch state; the next successful open starts it
            // again.
            if (projectLaunchStates.Count == 0)
            {
                openFileStatusTimer.Stop();
            }
        }

        /// <summary>
        /// Saves in place, saves under a new name and embedded previews are sorted out against the
        /// projects by RefreshChangedTrackedFilesAsync. A failure is reported and the caller goes
        /// on. The result is true when a file's open state changed.
        /// </summary>
        private async Task<bool> ApplyBlenderSessionChangesAsync(IReadOnlyList<BlenderFileSessionChange> changes)
        {
            try
            {
                return await RefreshChangedTrackedFilesAsync(changes);
            }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException or JsonException or InvalidOperationException or InvalidDataException)
            {
                // The error is only shown in the toolbar, and false makes the tick skip the
                // preview refresh.
                SetMainToolbarStatus($"Could not update a file saved in Blender: {exception.Message}", true);
                return false;
            }
        }

        /// <summary>
        /// These events may arrive on any thread, so the work runs on the UI dispatcher. Unwrap
        /// flattens the nested task, and the result is not awaited.
        /// </summary>
        private void IncrementalSaves_FileDetected(object? sender, IncrementalSaveDetectedEventArgs e) =>
            Dispatcher.InvokeAsync(() => AddIncrementalSaveAsync(e)).Task.Unwrap();

        private void IncrementalSaves_FileChanged(object? sender, TrackedBlendFileChangedEventArgs e) =>
            Dispatcher.InvokeAsync(() => ApplyIncrementalProjectFileWriteAsync(e)).Task.Unwrap();
}
