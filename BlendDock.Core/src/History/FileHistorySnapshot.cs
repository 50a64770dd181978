/*
 * History projection result: the current and latest prior entries, the count before current, and
 * all entries newest first.
 */
using System;
using System.Collections.Generic;

namespace BlendDock.Core.History;

public sealed record FileHistorySnapshot(
    string FamilyKey,
    string FamilyName,
    Guid SelectedFileId,
    FileHistoryEntry Current,
    int PreviousCount,
    FileHistoryEntry? LatestPrior,
    IReadOnlyList<FileHistoryEntry> Entries);
