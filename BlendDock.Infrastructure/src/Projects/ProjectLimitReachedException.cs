/*
 * Signals that a project's file limit was reached, carrying the limit in its message and Limit
 * property.
 */
namespace BlendDock.Infrastructure.Projects;

public sealed class ProjectLimitReachedException(int limit)
    : InvalidOperationException($"Project file limit reached. Your current limit is {limit} files. Please upgrade your plan to continue adding files.")
{
    public int Limit { get; } = limit;
}
