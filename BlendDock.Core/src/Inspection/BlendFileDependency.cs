/*
 * Describes one dependency of a blend file: its kind, name, stored and resolved paths (empty by
 * default), and availability.
 */
namespace BlendDock.Core.Inspection;

public sealed record BlendFileDependency
{
    public required BlendFileDependencyKind Kind { get; init; }
    public required string Name { get; init; }
    public string StoredPath { get; init; } = string.Empty;
    public string ResolvedPath { get; init; } = string.Empty;
    public BlendFileDependencyAvailability Availability { get; init; }
}
