namespace BlendDock.Core.History;

/// <summary>One revision of a Blender file in its history.</summary>
public sealed record FileHistoryCandidate(
    Guid FileId,
    string FilePath,
    string Name,
    long? Sequence,
    DateTimeOffset? ModifiedUtc,
    bool IsAvailable
);
