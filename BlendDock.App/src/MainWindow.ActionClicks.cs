/*
 * Handles the main window's click events for the confirmation dialog, favorites and per-file
 * action buttons. The Confirm handler switches on pendingConfirmation and reads its target from
 * shared fields (selected project group, activeFileMenuId, activeFileGroupMenuId,
 * pendingUninstall, pendingUserDataBackupPath, selectedProject). Each action is awaited through
 * the runtime services before the dialog is closed and the lists or status text are refreshed. A
 * failure of one of the caught exception types leaves the dialog showing the error. Favorite and
 * file-button clicks find the matching install, project or file, switch navigation section and
 * hand file work to RequestFileActionAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BlendDock.Core.Models;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    private async void ConfirmActionButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Disabled first so a second click cannot start the same action while the awaited work is
        // running; only the error path turns it back on here.
        ConfirmActionButton.IsEnabled = false;
        // Clears the message from an earlier failed attempt before retrying.
        SetLiveRegionText(ConfirmationError, string.Empty);
        try
        {
            switch (pendingConfirmation)
            {
                case PendingConfirmation.RemoveFile:
                    // If the group or file id is missing, nothing runs and CloseConfirmation is
                    // not called.
                    if (FindSelectedProjectGroup() is { } group && activeFileMenuId is Guid fileId)
                    {
                        // Awaited before closing, so a failed removal keeps the dialog and shows
                        // its error.
                        await runtime.Projects.RemoveFileAsync(projectDocument, group.Id, fileId);
                        CloseConfirmation();
                        ReloadProjects(group.Id, preserveListScroll: true);
                        SetMainToolbarStatus("File removed from project", false);
                    }
                    break;
                case PendingConfirmation.RemoveFileGroup:
                    if (FindSelectedProjectGroup() is { } removableGroup && activeFileGroupMenuId is Guid groupId)
                    {
                        // The preparation animation runs before any data changes.
                        await AnimateGroupRemovalPreparationAsync(groupId);
                        // Row positions are taken before removal and reload so the reflow
                        // animation can start rows from where they were.
                        var oldRowPositions = CaptureProjectRowPositions();
                        // Collected before the removal from the files whose ManualGroupId matches
                        // the group, then passed to the reflow animation as removed rows.
                        var removedFileIds = removableGroup.Files
                            .Where(file => file.ManualGroupId == groupId)
                            .Select(file => file.Id)
                            .ToArray();
                        await runtime.Projects.RemoveFileGroupAsync(projectDocument, removableGroup.Id, groupId);
                        // An inspector still pointing at the deleted group is cleared.
                        if (activeInspectorGroupId == groupId)
                        {
                            activeInspectorGroupId = null;
                        }

                        CloseConfirmation();
                        ReloadProjects(removableGroup.Id, preserveListScroll: true);
                        AnimateProjectRowReflow(oldRowPositions, Array.Empty<Guid>(), 250, null, removedFileIds);
                        SetMainToolbarStatus("Group removed; files remain in the project", false);
                    }
                    break;
                case PendingConfirmation.Uninstall:
                    if (pendingUninstall is not null)
                    {
                        // Settings are loaded at confirm time to get the current InstallRoot for
                        // the uninstaller.
                        var settings = await runtime.Settings.LoadAsync();
                        var start = runtime.Uninstaller.Start(pendingUninstall, settings.InstallRoot);
                        CloseConfirmation();
                        // Only a managed removal reloads the installs list; in the other case the
                        // status asks the user to refresh once the Windows uninstaller finishes.
                        if (start.Kind == UninstallKind.ManagedReversible)
                        {
                            await LoadInstallsPanelAsync(true);
                            SetInspectorContextStatus("Managed Blender installation removed", false);
                        }
                        else
                        {
                            SetInspectorContextStatus("Windows uninstaller opened. Refresh after it finishes.", false);
                        }
                    }
                    else
                    {
                        CloseConfirmation();
                    }
                    break;
                case PendingConfirmation.OpenWithChangedVersion:
                {
                    var openGroup = FindSelectedProjectGroup();
                    // A file that vanished since the dialog opened throws here; the catch below
                    // shows the message in the dialog.
                    var file = openGroup?.Files.FirstOrDefault(candidate => candidate.Id == activeFileMenuId)
                        ?? throw new InvalidOperationException("File is no longer available.");
                    // The dialog closes before the open runs, so the file action is not started
                    // from inside the confirmation.
                    CloseConfirmation();
                    await ExecuteFileActionAsync(file, "Open");
                    break;
                }
                case PendingConfirmation.RestoreUserData:
                    if (pendingUserDataBackupPath is not null)
                    {
                        // The application shuts down only after the restore completes; a failure
                        // keeps it running with the error shown.
                        await runtime.DataBackups.RestoreAsync(pendingUserDataBackupPath);
                        CloseConfirmation();
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        CloseConfirmation();
                    }
                    break;
                case PendingConfirmation.ResetUserData:
                    // Reset has no pending target to check and always ends in shutdown when it
                    // succeeds.
                    await runtime.DataBackups.ResetAsync();
                    CloseConfirmation();
                    Application.Current.Shutdown();
                    break;
                case PendingConfirmation.RemoveProject:
                    if (selectedProject is not null)
                    {
                        await runtime.Projects.RemoveProjectAsync(projectDocument, selectedProject.Id);
                        CloseConfirmation();
                        // The removed project is still the selection, so the first remaining one
                        // takes its place.
                        ReloadProjects(null, preserveListScroll: true, selectFirstWhenMissing: true);
                        SetMainToolbarStatus("Project removed from BlenDock", false);
                    }
                    else
                    {
                        CloseConfirmation();
                    }
                    break;
                default:
                    CloseConfirmation();
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException
            or InvalidDataException or Win32Exception)
        {
            // These are shown in the dialog, among them a refused backup file (InvalidDataException)
            // and a declined Windows uninstaller prompt (Win32Exception), and Confirm can be retried.
            SetLiveRegionText(ConfirmationError, ex.Message);
            ConfirmActionButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Ignores clicks whose sender carries no FavoriteItem.
    /// </summary>
    private async void FavoriteItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FavoriteItem item })
        {
            return;
        }

        switch (item.Kind)
        {
            case FavoriteKind.Version:
            {
                if (item.Version is not { } version)
                {
                    break;
                }

                // A null installedBlenderBuilds or no build with that version sends the user to
                // downloads for it.
                var install = installedBlenderBuilds?.FirstOrDefault(candidate => candidate.Version == version);
                if (install is not null)
                {
                    // The category is set from the build's channel before the section is shown, so
                    // the installs panel opens on that channel.
                    appSettings.SelectedInstallCategory = CategoryForChannel(install.Channel);
                    ShowNavigationSection(NavigationSection.Installs);
                    await LoadInstallsPanelAsync(false);
                }
                else
                {
                    await ShowDownloadsAsync(version);
                }
                break;
            }
            case FavoriteKind.Project:
                ShowNavigationSection(NavigationSection.Projects);
                // Becomes null when no loaded project has the favorite's id.
                ProjectList.SelectedItem = allProjects.FirstOrDefault(candidate => candidate.Id == item.ProjectId);
                break;
            case FavoriteKind.File:
            {
                var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == item.ProjectId);
                var file = project?.Files.FirstOrDefault(candidate => candidate.Id == item.FileId);
                // A favorite whose project or file no longer exists is ignored.
                if (project is null || file is null)
                {
                    return;
                }

                // The matching entry from allProjects becomes selectedProject and is then given to
                // the list as its selection.
                selectedProject = allProjects.FirstOrDefault(candidate => candidate.Id == project.Id);
                ShowNavigationSection(NavigationSection.Projects);
                ProjectList.SelectedItem = selectedProject;
                // The action text comes from ToPreviewFile with a null second argument, the same
                // text a preview row carries.
                await RequestFileActionAsync(file, ToPreviewFile(file, null).ActionText);
                break;
            }
        }
    }

    private async void FileActionButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: PreviewFile preview })
        {
            return;
        }

        // The file is looked up again by the preview's id in the selected project group; a stale
        // preview with no match does nothing.
        var file = FindSelectedProjectGroup()?.Files.FirstOrDefault(candidate => candidate.Id == preview.Id);
        if (file is null)
        {
            return;
        }

        await RequestFileActionAsync(file, preview.ActionText);
    }
}
