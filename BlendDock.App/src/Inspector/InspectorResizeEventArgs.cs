/*
 * Carries a resize amount, as a double, to event handlers.
 */
namespace BlendDock.App.Inspector;

public sealed class InspectorResizeEventArgs(double change) : EventArgs
{
    public double Change { get; } = change;
}
