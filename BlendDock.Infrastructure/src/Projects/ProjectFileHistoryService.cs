/*
 * Builds a history snapshot for a selected project file by gathering the files that share its
 * history family and passing them to FileHistoryProjector. A manually assigned family takes
 * precedence and groups files by that id without requiring sequences. Otherwise files are grouped
 * by the identity IncrementalSaveWatcher parses from their paths, matched ignoring case, with
 * sequences required. When no current-file id is supplied, it is looked up in the project's stored
 * per-family map under the same family key.
 */
using BlendDock.Core.History;
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Projects;

public sealed class ProjectFileHistoryService
{
    public FileHistorySnapshot? Build(
        ProjectGroup project,
        Guid selectedFileId,
        Guid? currentFileId = null)
    {
        ProjectFileEntry? selected = project.Files.FirstOrDefault(file => file.Id == selectedFileId);
        if (selected is null)
        {
            return null;
        }

        // The manual family wins over automatic grouping: every file with the same
        // ManualHistoryFamilyId joins, with a null sequence, which is why requireSequence is false
        // here.
        if (selected.ManualHistoryFamilyId is { } manualFamilyId)
        {
            FileHistoryCandidate[] manualCandidates = project.Files
                .Where(file => file.ManualHistoryFamilyId == manualFamilyId)
                .Select(file => ToCandidate(file, null))
                .ToArray();
            string familyKey = GetManualFamilyKey(manualFamilyId);
            currentFileId ??= FindCurrentFileId(project, familyKey);
            return FileHistoryProjector.Create(
                familyKey,
                "Linked saves",
                selectedFileId,
                manualCandidates,
                currentFileId,
                requireSequence: false);
        }

        // Excluded files and paths without a parsed identity get no automatic history, so Build
        // returns null.
        if (selected.IsIncrementalGroupingExcluded ||
            !IncrementalSaveWatcher.TryGetIdentity(selected.FilePath, out IncrementalFileIdentity selectedIdentity))
        {
            return null;
        }

        List<FileHistoryCandidate> automaticCandidates = [];
        foreach (ProjectFileEntry file in project.Files)
        {
            // Files in a manual family are skipped, so a manually linked file never also appears
            // in an automatic group.
            if (file.IsIncrementalGroupingExcluded ||
                file.ManualHistoryFamilyId is not null ||
                !IncrementalSaveWatcher.TryGetIdentity(file.FilePath, out IncrementalFileIdentity identity) ||
                !identity.FamilyKey.Equals(selectedIdentity.FamilyKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            automaticCandidates.Add(ToCandidate(
                file,
                identity.HasSequence ? identity.Sequence : null));
        }

        // Automatic families are keyed by the raw FamilyKey, while manual ones use the prefixed
        // key from GetManualFamilyKey.
        currentFileId ??= FindCurrentFileId(project, selectedIdentity.FamilyKey);
        return FileHistoryProjector.Create(
            selectedIdentity.FamilyKey,
            selectedIdentity.FamilyName,
            selectedFileId,
            automaticCandidates,
            currentFileId,
            requireSequence: true);
    }

    /// <summary>
    /// True only when at least two non-excluded files share the selected file's family key and at
    /// least one carries a sequence. Unlike Build, files in a manual family are still counted.
    /// </summary>
    public bool HasReliableAutomaticFamily(ProjectGroup project, Guid fileId)
    {
        ProjectFileEntry? selected = project.Files.FirstOrDefault(file => file.Id == fileId);
        if (selected is null ||
            selected.IsIncrementalGroupingExcluded ||
            !IncrementalSaveWatcher.TryGetIdentity(selected.FilePath, out IncrementalFileIdentity selectedIdentity))
        {
            return false;
        }

        ProjectFileEntry[] matches = project.Files
            .Where(file =>
                !file.IsIncrementalGroupingExcluded &&
                IncrementalSaveWatcher.TryGetIdentity(file.FilePath, out IncrementalFileIdentity identity) &&
                identity.FamilyKey.Equals(selectedIdentity.FamilyKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return matches.Length >= 2 && matches.Any(file =>
            IncrementalSaveWatcher.TryGetIdentity(file.FilePath, out IncrementalFileIdentity identity) &&
            identity.HasSequence);
    }

    /// <summary>
    /// Format N gives 32 hex digits without hyphens after the manual: prefix.
    /// </summary>
    internal static string GetManualFamilyKey(Guid familyId) => $"manual:{familyId:N}";

    /// <summary>
    /// Returns null when the project has no stored map; keys are compared ignoring case.
    /// </summary>
    private static Guid? FindCurrentFileId(ProjectGroup project, string familyKey)
    {
        return project.FileHistoryCurrentIds?
            .FirstOrDefault(pair => pair.Key.Equals(familyKey, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>
    /// The timestamp falls back from last activity to metadata modification time to last seen. The
    /// final flag is false only for missing or unreadable files.
    /// </summary>
    private static FileHistoryCandidate ToCandidate(ProjectFileEntry file, long? sequence) =>
        new(
            file.Id,
            file.FilePath,
            file.Name,
            sequence,
            file.LastActivityUtc ?? file.Metadata?.LastModifiedUtc ?? file.LastSeenUtc,
            file.Status is not (ProjectFileStatus.FileMissing or ProjectFileStatus.UnreadableFile));
}
