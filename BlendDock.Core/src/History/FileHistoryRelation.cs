/*
 * Places a history entry before, at or after the current one.
 */
namespace BlendDock.Core.History;

public enum FileHistoryRelation
{
    Prior,
    Current,
    Later,
}
