/*
 * Immutable display state for the file history panel, which by default is hidden, has linking
 * turned off, and has an empty summary and empty lists.
 */
namespace BlendDock.App.Inspector;

public sealed record InspectorFileHistoryViewState
{
    public bool IsVisible { get; init; }

    public string Summary { get; init; } = string.Empty;

    public IReadOnlyList<InspectorFactView> Facts { get; init; } = [];

    public IReadOnlyList<InspectorHistoryEntryView> Entries { get; init; } = [];

    public bool CanLink { get; init; }

    public IReadOnlyList<InspectorHistoryLinkCandidateView> LinkCandidates { get; init; } = [];
}
