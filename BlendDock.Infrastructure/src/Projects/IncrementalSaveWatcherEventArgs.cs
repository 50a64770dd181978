/*
 * Two event payloads carry a project id and file paths. Each constructor argument is copied into a
 * get-only property, so a payload cannot change after it is created. PreviousFilePath and Launch
 * may be null.
 */
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Projects;

public sealed class IncrementalSaveDetectedEventArgs(
    Guid projectId,
    string sourceFilePath,
    string? previousFilePath,
    string filePath,
    LaunchRecord? launch) : EventArgs
{
    public Guid ProjectId { get; } = projectId;
    public string SourceFilePath { get; } = sourceFilePath;
    public string? PreviousFilePath { get; } = previousFilePath;
    public string FilePath { get; } = filePath;
    public LaunchRecord? Launch { get; } = launch;
}

public sealed class TrackedBlendFileChangedEventArgs(Guid projectId, string filePath) : EventArgs
{
    public Guid ProjectId { get; } = projectId;
    public string FilePath { get; } = filePath;
}
