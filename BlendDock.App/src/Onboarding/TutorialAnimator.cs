/*
 * Fades tutorial elements in through opacity animations, or skips the motion when
 * MotionPreferences.ClientAreaAnimation is off.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace BlendDock.App.Onboarding;

public static class TutorialAnimator
{
    public static void FadeIn(UIElement element, int milliseconds = 180)
    {
        // With motion off, opacity is set straight to 1, so the element still ends fully visible.
        if (!MotionPreferences.ClientAreaAnimation)
        {
            element.Opacity = 1;
            return;
        }

        var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        element.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    public static void SettleHighlight(FrameworkElement element)
    {
        if (!MotionPreferences.ClientAreaAnimation)
            return;

        // Eases opacity from 0.72 back to 1 over 240 ms; with motion off, the opacity is left as
        // it is.
        var animation = new DoubleAnimation(0.72, 1, TimeSpan.FromMilliseconds(240))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        element.BeginAnimation(UIElement.OpacityProperty, animation);
    }
}
