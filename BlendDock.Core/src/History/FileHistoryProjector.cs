/*
 * Builds a version history for one family of files from unordered candidates. It returns null when
 * there is nothing useful to show. The history is sorted oldest to newest, anchored on a current
 * position, and returned newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlendDock.Core.History;

public static class FileHistoryProjector
{
    public static FileHistorySnapshot? Create(
        string familyKey,
        string familyName,
        Guid selectedFileId,
        IEnumerable<FileHistoryCandidate> candidates,
        Guid? currentFileId = null,
        bool requireSequence = true)
    {
        if (string.IsNullOrWhiteSpace(familyKey) || selectedFileId == Guid.Empty)
        {
            return null;
        }

        // Ties are broken by modified time, then path ignoring case, then id, so the order is
        // stable. A missing Sequence or time sorts before any real one. DistinctBy keeps the first
        // candidate seen for each id.
        var ordered = candidates
            .Where(candidate => candidate.FileId != Guid.Empty && !string.IsNullOrWhiteSpace(candidate.FilePath))
            .DistinctBy(candidate => candidate.FileId)
            .OrderBy(candidate => candidate.Sequence ?? long.MinValue)
            .ThenBy(candidate => candidate.ModifiedUtc ?? DateTimeOffset.MinValue)
            .ThenBy(candidate => candidate.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.FileId)
            .ToArray();

        if (ordered.Length < 2)
        {
            return null;
        }

        // With requireSequence set, at least one candidate must carry a Sequence.
        if (requireSequence && ordered.All(candidate => !candidate.Sequence.HasValue))
        {
            return null;
        }

        if (ordered.All(candidate => candidate.FileId != selectedFileId))
        {
            return null;
        }

        // A current id that is absent or not found falls back to the newest entry; for example,
        // five candidates with no current id give index 4.
        var requested = currentFileId ?? Guid.Empty;
        var currentIndex = requested == Guid.Empty
            ? -1
            : Array.FindIndex(ordered, candidate => candidate.FileId == requested);
        if (currentIndex < 0)
        {
            currentIndex = ordered.Length - 1;
        }

        // Relation compares each sorted index with the current one, and Reverse then lists the
        // entries newest first.
        var entries = ordered
            .Select((candidate, index) => new FileHistoryEntry(
                candidate.FileId,
                candidate.FilePath,
                candidate.Name,
                candidate.Sequence,
                candidate.ModifiedUtc,
                candidate.IsAvailable,
                IsCurrent: candidate.FileId == ordered[currentIndex].FileId,
                IsSelected: candidate.FileId == selectedFileId,
                Relation: index < currentIndex
                    ? FileHistoryRelation.Prior
                    : index == currentIndex
                        ? FileHistoryRelation.Current
                        : FileHistoryRelation.Later))
            .Reverse()
            .ToArray();
        var current = entries.Single(entry => entry.IsCurrent);
        // This is the nearest older entry to current, or null when current is the oldest.
        var latestPrior = currentIndex > 0
            ? entries.Single(entry => entry.FileId == ordered[currentIndex - 1].FileId)
            : null;
        // currentIndex is passed as the count of entries older than current.
        return new FileHistorySnapshot(
            familyKey,
            string.IsNullOrWhiteSpace(familyName) ? current.Name : familyName,
            selectedFileId,
            current,
            currentIndex,
            latestPrior,
            entries);
    }
}
