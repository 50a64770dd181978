/*
 * Dims the overlay with an even-odd mask that cuts a rounded hole around a target element,
 * outlines that hole with a border, places a callout card beside it and raises navigation events
 * for a host that changes steps. The host calls ShowStep for each step, may call BeginTransition
 * before swapping steps, and calls Hide to end. UpdateLayoutForStep measures the callout, finds
 * the target bounds, picks a position, rebuilds the mask and moves both elements. It runs on
 * resize, on target layout changes and after each spotlight animation. transitionGeneration lets
 * stale animation completions be ignored, and isTransitioning blocks layout-driven updates while a
 * move is running.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using BlendDock.Core.Tutorials;

namespace BlendDock.App.Onboarding;

public partial class TutorialOverlay : UserControl
{
    private const double SpotlightGlowExtent = 10;
    private const int TransitionDurationMilliseconds = 360;

    /// <summary>
    /// Glow effect captured from the XAML border so it can be removed and restored depending on how
    /// close the spotlight is to the overlay edges.
    /// </summary>
    private Effect? spotlightGlowEffect;
    private TutorialStepDefinition? step;
    private FrameworkElement? target;
    /// <summary>
    /// Last applied spotlight rectangle and callout position; they serve as animation start points
    /// and as the baseline for detecting target movement.
    /// </summary>
    private Rect? displayedSpotlightBounds;
    private Point? displayedCalloutPosition;
    private bool isTransitioning;
    private bool hasShownStep;
    private int transitionGeneration;
    private int index;
    private int count;

    public event EventHandler? NextRequested;
    public event EventHandler? PreviousRequested;
    public event EventHandler? SkipRequested;
    public event EventHandler? CloseRequested;

    public TutorialOverlay()
    {
        InitializeComponent();
        spotlightGlowEffect = SpotlightBorder.Effect;
        SizeChanged += (_, _) => UpdateLayoutForStep();
    }

    /// <summary>
    /// Does nothing before the first step is shown. Bumping the generation makes any running
    /// spotlight animation skip its completion relayout, and isTransitioning stops
    /// Target_LayoutUpdated from relayouting until ShowStep clears it.
    /// </summary>
    public void BeginTransition()
    {
        if (!hasShownStep)
        {
            return;
        }

        isTransitioning = true;
        transitionGeneration++;
    }

    public void ShowStep(TutorialStepDefinition step, int stepIndex, int stepCount, FrameworkElement? targetElement)
    {
        // Detach from the previous target before switching so its layout passes stop driving this
        // overlay.
        if (target is not null)
        {
            target.LayoutUpdated -= Target_LayoutUpdated;
        }

        this.step = step;
        target = targetElement;
        index = stepIndex;
        count = stepCount;
        if (target is not null)
        {
            target.LayoutUpdated += Target_LayoutUpdated;
        }

        // stepIndex is zero-based, so index 2 of 5 displays "STEP 3 OF 5".
        StepLabel.Text = $"STEP {index + 1} OF {count}";
        TitleText.Text = this.step.Title;
        DescriptionText.Text = this.step.Description;
        AutomationProperties.SetName(StepLabel, $"Step {index + 1} of {count}");
        AutomationProperties.SetName(TitleText, $"Step {index + 1} of {count}. {this.step.Title}. {this.step.Description}");
        PreviousButton.IsEnabled = index > 0;
        NextButton.Content = index == count - 1 ? "Finish" : "Next";
        AutomationProperties.SetName(
            NextButton,
            index == count - 1 ? "Finish product tour" : "Next tour step");
        // A null background is not hit-testable in WPF, so clicks fall through to the target;
        // Transparent captures them instead.
        Background = this.step.AllowTargetInteraction
            ? null
            : Brushes.Transparent;
        OverlayCanvas.Background = this.step.AllowTargetInteraction
            ? null
            : Brushes.Transparent;
        Visibility = Visibility.Visible;
        isTransitioning = false;
        // Only later steps animate; on the first step the callout fades in and the spotlight is
        // placed directly.
        UpdateLayoutForStep(animate: hasShownStep);
        if (!hasShownStep)
        {
            TutorialAnimator.FadeIn(Callout);
        }
        hasShownStep = true;
        // Queued at Input priority, below Render and Loaded, so focus moves and the live-region
        // announcement fires after the new text has been laid out.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            NextButton.Focus();
            (UIElementAutomationPeer.FromElement(TitleText) ?? new TextBlockAutomationPeer(TitleText))
                .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        });
    }

    public void Hide()
    {
        if (target is not null)
        {
            target.LayoutUpdated -= Target_LayoutUpdated;
        }

        target = null;
        displayedSpotlightBounds = null;
        displayedCalloutPosition = null;
        // Clearing hasShownStep makes the next ShowStep place things without animation and fade
        // the callout in again.
        hasShownStep = false;
        isTransitioning = false;
        transitionGeneration++;
        Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// LayoutUpdated fires for any layout pass, including the ones this overlay triggers, so a
    /// relayout happens only when the target bounds actually changed.
    /// </summary>
    private void Target_LayoutUpdated(object? sender, EventArgs e)
    {
        if (!isTransitioning && GetTargetBounds() != displayedSpotlightBounds)
        {
            UpdateLayoutForStep();
        }
    }

    /// <summary>
    /// Exits until a step exists and the overlay has a real size; SizeChanged calls it again once
    /// it does.
    /// </summary>
    private void UpdateLayoutForStep(bool animate = false)
    {
        if (step is null || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        OverlayCanvas.Width = ActualWidth;
        OverlayCanvas.Height = ActualHeight;
        var bounds = GetTargetBounds();
        // The callout gets at most 460 units of width, less if the overlay leaves under 16 units
        // of margin on each side.
        Callout.Measure(new Size(Math.Min(460, ActualWidth - 32), ActualHeight - 32));
        var size = Callout.DesiredSize;
        var point = PositionCallout(bounds, size, step.Placement);
        UpdateMask(bounds, animate);
        MoveElement(Callout, point, size, displayedCalloutPosition, animate);
        AnimateCalloutTransition(animate);
        displayedSpotlightBounds = bounds;
        displayedCalloutPosition = point;
        // Progress spans the callout width minus 44, or a fixed width before the callout is laid
        // out. Example: width 400, step index 1 of 5 gives 356 × 2 / 5 = 142.4.
        ProgressFill.Width = Math.Max(
            1,
            (Callout.ActualWidth > 0 ? Callout.ActualWidth - 44 : 346) * (index + 1) / count);
    }

    /// <summary>
    /// Returns null for a missing, hidden or off-overlay target; the callout is then centered and
    /// the spotlight hidden.
    /// </summary>
    private Rect? GetTargetBounds()
    {
        if (target is null || !target.IsVisible)
        {
            return null;
        }

        try
        {
            // Example: target at (100, 50), 80×30, padding 4 gives (96, 46, 88, 38) before
            // clipping to the overlay.
            var point = target.TransformToVisual(this).Transform(new Point(0, 0));
            var spotlightPadding = step?.HighlightPadding ?? 0;
            var bounds = new Rect(
                point.X - spotlightPadding,
                point.Y - spotlightPadding,
                target.ActualWidth + (spotlightPadding * 2),
                target.ActualHeight + (spotlightPadding * 2));
            // Intersect yields Rect.Empty when the target lies fully outside, which the check
            // below turns into null.
            bounds.Intersect(new Rect(0, 0, ActualWidth, ActualHeight));
            bounds = AlignToDevicePixels(bounds);
            return bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0
                ? null
                : bounds;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Snaps each edge to whole device pixels. At a scale of 1.5, a left edge of 10.3 becomes
    /// 15.45, rounds to 15, and maps back to 10.
    /// </summary>
    private Rect AlignToDevicePixels(Rect bounds)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var left = Math.Round(bounds.Left * dpi.DpiScaleX) / dpi.DpiScaleX;
        var top = Math.Round(bounds.Top * dpi.DpiScaleY) / dpi.DpiScaleY;
        var right = Math.Round(bounds.Right * dpi.DpiScaleX) / dpi.DpiScaleX;
        var bottom = Math.Round(bounds.Bottom * dpi.DpiScaleY) / dpi.DpiScaleY;
        return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    private void UpdateMask(Rect? bounds, bool animate)
    {
        // EvenOdd makes the cutout rectangle a hole in the full-size dim rectangle.
        var geometry = new GeometryGroup { FillRule = FillRule.EvenOdd };
        geometry.Children.Add(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        if (bounds is { } r)
        {
            // Without a previous spotlight, the animation grows from a 1×1 rect at the target's
            // center.
            var startBounds = displayedSpotlightBounds
                ?? new Rect(r.X + r.Width / 2, r.Y + r.Height / 2, 1, 1);
            // Radius is capped at half the shorter side; a 12×40 spotlight with the default 8 gets
            // 6.
            var radius = Math.Min(
                step?.HighlightCornerRadius ?? 8,
                Math.Min(r.Width, r.Height) / 2);
            var cutout = new RectangleGeometry(r, radius, radius);
            geometry.Children.Add(cutout);
            SpotlightBorder.Visibility = Visibility.Visible;
            SpotlightBorder.CornerRadius = new CornerRadius(radius);
            SpotlightBorder.Effect = HasGlowClearance(r) ? spotlightGlowEffect : null;
            MoveElement(SpotlightBorder, r.Location, r.Size, displayedSpotlightBounds?.Location, animate, displayedSpotlightBounds?.Size);
            if (animate && MotionPreferences.ClientAreaAnimation)
            {
                isTransitioning = true;
                var generation = ++transitionGeneration;
                var rectAnimation = new RectAnimation(
                    startBounds,
                    r,
                    TimeSpan.FromMilliseconds(TransitionDurationMilliseconds))
                {
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                    FillBehavior = FillBehavior.Stop
                };
                // FillBehavior.Stop returns the cutout to its base rect r on completion. The
                // callback then clears the transition flag and relayouts without animation,
                // picking up target moves that were ignored meanwhile, unless a newer transition
                // superseded this one.
                rectAnimation.Completed += (_, _) =>
                {
                    if (generation != transitionGeneration)
                    {
                        return;
                    }

                    isTransitioning = false;
                    UpdateLayoutForStep();
                };
                cutout.BeginAnimation(RectangleGeometry.RectProperty, rectAnimation);
            }
            ApplyHighlightStyle();
        }
        else
        {
            SpotlightBorder.Visibility = Visibility.Collapsed;
            // Clears any opacity animation started by the highlight style, since the border is
            // hidden.
            SpotlightBorder.BeginAnimation(OpacityProperty, null);
        }
        DimPath.Data = geometry;
    }

    /// <summary>
    /// The glow is kept only when every side has at least 10 units between the spotlight and the
    /// overlay edge.
    /// </summary>
    private bool HasGlowClearance(Rect bounds)
    {
        return bounds.Left >= SpotlightGlowExtent
            && bounds.Top >= SpotlightGlowExtent
            && ActualWidth - bounds.Right >= SpotlightGlowExtent
            && ActualHeight - bounds.Bottom >= SpotlightGlowExtent;
    }

    private void AnimateCalloutTransition(bool animate)
    {
        // Clearing the old animation first lets a new step start from full opacity. The dip to
        // 0.78 at 160 ms ends at 1 when the move finishes.
        Callout.BeginAnimation(OpacityProperty, null);
        Callout.Opacity = 1;
        if (!animate || !MotionPreferences.ClientAreaAnimation)
        {
            return;
        }

        var easing = new SineEase { EasingMode = EasingMode.EaseInOut };
        var animation = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero), easing));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(0.78, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(160)), easing));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(TransitionDurationMilliseconds)), easing));
        Callout.BeginAnimation(OpacityProperty, animation);
    }

    private static void MoveElement(FrameworkElement element, Point point, Size size, Point? previousPoint, bool animate, Size? previousSize = null)
    {
        // Removing running animations first makes the base values set next take effect; animations
        // with FillBehavior.Stop end on those same values.
        element.BeginAnimation(Canvas.LeftProperty, null);
        element.BeginAnimation(Canvas.TopProperty, null);
        element.BeginAnimation(WidthProperty, null);
        element.BeginAnimation(HeightProperty, null);
        Canvas.SetLeft(element, point.X);
        Canvas.SetTop(element, point.Y);
        // The callout keeps its measured, content-driven size, so only other elements get explicit
        // width and height.
        if (element is not Border { Name: "Callout" })
        {
            element.Width = size.Width;
            element.Height = size.Height;
        }
        // With no previous position, as on the first show, the element is placed without
        // animation.
        if (!animate || !MotionPreferences.ClientAreaAnimation || previousPoint is null)
        {
            return;
        }

        var duration = TimeSpan.FromMilliseconds(TransitionDurationMilliseconds);
        var easing = new SineEase { EasingMode = EasingMode.EaseInOut };
        element.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(previousPoint.Value.X, point.X, duration) { EasingFunction = easing, FillBehavior = FillBehavior.Stop });
        element.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(previousPoint.Value.Y, point.Y, duration) { EasingFunction = easing, FillBehavior = FillBehavior.Stop });
        if (previousSize is not { } previous || element is Border { Name: "Callout" })
        {
            return;
        }

        element.BeginAnimation(WidthProperty, new DoubleAnimation(previous.Width, size.Width, duration) { EasingFunction = easing, FillBehavior = FillBehavior.Stop });
        element.BeginAnimation(HeightProperty, new DoubleAnimation(previous.Height, size.Height, duration) { EasingFunction = easing, FillBehavior = FillBehavior.Stop });
    }

    private void ApplyHighlightStyle()
    {
        // Resets opacity and border styling on every update so a previous step's highlight
        // animation leaves nothing behind.
        SpotlightBorder.BeginAnimation(OpacityProperty, null);
        SpotlightBorder.Opacity = 1;
        SpotlightBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(90, 134, 181));
        SpotlightBorder.BorderThickness = new Thickness(1);
        SpotlightBorder.Background = Brushes.Transparent;
        // Focus and the default both settle the highlight; Soft leaves a static border.
        switch (step?.HighlightStyle)
        {
            case TutorialHighlightStyle.Soft:
                break;
            case TutorialHighlightStyle.Focus:
                TutorialAnimator.SettleHighlight(SpotlightBorder);
                break;
            default:
                TutorialAnimator.SettleHighlight(SpotlightBorder);
                break;
        }
    }

    private Point PositionCallout(Rect? bounds, Size size, TutorialPlacement placement)
    {
        if (bounds is not { } r || placement == TutorialPlacement.Center)
        {
            return Clamp(new Point((ActualWidth - size.Width) / 2, (ActualHeight - size.Height) / 2), size);
        }

        // gap separates callout and spotlight; margin keeps the callout off the overlay edges.
        const double gap = 18;
        const double margin = 16;
        // An explicit placement that cannot fit falls back to the automatic choice.
        var preferred = placement == TutorialPlacement.Auto || !CanFit(placement, r, size, gap, margin)
            ? ResolveAutoPlacement(r, size, gap, margin)
            : placement;
        var raw = preferred switch
        {
            TutorialPlacement.Top => new Point(r.Left + (r.Width - size.Width) / 2, r.Top - size.Height - gap),
            TutorialPlacement.Left => new Point(r.Left - size.Width - gap, r.Top + (r.Height - size.Height) / 2),
            TutorialPlacement.Right => new Point(r.Right + gap, r.Top + (r.Height - size.Height) / 2),
            _ => new Point(r.Left + (r.Width - size.Width) / 2, r.Bottom + gap)
        };
        return Clamp(raw, size);
    }

    /// <summary>
    /// Tries Bottom, Top and Right in that order and returns Left without checking it; Clamp later
    /// keeps the result inside the overlay.
    /// </summary>
    private TutorialPlacement ResolveAutoPlacement(Rect bounds, Size size, double gap, double margin)
    {
        if (ActualHeight - bounds.Bottom >= size.Height + gap + margin)
        {
            return TutorialPlacement.Bottom;
        }

        if (bounds.Top >= size.Height + gap + margin)
        {
            return TutorialPlacement.Top;
        }

        if (ActualWidth - bounds.Right >= size.Width + gap + margin)
        {
            return TutorialPlacement.Right;
        }

        return TutorialPlacement.Left;
    }

    private bool CanFit(TutorialPlacement placement, Rect bounds, Size size, double gap, double margin)
    {
        // Center and Auto always report a fit.
        return placement switch
        {
            TutorialPlacement.Top => bounds.Top >= size.Height + gap + margin,
            TutorialPlacement.Bottom => ActualHeight - bounds.Bottom >= size.Height + gap + margin,
            TutorialPlacement.Left => bounds.Left >= size.Width + gap + margin,
            TutorialPlacement.Right => ActualWidth - bounds.Right >= size.Width + gap + margin,
            _ => true
        };
    }

    /// <summary>
    /// Math.Max keeps the upper bound at or above the margin, since Math.Clamp throws when max is
    /// below min; a callout wider than the overlay pins to 16. Example: overlay 1000 wide, callout
    /// 460 gives an X range of 16 to 524.
    /// </summary>
    private Point Clamp(Point point, Size size)
    {
        const double margin = 16;
        return new Point(
            Math.Clamp(point.X, margin, Math.Max(margin, ActualWidth - size.Width - margin)),
            Math.Clamp(point.Y, margin, Math.Max(margin, ActualHeight - size.Height - margin)));
    }

    private void Overlay_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter advances unless it came from a button other than NextButton, so Enter on Previous,
        // Skip or Close is left to that button.
        if (e.Key == Key.Right || (e.Key == Key.Enter && (e.OriginalSource is not Button focusedButton || focusedButton == NextButton)))
        {
            NextRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (e.Key == Key.Left)
        {
            PreviousRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (e.Key == Key.Escape)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            // Unhandled keys stay unmarked so other controls still receive them.
            return;
        }

        e.Handled = true;
    }

    private void Next_Click(object sender, RoutedEventArgs e) => NextRequested?.Invoke(this, EventArgs.Empty);
    private void Previous_Click(object sender, RoutedEventArgs e) => PreviousRequested?.Invoke(this, EventArgs.Empty);
    private void Skip_Click(object sender, RoutedEventArgs e) => SkipRequested?.Invoke(this, EventArgs.Empty);
    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
