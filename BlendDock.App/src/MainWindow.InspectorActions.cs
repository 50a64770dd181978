/*
 * Routes actions from the inspector panel by the kind of item it shows, and re-reads a shown file
 * after it changes on disk. The action handler first checks premium actions against the plan. It
 * then passes group, project and Blender-install targets to other handlers and handles the
 * download copy itself. For files, it looks the group and file up again in projectDocument before
 * switching on the action. History and remark edits go through runtime.Projects, then
 * ReloadProjects, so the view follows the saved document. The refresh method uses two fingerprint
 * fields and a busy flag, so the same change must be read twice before the file is refreshed.
 */
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using BlendDock.Core.Licensing;
using BlendDock.Core.Models;
using BlendDock.Infrastructure;
using BlendDock.App.Inspector;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// This is an async void event handler, so exceptions not caught below are rethrown on the UI
    /// synchronization context rather than returned to the caller.
    /// </summary>
    private async void InspectorView_ActionRequested(object? sender, InspectorActionEventArgs e)
    {
        // An action that maps to no premium feature (null) skips the plan check entirely.
        if (PremiumFeatureFor(e.Action) is { } requiredFeature && !EnsurePlanIncludes(requiredFeature))
        {
            return;
        }

        // The group pattern needs both ids to be non-null. A group target missing either id falls
        // through to the later checks and ends at the file check below.
        if (InspectorView.Target is { Kind: InspectorTargetKind.Group, ProjectId: { } projectId, ItemId: { } groupId })
        {
            await HandleInspectorActionAsync(projectId, groupId, e);
            return;
        }

        if (InspectorView.Target is { Kind: InspectorTargetKind.Project, ProjectId: { } selectedProjectId })
        {
            // Unlike the group case, the project handler receives the whole Target rather than a
            // second id.
            await HandleInspectorActionAsync(selectedProjectId, InspectorView.Target, e);
            return;
        }

        if (InspectorView.Target is { Kind: InspectorTargetKind.BlenderInstall })
        {
            HandleBlenderInstallInspectorAction(InspectorView.Target, e);
            return;
        }

        // For a download, only the copy action with a non-blank path is handled. Other download
        // actions fall to the file check below and do nothing.
        if (InspectorView.Target is { Kind: InspectorTargetKind.Download } &&
            e.Action == InspectorAction.CopyPath &&
            !string.IsNullOrWhiteSpace(InspectorView.State.FullPath))
        {
            CopyInspectorText(InspectorView.State.FullPath, "Download URL copied");
            return;
        }

        // Anything that is not a file with both ids ends here, including download actions other
        // than the copy.
        if (InspectorView.Target is not { Kind: InspectorTargetKind.File, ProjectId: { } fileProjectId, ItemId: { } fileId })
        {
            return;
        }

        // The ids are looked up again in the current document. If the file or group has been
        // removed since the inspector showed it, the action does nothing.
        var group = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == fileProjectId);
        var file = group?.Files.FirstOrDefault(candidate => candidate.Id == fileId);
        if (group is null || file is null)
        {
            return;
        }

        // e.ItemId names a history entry among the group's files, not the inspected file. If it is
        // null or matches nothing, every History case below stops without acting.
        var historyFileId = e.ItemId;
        var selectedHistoryFile = group.Files.FirstOrDefault(candidate => candidate.Id == historyFileId);
        switch (e.Action)
        {
            case InspectorAction.CopyPath:
                // Clipboard.SetText throws ExternalException when the clipboard cannot be opened.
                // The message is shown as an error status instead of escaping.
                try
                {
                    Clipboard.SetText(file.FilePath);
                    SetMainToolbarStatus("File path copied");
                }
                catch (ExternalException exception)
                {
                    SetMainToolbarStatus(exception.Message, true);
                }
                break;

            case InspectorAction.Reveal:
                RevealFileInFolder(file);
                break;

            case InspectorAction.Primary:
                // Passes the preview's action text, so the primary button does what the preview
                // labels it.
                await RequestFileActionAsync(
                    file,
                    ToPreviewFile(file).ActionText);
                break;

            case InspectorAction.Relink:
                // activeFileMenuId is set to this file before the menu handler is called with the
                // inspector as sender.
                activeFileMenuId = file.Id;
                RelinkMissingFileMenu_Click(InspectorView, new RoutedEventArgs());
                break;

            case InspectorAction.SaveRemark:
                // The ordinal comparison skips the save and reload when nothing changed. For
                // example, "Draft" against "draft" counts as a change and is saved.
                if (string.Equals(file.Remark, e.Value, StringComparison.Ordinal))
                {
                    break;
                }

                file.Remark = e.Value;
                // The whole document is written, then reloaded with analysis refreshed, so the
                // inspector shows the stored remark.
                await runtime.Projects.UpdateFileAsync(projectDocument);
                ReloadProjects(group.Id, refreshInspectorAnalysis: true);
                SetMainToolbarStatus("Remark saved");
                break;

            case InspectorAction.HistoryOpen:
                if (selectedHistoryFile is null)
                {
                    break;
                }

                // A history save whose required Blender build fails CanOpenHistoryFile is reported
                // as an error and not opened.
                if (!CanOpenHistoryFile(selectedHistoryFile))
                {
                    SetMainToolbarStatus("The Blender version required by this save is not installed.", true);
                    break;
                }

                await RequestFileActionAsync(selectedHistoryFile, "Open");
                break;

            case InspectorAction.HistoryReveal:
                if (selectedHistoryFile is not null)
                {
                    RevealFileInFolder(selectedHistoryFile);
                }

                break;

            case InspectorAction.HistorySaveRemark:
                if (selectedHistoryFile is null)
                {
                    break;
                }

                // Only the write depends on a change. Unlike SaveRemark, the editors close and the
                // view reloads even when the text is unchanged.
                if (!string.Equals(selectedHistoryFile.Remark, e.Value, StringComparison.Ordinal))
                {
                    selectedHistoryFile.Remark = e.Value;
                    await runtime.Projects.UpdateFileAsync(projectDocument);
                }

                InspectorView.CloseHistoryEditors();
                ReloadProjects(group.Id, refreshInspectorAnalysis: true);
                SetMainToolbarStatus("History remark saved");
                break;

            case InspectorAction.HistoryMakeCurrent:
                if (selectedHistoryFile is null)
                {
                    break;
                }

                try
                {
                    // If the service throws InvalidOperationException, its message is shown and
                    // the editors stay open without a reload.
                    await runtime.Projects.SetFileHistoryCurrentAsync(projectDocument, group.Id, selectedHistoryFile.Id);
                    InspectorView.CloseHistoryEditors();
                    ReloadProjects(group.Id, refreshInspectorAnalysis: true);
                    SetMainToolbarStatus($"{selectedHistoryFile.Name} is now current");
                }
                catch (InvalidOperationException exception)
                {
                    SetMainToolbarStatus(exception.Message, true);
                }

                break;

            case InspectorAction.HistoryRestoreAsCopy:
                if (selectedHistoryFile is not null)
                {
                    await RestoreFileHistoryVersionAsync(selectedHistoryFile, group, file);
                }

                break;

            case InspectorAction.HistoryLink:
                if (selectedHistoryFile is null)
                {
                    break;
                }

                try
                {
                    // Linking needs both the inspected file's id and the chosen entry's id.
                    // Unlinking below needs only the entry's id.
                    await runtime.Projects.LinkFileHistoryAsync(
                        projectDocument,
                        group.Id,
                        file.Id,
                        selectedHistoryFile.Id);
                    InspectorView.CloseHistoryEditors();
                    ReloadProjects(group.Id, refreshInspectorAnalysis: true);
                    SetMainToolbarStatus($"Linked {selectedHistoryFile.Name} to file history");
                }
                catch (InvalidOperationException exception)
                {
                    SetMainToolbarStatus(exception.Message, true);
                }

                break;

            case InspectorAction.HistoryUnlink:
                if (selectedHistoryFile is null)
                {
                    break;
                }

                try
                {
                    await runtime.Projects.UnlinkFileHistoryAsync(
                        projectDocument,
                        group.Id,
                        selectedHistoryFile.Id);
                    InspectorView.CloseHistoryEditors();
                    ReloadProjects(group.Id, refreshInspectorAnalysis: true);
                    SetMainToolbarStatus($"Unlinked {selectedHistoryFile.Name}; the file was not changed");
                }
                catch (InvalidOperationException exception)
                {
                    SetMainToolbarStatus(exception.Message, true);
                }

                break;

            case InspectorAction.Analyze:
                // Analysis is queued and cancelled per inspector target, with the resolved file
                // passed when queueing.
                QueueInspectorAnalysis(InspectorView.Target, file);
                break;

            case InspectorAction.CancelAnalysis:
                CancelInspectorAnalysis(InspectorView.Target);
                break;
        }
    }

    /// <summary>
    /// Also async void: exceptions outside the filtered catch escape to the UI context.
    /// </summary>
    private async void RefreshInspectorFileAfterExternalSave()
    {
        // The busy flag is set before the first await, so a call that arrives while a refresh is
        // running returns here.
        if (isRefreshingInspectorFile ||
            !isInspectorOpen ||
            inspectorCoordinator.Target is not { Kind: InspectorTargetKind.File, ProjectId: { } projectId, ItemId: { } fileId })
        {
            return;
        }

        var group = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
        var file = group?.Files.FirstOrDefault(candidate => candidate.Id == fileId);
        if (group is null || file is null)
        {
            return;
        }

        // This is a two-read debounce. A fingerprint equal to the last observed one clears pending
        // and stops. A new fingerprint is only recorded as pending. The refresh runs when the same
        // fingerprint is read on two calls in a row. Example: observed is A and the file is saved
        // as B. The first call stores pending B. The second call reads B again, refreshes, and
        // sets observed to B.
        var fingerprint = ReadInspectorFileFingerprint(file.Id, file.FilePath);
        if (observedInspectorFile.HasValue && fingerprint == observedInspectorFile.Value)
        {
            pendingInspectorFile = null;
            return;
        }
        if (pendingInspectorFile != fingerprint)
        {
            pendingInspectorFile = fingerprint;
            return;
        }

        isRefreshingInspectorFile = true;
        try
        {
            try
            {
                var installs = await GetInstalledBlenderBuildsAsync();
                // Releases are loaded once and kept in the field for later refreshes.
                cachedReleases ??= await runtime.Catalog.LoadCachedAsync();
                await runtime.Projects.RefreshFileAsync(
                    projectDocument,
                    group.Id,
                    file.Id,
                    installs,
                    cachedReleases);
                // The new fingerprint is recorded only after RefreshFileAsync succeeds.
                observedInspectorFile = fingerprint;
                pendingInspectorFile = null;
                ReloadProjects(group.Id, refreshInspectorAnalysis: true);
                await RefreshInspectorThumbnailAfterSaveAsync(
                    group.Id,
                    file.Id);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // After an I/O, access or data error, pending is cleared and observed is left
                // unchanged, so the next calls must again read the same fingerprint twice before
                // retrying.
                pendingInspectorFile = null;
            }
        }
        finally
        {
            // Resetting the flag in finally keeps future refreshes possible even when an
            // unfiltered exception escapes.
            isRefreshingInspectorFile = false;
        }
    }
}
