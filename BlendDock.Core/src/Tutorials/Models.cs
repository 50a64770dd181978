/*
 * Defines tutorial placement and highlight-style choices, whose default values are Auto and
 * Accent.
 */
namespace BlendDock.Core.Tutorials;

public enum TutorialPlacement
{
    Auto,
    Center,
    Top,
    Bottom,
    Left,
    Right
}

public enum TutorialHighlightStyle
{
    Accent,
    Focus,
    Soft
}
