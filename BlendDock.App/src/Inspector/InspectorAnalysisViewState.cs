/*
 * Immutable display state for the analysis panel, where a default instance describes a file not
 * yet scanned, with analysis offered and every list empty. Because the properties are init-only, a
 * change produces a new record, such as through a with expression.
 */
namespace BlendDock.App.Inspector;

public sealed record InspectorAnalysisViewState
{
    public InspectorAnalysisStage Stage { get; init; } = InspectorAnalysisStage.NotScanned;

    public string Title { get; init; } = "Not analyzed";

    public string Description { get; init; } = "Run analysis to inspect linked libraries and external files.";

    public InspectorHealthTone Tone { get; init; } = InspectorHealthTone.Neutral;

    public string ActionLabel { get; init; } = "Analyze file";

    public bool CanAnalyze { get; init; } = true;

    /// <summary>
    /// Defaults to false, so the initial state offers analysis but not cancellation.
    /// </summary>
    public bool CanCancel { get; init; }

    public string LastScanned { get; init; } = string.Empty;

    public IReadOnlyList<InspectorFactView> Facts { get; init; } = [];

    public IReadOnlyList<InspectorDependencyView> Libraries { get; init; } = [];

    public IReadOnlyList<InspectorDependencyView> Dependencies { get; init; } = [];

    public IReadOnlyList<string> CompatibilitySignals { get; init; } = [];
}
