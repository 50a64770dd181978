/*
 * Identifies the classic project environment and tells callers which provider ids it answers for.
 */
using BlendDock.Core.Studio;

namespace BlendDock.Infrastructure.Studio;

/// <summary>The classic-mode project environment provider.</summary>
public sealed class ClassicBlendProjectProvider : IProjectEnvironmentProvider
{
    public string Id => ProjectProviderIds.Classic;
    public string DisplayName => "Classic Blender project";

    /// <summary>
    /// A null, empty or whitespace id also matches, so classic serves as the default; the
    /// comparison ignores case.
    /// </summary>
    public bool Supports(string providerId) =>
        string.IsNullOrWhiteSpace(providerId) || providerId.Equals(Id, StringComparison.OrdinalIgnoreCase);
}
