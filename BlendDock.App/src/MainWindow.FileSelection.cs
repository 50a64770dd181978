/*
 * Handles selection, drag-and-drop, smooth wheel scrolling and keyboard navigation for the project
 * file list. Selection lives in selectedFileIds plus selectionAnchorFileId, and each change goes
 * through RefreshFileSelectionVisuals, which rewrites the IsSelected flag on rows in Files and
 * queues a deferred outline redraw. Moves into a group or another project clear the selection
 * first, call runtime.Projects, and restore the earlier selection and anchor if the move throws
 * one of the caught exceptions. Wheel input only moves a target offset; a per-frame spring hooked
 * to CompositionTarget.Rendering carries the scroll viewer there until it settles or a mouse press
 * stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BlendDock.App.Accessibility;
using BlendDock.Core.Models;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    private async void ProjectFilesScrollViewer_Drop(object sender, DragEventArgs e)
    {
        // External file drops are checked first and always marked handled, so a drop with no
        // selected project or no usable paths still reports the rejection in the toolbar.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // The drop ends the drag, so auto-scroll and the drop highlight are cleared before
            // awaiting the add.
            fileDragAutoScrollTimer.Stop();
            SetActiveFileDropTarget(null, false);
            e.Handled = true;
            var project = FindSelectedProjectGroup();
            if (project is not null && TryGetExternalBlendFileDrop(e, out var filePaths))
            {
                await AddFilesToProjectAsync(project.Id, filePaths);
            }
            else
            {
                SetMainToolbarStatus("Only existing .blend files can be added", true);
            }

            return;
        }

        // Otherwise the event is left unhandled unless it carries an internal payload accepted by
        // TryGetFileDragPayload; a null group id moves the files out of any group.
        if (!TryGetFileDragPayload(e, out var payload))
        {
            return;
        }

        fileDragAutoScrollTimer.Stop();
        SetActiveFileDropTarget(null, false);
        e.Handled = true;
        await MoveFilesToGroupAsync(payload.FileIds, null);
    }

    private bool TryGetFileDragPayload(DragEventArgs e, out FileDragPayload payload)
    {
        // Rejects payloads that carry a group id, and payloads from any project other than the
        // selected one; with no selected project the result is false.
        if (!TryGetAnyFileDragPayload(e, out payload) || payload.GroupId.HasValue)
        {
            return false;
        }

        Guid? selectedProjectId = FindSelectedProjectGroup()?.Id;
        return selectedProjectId.HasValue && payload.ProjectId == selectedProjectId.GetValueOrDefault();
    }

    private static bool TryGetExternalBlendFileDrop(DragEventArgs e, out IReadOnlyList<string> filePaths)
    {
        // Keeps only existing files whose extension is .blend in any case, turns them into full
        // paths and drops case-insensitive duplicates, so "a.BLEND" and "A.blend" in one folder
        // become one entry; data that is not a string array yields an empty list and false.
        filePaths = e.Data.GetData(DataFormats.FileDrop) is string[] droppedPaths
            ? droppedPaths
                .Where(path => File.Exists(path) && Path.GetExtension(path).Equals(".blend", StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : Array.Empty<string>();
        return filePaths.Count > 0;
    }

    private async Task MoveFilesToGroupAsync(IReadOnlyCollection<Guid> fileIds, Guid? groupId)
    {
        var project = FindSelectedProjectGroup();
        if (project is null || fileIds.Count == 0)
        {
            return;
        }

        // Row positions are captured before the move so AnimateProjectRowReflow can slide rows
        // from their old Y to the new layout.
        var previousPositions = CaptureProjectRowPositions();
        // The selection is copied because the set is cleared next and must be restorable if the
        // move fails.
        var previousSelection = selectedFileIds.ToArray();
        var previousAnchor = selectionAnchorFileId;
        // Selection and outlines are removed before awaiting so stale highlights do not sit on
        // rows that are about to move.
        selectedFileIds.Clear();
        selectionAnchorFileId = null;
        FileSelectionOutlineLayer.Children.Clear();
        RefreshFileSelectionVisuals();

        try
        {
            await runtime.Projects.MoveFilesToGroupAsync(projectDocument, project.Id, fileIds, groupId, CancellationToken.None);
        }
        catch (InvalidOperationException ex)
        {
            selectedFileIds.UnionWith(previousSelection);
            selectionAnchorFileId = previousAnchor;
            RefreshFileSelectionVisuals();
            SetMainToolbarStatus(ex.Message, true);
            return;
        }

        // Keeps only ids still present in the project's file list.
        selectedFileIds.IntersectWith(project.Files.Select(file => file.Id));
        ReloadProjects(project.Id, true);
        AnimateProjectRowReflow(previousPositions, fileIds, 250, null, fileIds);
        PingProjectFiles(fileIds);

        // One file gives "Moved 1 file into the group"; three with a null group give "Moved 3
        // files out of the group".
        string noun = fileIds.Count == 1 ? "file" : "files";
        string status = groupId.HasValue
            ? $"Moved {fileIds.Count} {noun} into the group"
            : $"Moved {fileIds.Count} {noun} out of the group";
        SetMainToolbarStatus(status, false);
    }

    private async Task MoveFilesToProjectAsync(FileDragPayload payload, Guid targetProjectId)
    {
        var target = projectDocument.Projects.FirstOrDefault(project => project.Id == targetProjectId);
        // Nothing happens when the target project is unknown or is the source project itself.
        if (target is null || payload.ProjectId == targetProjectId)
        {
            return;
        }

        var previousSelection = selectedFileIds.ToArray();
        var previousAnchor = selectionAnchorFileId;
        selectedFileIds.Clear();
        selectionAnchorFileId = null;
        FileSelectionOutlineLayer.Children.Clear();
        RefreshFileSelectionVisuals();

        try
        {
            var movedFiles = await runtime.Projects.MoveFilesToProjectAsync(projectDocument, payload.ProjectId, targetProjectId, payload.FileIds, CancellationToken.None);
            ReloadProjects(targetProjectId, true);
            PingProjectFiles(movedFiles.Select(file => file.Id));
            // The count comes from the files the runtime returned, not from the payload, so the
            // message reflects what actually moved.
            SetMainToolbarStatus($"Moved {movedFiles.Count} {(movedFiles.Count == 1 ? "file" : "files")} to {target.Name}", false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException)
        {
            selectedFileIds.UnionWith(previousSelection);
            selectionAnchorFileId = previousAnchor;
            RefreshFileSelectionVisuals();
            SetMainToolbarStatus(ex.Message, true);
        }
    }

    private void UpdateFileSelection(Guid fileId, ModifierKeys modifiers)
    {
        // Any click on a file leaves group inspection, so the inspector follows the file
        // selection.
        activeInspectorGroupId = null;
        var orderedFileIds = Files
            .Where(file => !file.IsManualGroupHeader)
            .Select(file => file.Id)
            .ToList();

        // Shift with an anchor selects the contiguous range in Files order with group headers
        // skipped; Ctrl+Shift adds the range to the current selection instead of replacing it.
        if (modifiers.HasFlag(ModifierKeys.Shift) && selectionAnchorFileId is Guid anchorId)
        {
            int anchorIndex = orderedFileIds.IndexOf(anchorId);
            int targetIndex = orderedFileIds.IndexOf(fileId);
            if (anchorIndex >= 0 && targetIndex >= 0)
            {
                if (!modifiers.HasFlag(ModifierKeys.Control))
                {
                    selectedFileIds.Clear();
                }

                // With ids [a,b,c,d,e], anchor b and a click on e, Skip(1).Take(4) selects
                // b,c,d,e. The anchor stays put, so later Shift-clicks pivot around the same row.
                foreach (var id in orderedFileIds.Skip(Math.Min(anchorIndex, targetIndex)).Take(Math.Abs(anchorIndex - targetIndex) + 1))
                {
                    selectedFileIds.Add(id);
                }

                RefreshFileSelectionVisuals();
                return;
            }
        }

        // Reached also when Shift is held but the anchor or the target is not in the list. Ctrl
        // toggles: Add returns false for an id already selected, which is then removed.
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            if (!selectedFileIds.Add(fileId))
            {
                selectedFileIds.Remove(fileId);
            }
        }
        else
        {
            selectedFileIds.Clear();
            selectedFileIds.Add(fileId);
        }

        selectionAnchorFileId = fileId;
        RefreshFileSelectionVisuals();
    }

    private bool ShouldPreserveFileSelectionForPotentialDrag(Guid fileId, ModifierKeys modifiers)
    {
        // True only for a plain press on a file that is already part of a multi-selection.
        return modifiers == ModifierKeys.None && selectedFileIds.Count > 1 && selectedFileIds.Contains(fileId);
    }

    private IReadOnlyList<Guid> GetFileDragIds(Guid fileId)
    {
        // Dragging an unselected file carries that file alone; dragging a selected one carries the
        // whole selection in set order.
        if (!selectedFileIds.Contains(fileId))
        {
            return new[] { fileId };
        }

        return selectedFileIds.ToArray();
    }

    private void RefreshFileSelectionVisuals()
    {
        for (int i = 0; i < Files.Count; i++)
        {
            var file = Files[i];
            bool isSelected = selectedFileIds.Contains(file.Id);
            // Rows are records, so changed ones are replaced in the collection with a copy;
            // unchanged rows and group headers are left untouched.
            if (!file.IsManualGroupHeader && file.IsSelected != isSelected)
            {
                Files[i] = file with { IsSelected = isSelected };
            }
        }

        QueueFileSelectionOutlineUpdate();
        RefreshInspectorTarget();
    }

    private void ClearFileSelection()
    {
        activeInspectorGroupId = null;
        selectedFileIds.Clear();
        selectionAnchorFileId = null;
        RefreshFileSelectionVisuals();
    }

    private static void CenterRowInScrollViewer(FrameworkElement row, ScrollViewer scrollViewer)
    {
        // rowTop is the row's Y inside the viewport. With offset 100, rowTop 300, viewport 400 and
        // row height 40, the new offset is 100+300-180=220, clamped to the scrollable range.
        double rowTop = row.TranslatePoint(new Point(), scrollViewer).Y;
        double offset = scrollViewer.VerticalOffset + rowTop - Math.Max(0, (scrollViewer.ActualHeight - row.ActualHeight) / 2);
        scrollViewer.ScrollToVerticalOffset(Math.Clamp(offset, 0, scrollViewer.ScrollableHeight));
        // Forces layout so callers measuring right after see the new offset.
        scrollViewer.UpdateLayout();
    }

    private void ProjectFilesScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // With animation off or nothing to scroll, the event is not handled and the ScrollViewer
        // scrolls normally.
        if (!MotionPreferences.ClientAreaAnimation || ProjectFilesScrollViewer.ScrollableHeight <= 0)
        {
            return;
        }

        // The first wheel event seeds the spring from the current offset and subscribes once;
        // later events only move the target, so quick notches add up.
        if (!isSmoothProjectScrollActive)
        {
            smoothProjectScrollPosition = ProjectFilesScrollViewer.VerticalOffset;
            smoothProjectScrollTarget = smoothProjectScrollPosition;
            smoothProjectScrollVelocity = 0;
            smoothProjectScrollLastFrame = TimeSpan.Zero;
            isSmoothProjectScrollActive = true;
            CompositionTarget.Rendering += SmoothProjectScroll_Rendering;
        }

        // A positive delta (wheel up) lowers the offset; the target is kept within the scrollable
        // range.
        smoothProjectScrollTarget = Math.Clamp(
            smoothProjectScrollTarget - e.Delta * ProjectScrollWheelScale,
            0,
            ProjectFilesScrollViewer.ScrollableHeight);
        e.Handled = true;
    }

    private void ProjectFilesScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A mouse press cancels the animation so the spring does not fight a thumb drag or click.
        StopSmoothProjectScroll();
    }

    private void ProjectFilesScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        QueueFileSelectionOutlineUpdate();
    }

    private void SmoothProjectScroll_Rendering(object sender, EventArgs e)
    {
        if (!isSmoothProjectScrollActive || e is not RenderingEventArgs renderingArgs)
        {
            return;
        }

        // The first frame only records a timestamp, because there is no earlier frame to measure
        // from.
        if (smoothProjectScrollLastFrame == TimeSpan.Zero)
        {
            smoothProjectScrollLastFrame = renderingArgs.RenderingTime;
            return;
        }

        // The step is clamped between 1/240 s and 0.05 s so a stalled frame cannot make a large
        // jump.
        double deltaSeconds = Math.Clamp((renderingArgs.RenderingTime - smoothProjectScrollLastFrame).TotalSeconds, 1.0 / 240.0, 0.05);
        smoothProjectScrollLastFrame = renderingArgs.RenderingTime;
        // Re-clamped each frame because ScrollableHeight can shrink while the animation runs.
        smoothProjectScrollTarget = Math.Clamp(smoothProjectScrollTarget, 0, ProjectFilesScrollViewer.ScrollableHeight);

        // Critically damped spring toward the target offset.
        const double angularFrequency = 18;
        double displacement = smoothProjectScrollPosition - smoothProjectScrollTarget;
        double decay = Math.Exp(-angularFrequency * deltaSeconds);
        // Closed-form spring step: with displacement 100, velocity 0 and dt 1/60, decay is about
        // 0.741 and impulse is 30, giving displacement about 96.3 and velocity about -400.
        double impulse = (smoothProjectScrollVelocity + angularFrequency * displacement) * deltaSeconds;
        smoothProjectScrollPosition = Math.Clamp(
            smoothProjectScrollTarget + (displacement + impulse) * decay,
            0,
            ProjectFilesScrollViewer.ScrollableHeight);
        smoothProjectScrollVelocity = (smoothProjectScrollVelocity - angularFrequency * impulse) * decay;
        ProjectFilesScrollViewer.ScrollToVerticalOffset(smoothProjectScrollPosition);

        // The animation continues until it is within 0.12 of the target and slower than 0.8, then
        // snaps exactly to the target and stops.
        if (Math.Abs(smoothProjectScrollTarget - smoothProjectScrollPosition) > 0.12 || Math.Abs(smoothProjectScrollVelocity) > 0.8)
        {
            return;
        }

        ProjectFilesScrollViewer.ScrollToVerticalOffset(smoothProjectScrollTarget);
        StopSmoothProjectScroll();
    }

    private void StopSmoothProjectScroll()
    {
        // Unsubscribes only while active; the rest resets the state to the viewer's current
        // offset, or 0 if the viewer is null.
        if (isSmoothProjectScrollActive)
        {
            CompositionTarget.Rendering -= SmoothProjectScroll_Rendering;
        }

        isSmoothProjectScrollActive = false;
        smoothProjectScrollVelocity = 0;
        smoothProjectScrollLastFrame = TimeSpan.Zero;
        smoothProjectScrollPosition = ProjectFilesScrollViewer?.VerticalOffset ?? 0;
        smoothProjectScrollTarget = smoothProjectScrollPosition;
    }

    private async void ProjectFilesList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys are left alone while a text box or combo box has focus, so typing is not taken
        // over.
        if (Keyboard.FocusedElement is TextBoxBase or ComboBox)
        {
            return;
        }

        // Navigation keys on a focused row move keyboard focus between the project file rows.
        if (Keyboard.FocusedElement is AccessibleRowBorder focusedRow
            && e.Key is Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Up or Key.Down)
        {
            MoveRowKeyboardFocus(GetProjectFileRows(), focusedRow, e.Key, ProjectFilesScrollViewer.ViewportHeight);
            e.Handled = true;
            return;
        }

        if (e.Key is Key.Enter or Key.Space
            && FindVisualParent<Border>(Keyboard.FocusedElement as DependencyObject) is Border headerRow
            && headerRow.DataContext is PreviewFile { IsManualGroupHeader: true } header
            && header.ManualGroupId is Guid groupId)
        {
            e.Handled = true;
            await InspectAndToggleProjectFileGroupAsync(groupId);
            return;
        }

        if (e.Key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            activeInspectorGroupId = null;
            selectedFileIds.Clear();
            selectedFileIds.UnionWith(Files.Where(file => !file.IsManualGroupHeader).Select(file => file.Id));
            // The anchor becomes the first id in set order, or Guid.Empty when there are no files.
            selectionAnchorFileId = selectedFileIds.FirstOrDefault();
            RefreshFileSelectionVisuals();
            e.Handled = true;
        }
        else if (e.Key == Key.G && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Copied before the call because MoveFilesToGroupAsync clears selectedFileIds, which
            // would otherwise empty the list it moves.
            var fileIds = selectedFileIds.ToArray();
            e.Handled = true;
            await MoveFilesToGroupAsync(fileIds, null);
        }
        else if (e.Key == Key.G && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            BeginGroupSelectedFiles();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Enter or Space on a group header, or a click on it: the inspector shows the group, which
    /// then expands or collapses.
    /// </summary>
    private async Task InspectAndToggleProjectFileGroupAsync(Guid groupId)
    {
        // The inspector is refreshed again after the toggle so it shows the group's new expanded
        // state.
        activeInspectorGroupId = groupId;
        RefreshInspectorTarget();
        await ToggleProjectFileGroupAsync(groupId);
        RefreshInspectorTarget();
    }

    private void SecondaryList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ItemsControl list
            || Keyboard.FocusedElement is not AccessibleRowBorder focusedRow
            || e.Key is not (Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Up or Key.Down))
        {
            return;
        }

        // The page size uses the nearest enclosing ScrollViewer's viewport, or the window height
        // if there is none.
        double viewportHeight = FindVisualParent<ScrollViewer>(list)?.ViewportHeight ?? ActualHeight;
        MoveRowKeyboardFocus(FindVisualChildren<AccessibleRowBorder>(list), focusedRow, e.Key, viewportHeight);
        e.Handled = true;
    }

    private static void MoveRowKeyboardFocus(IEnumerable<Border> source, Border current, Key key, double viewportHeight)
    {
        // Only visible, enabled rows count; focus stays put if the current row is not among them.
        var rows = source.Where(row => row.IsVisible && row.IsEnabled).ToList();
        int currentIndex = rows.IndexOf(current);
        if (currentIndex < 0 || rows.Count == 0)
        {
            return;
        }

        // Rows per page minus one, at least 1: a 400 viewport with 36-high rows gives
        // floor(11.1)-1=10.
        int pageSize = Math.Max(1, (int)Math.Floor(viewportHeight / Math.Max(1, current.ActualHeight)) - 1);
        int targetIndex = key switch
        {
            Key.Home => 0,
            Key.End => rows.Count - 1,
            Key.Up => currentIndex - 1,
            Key.Down => currentIndex + 1,
            Key.PageUp => currentIndex - pageSize,
            _ => currentIndex + pageSize,
        };

        // Clamping turns moves past either end into the first or last row.
        var target = rows[Math.Clamp(targetIndex, 0, rows.Count - 1)];
        target.BringIntoView();
        target.Focus();
        Keyboard.Focus(target);
    }

    private IReadOnlyDictionary<Guid, double> CaptureProjectRowPositions()
    {
        // Layout is forced so the captured positions match what is on screen now.
        ProjectFilesList.UpdateLayout();
        // Rows are keyed by file id, and the first row is kept if an id appears on more than one
        // row.
        return GetAnimatedProjectFileRows()
            .GroupBy(row => ((PreviewFile)row.DataContext).Id)
            .ToDictionary(
                group => group.Key,
                group => group.First().TranslatePoint(new Point(), ProjectFilesList).Y);
    }

    private IEnumerable<Border> GetProjectFileRows()
    {
        return FindVisualChildren<Border>(ProjectFilesList)
            .Where(row => row.Name == "FileRow" && row.DataContext is PreviewFile);
    }

    private IEnumerable<Border> GetAnimatedProjectFileRows()
    {
        return GetProjectFileRows().Where(row =>
        {
            var position = row.TranslatePoint(new Point(), ProjectFilesScrollViewer);
            // Keeps rows within 80 units above or below the viewport, so rows scrolling in or out
            // also animate.
            return position.Y + row.ActualHeight >= -80 && position.Y <= ProjectFilesScrollViewer.ViewportHeight + 80;
        });
    }

    private void ProjectFilesList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        QueueGroupShadowBoundsUpdate();
        QueueFileSelectionOutlineUpdate();
    }

    private void QueueFileSelectionOutlineUpdate()
    {
        // At most one outline update waits on the dispatcher at a time, and none is queued while
        // the sidebar width animates or group motion runs.
        if (isSidebarWidthAnimating || activeGroupMotionCount > 0 || fileSelectionOutlineUpdatePending || FileSelectionOutlineLayer is null)
        {
            return;
        }

        fileSelectionOutlineUpdatePending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            try
            {
                // Checked again because an animation may have started after the update was queued.
                if (isSidebarWidthAnimating || activeGroupMotionCount > 0)
                {
                    return;
                }

                ProjectFilesList.UpdateLayout();
                UpdateFileSelectionOutlines();
            }
            finally
            {
                // The flag is cleared in finally so a failed update does not block later ones.
                fileSelectionOutlineUpdatePending = false;
            }
        }));
    }
}
