/*
 * One file's row in a history, with ordering data, availability, current and selected flags, and
 * relation.
 */
using System;

namespace BlendDock.Core.History;

public sealed record FileHistoryEntry(
    Guid FileId,
    string FilePath,
    string Name,
    long? Sequence,
    DateTimeOffset? ModifiedUtc,
    bool IsAvailable,
    bool IsCurrent,
    bool IsSelected,
    FileHistoryRelation Relation);
