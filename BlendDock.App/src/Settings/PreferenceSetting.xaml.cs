/*
 * Defines a settings row as a lookless Control whose template comes from a resource dictionary
 * loaded once for all rows. Four dependency properties hold the row's two texts and two content
 * slots, which the template binds to.
 */
namespace BlendDock.App.Settings;

/// <summary>
/// One row of the settings panel: a title and description on the left and the setting's control
/// on the right. Its look is the template in PreferenceSetting.xaml.
/// </summary>
public class PreferenceSetting : Control
{
    /// <summary>
    /// Static, so the dictionary is parsed once, when the class is first used, and shared by every
    /// row.
    /// </summary>
    private static readonly ResourceDictionary TemplateResources = new()
    {
        Source = new Uri("/BlendDock.App;component/Settings/PreferenceSetting.xaml", UriKind.Relative)
    };

    /// <summary>
    /// Both text properties default to empty, while the two content properties default to null.
    /// </summary>
    public static readonly DependencyProperty SettingTitleProperty =
        DependencyProperty.Register(nameof(SettingTitle), typeof(string), typeof(PreferenceSetting), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(PreferenceSetting), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ControlContentProperty =
        DependencyProperty.Register(nameof(ControlContent), typeof(object), typeof(PreferenceSetting));

    public static readonly DependencyProperty ControlDescriptionContentProperty =
        DependencyProperty.Register(nameof(ControlDescriptionContent), typeof(object), typeof(PreferenceSetting));

    public PreferenceSetting()
    {
        // A template set this way is a local value, so a Template from a style cannot replace it.
        // The cast fails if the dictionary lacks that key.
        Template = (ControlTemplate)TemplateResources["PreferenceSettingTemplate"];
    }

    public string SettingTitle
    {
        get => (string)GetValue(SettingTitleProperty);
        set => SetValue(SettingTitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public object? ControlContent
    {
        get => GetValue(ControlContentProperty);
        set => SetValue(ControlContentProperty, value);
    }

    public object? ControlDescriptionContent
    {
        get => GetValue(ControlDescriptionContentProperty);
        set => SetValue(ControlDescriptionContentProperty, value);
    }
}
