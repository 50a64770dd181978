using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BlendDock.App;

/// <summary>
/// Names a row of a grouped file list by the id of the item it shows.
/// </summary>
public readonly record struct HierarchicalRowId(Guid Id);

/// <summary>
/// The way rows travel in a group motion. None lets each row travel from its old place to its
/// new one.
/// </summary>
public enum GroupMotionDirection
{
    None
}

/// <summary>
/// Moves the rows of a file list while a group expands or collapses. Rows slide from where they
/// stood before the change to where layout puts them now, the group's members fold out from
/// beneath the header or back under it, and the header's status changes over to the final one.
/// Cancel stops every animation, so the rows stand where layout puts them.
/// </summary>
public sealed class GroupMotionAnimation
{
    private readonly ItemsControl list;
    private readonly IReadOnlyDictionary<Guid, double> beforePositions;
    private readonly TimeSpan duration;
    private readonly bool expanded;
    private readonly HierarchicalRowId headerRowId;
    private readonly double rowHeight;
    private readonly int movingRowZIndex;
    private readonly Guid? movingFileId;
    private readonly Guid? enteringRowId;
    private readonly string expandedStatus;
    private readonly string collapsedStatus;
    private readonly bool animateHeaderText;
    private readonly List<(IAnimatable Target, DependencyProperty Property)> animated = [];
    private readonly List<UIElement> layeredRows = [];
    private readonly DispatcherTimer finish = new(DispatcherPriority.Render);
    private IReadOnlyCollection<Guid> movingRowIds;
    private IReadOnlyCollection<Guid> fadingMemberIds;
    private double backgroundContractHeight;
    private bool isGroupStatusMotion;
    private bool isGroupCollapse;
    private double shadowContractHeight;

    /// <param name="list">The list whose PreviewFile rows move.</param>
    /// <param name="movingRowIds">Rows drawn above the others while they move.</param>
    /// <param name="beforePositions">Each row's Y in the list before the change.</param>
    /// <param name="expanded">Whether the group ends expanded; false folds its members away.</param>
    /// <param name="headerRowId">The group's header row, drawn above every other row.</param>
    /// <param name="rowHeight">A member's height, for the fold when no block height is given.</param>
    /// <param name="movingRowZIndex">The z-index of the moving rows; the header gets one more.</param>
    /// <param name="movingFileId">A single file that moves, drawn like the moving rows.</param>
    /// <param name="isGroupCreation">Whether the motion creates the group, whose header fades in.</param>
    /// <param name="creatingGroupId">The id of the created group's header row.</param>
    /// <param name="BackgroundContractHeight">The height of the members' block; 0 uses rowHeight per member.</param>
    /// <param name="direction">How the rows travel.</param>
    /// <param name="IsGroupStatusMotion">Whether the header status fades over halfway rather than changing at the end.</param>
    /// <param name="IsGroupCollapse">Whether the members fold away though the group is laid out expanded.</param>
    /// <param name="ShadowContractHeight">How far past their block the members fold, beneath the header's shadow.</param>
    /// <param name="headerDirection">How the header travels.</param>
    /// <param name="AnimateHeaderText">Whether the header's name fades and slides in.</param>
    /// <param name="FadingMemberIds">The group's members, which fold and fade.</param>
    public GroupMotionAnimation(
        ItemsControl list,
        IReadOnlyCollection<Guid> movingRowIds,
        IReadOnlyDictionary<Guid, double> beforePositions,
        int durationMilliseconds,
        bool expanded,
        HierarchicalRowId headerRowId,
        double rowHeight,
        int movingRowZIndex,
        Guid? movingFileId,
        bool isGroupCreation,
        Guid? creatingGroupId,
        double BackgroundContractHeight,
        GroupMotionDirection direction,
        bool IsGroupStatusMotion,
        bool IsGroupCollapse,
        double ShadowContractHeight,
        string ExpandedStatus,
        string CollapsedStatus,
        GroupMotionDirection headerDirection,
        bool AnimateHeaderText,
        IReadOnlyCollection<Guid> FadingMemberIds)
    {
        this.list = list;
        this.movingRowIds = movingRowIds;
        this.beforePositions = beforePositions;
        duration = TimeSpan.FromMilliseconds(durationMilliseconds);
        this.expanded = expanded;
        this.headerRowId = headerRowId;
        this.rowHeight = rowHeight;
        this.movingRowZIndex = movingRowZIndex;
        this.movingFileId = movingFileId;
        enteringRowId = isGroupCreation ? creatingGroupId : null;
        backgroundContractHeight = BackgroundContractHeight;
        isGroupStatusMotion = IsGroupStatusMotion;
        isGroupCollapse = IsGroupCollapse;
        shadowContractHeight = ShadowContractHeight;
        expandedStatus = ExpandedStatus;
        collapsedStatus = CollapsedStatus;
        animateHeaderText = AnimateHeaderText;
        fadingMemberIds = FadingMemberIds;
        finish.Tick += (_, _) =>
        {
            finish.Stop();
            LowerRows();
        };
    }

    /// <summary>
    /// Starts the motion from the rows' current layout, replacing a running one. Arguments given
    /// here replace those the motion was made with, so a motion made while the members are still
    /// laid out can start as a collapse. AccelerateMarginCollapse also closes the folding
    /// members' margins on an accelerating curve.
    /// </summary>
    public void Start(
        IReadOnlyCollection<Guid>? fadingMemberIds = null,
        IReadOnlyCollection<Guid>? movingRowIds = null,
        double? BackgroundContractHeight = null,
        bool? IsGroupStatusMotion = null,
        bool? IsGroupCollapse = null,
        double? ShadowContractHeight = null,
        bool AccelerateMarginCollapse = false)
    {
        Cancel();
        this.fadingMemberIds = fadingMemberIds ?? this.fadingMemberIds;
        this.movingRowIds = movingRowIds ?? this.movingRowIds;
        backgroundContractHeight = BackgroundContractHeight ?? backgroundContractHeight;
        isGroupStatusMotion = IsGroupStatusMotion ?? isGroupStatusMotion;
        isGroupCollapse = IsGroupCollapse ?? isGroupCollapse;
        shadowContractHeight = ShadowContractHeight ?? shadowContractHeight;

        list.UpdateLayout();
        bool collapsing = isGroupCollapse || !expanded;
        // Folding members end above their place by their block's height plus the shadow overlap:
        // three 34.3 px members under a 6 px overlap travel 108.9 px. Folded members hold their
        // end until the list is rewritten; unfolded ones let go.
        double foldHeight = (backgroundContractHeight > 0 ? backgroundContractHeight : this.fadingMemberIds.Count * rowHeight)
                            + shadowContractHeight;
        FillBehavior foldEnd = collapsing ? FillBehavior.HoldEnd : FillBehavior.Stop;
        foreach (object item in list.Items)
        {
            if (item is not MainWindow.PreviewFile file
                || list.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container)
            {
                continue;
            }

            // The window measures before positions on the FileRow border when the template has one.
            FrameworkElement row = MainWindow.FindVisualChildren<Border>(container)
                .FirstOrDefault(border => border.Name == "FileRow") ?? container;
            double currentY = row.TranslatePoint(new Point(), list).Y;
            bool isFading = this.fadingMemberIds.Contains(file.Id);
            int? zIndex = file.Id == headerRowId.Id ? movingRowZIndex + 1
                : this.movingRowIds.Contains(file.Id) || file.Id == movingFileId ? movingRowZIndex
                : isFading ? -1 : null;
            if (zIndex is { } layer)
            {
                Panel.SetZIndex(container, layer);
                layeredRows.Add(container);
            }

            if (isFading)
            {
                Begin(Translate(row), TranslateTransform.YProperty,
                    Motion(collapsing ? 0 : -foldHeight, collapsing ? -foldHeight : 0, foldEnd));
                Begin(row, UIElement.OpacityProperty, Motion(collapsing ? 1 : 0, collapsing ? 0 : 1, foldEnd));
                if (collapsing && AccelerateMarginCollapse)
                {
                    Begin(row, FrameworkElement.MarginProperty, new ThicknessAnimation(row.Margin, new Thickness(0), duration)
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                        FillBehavior = FillBehavior.HoldEnd
                    });
                }
            }
            else if (file.Id == enteringRowId || !beforePositions.TryGetValue(file.Id, out double beforeY))
            {
                Begin(row, UIElement.OpacityProperty, Motion(0, 1, FillBehavior.Stop));
            }
            else if (Math.Abs(beforeY - currentY) > 0.5)
            {
                // The row starts at its old place: from a before Y of 120 to a current Y of 80 it
                // starts 40 lower and moves up.
                Begin(Translate(row), TranslateTransform.YProperty, Motion(beforeY - currentY, 0, FillBehavior.Stop));
            }

            if (file.Id == headerRowId.Id)
            {
                AnimateHeader(row, file, collapsing);
            }
        }

        finish.Interval = duration;
        finish.Start();
    }

    /// <summary>
    /// Stops the motion where it is and returns every row to its laid-out place and layer.
    /// </summary>
    public void Cancel()
    {
        finish.Stop();
        foreach ((IAnimatable target, DependencyProperty property) in animated)
        {
            target.BeginAnimation(property, null);
        }

        animated.Clear();
        LowerRows();
    }

    /// <summary>
    /// The header's status text changes to the final status at the end, or halfway through a
    /// status motion, where it has faded out and then fades back in.
    /// </summary>
    private void AnimateHeader(FrameworkElement header, MainWindow.PreviewFile file, bool collapsing)
    {
        List<TextBlock> texts = MainWindow.FindVisualChildren<TextBlock>(header).ToList();
        if (texts.FirstOrDefault(text => text.Text == file.Status) is { } status)
        {
            var change = new StringAnimationUsingKeyFrames { Duration = duration, FillBehavior = FillBehavior.HoldEnd };
            change.KeyFrames.Add(new DiscreteStringKeyFrame(
                collapsing ? collapsedStatus : expandedStatus,
                KeyTime.FromPercent(isGroupStatusMotion ? 0.5 : 1)));
            Begin(status, TextBlock.TextProperty, change);
            if (isGroupStatusMotion)
            {
                var fade = new DoubleAnimationUsingKeyFrames { Duration = duration, FillBehavior = FillBehavior.Stop };
                fade.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(0.5)) { EasingFunction = MainWindow.PureListMotion });
                fade.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(1)) { EasingFunction = MainWindow.PureListMotion });
                Begin(status, UIElement.OpacityProperty, fade);
            }
        }

        if (animateHeaderText && texts.FirstOrDefault(text => text.Text == file.Name) is { } name)
        {
            Begin(Translate(name), TranslateTransform.XProperty, Motion(-6, 0, FillBehavior.Stop));
            Begin(name, UIElement.OpacityProperty, Motion(0, 1, FillBehavior.Stop));
        }
    }

    private static TranslateTransform Translate(UIElement element)
    {
        var translate = new TranslateTransform();
        element.RenderTransform = translate;
        return translate;
    }

    private DoubleAnimation Motion(double from, double to, FillBehavior end) =>
        new(from, to, duration) { EasingFunction = MainWindow.PureListMotion, FillBehavior = end };

    private void Begin(IAnimatable target, DependencyProperty property, AnimationTimeline animation)
    {
        target.BeginAnimation(property, animation, HandoffBehavior.SnapshotAndReplace);
        animated.Add((target, property));
    }

    private void LowerRows()
    {
        foreach (UIElement row in layeredRows)
        {
            Panel.SetZIndex(row, 0);
        }

        layeredRows.Clear();
    }
}
