/*
 * Defines a provider identity contract, the built-in classic provider id and the project package
 * kinds.
 */
namespace BlendDock.Core.Studio;

public static class ProjectProviderIds
{
    public const string Classic = "classic";
}

public interface IProjectEnvironmentProvider
{
    string Id { get; }
    string DisplayName { get; }
    bool Supports(string providerId);
}

public enum ProjectPackageKind { Handoff, GitReady }
