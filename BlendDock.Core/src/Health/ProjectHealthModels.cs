/*
 * Defines per-file analysis evidence and a project-wide summary, then aggregates them. Evaluate
 * walks each project entry once and joins it by id with any optional analysis. It counts missing
 * files, missing Blender versions, preferred-version mismatches, stale analyses and dependency
 * problems, and collects the ids of entries with any issue. The summary state then ranks missing
 * over needs-attention over healthy.
 */
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;

namespace BlendDock.Core.Health;

public enum ProjectHealthState { Healthy, NeedsAttention, Missing, NotAnalyzed }

/// <summary>
/// Immutable, side-effect-free evidence about file and dependency availability.
/// </summary>
public sealed record ProjectHealthFileAnalysis(
    Guid FileId,
    bool IsAvailable,
    bool HasAnalysis,
    bool IsAnalysisStale,
    int MissingDependencies,
    int UnverifiedDependencies);

public sealed record ProjectHealthSummary(
    ProjectHealthState State,
    int TotalFiles,
    int AvailableFiles,
    int MissingFiles,
    int MissingBlenderVersions,
    int PreferredVersionMismatches,
    int AnalyzedFiles,
    int StaleAnalyses,
    int MissingDependencies,
    int UnverifiedDependencies,
    IReadOnlyList<Guid> IssueFileIds)
{
    /// <summary>
    /// This is a sum of counters, not of files. One stale file with 2 missing dependencies adds 3
    /// here but only one id to IssueFileIds.
    /// </summary>
    public int IssueCount => MissingFiles + MissingBlenderVersions +
        PreferredVersionMismatches + StaleAnalyses + MissingDependencies +
        UnverifiedDependencies;
}

/// <summary>
/// Pure project-level summarization.
/// </summary>
public static class ProjectHealthEvaluator
{
    public static ProjectHealthSummary Evaluate(
        IReadOnlyCollection<ProjectFileEntry> files,
        BlenderVersion? preferredVersion,
        IReadOnlyCollection<ProjectHealthFileAnalysis>? analyses = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        analyses ??= Array.Empty<ProjectHealthFileAnalysis>();
        // ToDictionary throws if two analyses share a FileId.
        var analysisByFile = analyses.ToDictionary(item => item.FileId);

        var issueIds = new HashSet<Guid>();
        int missingFiles = 0, missingVersions = 0, mismatches = 0, analyzedFiles = 0;
        int staleAnalyses = 0, missingDependencies = 0, unverifiedDependencies = 0;

        foreach (var file in files)
        {
            // Unreadable files count as missing here. An analysis reporting the file unavailable
            // also marks it missing, even when its status does not.
            bool missing = file.Status == ProjectFileStatus.FileMissing ||
                file.Status == ProjectFileStatus.UnreadableFile ||
                (analysisByFile.TryGetValue(file.Id, out var stateCheck) && !stateCheck.IsAvailable);
            if (missing) { missingFiles++; issueIds.Add(file.Id); }

            if (file.Status is ProjectFileStatus.ExactVersionMissing or ProjectFileStatus.VersionFamilyMissing)
            { missingVersions++; issueIds.Add(file.Id); }

            if (IsPreferredVersionMismatch(file, preferredVersion))
            { mismatches++; issueIds.Add(file.Id); }

            // Stale and dependency counts come only from analyses with HasAnalysis set. Without
            // it, an analysis affects only the availability test above.
            if (analysisByFile.TryGetValue(file.Id, out var analysis) && analysis.HasAnalysis)
            {
                analyzedFiles++;
                if (analysis.IsAnalysisStale) { staleAnalyses++; issueIds.Add(file.Id); }
                // Negative counts are clamped so they cannot cancel other files' totals. The raw
                // test below also ignores them.
                missingDependencies += Math.Max(0, analysis.MissingDependencies);
                unverifiedDependencies += Math.Max(0, analysis.UnverifiedDependencies);
                if (analysis.MissingDependencies > 0 || analysis.UnverifiedDependencies > 0)
                    issueIds.Add(file.Id);
            }
        }

        bool hasProblems = missingFiles + missingVersions > 0;
        bool hasAttention = mismatches + staleAnalyses + missingDependencies + unverifiedDependencies > 0;
        // Missing versions also produce the Missing state. With no issues, any unanalyzed file
        // keeps the state NotAnalyzed: 3 files with 2 analyzed gives NotAnalyzed, not Healthy.
        var state = files.Count == 0 ? ProjectHealthState.NotAnalyzed :
            hasProblems ? ProjectHealthState.Missing :
            hasAttention ? ProjectHealthState.NeedsAttention :
            analyzedFiles >= files.Count ? ProjectHealthState.Healthy :
            ProjectHealthState.NotAnalyzed;

        return new ProjectHealthSummary(
            state, files.Count, files.Count - missingFiles, missingFiles, missingVersions,
            mismatches, analyzedFiles, staleAnalyses, missingDependencies,
            unverifiedDependencies, issueIds.Order().ToArray());
    }

    public static bool IsPreferredVersionMismatch(ProjectFileEntry file, BlenderVersion? preferredVersion)
    {
        // Without a preferred version nothing is a mismatch. After that, the first present source
        // decides: override, then resolved created version (exact compare), then metadata.
        if (preferredVersion is not { } preferred) return false;
        if (file.SelectedVersionOverride is { } selected) return selected != preferred;
        if (file.ResolvedCreatedVersion is { } resolved) return resolved != preferred;
        // Metadata is compared by family only, so a different patch within the same family is not
        // a mismatch.
        if (file.Metadata is { } metadata) return metadata.FormatVersion.Family != preferred.Family;
        return false;
    }
}
