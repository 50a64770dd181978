/*
 * Describes a named group of files within a project, either user-made or, when IsIncrementalGroup
 * is set, tied to an IncrementalFamilyKey.
 */
namespace BlendDock.Core.Models;

public sealed class ProjectFileGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Remark { get; set; } = string.Empty;
    public bool IsExpanded { get; set; } = true;
    public bool IsIncrementalGroup { get; set; }
    public string IncrementalFamilyKey { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
