using System.Diagnostics.CodeAnalysis;

namespace BlendDock.App;

/// <summary>
/// Dropping onto the file list and the project sidebar: .blend files from Explorer join the
/// selected project, and rows dragged inside the app move between groups or to another project.
/// While a drag nears the top or bottom of the file list, the list scrolls.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The height of the band at each end of the file list that scrolls it during a drag.
    /// </summary>
    private const double FileDragAutoScrollEdge = 36;
    /// <summary>
    /// Pixels per timer tick at the very edge; the speed falls to zero across the band.
    /// </summary>
    private const double FileDragAutoScrollMaxStep = 18;
    /// <summary>
    /// Drag-over events keep arriving while the pointer rests over the list, so a longer silence
    /// means the drag left it.
    /// </summary>
    private const long FileDragAutoScrollIdleMilliseconds = 200;
    private double fileDragAutoScrollVelocity;
    private long lastFileDragOverTicks;
    /// <summary>
    /// The file row or group header a left press landed on and where, until the press ends or
    /// becomes a drag. A header's id is its group's id.
    /// </summary>
    private (Guid FileId, Point Position, bool IsGroupHeader)? filePressOrigin;

    /// <summary>
    /// A press on a file row selects it, Shift and Ctrl extending the selection, except a plain
    /// press on one file of a multi-selection, which keeps the set for a drag. Presses on the
    /// row's own buttons, boxes and lists are left to them. A press on a group header waits:
    /// released, it toggles the group; dragged, it moves the group.
    /// </summary>
    private void ProjectFilesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        filePressOrigin = null;
        for (var element = e.OriginalSource as DependencyObject; element is not null and not ItemsControl;
             element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
        {
            if (element is ButtonBase or TextBoxBase or ComboBox)
            {
                return;
            }
        }

        if (FindFileRow(e.OriginalSource as DependencyObject) is not { DataContext: PreviewFile file })
        {
            return;
        }

        filePressOrigin = (file.Id, e.GetPosition(ProjectFilesList), file.IsManualGroupHeader);
        if (!file.IsManualGroupHeader && !ShouldPreserveFileSelectionForPotentialDrag(file.Id, Keyboard.Modifiers))
        {
            UpdateFileSelection(file.Id, Keyboard.Modifiers);
        }
    }

    /// <summary>
    /// A press released without a drag on a file of a multi-selection selects that file alone;
    /// on a group header it does what Enter does there.
    /// </summary>
    private async void ProjectFilesList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var origin = filePressOrigin;
        filePressOrigin = null;
        if (origin is { IsGroupHeader: true } header)
        {
            await InspectAndToggleProjectFileGroupAsync(header.FileId);
        }
        else if (origin is { } press && ShouldPreserveFileSelectionForPotentialDrag(press.FileId, Keyboard.Modifiers))
        {
            UpdateFileSelection(press.FileId, ModifierKeys.None);
        }
    }

    /// <summary>
    /// Once a pressed row moves past the system drag distance, the selected rows (or the pressed
    /// one alone) are dragged as a FileDragPayload, which the file list and the sidebar accept. A
    /// dragged group header carries its group id, with its own id and its files' ids as the rows
    /// grabbed, and only another project in the sidebar takes it.
    /// </summary>
    private void ProjectFilesList_MouseMove(object sender, MouseEventArgs e)
    {
        if (filePressOrigin is not { } press || e.LeftButton != MouseButtonState.Pressed || selectedProject is null)
        {
            return;
        }

        var offset = e.GetPosition(ProjectFilesList) - press.Position;
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        filePressOrigin = null;
        IReadOnlyList<Guid> fileIds = press.IsGroupHeader
            ? [press.FileId, .. FindSelectedProjectGroup()?.Files.Where(file => file.ManualGroupId == press.FileId).Select(file => file.Id) ?? []]
            : GetFileDragIds(press.FileId);
        SetGrabbedFileRows(fileIds, active: true);
        try
        {
            DragDrop.DoDragDrop(
                ProjectFilesList,
                new DataObject(typeof(FileDragPayload).FullName!, new FileDragPayload(selectedProject.Id, fileIds, press.IsGroupHeader ? press.FileId : null)),
                DragDropEffects.Move);
        }
        finally
        {
            SetGrabbedFileRows([], active: false);
        }
    }

    /// <summary>
    /// Rows dragged inside the app carry a FileDragPayload under its type name.
    /// </summary>
    private bool TryGetAnyFileDragPayload(DragEventArgs e, [MaybeNullWhen(false)] out FileDragPayload payload)
    {
        payload = e.Data.GetDataPresent(typeof(FileDragPayload).FullName!)
            ? e.Data.GetData(typeof(FileDragPayload).FullName!) as FileDragPayload
            : null;
        return payload is { FileIds.Count: > 0 };
    }

    /// <summary>
    /// The row under a drag, found from whatever element the pointer is over; null over the gaps
    /// between rows.
    /// </summary>
    private static Border? FindFileRow(DependencyObject? element)
    {
        while (element is not null and not ItemsControl)
        {
            if (element is Border { Name: "FileRow", DataContext: PreviewFile } row)
            {
                return row;
            }

            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        return null;
    }

    private void ProjectFilesScrollViewer_PreviewDragOver(object sender, DragEventArgs e)
    {
        lastFileDragOverTicks = Environment.TickCount64;
        var y = e.GetPosition(ProjectFilesScrollViewer).Y;
        var bottomBand = ProjectFilesScrollViewer.ViewportHeight - FileDragAutoScrollEdge;
        fileDragAutoScrollVelocity = y < FileDragAutoScrollEdge
            ? -(FileDragAutoScrollEdge - y) / FileDragAutoScrollEdge * FileDragAutoScrollMaxStep
            : y > bottomBand
                ? (y - bottomBand) / FileDragAutoScrollEdge * FileDragAutoScrollMaxStep
                : 0;
        if (fileDragAutoScrollVelocity == 0)
        {
            fileDragAutoScrollTimer.Stop();
        }
        else
        {
            fileDragAutoScrollTimer.Start();
        }
    }

    private void FileDragAutoScrollTimer_Tick(object? sender, EventArgs e)
    {
        if (fileDragAutoScrollVelocity == 0
            || Environment.TickCount64 - lastFileDragOverTicks > FileDragAutoScrollIdleMilliseconds)
        {
            fileDragAutoScrollTimer.Stop();
            return;
        }

        ProjectFilesScrollViewer.ScrollToVerticalOffset(Math.Clamp(
            ProjectFilesScrollViewer.VerticalOffset + fileDragAutoScrollVelocity,
            0,
            ProjectFilesScrollViewer.ScrollableHeight));
    }

    /// <summary>
    /// Reached over the gaps between rows, or over a row the list did not claim.
    /// </summary>
    private void ProjectFilesScrollViewer_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? TryGetExternalBlendFileDrop(e, out _) && FindSelectedProjectGroup() is not null ? DragDropEffects.Copy : DragDropEffects.None
            : TryGetFileDragPayload(e, out _) ? DragDropEffects.Move : DragDropEffects.None;
        SetActiveFileDropTarget(null!, false);
        e.Handled = true;
    }

    /// <summary>
    /// Over a grouped row the drop joins that group; over an ungrouped row it takes the files out
    /// of their groups. External files are left to the scroll viewer.
    /// </summary>
    private void ProjectFilesList_DragOver(object sender, DragEventArgs e)
    {
        if (FindFileRow(e.OriginalSource as DependencyObject) is not { } row || !TryGetFileDragPayload(e, out _))
        {
            return;
        }

        e.Effects = DragDropEffects.Move;
        SetActiveFileDropTarget(row);
        e.Handled = true;
    }

    private async void ProjectFilesList_Drop(object sender, DragEventArgs e)
    {
        if (FindFileRow(e.OriginalSource as DependencyObject) is not { DataContext: PreviewFile target }
            || !TryGetFileDragPayload(e, out var payload))
        {
            return;
        }

        fileDragAutoScrollTimer.Stop();
        SetActiveFileDropTarget(null!, false);
        // Set before the await, because WPF reads it as soon as this handler yields.
        e.Handled = true;
        await MoveFilesToGroupAsync(payload.FileIds, target.ManualGroupId);
    }

    /// <summary>
    /// Only another project accepts dragged rows; a dragged group header moves the whole group.
    /// </summary>
    private bool TryGetProjectDrop(
        DragEventArgs e,
        [NotNullWhen(true)] out ListBoxItem? item,
        [NotNullWhen(true)] out PreviewProject? target,
        [NotNullWhen(true)] out FileDragPayload? payload)
    {
        item = e.OriginalSource is Visual source ? FindVisualParent<ListBoxItem>(source) : null;
        target = item?.DataContext as PreviewProject;
        payload = null;
        return currentSection == NavigationSection.Projects
            && item is not null
            && target is not null
            && TryGetAnyFileDragPayload(e, out payload)
            && payload.ProjectId != target.Id;
    }

    private void ProjectList_DragOver(object sender, DragEventArgs e)
    {
        var accepted = TryGetProjectDrop(e, out var item, out _, out _);
        e.Effects = accepted ? DragDropEffects.Move : DragDropEffects.None;
        SetActiveProjectDropTarget(accepted ? item : null);
        e.Handled = true;
    }

    private void ProjectList_DragLeave(object sender, DragEventArgs e)
    {
        // Leaving one item for another also raises this, so only leaving the list clears it.
        if (!new Rect(ProjectList.RenderSize).Contains(e.GetPosition(ProjectList)))
        {
            SetActiveProjectDropTarget(null);
        }
    }

    private async void ProjectList_Drop(object sender, DragEventArgs e)
    {
        SetActiveProjectDropTarget(null);
        if (!TryGetProjectDrop(e, out _, out var target, out var payload))
        {
            return;
        }

        e.Handled = true;
        if (payload.GroupId is { } groupId)
        {
            await MoveProjectFileGroupToProjectAsync(payload.ProjectId, target.Id, groupId);
        }
        else
        {
            await MoveFilesToProjectAsync(payload, target.Id);
        }
    }
}
