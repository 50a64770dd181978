/*
 * These methods put the selected project's file list into fixed states for screen capture and
 * render the window to a PNG. Each state change builds a new list of immutable PreviewFile records
 * with `with` and commits it through UpdatePreviewProjectFiles. Row positions are recorded first
 * with CaptureProjectRowPositions, so AnimateProjectRowReflow or a GroupMotionAnimation can
 * animate from the old layout to the new one. They share selectedProject, allProjects, the
 * Projects and Files collections, _groupMotionAnimation and _groupCollapseClock. CaptureClientArea
 * takes its render DPI and an optional metrics file path from environment variables.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BlendDock.Infrastructure;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Throws unless the visible Files collection already holds a selection of at least two
    /// non-header files that the drag logic keeps whole. On success, every dragged row is marked as
    /// grabbed.
    /// </summary>
    public void ShowMultiFileGrabbedForCapture()
    {
        ShowManualGroupSelectionForCapture();
        // Uses the first selected row that is not a group header as the row the drag would start
        // from.
        PreviewFile? file = Files.FirstOrDefault(candidate => !candidate.IsManualGroupHeader && selectedFileIds.Contains(candidate.Id));
        if (file is null || !ShouldPreserveFileSelectionForPotentialDrag(file.Id, ModifierKeys.None))
        {
            throw new InvalidOperationException("The capture requires an existing multi-file selection.");
        }

        IReadOnlyList<Guid> dragIds = GetFileDragIds(file.Id);
        // The drag payload must contain exactly as many ids as are selected, and at least two. A
        // single selected file fails here even if the earlier check passed.
        if (dragIds.Count != selectedFileIds.Count || dragIds.Count < 2)
        {
            throw new InvalidOperationException("The drag payload did not preserve the complete file selection.");
        }

        SetGrabbedFileRows(dragIds, active: true);
    }

    /// <summary>
    /// Reverses ShowMultiFileGrabbedForCapture by passing an empty id list with active set to
    /// false.
    /// </summary>
    public void HideFileGrabbedForCapture() => SetGrabbedFileRows([], active: false);

    /// <summary>
    /// Moves the first member of the first incremental group into the first non-incremental group,
    /// as its new last row. Returns without changes if there is no project, no such header pair or
    /// no member to move.
    /// </summary>
    public void StartFileMoveForCapture(int durationMilliseconds)
    {
        if (selectedProject is null)
        {
            return;
        }

        PreviewFile? source = selectedProject.Files.FirstOrDefault(file => file.IsIncrementalGroupHeader);
        PreviewFile? target = selectedProject.Files.FirstOrDefault(file => file.IsManualGroupHeader && !file.IsIncrementalGroupHeader);
        // If source is null, this compares against a null group id. The guard below still returns
        // in that case, because sourceId cannot be bound.
        PreviewFile? moving = selectedProject.Files.FirstOrDefault(file =>
            !file.IsManualGroupHeader && file.ManualGroupId == source?.ManualGroupId);
        if (source?.ManualGroupId is not { } sourceId ||
            target?.ManualGroupId is not { } targetId ||
            moving is null)
        {
            return;
        }

        // Positions must be read before the list is replaced, or the reflow animation has no
        // starting point.
        IReadOnlyDictionary<Guid, double> beforePositions = CaptureProjectRowPositions();

        List<PreviewFile> sourceMembers = selectedProject.Files
            .Where(file => !file.IsManualGroupHeader && file.ManualGroupId == sourceId && file.Id != moving.Id)
            .ToList();
        List<PreviewFile> targetMembers = selectedProject.Files
            .Where(file => !file.IsManualGroupHeader && file.ManualGroupId == targetId)
            .ToList();

        // Header counts are recomputed instead of decremented. For example, a source group of 3
        // drops to 2 and a target group of 4 rises to 5. The remaining source members get fresh
        // first and last flags. Every target member loses its last flag because the moved file
        // becomes the last member.
        List<PreviewFile> files = selectedProject.Files
            .Where(file => file.Id != moving.Id)
            .Select(file => file.Id == source.Id
                ? file with { ManualGroupFileCount = sourceMembers.Count }
                : file.Id == target.Id
                    ? file with { ManualGroupFileCount = targetMembers.Count + 1 }
                    : file.ManualGroupId == sourceId
                        ? file with
                        {
                            IsFirstManualGroupMember = file.Id == sourceMembers.First().Id,
                            IsLastManualGroupMember = file.Id == sourceMembers.Last().Id
                        }
                        : file.ManualGroupId == targetId
                            ? file with { IsLastManualGroupMember = false }
                            : file)
            .ToList();

        // The target header itself carries targetId, so the index is never -1. The file is
        // inserted right after the group's last row.
        int lastTargetIndex = files.FindLastIndex(file => file.ManualGroupId == targetId);
        files.Insert(lastTargetIndex + 1, moving with
        {
            ManualGroupId = targetId,
            IsManualGroupExpanded = true,
            IsManualGroupVisible = true,
            IsFirstManualGroupMember = false,
            IsLastManualGroupMember = true
        });

        UpdatePreviewProjectFiles(files);
        AnimateProjectRowReflow(beforePositions, new[] { moving.Id }, durationMilliseconds, null, new[] { moving.Id });
    }

    /// <summary>
    /// Moves every member of the first non-incremental group into a new group appended at the end
    /// of the list. The emptied old header stays at the top. Returns without changes if that group
    /// has no members.
    /// </summary>
    public void StartFileGroupCreationForCapture(int durationMilliseconds)
    {
        PreviewFile? source = selectedProject?.Files.FirstOrDefault(file => file.IsManualGroupHeader && !file.IsIncrementalGroupHeader);
        if (source?.ManualGroupId is not { } sourceId)
        {
            return;
        }

        // Members keep their original relative order and appear in that order in the new group.
        List<PreviewFile> members = selectedProject!.Files
            .Where(file => !file.IsManualGroupHeader && file.ManualGroupId == sourceId)
            .ToList();
        if (members.Count == 0)
        {
            return;
        }

        IReadOnlyDictionary<Guid, double> beforePositions = CaptureProjectRowPositions();

        // The same new id serves as both the header row's Id and its ManualGroupId, so the members
        // can reference it.
        Guid groupedId = Guid.NewGuid();
        PreviewFile oldHeader = source with
        {
            ManualGroupFileCount = 0,
            Status = "Empty",
            ModifiedDate = "—",
            ModifiedTime = string.Empty,
            Version = "—",
            HasGroupTopSpacing = false
        };
        // The index refers to position in the filtered sequence. If the first remaining row is a
        // header, it gains top spacing, because the emptied old header is inserted above it next.
        // For example, [H2, a, b] becomes [old header, H2 (spaced), a, b].
        List<PreviewFile> files = selectedProject.Files
            .Where(file => file.Id != source.Id && !members.Any(member => member.Id == file.Id))
            .Select((file, index) => index == 0 && file.IsManualGroupHeader
                ? file with { HasGroupTopSpacing = true }
                : file)
            .ToList();
        files.Insert(0, oldHeader);
        // The new group is appended at the end. The emptied old header is always at index 0, so
        // headerIndex > 0 always holds.
        int headerIndex = files.Count;
        files.Insert(headerIndex, new PreviewFile(
            "Selected review files", string.Empty, "Yesterday", "18:46", "Mixed",
            "Expanded", "#C78A5C", string.Empty, false, "#858585", "#E6E6E6")
        {
            Id = groupedId,
            Remark = "Grouped from selection",
            ManualGroupId = groupedId,
            IsManualGroupHeader = true,
            IsManualGroupExpanded = true,
            ManualGroupFileCount = members.Count,
            HasGroupTopSpacing = headerIndex > 0
        });
        // For 3 members and a headerIndex of 5, the members land at indexes 6, 7 and 8. Only i = 0
        // is marked first and only i = 2 is marked last.
        for (int i = 0; i < members.Count; i++)
        {
            files.Insert(headerIndex + i + 1, members[i] with
            {
                ManualGroupId = groupedId,
                IsManualGroupExpanded = true,
                IsManualGroupVisible = true,
                IsFirstManualGroupMember = i == 0,
                IsLastManualGroupMember = i == members.Count - 1
            });
        }

        UpdatePreviewProjectFiles(files);
        // The new group id appears both in the id list and as the group argument. The moved member
        // ids are passed last.
        AnimateProjectRowReflow(
            beforePositions,
            new[] { groupedId },
            durationMilliseconds,
            groupedId,
            members.Select(file => file.Id).ToArray());
    }

    /// <summary>
    /// Dissolves the first non-incremental group. Its header and members leave the list, and every
    /// other file is stripped of its group fields.
    /// </summary>
    public void StartFileGroupRemovalForCapture(int durationMilliseconds)
    {
        PreviewFile? header = selectedProject?.Files.FirstOrDefault(file => file.IsManualGroupHeader && !file.IsIncrementalGroupHeader);
        if (header?.ManualGroupId is not { } groupId)
        {
            return;
        }

        IReadOnlyDictionary<Guid, double> beforePositions = CaptureProjectRowPositions();
        List<PreviewFile> removedMembers = selectedProject!.Files
            .Where(file => !file.IsManualGroupHeader && file.ManualGroupId == groupId)
            .ToList();
        // Keeps only non-header rows outside the removed group, so all headers are dropped and the
        // result is a flat, ungrouped list.
        List<PreviewFile> files = selectedProject.Files
            .Where(file => !file.IsManualGroupHeader && file.ManualGroupId != groupId)
            .Select(file => file with
            {
                ManualGroupId = null,
                IsManualGroupExpanded = false,
                IsManualGroupVisible = true,
                IsFirstManualGroupMember = false,
                IsLastManualGroupMember = false
            })
            .ToList();
        UpdatePreviewProjectFiles(files);
        // The removed members' ids are passed even though those rows are no longer in the list.
        AnimateProjectRowReflow(beforePositions, Array.Empty<Guid>(), durationMilliseconds, null, removedMembers.Select(file => file.Id).ToArray());
    }

    /// <summary>
    /// Sets a group to expanded or collapsed, flushes layout, optionally adjusts the scroll
    /// position, and then animates the change. Expansion starts a GroupMotionAnimation straight
    /// away. Collapse also runs a height animation whose completion commits the collapsed list.
    /// </summary>
    public async Task StartGroupMotionForCaptureAsync(bool incremental, bool expanded, int durationMilliseconds)
    {
        SetPreviewGroupExpanded(incremental, expanded);

        // The first wait forces layout at Loaded priority. The second yields until
        // Background-priority work queued behind it has run, so the row containers reflect the new
        // state.
        await Dispatcher.InvokeAsync(() => ProjectFilesList.UpdateLayout(), DispatcherPriority.Loaded);
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

        // Assumes every row has the same height, so that scroll offsets convert to row indexes by
        // division.
        const double ItemHeight = 34.3;
        if (ProjectFilesScrollViewer is { } scrollViewer)
        {
            double viewportTop = scrollViewer.TransformToAncestor(this).Transform(new Point(0, 0)).Y;
            double viewportBottom = viewportTop + scrollViewer.ViewportHeight;
            // Inspects up to five rows, starting from the first row estimated to be visible.
            for (int offset = 0; offset <= 4; offset++)
            {
                int firstVisibleIndex = Math.Max(0, (int)Math.Ceiling(scrollViewer.VerticalOffset / ItemHeight)) + offset;
                if (firstVisibleIndex >= ProjectFilesList.Items.Count)
                {
                    break;
                }
                PreviewFile candidate = (PreviewFile)ProjectFilesList.Items[firstVisibleIndex];
                double candidateTop = viewportTop + (firstVisibleIndex * ItemHeight) - scrollViewer.VerticalOffset;
                // Looks for a grouped member row whose top edge sits above the viewport while its
                // bottom is still inside it.
                if (!candidate.IsManualGroupHeader &&
                    candidate.ManualGroupId is not null &&
                    candidateTop < viewportTop &&
                    candidateTop + ItemHeight > viewportTop)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + (firstVisibleIndex * ItemHeight));
                    // After scrolling, the same two dispatcher waits run again before rows are
                    // measured.
                    await Dispatcher.InvokeAsync(() => ProjectFilesList.UpdateLayout(), DispatcherPriority.Loaded);
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                    break;
                }
            }
        }

        PreviewFile? header = selectedProject?.Files.FirstOrDefault(file =>
            file.IsManualGroupHeader && file.IsIncrementalGroupHeader == incremental);
        if (header?.ManualGroupId is not { } groupId)
        {
            return;
        }

        // The group's first member is the single row passed to the animation as moving.
        PreviewFile? firstMember = selectedProject!.Files.FirstOrDefault(file =>
            !file.IsManualGroupHeader && file.ManualGroupId == groupId);
        if (firstMember?.Id is not { } movingFileId)
        {
            return;
        }

        int memberCount = selectedProject.Files.Count(file =>
            !file.IsManualGroupHeader && file.ManualGroupId == groupId);
        Guid[] fadingMemberIds = selectedProject.Files
            .Where(file => !file.IsManualGroupHeader && file.ManualGroupId == groupId)
            .Select(file => file.Id)
            .ToArray();
        // These positions are taken after the expand state change and any scrolling, so the
        // animation starts from the current layout.
        IReadOnlyDictionary<Guid, double> beforePositions = CaptureProjectRowPositions();

        // The header always stays expanded and visible and shows "Grouping". Members are visible
        // only when expanding.
        List<PreviewFile> files = selectedProject.Files
            .Select(file => file.ManualGroupId == groupId
                ? file with
                {
                    ManualGroupFileCount = file.IsManualGroupHeader ? memberCount : file.ManualGroupFileCount,
                    IsManualGroupExpanded = expanded || file.IsManualGroupHeader,
                    IsManualGroupVisible = file.IsManualGroupHeader || expanded,
                    Status = file.IsManualGroupHeader ? "Grouping" : file.Status
                }
                : file)
            .ToList();
        UpdatePreviewProjectFiles(files);

        const double ExpandedRowHeight = 34.3;
        // Stays 0 unless both the shadow border and a measured first-member row are found below.
        double collapseHeight = expanded ? 0 : 0;
        if (FindVisualChildren<Border>(ProjectFilesList).FirstOrDefault(border =>
                border.Name == "GroupShadow" && border.Margin.Bottom == 0) is { } shadow &&
            GetProjectFileRows().FirstOrDefault(row => ((PreviewFile)row.DataContext).Id == firstMember.Id)
                is { ActualHeight: > 0 } memberRow)
        {
            double shadowTop = shadow.TransformToAncestor(this).Transform(new Point(0, 0)).Y - 1;
            double memberBottom = memberRow.TransformToAncestor(this).Transform(new Point(0, 0)).Y +
                memberRow.ActualHeight - 1;
            // The value is the distance from the shadow's top to the first member's bottom, both
            // shifted up by one pixel and clamped at 0. For example, a shadow top of 200 and a
            // member bottom of 234.3 give 34.3.
            collapseHeight = Math.Max(0, memberBottom - shadowTop);
        }

        // Header text is animated only when a non-incremental group expands.
        bool animateHeaderText = !incremental && expanded;
        // Any running group animation is cancelled before being replaced, so two never drive the
        // same rows.
        _groupMotionAnimation?.Cancel();
        _groupMotionAnimation = new GroupMotionAnimation(
            ProjectFilesList,
            new[] { movingFileId },
            beforePositions,
            durationMilliseconds,
            expanded: true,
            new HierarchicalRowId(header.Id),
            ExpandedRowHeight,
            1,
            movingFileId: null,
            isGroupCreation: false,
            creatingGroupId: null,
            BackgroundContractHeight: 0,
            GroupMotionDirection.None,
            IsGroupStatusMotion: false,
            IsGroupCollapse: false,
            ShadowContractHeight: 0,
            ExpandedStatus: incremental ? "Grouping" : "Expanded",
            CollapsedStatus: incremental ? "Empty" : "Collapsed",
            GroupMotionDirection.None,
            AnimateHeaderText: animateHeaderText,
            FadingMemberIds: fadingMemberIds);

        // Expansion needs nothing more. The remaining code handles collapse only.
        if (expanded)
        {
            _groupMotionAnimation.Start();
            return;
        }

        // The snapshot lets the completion handler see whether a newer animation has replaced this
        // one.
        var collapseSnapshot = _groupMotionAnimation;
        // Runs from the full member block height to the negated collapse height. For 3 members
        // that is 102.9 down to -34.3 when collapseHeight is 34.3.
        var animation = new DoubleAnimation(memberCount * ExpandedRowHeight, -collapseHeight,
            TimeSpan.FromMilliseconds(durationMilliseconds))
        { EasingFunction = PureListMotion };
        animation.Completed += (_, _) =>
        {
            // A replaced animation must not commit its collapsed list over the newer state.
            if (_groupMotionAnimation != collapseSnapshot)
            {
                return;
            }
            _groupMotionAnimation = null;

            // Commits the final collapsed state. Members are hidden with their first and last
            // flags cleared, and the header shows "Empty" with the member count.
            List<PreviewFile> collapsedFiles = selectedProject!.Files
                .Select(file => file.ManualGroupId == groupId && !file.IsManualGroupHeader
                    ? file with
                    {
                        IsManualGroupExpanded = false,
                        IsManualGroupVisible = false,
                        IsFirstManualGroupMember = false,
                        IsLastManualGroupMember = false
                    }
                    : file.ManualGroupId == groupId && file.IsManualGroupHeader
                        ? file with
                        {
                            ManualGroupFileCount = memberCount,
                            IsManualGroupExpanded = false,
                            Status = "Empty"
                        }
                        : file)
                .ToList();
            UpdatePreviewProjectFiles(collapsedFiles);
        };
        // The collapse run receives the faded member ids, the moving row and both contraction
        // heights computed above.
        collapseSnapshot.Start(fadingMemberIds,
            new[] { movingFileId },
            BackgroundContractHeight: memberCount * ExpandedRowHeight,
            IsGroupStatusMotion: true,
            IsGroupCollapse: true,
            ShadowContractHeight: collapseHeight,
            AccelerateMarginCollapse: true);
        // The clock is kept, as the timing system holds an unapplied clock only weakly.
        _groupCollapseClock = animation.CreateClock();
    }

    /// <summary>
    /// Sets the chosen group's expanded state. Members are visible only when expanded, and the
    /// header status becomes "Expanded" or "Collapsed". Does nothing if no header matches the
    /// incremental flag.
    /// </summary>
    private void SetPreviewGroupExpanded(bool incremental, bool expanded)
    {
        PreviewFile? header = selectedProject?.Files.FirstOrDefault(file =>
            file.IsManualGroupHeader && file.IsIncrementalGroupHeader == incremental);
        if (header is null)
        {
            return;
        }

        List<PreviewFile> files = selectedProject!.Files
            .Select(file => file.ManualGroupId != header.ManualGroupId
                ? file
                : file with
                {
                    IsManualGroupExpanded = expanded,
                    IsManualGroupVisible = file.IsManualGroupHeader || expanded,
                    Status = file.IsManualGroupHeader
                        ? expanded ? "Expanded" : "Collapsed"
                        : file.Status
                })
            .ToList();
        UpdatePreviewProjectFiles(files);
    }

    /// <summary>
    /// Rebuilds the selected project record with the new file list and writes it back into
    /// allProjects by Id. If the project is missing from allProjects, only selectedProject changes.
    /// </summary>
    private void UpdatePreviewProjectFiles(IReadOnlyList<PreviewFile> files)
    {
        if (selectedProject is null)
        {
            return;
        }

        PreviewProject updated = selectedProject with { Files = files };
        int index = allProjects.FindIndex(project => project.Id == selectedProject.Id);
        if (index >= 0)
        {
            allProjects[index] = updated;
        }

        selectedProject = updated;
        // The Projects collection is refilled with new records, so the list's selection must be
        // set again to the updated record.
        Replace(Projects, allProjects);
        ProjectList.SelectedItem = updated;
        DisplayProject(updated);
    }

    /// <summary>
    /// Clears the collection and then adds items one at a time, so observers see a reset followed
    /// by individual additions.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> values)
    {
        target.Clear();
        foreach (T value in values)
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// Shadow bounds and selection outlines depend on the realized rows, so updates for both are
    /// queued after the refill.
    /// </summary>
    private void ReplaceProjectFiles(IEnumerable<PreviewFile> files)
    {
        Replace(Files, files);
        QueueGroupShadowBoundsUpdate();
        QueueFileSelectionOutlineUpdate();
    }

    public void CaptureClientArea(string outputPath)
    {
        // A missing or non-integer value falls back to 96. Other values are clamped to 96 through
        // 384.
        int captureDpi = int.TryParse(Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_DPI"), out int dpi)
            ? Math.Clamp(dpi, 96, 384)
            : 96;
        // At 144 DPI the scale is 1.5, so an 800 by 600 window renders to 1200 by 900 pixels.
        // Math.Max keeps each dimension at least one pixel.
        double scale = captureDpi / 96.0;
        var bitmap = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(ActualWidth * scale)),
            Math.Max(1, (int)Math.Ceiling(ActualHeight * scale)),
            captureDpi,
            captureDpi,
            PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        string fullPath = Path.GetFullPath(outputPath);
        // The output folder is created first, so a path into a folder that does not exist yet can
        // still be written.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        using FileStream stream = File.Create(fullPath);
        encoder.Save(stream);
        // Metrics are written only when the variable is set to a non-empty path.
        string metricsPath = Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_METRICS_PATH") ?? string.Empty;
        if (metricsPath.Length > 0)
        {
            string full = Path.GetFullPath(metricsPath);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // Counts how many DownloadsList items currently have a generated container. The file
            // records this count next to the total, for example "items=40;realized=12".
            int realized = Enumerable.Range(0, DownloadsList.Items.Count).Count(index => DownloadsList.ItemContainerGenerator.ContainerFromIndex(index) is not null);
            File.WriteAllText(full, $"items={DownloadsList.Items.Count};realized={realized}");
        }
    }
}
