/*
 * A Border that draws its own thin outline while it has keyboard focus, in place of the default
 * focus visual, and reports itself to UI Automation as a list item. The constructor clears
 * FocusVisualStyle and forces a redraw whenever focus is gained or lost. OnRender then strokes a
 * path from CreateOutlineGeometry, which traces the rounded rectangle clockwise with ArcOrLine at
 * each corner. The automation peer supplies the list-item role and class name.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using Border = System.Windows.Controls.Border;

namespace BlendDock.App.Accessibility;

public sealed class AccessibleRowBorder : Border
{
    public AccessibleRowBorder()
    {
        // Clearing the focus visual style removes the standard dashed focus rectangle, so the
        // outline drawn in OnRender is the only focus cue.
        FocusVisualStyle = null;
        // WPF keeps the last render output, so without these invalidations the outline would not
        // appear or disappear when focus changes.
        GotKeyboardFocus += (_, _) => InvalidateVisual();
        LostKeyboardFocus += (_, _) => InvalidateVisual();
    }

    protected override AutomationPeer? OnCreateAutomationPeer()
    {
        return new AccessibleRowAutomationPeer(this);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // A size of 1 or less leaves no room inside the half-pixel inset.
        if (!IsKeyboardFocused || ActualWidth <= 1 || ActualHeight <= 1)
        {
            return;
        }

        // Falls back to SteelBlue when the resource is missing or is not a Brush.
        var brush = TryFindResource("TutorialHighlightBrush") as Brush ?? Brushes.SteelBlue;
        drawingContext.DrawGeometry(
            null,
            new Pen(brush, 1.0d),
            CreateOutlineGeometry());
    }

    private StreamGeometry CreateOutlineGeometry()
    {
        // A half-pixel inset with a 1-pixel pen puts the stroke between 0 and 1, so it stays
        // inside the element's bounds.
        var left = 0.5d;
        var top = 0.5d;
        var right = Math.Max(left, ActualWidth - 0.5d);
        var bottom = Math.Max(top, ActualHeight - 0.5d);

        // Radii are capped at half the shorter side so opposite arcs cannot overlap; e.g. 100x20
        // gives spans 99 and 19, maxRadius = min(49.5, 9.5) = 9.5, so a corner radius of 12 is
        // drawn as 9.5.
        var maxRadius = Math.Min((right - left) / 2d, (bottom - top) / 2d);
        var topLeftRadius = Math.Min(CornerRadius.TopLeft, maxRadius);
        var topRightRadius = Math.Min(CornerRadius.TopRight, maxRadius);
        var bottomRightRadius = Math.Min(CornerRadius.BottomRight, maxRadius);
        var bottomLeftRadius = Math.Min(CornerRadius.BottomLeft, maxRadius);

        var geometry = new StreamGeometry();
        using var context = geometry.Open();

        // The figure starts at the end of the top-left arc and runs clockwise, and the last
        // ArcOrLine brings it back to this point.
        context.BeginFigure(new Point(left + topLeftRadius, top), isFilled: false, isClosed: true);
        context.LineTo(new Point(right - topRightRadius, top), isStroked: true, isSmoothJoin: false);
        ArcOrLine(context, new Point(right, top + topRightRadius), topRightRadius);
        context.LineTo(new Point(right, bottom - bottomRightRadius), isStroked: true, isSmoothJoin: false);
        ArcOrLine(context, new Point(right - bottomRightRadius, bottom), bottomRightRadius);
        context.LineTo(new Point(left + bottomLeftRadius, bottom), isStroked: true, isSmoothJoin: false);
        ArcOrLine(context, new Point(left, bottom - bottomLeftRadius), bottomLeftRadius);
        context.LineTo(new Point(left, top + topLeftRadius), isStroked: true, isSmoothJoin: false);
        ArcOrLine(context, new Point(left + topLeftRadius, top), topLeftRadius);

        return geometry;
    }

    private static void ArcOrLine(StreamGeometryContext context, Point point, double radius)
    {
        // For a square corner the target already equals the current point, so this adds only a
        // zero-length segment.
        if (radius <= 0)
        {
            context.LineTo(point, isStroked: true, isSmoothJoin: false);
            return;
        }

        // A clockwise sweep matches the clockwise path, so each arc curves outward around the
        // corner.
        context.ArcTo(
            point,
            new Size(radius, radius),
            0,
            isLargeArc: false,
            SweepDirection.Clockwise,
            isStroked: true,
            isSmoothJoin: false);
    }
}

/// <summary>
/// Marking the row as both a content and a control element keeps it in both automation views that
/// assistive tools walk.
/// </summary>
internal sealed class AccessibleRowAutomationPeer(AccessibleRowBorder owner)
    : FrameworkElementAutomationPeer(owner)
{
    protected override AutomationControlType GetAutomationControlTypeCore()
    {
        return AutomationControlType.ListItem;
    }

    protected override string GetClassNameCore()
    {
        return nameof(AccessibleRowBorder);
    }

    protected override bool IsContentElementCore()
    {
        return true;
    }

    protected override bool IsControlElementCore()
    {
        return true;
    }
}
