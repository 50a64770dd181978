/*
 * Holds the current inspector target and a counter that advances on each change.
 */
namespace BlendDock.App.Inspector;

public sealed class InspectorCoordinator
{
    private int generation;

    public InspectorTarget Target { get; private set; } = new(InspectorTargetKind.Empty, null, null, "");

    public int SetTarget(InspectorTarget target)
    {
        Target = target;
        // A stale generation fails IsCurrent even when the same target is set again.
        return ++generation;
    }

    public bool IsCurrent(InspectorTarget target, int candidateGeneration)
    {
        return generation == candidateGeneration && Target == target;
    }
}
