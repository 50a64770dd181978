/*
 * Draws outlines around runs of adjacent selected file rows and animates the project file list
 * when manual groups expand, collapse or are removed, or when rows reflow. Outlines are Border
 * children of FileSelectionOutlineLayer, positioned by margin in that layer's coordinates and
 * reused by slot index. Group transitions clear the outlines and count themselves in
 * activeGroupMotionCount; when the last one ends, an outline update is queued. Shadow height
 * updates are coalesced behind a pending flag and run at Render priority after a layout pass.
 * Reflow slides each row from a previously captured Y to its new Y, and fades in rows that are
 * new.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BlendDock.Infrastructure;

namespace BlendDock.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Takes the selected, visible, non-header rows, orders them by their index in Files, and
        /// splits them into runs of consecutive indices; each run gets one outline, and outlines
        /// left over from an earlier pass are removed at the end.
        /// </summary>
        private void UpdateFileSelectionOutlines()
        {
            // No selection, or a layer that has not been measured yet, means no outlines.
            if (selectedFileIds.Count == 0 || FileSelectionOutlineLayer.ActualHeight <= 0)
            {
                FileSelectionOutlineLayer.Children.Clear();
                return;
            }

            // Rows whose file is not in Files get index -1 and are dropped. Ordering by Files
            // index rather than visual position is what lets consecutive indices define a run.
            var rows = GetProjectFileRows()
                .Where(row => row.IsVisible && row.ActualHeight > 0 && row.DataContext is PreviewFile file && !file.IsManualGroupHeader && selectedFileIds.Contains(file.Id))
                .Select(row => new { Row = row, Index = row.DataContext is PreviewFile file ? Files.IndexOf(file) : -1 })
                .Where(item => item.Index >= 0)
                .OrderBy(item => item.Index)
                .ToList();

            if (rows.Count == 0)
            {
                FileSelectionOutlineLayer.Children.Clear();
                return;
            }

            int drawnCount = 0;
            int runStart = 0;
            // The loop goes one past the end so the last run is flushed. Example: indices 3,4,5,9
            // give a break at i=3 (9 is not 6), drawing rows 0..2, then i=4 draws row 3 alone, for
            // two outlines.
            for (int i = 1; i <= rows.Count; i++)
            {
                if (i < rows.Count && rows[i].Index == rows[i - 1].Index + 1)
                    continue;

                // The slot counter advances only when an outline was actually placed, so a run
                // clipped away entirely leaves its slot for the next run.
                if (UpdateSelectionOutline(drawnCount, rows.Skip(runStart).Take(i - runStart).Select(item => item.Row)))
                    drawnCount++;
                runStart = i;
            }

            while (FileSelectionOutlineLayer.Children.Count > drawnCount)
                FileSelectionOutlineLayer.Children.RemoveAt(FileSelectionOutlineLayer.Children.Count - 1);
        }

        /// <summary>
        /// Unions the bounds of the given rows in layer coordinates, clips them to the layer, then
        /// fills outline slot index. It returns false and touches no child when nothing visible
        /// remains.
        /// </summary>
        private bool UpdateSelectionOutline(int index, IEnumerable<Border> rows)
        {
            Rect? selectionBounds = null;
            foreach (Border row in rows)
            {
                Rect rowBounds = row.TransformToVisual(FileSelectionOutlineLayer)
                    .TransformBounds(new Rect(new Point(), row.RenderSize));
                selectionBounds = selectionBounds.HasValue
                    ? Rect.Union(selectionBounds.Value, rowBounds)
                    : rowBounds;
            }

            if (!selectionBounds.HasValue)
                return false;

            Rect rowsBounds = selectionBounds.Value;
            // Clipping example: rows spanning -10 to 50 in a layer 40 high give top 0 and bottom
            // 40, so the outline is 40 high.
            double top = Math.Max(0, rowsBounds.Top);
            double bottom = Math.Min(FileSelectionOutlineLayer.ActualHeight, rowsBounds.Bottom);
            if (bottom <= top)
                return false;

            double left = Math.Max(0, rowsBounds.Left);
            double right = Math.Min(FileSelectionOutlineLayer.ActualWidth, rowsBounds.Right);
            if (right <= left)
                return false;

            Border outline;
            // The caller passes slots 0,1,2… in order, so index is at most Children.Count here and
            // a new outline is appended at exactly that position.
            if (index >= FileSelectionOutlineLayer.Children.Count)
            {
                outline = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = Brushes.Transparent,
                    BorderBrush = new SolidColorBrush(Color.FromArgb(224, 90, 134, 181)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true
                };
            }
            else
            {
                outline = (Border)FileSelectionOutlineLayer.Children[index];
            }

            // With top alignment and horizontal stretch, the left margin plus a right margin of
            // layer width minus right leaves a width of right minus left.
            outline.Height = bottom - top;
            outline.Margin = new Thickness(
                left,
                top,
                Math.Max(0, FileSelectionOutlineLayer.ActualWidth - right),
                0);

            if (index == FileSelectionOutlineLayer.Children.Count)
                FileSelectionOutlineLayer.Children.Add(outline);

            return true;
        }

        /// <summary>
        /// Many requests in one frame collapse into a single Render-priority callback; the flag is
        /// cleared in finally so an exception does not block later requests.
        /// </summary>
        private void QueueGroupShadowBoundsUpdate()
        {
            if (groupShadowBoundsUpdatePending)
                return;

            groupShadowBoundsUpdatePending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                try
                {
                    // Forces layout first so the row heights read below are current.
                    ProjectFilesList.UpdateLayout();
                    UpdateGroupShadowBounds();
                }
                finally
                {
                    groupShadowBoundsUpdatePending = false;
                }
            });
        }

        /// <summary>
        /// For each expanded manual group header with at least one file and a group id, finds the
        /// GroupShadowEdge border in the header's parent and sizes it to the summed height of every
        /// row sharing that group id, header included, taking the larger of actual and desired
        /// height per row.
        /// </summary>
        private void UpdateGroupShadowBounds()
        {
            var rows = GetProjectFileRows().ToList();
            foreach (Border row in rows.Where(row => row.DataContext is PreviewFile preview && preview.IsManualGroupHeader && preview.IsManualGroupExpanded && preview.ManualGroupFileCount > 0 && preview.ManualGroupId.HasValue))
            {
                var preview = (PreviewFile)row.DataContext;
                if (row.Parent is FrameworkElement groupFrame &&
                    FindVisualChildren<Border>(groupFrame).FirstOrDefault(border => border.Name == "GroupShadowEdge") is Border shadow)
                {
                    double groupHeight = rows
                        .Where(row => row.DataContext is PreviewFile file && file.ManualGroupId == preview.ManualGroupId)
                        .Sum(row => Math.Max(row.ActualHeight, row.DesiredSize.Height));
                    // Differences of a quarter pixel or less are ignored, so the height is not
                    // reassigned for rounding noise.
                    if (Math.Abs(shadow.Height - groupHeight) > 0.25)
                        shadow.Height = groupHeight;
                }
            }
        }

        /// <summary>
        /// Only non-header rows of the group get height, opacity and slide animations; the header
        /// gets just the surface animation. Expanding animations use Stop, so rows return to their
        /// layout values when done, while collapsing ones hold at zero. The task completes after
        /// the duration if any row was animated.
        /// </summary>
        private async Task AnimateGroupTransitionAsync(
            Guid groupId,
            bool expanding,
            int durationMilliseconds)
        {
            // Disabled client-area animation or a non-positive duration skips the whole
            // transition, including the counter.
            if (!MotionPreferences.ClientAreaAnimation || durationMilliseconds <= 0)
                return;

            // The counter lets overlapping transitions run; outlines are cleared because rows move
            // under them and are redrawn only when the last transition ends.
            activeGroupMotionCount++;
            FileSelectionOutlineLayer.Children.Clear();
            try
            {
                ProjectFilesList.UpdateLayout();
                var duration = TimeSpan.FromMilliseconds(durationMilliseconds);
                var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
                int animatedRows = 0;

                foreach (Border row in GetAnimatedProjectFileRows().Where(row => row.DataContext is PreviewFile preview && preview.ManualGroupId == groupId))
                {
                    AnimateGroupSurface(row, expanding, duration, ease);
                    if (row.DataContext is PreviewFile preview && !preview.IsManualGroupHeader)
                    {
                        FrameworkElement motionTarget = GetProjectRowMotionTarget(row);
                        // At least 1 so a row with no measured height still has a nonzero
                        // animation endpoint.
                        double rowHeight = Math.Max(1, motionTarget.ActualHeight);
                        // Clipping hides content while the height shrinks or grows; on expand it
                        // is lifted when the animation completes, on collapse it stays.
                        motionTarget.ClipToBounds = true;
                        var heightAnimation = new DoubleAnimation(
                            expanding ? 0 : rowHeight,
                            expanding ? rowHeight : 0,
                            duration)
                        {
                            EasingFunction = ease,
                            FillBehavior = expanding ? FillBehavior.Stop : FillBehavior.HoldEnd
                        };
                        if (expanding)
                            heightAnimation.Completed += (_, _) => motionTarget.ClipToBounds = false;
                        motionTarget.BeginAnimation(
                            FrameworkElement.HeightProperty,
                            heightAnimation,
                            HandoffBehavior.SnapshotAndReplace);

                        // Expanding keeps the row invisible for the first 16% and fades it in by
                        // 52%; collapsing holds full opacity until 55% and then fades to zero. At
                        // 300 ms, the expand fade runs from 48 ms to 156 ms.
                        var opacity = new DoubleAnimationUsingKeyFrames { Duration = duration, FillBehavior = expanding ? FillBehavior.Stop : FillBehavior.HoldEnd };
                        if (expanding)
                        {
                            opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                            opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0.16)));
                            opacity.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(0.52)) { EasingFunction = ease });
                        }
                        else
                        {
                            opacity.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0)));
                            opacity.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.55)));
                            opacity.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1)) { EasingFunction = ease });
                        }
                        motionTarget.BeginAnimation(UIElement.OpacityProperty, opacity, HandoffBehavior.SnapshotAndReplace);

                        // A fresh transform replaces whatever RenderTransform the target had; rows
                        // drop in from -6 when expanding and rise to -5 when collapsing.
                        var translate = new TranslateTransform();
                        motionTarget.RenderTransform = translate;
                        translate.BeginAnimation(
                            TranslateTransform.YProperty,
                            new DoubleAnimation(expanding ? -6 : 0, expanding ? 0 : -5, duration)
                            {
                                EasingFunction = ease,
                                FillBehavior = expanding ? FillBehavior.Stop : FillBehavior.HoldEnd
                            },
                            HandoffBehavior.SnapshotAndReplace);

                        animatedRows++;
                    }
                }

                // A group with only a header returns without waiting, but the finally block still
                // runs.
                if (animatedRows > 0)
                    await Task.Delay(durationMilliseconds);
            }
            finally
            {
                activeGroupMotionCount--;
                // Only the last of several overlapping transitions restores the outlines.
                if (activeGroupMotionCount == 0)
                    QueueFileSelectionOutlineUpdate();
            }
        }

        /// <summary>
        /// Collapses every row surface of the group, then shrinks and fades the header to zero,
        /// holding those end values, and waits out the duration. If no header row is found, it
        /// returns right after the surface animations without waiting.
        /// </summary>
        private async Task AnimateGroupRemovalPreparationAsync(Guid groupId)
        {
            if (!MotionPreferences.ClientAreaAnimation)
                return;

            ProjectFilesList.UpdateLayout();
            // Evaluates to 250 ms, used for both the animations and the wait.
            int totalDuration = Math.Min(320, 250);
            var duration = TimeSpan.FromMilliseconds(totalDuration);
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };

            Border? header = null;
            foreach (Border row in GetProjectFileRows().Where(row => row.DataContext is PreviewFile file && file.ManualGroupId == groupId))
            {
                AnimateGroupSurface(row, false, duration, ease);
                if (row.DataContext is PreviewFile file && file.IsManualGroupHeader)
                    header = row;
            }

            if (header is null)
                return;

            FrameworkElement headerMotionTarget = GetProjectRowMotionTarget(header);
            headerMotionTarget.ClipToBounds = true;
            headerMotionTarget.BeginAnimation(
                FrameworkElement.HeightProperty,
                new DoubleAnimation(headerMotionTarget.ActualHeight, 0, duration)
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.HoldEnd
                },
                HandoffBehavior.SnapshotAndReplace);

            headerMotionTarget.BeginAnimation(
                UIElement.OpacityProperty,
                new DoubleAnimation(1, 0, duration)
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.HoldEnd
                },
                HandoffBehavior.SnapshotAndReplace);
            await Task.Delay(totalDuration);
        }

        /// <summary>
        /// previousPositions maps file Id to the row's Y relative to ProjectFilesList, captured
        /// before the list changed; after a layout pass, each row is animated from that spot to
        /// where it is now.
        /// </summary>
        private void AnimateProjectRowReflow(
            IReadOnlyDictionary<Guid, double> previousPositions,
            IReadOnlyCollection<Guid> enteringIds,
            int durationMilliseconds,
            Guid? expandingGroupId = null,
            IReadOnlyCollection<Guid>? elevatedIds = null)
        {
            if (!MotionPreferences.ClientAreaAnimation)
                return;

            var entering = enteringIds.ToHashSet();
            // A null elevatedIds means no row is raised.
            var elevated = elevatedIds?.ToHashSet() ?? new HashSet<Guid>();
            ProjectFilesList.UpdateLayout();
            var duration = TimeSpan.FromMilliseconds(durationMilliseconds);
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };

            if (expandingGroupId.HasValue)
            {
                var groupId = expandingGroupId.Value;
                foreach (Border groupRow in GetAnimatedProjectFileRows().Where(row => row.DataContext is PreviewFile preview && preview.ManualGroupId == groupId))
                    AnimateGroupSurface(groupRow, true, duration, ease);
            }

            foreach (Border row in GetAnimatedProjectFileRows())
            {
                var preview = (PreviewFile)row.DataContext;
                double currentY = row.TranslatePoint(new Point(), ProjectFilesList).Y;
                FrameworkElement motionTarget = GetProjectRowMotionTarget(row);
                FrameworkElement layerTarget = GetProjectRowLayerTarget(row);
                bool isEntering = entering.Contains(preview.Id);
                bool shouldElevate = elevated.Contains(preview.Id);
                bool hasPrevious = previousPositions.TryGetValue(preview.Id, out double previousY);
                // Moves of half a pixel or less count as not moving.
                bool shouldSlide = hasPrevious && Math.Abs(previousY - currentY) > 0.5;

                // Elevated rows go to 40, above their neighbours; sliding rows go to -1, so they
                // pass beneath rows that stay put; the rest go to 0.
                System.Windows.Controls.Panel.SetZIndex(layerTarget, shouldElevate ? 40 : shouldSlide ? -1 : 0);
                if (shouldSlide)
                {
                    var translate = new TranslateTransform();
                    motionTarget.RenderTransform = translate;
                    // The row starts drawn at its old place and settles to zero. Example: moved
                    // from Y 120 to 80, it starts translated by +40.
                    var slideAnimation = new DoubleAnimation(previousY - currentY, 0, duration)
                    {
                        EasingFunction = ease,
                        FillBehavior = FillBehavior.Stop
                    };
                    slideAnimation.Completed += (_, _) => System.Windows.Controls.Panel.SetZIndex(layerTarget, 0);
                    translate.BeginAnimation(TranslateTransform.YProperty, slideAnimation, HandoffBehavior.SnapshotAndReplace);
                }
                else if (isEntering || !hasPrevious)
                {
                    // Rows marked as entering, or with no recorded position, fade in by 72% of the
                    // duration while dropping from -6 to 0.
                    var opacity = new DoubleAnimationUsingKeyFrames { Duration = duration, FillBehavior = FillBehavior.Stop };
                    opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                    opacity.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(0.72)) { EasingFunction = ease });
                    motionTarget.BeginAnimation(UIElement.OpacityProperty, opacity, HandoffBehavior.SnapshotAndReplace);

                    var translate = new TranslateTransform();
                    motionTarget.RenderTransform = translate;
                    var slideAnimation = new DoubleAnimation(-6, 0, duration)
                    {
                        EasingFunction = ease,
                        FillBehavior = FillBehavior.Stop
                    };
                    // Only elevated rows need their z-order lowered once the drop finishes.
                    if (shouldElevate)
                        slideAnimation.Completed += (_, _) => System.Windows.Controls.Panel.SetZIndex(layerTarget, 0);
                    translate.BeginAnimation(TranslateTransform.YProperty, slideAnimation, HandoffBehavior.SnapshotAndReplace);
                }
                else if (shouldElevate)
                {
                    // Elevated rows that neither slide nor enter are lowered at once.
                    System.Windows.Controls.Panel.SetZIndex(layerTarget, 0);
                }
            }
        }

        /// <summary>
        /// The row's parent is moved when it is a FrameworkElement; otherwise the row itself is
        /// moved.
        /// </summary>
        private static FrameworkElement GetProjectRowMotionTarget(Border row) =>
            row.Parent as FrameworkElement ?? row;

        /// <summary>
        /// Z-order is set on the nearest ContentPresenter ancestor, falling back to the motion
        /// target when there is none.
        /// </summary>
        private static FrameworkElement GetProjectRowLayerTarget(Border row) =>
            FindVisualParent<ContentPresenter>(row) ?? GetProjectRowMotionTarget(row);

        /// <summary>
        /// Expanding grows the margin from zero to the row's current margin and then releases it
        /// with Stop; collapsing shrinks the current margin to zero and holds it. The
        /// GroupShadowEdge and GroupSideOutline borders next to the row fade in or out the same
        /// way.
        /// </summary>
        private static void AnimateGroupSurface(Border row, bool expanding, TimeSpan duration, IEasingFunction ease)
        {
            Thickness targetMargin = expanding ? row.Margin : new Thickness(0);
            row.BeginAnimation(
                FrameworkElement.MarginProperty,
                new ThicknessAnimation(expanding ? new Thickness(0) : row.Margin, targetMargin, duration)
                {
                    EasingFunction = ease,
                    FillBehavior = expanding ? FillBehavior.Stop : FillBehavior.HoldEnd
                },
                HandoffBehavior.SnapshotAndReplace);

            // Without a parent to search, only the margin is animated.
            if (row.Parent is not DependencyObject parent)
                return;

            foreach (Border companion in FindVisualChildren<Border>(parent).Where(candidate => candidate.Name is "GroupShadowEdge" or "GroupSideOutline"))
            {
                companion.BeginAnimation(
                    UIElement.OpacityProperty,
                    new DoubleAnimation(expanding ? 0 : companion.Opacity, expanding ? 1 : 0, duration)
                    {
                        EasingFunction = ease,
                        FillBehavior = expanding ? FillBehavior.Stop : FillBehavior.HoldEnd
                    },
                    HandoffBehavior.SnapshotAndReplace);
            }
        }
    }
}
