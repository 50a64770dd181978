/*
 * Carries an inspector action to handlers, plus an optional value (empty by default) and optional
 * item id.
 */
namespace BlendDock.App.Inspector;

public sealed class InspectorActionEventArgs(
    InspectorAction action,
    string value = "",
    Guid? itemId = null) : EventArgs
{
    public InspectorAction Action { get; } = action;
    public string Value { get; } = value;
    public Guid? ItemId { get; } = itemId;
}
