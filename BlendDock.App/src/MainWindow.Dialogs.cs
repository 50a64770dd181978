/*
 * Runs the main window's context-menu commands and its two modal overlays: the confirmation dialog
 * for removals, user-data reset or restore and uninstalls, and the safe-open dialog shown when a
 * file opens with a different version. Menu handlers read the ids and anchor recorded when a menu
 * opened. They then either call the project service and reload the list, or stage a pending action
 * and show an overlay. Each overlay keeps its pending state in fields that its close method
 * resets. A cancellation source doubles as the "work in progress" marker, and both overlays
 * remember which element had focus and return focus to it when they close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.BlendFiles;
using BlendDock.Infrastructure.Installs;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the destination-group submenu each time it is opened. Nothing happens without a
    /// selected project and the anchor the file menu opened from, because the submenu is positioned
    /// at that anchor.
    /// </summary>
    private void MoveFileToGroupMenu_Click(object sender, RoutedEventArgs e)
    {
        if (FindSelectedProjectGroup() is not { } project
            || activeMenuAnchor is null)
        {
            return;
        }

        // Cleared first so buttons from an earlier opening, possibly for another project, are not
        // shown again. Each rebuild wires the click handler only to the new buttons.
        GroupMoveChoices.Children.Clear();
        // Names are ordered ignoring case, so "assets", "Props", "scenes" stay alphabetical
        // instead of an ordinal sort putting "Props" first.
        foreach (var group in project.FileGroups.OrderBy(group => group.Name, StringComparer.OrdinalIgnoreCase))
        {
            var button = new Button
            {
                Content = group.Name,
                Tag = group.Id,
                ToolTip = "Move selected files into " + group.Name,
                Style = (Style)FindResource("MenuButton")
            };
            button.Click += MoveFilesToNamedGroup_Click;
            GroupMoveChoices.Children.Add(button);
        }

        ShowActionMenu(GroupMoveMenuItems, activeMenuAnchor, activeActionMenuCursorPoint);
    }

    private async void MoveFilesToNamedGroup_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds a Guid is acted on; any other sender is ignored.
        if (sender is not Button { Tag: Guid groupId })
        {
            return;
        }

        // Hidden before the await so the menu does not stay on screen while the move runs.
        ActionMenu.Visibility = Visibility.Collapsed;
        await MoveFilesToGroupAsync(GetMenuFileIds(), groupId);
    }

    private void BackToFileMenu_Click(object sender, RoutedEventArgs e)
    {
        if (activeMenuAnchor is not null)
        {
            // Goes back to the root recorded for the file menu, or to the plain file menu items
            // when none was recorded.
            ShowActionMenu(activeFileMenuRoot ?? FileMenuItems, activeMenuAnchor, activeActionMenuCursorPoint);
        }
    }

    private async void RemoveFileFromGroupMenu_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        // A null group id moves the files out of any manual group.
        await MoveFilesToGroupAsync(GetMenuFileIds(), null);
    }

    private async void DetachIncrementalFileMenu_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        if (FindSelectedProjectGroup() is not { } project || activeFileMenuId is not { } fileId)
        {
            return;
        }

        // Sets the file's exclusion flag for automatic incremental grouping. The reload keeps the
        // same project and search text, so the list regroups without losing the filter.
        await runtime.Projects.SetIncrementalGroupingExcludedAsync(projectDocument, project.Id, fileId, true);
        ReloadProjects(project.Id, preserveSearch: true);
        SetMainToolbarStatus("File kept separate from its incremental family", false);
    }

    private async void RestoreIncrementalFileMenu_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        if (FindSelectedProjectGroup() is not { } project || activeFileMenuId is not { } fileId)
        {
            return;
        }

        // The same call with false clears the exclusion, letting the file rejoin its incremental
        // family on reload.
        await runtime.Projects.SetIncrementalGroupingExcludedAsync(projectDocument, project.Id, fileId, false);
        ReloadProjects(project.Id, preserveSearch: true);
        SetMainToolbarStatus("Automatic incremental grouping restored", false);
    }

    private void RenameFileGroupMenu_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        var project = FindSelectedProjectGroup();
        // The id comes from when the group menu opened. A cleared or stale id yields null, and the
        // rename is skipped.
        var group = project?.FileGroups.FirstOrDefault(candidate => candidate.Id == activeFileGroupMenuId);
        if (group is null)
        {
            return;
        }

        // Only stages the rename: the name dialog carries PendingProjectAction.RenameFileGroup and
        // the current name as its starting text.
        ShowProjectNameDialog(PendingProjectAction.RenameFileGroup, "Rename file group", "Enter a new group name.", group.Name, "Rename");
    }

    private async void SelectFileGroupMenu_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        if (activeFileGroupMenuId is not { } groupId)
        {
            return;
        }

        await SelectFileGroupAsync(groupId);
    }

    /// <summary>
    /// Expands a collapsed group before selecting its files. It then fetches the selected project
    /// again instead of reusing the earlier reference, and stops if none is selected any more.
    /// </summary>
    private async Task SelectFileGroupAsync(Guid groupId)
    {
        var project = FindSelectedProjectGroup();
        if (project is null)
        {
            return;
        }

        var group = project.FileGroups.FirstOrDefault(candidate => candidate.Id == groupId);
        // This pattern is false when no group has the id, so an unknown id skips the toggle. The
        // selection below then simply matches no files.
        if (group is { IsExpanded: false })
        {
            await ToggleProjectFileGroupAsync(groupId);
        }

        project = FindSelectedProjectGroup();
        if (project is null)
        {
            return;
        }

        // Clearing the inspector group and the old selection makes the group's files the whole
        // selection rather than an addition to it.
        activeInspectorGroupId = null;
        selectedFileIds.Clear();
        selectedFileIds.UnionWith(project.Files.Where(file => file.ManualGroupId == groupId).Select(file => file.Id));
        // The anchor becomes one of the group's file ids, or the element type's default when the
        // group has no files.
        selectionAnchorFileId = selectedFileIds.FirstOrDefault();
        RefreshFileSelectionVisuals();
        // Singular and plural: a count of 1 gives "Selected 1 group file", and 3 gives "Selected 3
        // group files".
        SetMainToolbarStatus($"Selected {selectedFileIds.Count} group {(selectedFileIds.Count == 1 ? "file" : "files")}", false);
    }

    private void RemoveFileGroupMenu_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        var project = FindSelectedProjectGroup();
        var group = project?.FileGroups.FirstOrDefault(candidate => candidate.Id == activeFileGroupMenuId);
        if (group is null)
        {
            return;
        }

        // activeFileGroupMenuId stays set while the dialog is open, because ConfirmAction_Click
        // reads it. CloseConfirmation clears it afterwards.
        ShowConfirmation("Remove group?", "Remove '" + group.Name + "'? Its files will become ungrouped and no files will be deleted.", "Remove", PendingConfirmation.RemoveFileGroup);
    }

    private void OpenFolder(string? folder, string unavailableMessage)
    {
        try
        {
            // A blank or missing folder becomes a DirectoryNotFoundException carrying the caller's
            // message. Since that type derives from IOException, it reaches the catch below and
            // appears as a toolbar error instead of escaping.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException(unavailableMessage);
            }

            // UseShellExecute hands the folder path to the Windows shell, which opens it as a
            // folder. Without it, Process.Start would try to run the path as a program.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            SetMainToolbarStatus(exception.Message, true);
        }
    }

    private void RemoveProjectMenu_Click(object sender, RoutedEventArgs e)
    {
        // All three menus are collapsed because this command can be reached from any of them.
        ActionMenu.Visibility = Visibility.Collapsed;
        SidebarProjectMenu.Visibility = Visibility.Collapsed;
        MainAddMenu.Visibility = Visibility.Collapsed;
        if (selectedProject is null)
        {
            return;
        }

        ShowConfirmation("Remove project?", "Remove '" + selectedProject.Name + "' and its file references from BlenDock? No files will be deleted from disk.", "Remove", PendingConfirmation.RemoveProject);
    }

    private void RemoveFileMenu_Click(object sender, RoutedEventArgs e)
    {
        ActionMenu.Visibility = Visibility.Collapsed;
        var project = FindSelectedProjectGroup();
        var file = project?.Files.FirstOrDefault(candidate => candidate.Id == activeFileMenuId);
        if (file is null)
        {
            return;
        }

        ShowConfirmation("Remove file?", "Remove '" + file.Name + "' from this project? The .blend file will remain on disk.", "Remove", PendingConfirmation.RemoveFile);
    }

    private void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: InstallItem item })
        {
            return;
        }

        // With no registered uninstaller, the folder is revealed and the status explains why,
        // instead of opening a confirmation.
        if (!item.CanUninstall)
        {
            RevealPathInFolder(item.Install.ExecutablePath, "Blender installation folder is unavailable.", SetInstallsStatus);
            SetInstallsStatus("This external Blender has no registered Windows uninstaller; its folder is open for manual management.", false);
            return;
        }

        RequestBlenderUninstall(item.Install);
    }

    private void RequestBlenderUninstall(BlenderInstall install)
    {
        // Staged before the dialog: the Uninstall case in ConfirmAction_Click runs only while this
        // is non-null, and CloseConfirmation clears it.
        pendingUninstall = install;
        // The message depends on IsManaged: a managed install is moved to a recovery folder, while
        // other installs get their registered uninstaller.
        ShowConfirmation("Uninstall Blender " + install.Version + "?", install.IsManaged ? "The managed installation will be moved to BlenDock's recovery folder." : "BlenDock will open this installation's registered Windows uninstaller.", "Uninstall", PendingConfirmation.Uninstall);
    }

    private void LaunchInstall_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: InstallItem item })
        {
            return;
        }

        LaunchBlenderInstall(item.Install);
    }

    private async void LaunchBlenderInstall(BlenderInstall install)
    {
        try
        {
            // The timer starts and the status is set only after the launch call returns. A failing
            // launch leaves the timer stopped and shows the exception message instead.
            await runtime.Launcher.OpenBlankAsync(install, selectedProject?.Id);
            openFileStatusTimer.Start();
            SetInspectorContextStatus("Launching Blender " + install.Version, false);
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            SetInspectorContextStatus(exception.Message, true);
        }
    }

    /// <summary>
    /// Runs an installed-build inspector action: Primary launches the build, Secondary uninstalls
    /// it or, without an uninstaller, shows its folder. The target names the install by id.
    /// </summary>
    private void HandleBlenderInstallInspectorAction(InspectorTarget target, InspectorActionEventArgs e)
    {
        // Looks in the install list items first, then in installedBlenderBuilds. When neither
        // holds the selection key, the action is dropped.
        var install = allInstallItems.FirstOrDefault(item => item.Install.Id == target.SelectionKey)?.Install
            ?? installedBlenderBuilds?.FirstOrDefault(candidate => candidate.Id == target.SelectionKey);
        if (install is null)
        {
            return;
        }

        switch (e.Action)
        {
            case InspectorAction.Primary:
                LaunchBlenderInstall(install);
                break;
            // Case order matters: this guarded Secondary must come before the plain one. Secondary
            // therefore uninstalls only when some uninstall kind exists, and otherwise falls
            // through to revealing the folder.
            case InspectorAction.Secondary when BlenderUninstallService.GetKind(install) != UninstallKind.NotAvailable:
                RequestBlenderUninstall(install);
                break;
            case InspectorAction.Secondary:
            case InspectorAction.Reveal:
                RevealPathInFolder(install.ExecutablePath, "Blender installation folder is unavailable.", SetInspectorContextStatus);
                break;
            case InspectorAction.CopyPath:
                CopyInspectorText(install.ExecutablePath, "Blender path copied");
                break;
        }
    }

    /// <summary>
    /// One overlay serves every confirmation and also plain notices, so callers must stage whatever
    /// the action needs before calling this. A Notice hides Cancel and turns the confirm button
    /// into a close button.
    /// </summary>
    private void ShowConfirmation(string title, string message,
        string confirmText, PendingConfirmation action)
    {
        // Captured before the overlay appears, so the remembered element is the one that opened
        // the dialog rather than a control inside it.
        CaptureModalFocus();
        pendingConfirmation = action;
        ConfirmationTitle.Text = title;
        ConfirmationMessage.Text = message;
        SetLiveRegionText(ConfirmationError, string.Empty);
        ConfirmActionButton.Content = confirmText;
        // The Uninstall case disables this button while it works, so every new dialog starts with
        // it enabled.
        ConfirmActionButton.IsEnabled = true;
        ConfirmActionButton.ToolTip = action == PendingConfirmation.Notice
            ? "Close this message" : "Confirm this action";
        CancelConfirmationButton.Visibility = action == PendingConfirmation.Notice
            ? Visibility.Collapsed : Visibility.Visible;
        ConfirmationOverlay.Visibility = Visibility.Visible;
        // Deferred to Input priority so focus is requested after the overlay has become visible; a
        // collapsed element cannot take keyboard focus.
        Dispatcher.BeginInvoke(DispatcherPriority.Input,
            () => ConfirmActionButton.Focus());
    }

    /// <summary>
    /// Dispatches on pendingConfirmation. The removal cases break and reach the shared
    /// CloseConfirmation at the end. The user-data and uninstall cases return early, because they
    /// close the dialog themselves on success and must keep it open on failure.
    /// </summary>
    private async void ConfirmAction_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            switch (pendingConfirmation)
            {
                case PendingConfirmation.RemoveProject:
                    if (selectedProject is not null)
                    {
                        await runtime.Projects.RemoveProjectAsync(
                            projectDocument, selectedProject.Id);
                        // Cleared before the reload so the removed project is not selected again.
                        selectedProject = null;
                        ReloadProjects();
                    }

                    break;

                case PendingConfirmation.RemoveFile:
                    // Uses activeFileMenuId, still set from when the file menu opened;
                    // CloseConfirmation clears it only after this runs.
                    if (FindSelectedProjectGroup() is { } project
                        && activeFileMenuId is { } fileId)
                    {
                        await runtime.Projects.RemoveFileAsync(
                            projectDocument, project.Id, fileId);
                        ReloadProjects(project.Id,
                            preserveSearch: true);
                        SetMainToolbarStatus("File removed from project", false);
                    }

                    break;

                case PendingConfirmation.RemoveFileGroup:
                    if (FindSelectedProjectGroup() is { } removalProject
                        && activeFileGroupMenuId is { } groupId)
                    {
                        await runtime.Projects
                            .RemoveFileGroupAsync(projectDocument, removalProject.Id, groupId);
                        ReloadProjects(removalProject.Id,
                            preserveSearch: true);
                        SetMainToolbarStatus("Group removed", false);
                    }

                    break;

                case PendingConfirmation.ResetUserData:
                case PendingConfirmation.RestoreUserData:
                    CancellationTokenSource cancellation = new();
                    // Published so other code can reach the running operation. The local variable
                    // lets the finally block dispose exactly this source.
                    deleteUserDataCancellation = cancellation;
                    SetUserDataBusy(true);
                    // A staged backup path means restore; null means reset. The status text, and
                    // the service call below, follow that choice.
                    SetUserDataStatus(pendingUserDataBackupPath is null
                        ? "Backing up and removing data..." : "Backing up and restoring data...", false);
                    try
                    {
                        // Both write a safety backup first and then stop further writes, so
                        // BlenDock closes after either, as the dialog said it would.
                        await (pendingUserDataBackupPath is { } backupPath
                            ? runtime.DataBackups.RestoreAsync(backupPath, cancellation.Token)
                            : runtime.DataBackups.ResetAsync(cancellation.Token));
                        deleteUserDataCancellation = null;
                        CloseConfirmation();
                        // Reached only on success. An exception skips the shutdown, passes through
                        // the finally, and is handled by the outer catch.
                        Application.Current.Shutdown();
                    }
                    finally
                    {
                        // The field is cleared only if it still refers to this run, so a newer
                        // source stored in the meantime is kept.
                        if (deleteUserDataCancellation == cancellation)
                        {
                            deleteUserDataCancellation = null;
                        }
                        cancellation.Dispose();
                        // On failure the overlay is still visible and its busy state is undone
                        // here. After success, CloseConfirmation has already hidden it.
                        if (ConfirmationOverlay.Visibility == Visibility.Visible)
                        {
                            SetUserDataBusy(false);
                        }
                    }

                    // Returning skips the shared close at the end, so a failed reset or restore
                    // keeps its dialog on screen.
                    return;

                // With no staged install, the when guard fails and no case matches, so the switch
                // falls through to the shared close.
                case PendingConfirmation.Uninstall
                when pendingUninstall is not null:
                {
                    // Disabled so a second click cannot start another uninstall while the settings
                    // load and the uninstaller starts.
                    ConfirmActionButton.IsEnabled = false;
                    try
                    {
                        var settings = await runtime.Settings.LoadAsync();
                        // A managed removal has finished on return; a registered uninstaller has
                        // only been started.
                        var start = runtime.Uninstaller.Start(pendingUninstall, settings.InstallRoot);
                        CloseConfirmation();
                        // The list is refreshed after closing. A managed move shows at once; a
                        // registered uninstaller may still be running, which the status text
                        // explains.
                        await RefreshBlenderInstallsAsync();
                        SetInstallsStatus(start.Kind == UninstallKind.ManagedReversible
                            ? "Blender moved to BlenDock's recovery folder."
                            : "Blender uninstaller opened. Refresh after Windows removes the installation.", false);
                    }
                    catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        // On failure the dialog stays open with the button enabled and
                        // pendingUninstall kept, so Confirm can be pressed again.
                        ConfirmActionButton.IsEnabled = true;
                        SetLiveRegionText(ConfirmationError,
                            "The Blender uninstaller could not be opened. " + exception.Message);
                    }

                    return;
                }
            }

            if (pendingConfirmation != PendingConfirmation.ResetUserData)
            {
                CloseConfirmation();
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
                or InvalidDataException)
        {
            // User-data failures are reported in the user-data status and unlock its controls,
            // then return. Other failures show on the dialog's error line and keep the pending
            // action, so the dialog stays open for a retry.
            if (pendingConfirmation is PendingConfirmation.ResetUserData or PendingConfirmation.RestoreUserData)
            {
                SetUserDataBusy(false);
                SetUserDataStatus(exception.Message, true);
                return;
            }
            SetLiveRegionText(ConfirmationError, exception.Message);
        }
    }

    private void CancelConfirmation_Click(object sender, RoutedEventArgs e) => CloseConfirmation();

    private void ConfirmationOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape takes the same path as Cancel. Marking the key handled stops it from reaching
        // other key handlers.
        CloseConfirmation();
        e.Handled = true;
    }

    /// <summary>
    /// The single exit for the overlay. It resets every pending field and both menu ids, so a later
    /// confirmation cannot act on a stale target.
    /// </summary>
    private void CloseConfirmation()
    {
        ConfirmationOverlay.Visibility = Visibility.Collapsed;
        SetLiveRegionText(ConfirmationError, string.Empty);
        pendingConfirmation = PendingConfirmation.None;
        pendingUserDataBackupPath = null;
        pendingUninstall = null;
        activeFileMenuId = null;
        activeFileGroupMenuId = null;
        RestoreModalFocus();
    }

    private void ShowSafeOpenDecision(ProjectFileEntry file, BlenderVersion selectedVersion)
    {
        // Both plans are computed up front. The dialog shows both destinations, and the button the
        // user picks reuses the exact plan that was displayed.
        BlendFileSafetyCopyPlan copyPlan = runtime.SafetyCopies.Plan(file.FilePath, selectedVersion, BlendFileSafetyCopyKind.OpenAsCopy);
        BlendFileSafetyCopyPlan backupPlan = runtime.SafetyCopies.Plan(file.FilePath, selectedVersion, BlendFileSafetyCopyKind.Backup);
        // Prefers the resolved created version, then the metadata's format family, and shows
        // "Unknown" when neither exists.
        string savedVersion = file.ResolvedCreatedVersion is { } created
            ? "Blender " + created
            : file.Metadata is { } metadata ? "Blender " + metadata.FormatVersionText + " family" : "Unknown";
        // The older-version warning appears only when the target sorts below a known created
        // version; for example, created 4.2 and selected 3.6 gives a negative CompareTo. An equal,
        // newer or unknown created version gets the upgrade warning.
        string risk = file.ResolvedCreatedVersion is { } priorVersion && selectedVersion.CompareTo(priorVersion) < 0
            ? "An older Blender version may not understand newer file data. Open As Copy keeps your original untouched. Nothing has changed yet."
            : "A newer Blender version can update the file when you save. Open As Copy keeps your original untouched. Nothing has changed yet.";

        CaptureModalFocus();
        SafeOpenSummaryText.Text = file.Name + " will open with a different Blender version. Choose how to protect the original.";
        SafeOpenSavedVersionText.Text = savedVersion;
        SafeOpenSelectedVersionText.Text = "Blender " + selectedVersion;
        SafeOpenRiskText.Text = risk;
        SafeOpenCopyPathText.Text = copyPlan.DestinationPath;
        SafeOpenCopyPathText.ToolTip = copyPlan.DestinationPath;
        SafeOpenBackupPathText.Text = backupPlan.DestinationPath;
        SafeOpenBackupPathText.ToolTip = backupPlan.DestinationPath;
        // Reset each time so a registration choice from an earlier file does not carry over.
        RegisterSafeOpenCopyCheckBox.IsChecked = false;
        // These fields are what ExecuteSafeOpenAsync reads, and CloseSafeOpenDecision clears them.
        pendingSafeOpenFile = file;
        pendingSafeOpenVersion = selectedVersion;
        pendingSafeOpenCopyPlan = copyPlan;
        pendingSafeOpenBackupPlan = backupPlan;
        SetSafeOpenBusy(false);
        SetLiveRegionText(SafeOpenError, string.Empty);
        SafeOpenOverlay.Visibility = Visibility.Visible;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => OpenAsCopySafeOpenButton.Focus());
    }
    private void CancelSafeOpen_Click(object sender, RoutedEventArgs e)
    {
        // While a copy runs, the source is non-null and Cancel only requests cancellation;
        // ExecuteSafeOpenAsync then reports it and keeps the dialog open. When nothing runs,
        // Cancel closes the dialog.
        if (safeOpenCancellation is not null)
        {
            safeOpenCancellation.Cancel();
            return;
        }

        CloseSafeOpenDecision();
    }
    private async void BackupAndOpenSafeOpen_Click(object sender, RoutedEventArgs e)
        => await ExecuteSafeOpenAsync(BlendFileSafetyCopyKind.Backup);
    private async void OpenAsCopySafeOpen_Click(object sender, RoutedEventArgs e)
        => await ExecuteSafeOpenAsync(BlendFileSafetyCopyKind.OpenAsCopy);

    private async Task ExecuteSafeOpenAsync(BlendFileSafetyCopyKind kind)
    {
        // Requires all staged state plus the plan for the chosen kind, and no copy already
        // running. A second click during a copy therefore does nothing.
        if (pendingSafeOpenFile is not { } file || pendingSafeOpenVersion is not { } targetVersion || (kind == BlendFileSafetyCopyKind.OpenAsCopy ? pendingSafeOpenCopyPlan : pendingSafeOpenBackupPlan) is not { } plan || safeOpenCancellation is not null)
        {
            return;
        }

        CancellationTokenSource cancellation = new CancellationTokenSource();
        safeOpenCancellation = cancellation;
        SetSafeOpenBusy(true);
        SetSafeOpenStatus(kind == BlendFileSafetyCopyKind.OpenAsCopy
            ? "Creating the safe copy..." : "Creating the backup...", false);
        try
        {
            // Re-checks that the target version is installed and that the file is not open,
            // because either can change while the dialog is open. Both failures leave the dialog
            // up with nothing copied.
            IReadOnlyList<BlenderInstall> installs = await GetInstalledBlenderBuildsAsync();
            if (!installs.Any(install => install.Version == targetVersion))
            {
                SetSafeOpenStatus("Blender " + targetVersion + " is no longer installed. No file was copied.", true);
                return;
            }

            if (await runtime.Launcher.IsOpenAsync(file.FilePath))
            {
                SetSafeOpenStatus("This file is already open in Blender. Close it before creating a safe copy or backup.", true);
                return;
            }

            string createdPath = await runtime.SafetyCopies.CreateAsync(plan, cancellation.Token);
            // Cleared once the file exists. From here Cancel closes the dialog instead of
            // cancelling, although registration below still uses this token.
            safeOpenCancellation = null;
            // For a backup, the original file is opened once its backup exists.
            if (kind == BlendFileSafetyCopyKind.Backup)
            {
                CloseSafeOpenDecision();
                await ExecuteFileActionAsync(file, "Open");
                return;
            }

            // When the copy is not registered, this in-memory entry, pinned to the target version,
            // is what gets opened. Registration replaces it with the project's own entry.
            ProjectFileEntry copy = new ProjectFileEntry { FilePath = createdPath, ResolvedCreatedVersion = file.ResolvedCreatedVersion, SelectedVersionOverride = targetVersion, Status = ProjectFileStatus.Ready };
            Exception? registrationFailure = null;
            if (RegisterSafeOpenCopyCheckBox.IsChecked == true)
            {
                try
                {
                    // The project is found by which project holds the source file, not by the
                    // current selection, so a selection change during the copy does not misplace
                    // the copy.
                    ProjectGroup? project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Files.Any(candidateFile => candidateFile.Id == file.Id))
                        ?? throw new InvalidOperationException("The source project is no longer available.");
                    // The release catalog is loaded at most once and kept in cachedReleases for
                    // later registrations.
                    cachedReleases ??= await runtime.Catalog.LoadCachedAsync(cancellation.Token);
                    copy = await runtime.Projects.RegisterCopyAsync(projectDocument, project.Id, file.Id, createdPath, targetVersion, installs, cachedReleases, cancellation.Token);
                    ReloadProjects(project.Id, preserveSearch: true);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or KeyNotFoundException)
                {
                    // The failure is held instead of thrown, so the copy is still opened. Its
                    // message is shown only if that open succeeds.
                    registrationFailure = exception;
                }
            }

            CloseSafeOpenDecision();
            if (await ExecuteFileActionAsync(copy, "Open") && registrationFailure is not null)
            {
                SetMainToolbarStatus("Opened the copy, but it could not be added to the project: " + registrationFailure.Message, true);
            }
        }
        catch (OperationCanceledException)
        {
            SetSafeOpenStatus("Copy cancelled. The original file was not changed.", false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            SetSafeOpenStatus("Could not create the safe file: " + exception.Message, true);
        }
        finally
        {
            // Cleared only if the field still refers to this run, so a newer copy's source is left
            // in place.
            if (ReferenceEquals(safeOpenCancellation, cancellation))
            {
                safeOpenCancellation = null;
            }
            cancellation.Dispose();
            // If the overlay closed on success, CloseSafeOpenDecision has already reset the busy
            // state. Otherwise the dialog is unlocked here after an error or cancellation.
            if (SafeOpenOverlay.Visibility == Visibility.Visible)
            {
                SetSafeOpenBusy(false);
            }
        }
    }

    private void SetSafeOpenBusy(bool busy)
    {
        // The action buttons and checkbox lock during a copy. Cancel stays enabled, is relabelled,
        // and gets a wider minimum width for the longer text.
        BackupAndOpenSafeOpenButton.IsEnabled = !busy;
        OpenAsCopySafeOpenButton.IsEnabled = !busy;
        RegisterSafeOpenCopyCheckBox.IsEnabled = !busy;
        CancelSafeOpenButton.Content = busy ? "Cancel copy" : "Cancel";
        CancelSafeOpenButton.MinWidth = busy ? 92 : 76;
    }
    private void SetSafeOpenStatus(string text, bool error)
    {
        // One of two fixed colours marks the text as an error or as plain status.
        SafeOpenError.Foreground = new SolidColorBrush(error ? Color.FromRgb(182, 106, 100) : Color.FromRgb(184, 184, 184));
        SetLiveRegionText(SafeOpenError, text);
    }

    private void SafeOpenOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        // Escape goes through the Cancel handler, so during a copy it cancels rather than closing
        // the dialog.
        CancelSafeOpen_Click(CancelSafeOpenButton, new RoutedEventArgs());
        e.Handled = true;
    }

    private void CloseSafeOpenDecision()
    {
        SafeOpenOverlay.Visibility = Visibility.Collapsed;
        SetLiveRegionText(SafeOpenError, string.Empty);
        pendingSafeOpenFile = null;
        pendingSafeOpenVersion = null;
        pendingSafeOpenCopyPlan = null;
        pendingSafeOpenBackupPlan = null;
        SetSafeOpenBusy(false);
        RestoreModalFocus();
    }

    private void CaptureModalFocus()
    {
        // Prefers the visible, enabled focused element, then the menu anchor, then the active
        // navigation button.
        modalFocusReturn = Keyboard.FocusedElement as UIElement is { IsVisible: true, IsEnabled: true } focused
            ? focused
            : activeMenuAnchor is { IsVisible: true, IsEnabled: true }
                ? activeMenuAnchor : GetActiveNavigationButton();
    }
    private void RestoreModalFocus()
    {
        IInputElement? target = modalFocusReturn;
        // Both fields are cleared at once so the next overlay starts fresh. The menu anchor is
        // dropped along with the remembered element.
        modalFocusReturn = null;
        activeMenuAnchor = null;
        // Deferred until after the overlay collapses. If the remembered element is hidden,
        // disabled or not focusable by then, focus goes to the active navigation button.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (target is UIElement { IsVisible: true, IsEnabled: true, Focusable: true } element)
            {
                Keyboard.Focus(element);
                return;
            }
            GetActiveNavigationButton().Focus();
        });
    }
}
