/*
 * Reports that a section, named by its id, was expanded or collapsed.
 */
namespace BlendDock.App.Inspector;

public sealed class InspectorSectionStateChangedEventArgs(string sectionId, bool isExpanded) : EventArgs
{
    public string SectionId { get; } = sectionId;
    public bool IsExpanded { get; } = isExpanded;
}
