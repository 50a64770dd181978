/*
 * Pairs a library name with a local path under its own Guid.
 */
namespace BlendDock.Core.Models;

public sealed class ProjectLibraryMapping
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string LocalPath { get; set; } = string.Empty;
}
