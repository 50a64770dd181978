/*
 * Immutable records carry the labels, values, tones and capability flags that the Inspector
 * displays. Only the two history records compute anything: button captions and automation names
 * built from Name and Detail, with a history entry's Remark and IsCurrent picking the wording.
 */
using System;

namespace BlendDock.App.Inspector;

/// <summary>
/// Describes what the Inspector should show. Project and item references are
/// kept alongside a selection key.
/// </summary>
public sealed record InspectorTarget(
    InspectorTargetKind Kind,
    Guid? ProjectId = null,
    Guid? ItemId = null,
    string SelectionKey = "");

public sealed record InspectorHealthCheckView(
    string Label,
    string Value,
    InspectorHealthTone Tone);

public sealed record InspectorFactView(
    string Label,
    string Value);

public sealed record InspectorDependencyView(
    string Name,
    string Detail,
    string Status,
    InspectorHealthTone Tone);

public sealed record InspectorHistoryEntryView(
    Guid FileId,
    string Name,
    string Detail,
    string Status,
    InspectorHealthTone Tone,
    string Remark,
    bool CanOpen,
    bool IsCurrent,
    bool CanMakeCurrent,
    bool CanRestore,
    bool CanUnlink)
{
    /// <summary>
    /// A whitespace-only remark counts as absent, so "   " gives "Add remark".
    /// </summary>
    public string RemarkAction =>
        string.IsNullOrWhiteSpace(Remark) ? "Add remark" : "Edit remark";

    public string CurrentAction =>
        IsCurrent ? "Current" : "Make current";

    public string OpenAutomationName =>
        $"Open history save {Name}, {Detail}";

    public string RevealAutomationName =>
        $"Show history save {Name}, {Detail}, in folder";

    /// <summary>
    /// Built from RemarkAction, so it follows the same rule. For example, Name "A", Detail "v2" and
    /// a non-blank remark give "Edit remark for history save A, v2".
    /// </summary>
    public string RemarkAutomationName =>
        $"{RemarkAction} for history save {Name}, {Detail}";

    /// <summary>
    /// A current entry gets a statement rather than a command, matching the "Current" caption.
    /// </summary>
    public string CurrentAutomationName =>
        IsCurrent
            ? $"{Name}, {Detail}, is current"
            : $"Make {Name}, {Detail}, current";

    public string RestoreAutomationName =>
        $"Restore history save {Name}, {Detail}, as a copy";

    public string UnlinkAutomationName =>
        $"Unlink history save {Name}, {Detail}";
}

public sealed record InspectorHistoryLinkCandidateView(
    Guid FileId,
    string Name,
    string Detail)
{
    /// <summary>
    /// Name "A" and Detail "v2" give "Link history save A, v2".
    /// </summary>
    public string AutomationName =>
        $"Link history save {Name}, {Detail}";
}
