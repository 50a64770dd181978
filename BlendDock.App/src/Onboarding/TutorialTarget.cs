/*
 * Defines an attached string property, defaulting to an empty string, that tags any element with
 * an identifier; GetId and SetId are the accessor pair XAML uses to read and set it.
 */
using System.Windows;

namespace BlendDock.App.Onboarding;

public static class TutorialTarget
{
    public static readonly DependencyProperty IdProperty =
        DependencyProperty.RegisterAttached(
            "Id",
            typeof(string),
            typeof(TutorialTarget),
            new FrameworkPropertyMetadata(string.Empty));

    public static string GetId(DependencyObject element)
    {
        return (string)element.GetValue(IdProperty);
    }

    public static void SetId(DependencyObject element, string value)
    {
        element.SetValue(IdProperty, value);
    }
}
