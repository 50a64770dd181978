/*
 * An init-only record describes what the inspector shows for the current target, alongside enums
 * naming target kinds, actions, analysis stages and health tones. Text members default to empty
 * strings and lists to empty collections, so views can bind to them without null checks.
 */
using System.Windows.Media;

namespace BlendDock.App.Inspector;

public enum InspectorTargetKind
{
    Empty,
    Project,
    File,
    MultipleFiles,
    Group,
    BlenderInstall,
    Download,
    Secondary
}

public enum InspectorAction
{
    CopyPath,
    Reveal,
    Primary,
    Secondary,
    Tertiary,
    Relink,
    SaveRemark,
    HistoryOpen,
    HistoryReveal,
    HistorySaveRemark,
    HistoryMakeCurrent,
    HistoryRestoreAsCopy,
    HistoryLink,
    HistoryUnlink,
    Analyze,
    CancelAnalysis,
    RenameGroup,
    SelectGroupFiles,
    ToggleGroup,
    ShowIssues
}

public enum InspectorAnalysisStage
{
    NotScanned,
    Unavailable,
    Current,
    Stale,
    Queued,
    Running,
    Failed
}

public enum InspectorHealthTone
{
    Neutral,
    Healthy,
    Warning,
    Problem
}

/// <summary>
/// Being a record, it can be copied with changes through with-expressions, and equality compares
/// every property, with lists compared by reference.
/// </summary>
public sealed record InspectorViewState
{
    /// <summary>
    /// Target and Title are required, so an object initializer that omits either does not compile.
    /// </summary>
    public required InspectorTarget Target { get; init; }
    public required string Title { get; init; }
    public string Subtitle { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string FullPath { get; init; } = string.Empty;
    public string FileSize { get; init; } = string.Empty;
    public string HealthTitle { get; init; } = string.Empty;
    public string HealthDescription { get; init; } = string.Empty;
    public string HealthAction { get; init; } = string.Empty;
    /// <summary>
    /// Neutral is the first member, so this default equals default(InspectorHealthTone).
    /// </summary>
    public InspectorHealthTone HealthTone { get; init; } = InspectorHealthTone.Neutral;
    public IReadOnlyList<InspectorHealthCheckView> HealthChecks { get; init; } =
        [];
    public string ContextSectionTitle { get; init; } = string.Empty;
    public IReadOnlyList<InspectorFactView> ContextFacts { get; init; } = [];
    public string ContextPathTitle { get; init; } = string.Empty;
    public string ContextCopyAction { get; init; } = string.Empty;
    public string ContextRevealAction { get; init; } = string.Empty;
    public string SecondaryAction { get; init; } = string.Empty;
    public string TertiaryAction { get; init; } = string.Empty;
    /// <summary>
    /// Thumbnail is the only member left null when not set.
    /// </summary>
    public ImageSource? Thumbnail { get; init; }
    public string Remark { get; init; } = string.Empty;
    public string PrimaryAction { get; init; } = string.Empty;
    /// <summary>
    /// CanRelink and CanSelectGroupFiles are false unless set.
    /// </summary>
    public bool CanRelink { get; init; }
    public bool CanSelectGroupFiles { get; init; }
    /// <summary>
    /// Each state gets its own new history and analysis objects, so these are never null by
    /// default.
    /// </summary>
    public InspectorFileHistoryViewState FileHistory { get; init; } = new();
    public InspectorAnalysisViewState Analysis { get; init; } = new();

}
