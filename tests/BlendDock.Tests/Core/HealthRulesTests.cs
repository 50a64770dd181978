/*
 * Checks the file-health and project-health rules on hand-built entries.
 * FileHealthEvaluator.Evaluate returns the first finding in a fixed order plus four checks, the
 * last one describing version evidence. ProjectHealthEvaluator.Evaluate combines file statuses
 * with per-file analyses into one state, counts and a list of files with issues.
 * IsPreferredVersionMismatch compares each file's chosen version with the preferred one.
 */
using BlendDock.Core.Health;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;

namespace BlendDock.Tests.Core;

public class HealthRulesTests
{
    /// <summary>
    /// Findings rank missing, unreadable, version missing, override active, exact patch unknown,
    /// then healthy. A status alone raises its finding even when the flags pass, and an earlier
    /// finding hides a later one. For example, the unreadable row also has an override, and the
    /// version-missing row also has ExactPatchUnknown and an override.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, ProjectFileStatus.Ready, false, FileHealthSeverity.Problem, "File missing")]
    [InlineData(true, true, true, ProjectFileStatus.FileMissing, false, FileHealthSeverity.Problem, "File missing")]
    [InlineData(true, false, false, ProjectFileStatus.Ready, true, FileHealthSeverity.Problem, "File unreadable")]
    [InlineData(true, true, true, ProjectFileStatus.UnreadableFile, false, FileHealthSeverity.Problem, "File unreadable")]
    [InlineData(true, true, false, ProjectFileStatus.ExactPatchUnknown, true, FileHealthSeverity.Warning, "Blender version missing")]
    [InlineData(true, true, true, ProjectFileStatus.VersionFamilyMissing, false, FileHealthSeverity.Warning, "Blender version missing")]
    [InlineData(true, true, true, ProjectFileStatus.ExactPatchUnknown, true, FileHealthSeverity.Warning, "Version override active")]
    [InlineData(true, true, true, ProjectFileStatus.ExactPatchUnknown, false, FileHealthSeverity.Warning, "Exact patch unknown")]
    [InlineData(true, true, true, ProjectFileStatus.Ready, false, FileHealthSeverity.Healthy, "Basic checks passed")]
    public void File_health_reports_the_first_finding_in_order(
        bool exists, bool readable, bool versionInstalled, ProjectFileStatus status, bool overridden, FileHealthSeverity severity, string title)
    {
        var file = new ProjectFileEntry { Status = status, SelectedVersionOverride = overridden ? new BlenderVersion(4, 1) : null };

        var result = FileHealthEvaluator.Evaluate(file, exists, readable, versionInstalled);

        Assert.Equal((severity, title), (result.Severity, result.Title));
        // The check list holds four entries whatever the finding.
        Assert.Equal(4, result.Checks.Count);
    }

    /// <summary>
    /// Unknown confidence reads as family only when the status is ExactPatchUnknown, and as a
    /// neutral Unknown otherwise.
    /// </summary>
    [Theory]
    [InlineData(VersionMatchConfidence.ExactBuildHash, ProjectFileStatus.Ready, "Build hash", FileHealthCheckTone.Healthy)]
    [InlineData(VersionMatchConfidence.ExactVersion, ProjectFileStatus.Ready, "Exact patch", FileHealthCheckTone.Healthy)]
    [InlineData(VersionMatchConfidence.MajorMinorOnly, ProjectFileStatus.Ready, "Family only", FileHealthCheckTone.Warning)]
    [InlineData(VersionMatchConfidence.Unknown, ProjectFileStatus.ExactPatchUnknown, "Family only", FileHealthCheckTone.Warning)]
    [InlineData(VersionMatchConfidence.Unknown, ProjectFileStatus.Ready, "Unknown", FileHealthCheckTone.Neutral)]
    public void Version_evidence_check_follows_confidence(VersionMatchConfidence confidence, ProjectFileStatus status, string value, FileHealthCheckTone tone)
    {
        var result = FileHealthEvaluator.Evaluate(new ProjectFileEntry { VersionConfidence = confidence, Status = status }, true, true, true);

        Assert.Equal(new FileHealthCheck("Version evidence", value, tone), result.Checks[3]);
    }

    /// <summary>
    /// Missing ranks above needs-attention, which ranks above not-analyzed. An unavailable file, an
    /// UnreadableFile status or an ExactVersionMissing status gives Missing even when the analysis
    /// is stale or absent. A stale analysis or one missing dependency gives NeedsAttention.
    /// </summary>
    [Theory]
    [InlineData(ProjectFileStatus.Ready, true, true, false, 0, ProjectHealthState.Healthy)]
    [InlineData(ProjectFileStatus.Ready, false, true, false, 0, ProjectHealthState.NotAnalyzed)]
    [InlineData(ProjectFileStatus.Ready, true, true, true, 0, ProjectHealthState.NeedsAttention)]
    [InlineData(ProjectFileStatus.Ready, true, true, false, 1, ProjectHealthState.NeedsAttention)]
    [InlineData(ProjectFileStatus.Ready, true, false, false, 0, ProjectHealthState.Missing)]
    [InlineData(ProjectFileStatus.UnreadableFile, true, true, true, 0, ProjectHealthState.Missing)]
    [InlineData(ProjectFileStatus.ExactVersionMissing, false, true, false, 0, ProjectHealthState.Missing)]
    public void Project_state_ranks_missing_over_attention_over_analysis(
        ProjectFileStatus status, bool analyzed, bool available, bool stale, int missingDependencies, ProjectHealthState expected)
    {
        var file = new ProjectFileEntry { Status = status };
        // The arguments go in as available then analyzed, the reverse of the data columns.
        var analysis = new ProjectHealthFileAnalysis(file.Id, available, analyzed, stale, missingDependencies, 0);

        Assert.Equal(expected, ProjectHealthEvaluator.Evaluate([file], null, [analysis]).State);
    }

    [Fact]
    public void Empty_project_is_not_analyzed() =>
        Assert.Equal(ProjectHealthState.NotAnalyzed, ProjectHealthEvaluator.Evaluate([], null).State);

    [Fact]
    public void Project_counts_add_issues_but_list_each_file_once()
    {
        var preferred = new BlenderVersion(4, 2, 1);
        ProjectFileEntry stale = new() { ResolvedCreatedVersion = preferred }, mismatched = new() { ResolvedCreatedVersion = new BlenderVersion(4, 2, 0) },
            missing = new() { Status = ProjectFileStatus.FileMissing, ResolvedCreatedVersion = preferred };

        // The missing file has no analysis, and the negative counts on the second analysis add
        // nothing.
        var summary = ProjectHealthEvaluator.Evaluate([stale, mismatched, missing], preferred,
        [
            new(stale.Id, true, true, true, 2, 1),
            new(mismatched.Id, true, true, false, -5, -5),
        ]);

        // Worked counts: three files, two available, one missing, one mismatch (4.2.0 against
        // 4.2.1), two analyzed, one stale, two missing dependencies and one unverified. IssueCount
        // matches 1 missing + 1 mismatch + 1 stale + 2 missing + 1 unverified dependencies = 6.
        Assert.Equal((3, 2, 1, 1, 2, 1, 2, 1), (summary.TotalFiles, summary.AvailableFiles, summary.MissingFiles, summary.PreferredVersionMismatches,
            summary.AnalyzedFiles, summary.StaleAnalyses, summary.MissingDependencies, summary.UnverifiedDependencies));
        Assert.Equal(6, summary.IssueCount);
        // The stale file carries three kinds of issue yet appears once, and the ids come back in
        // Guid order.
        Assert.Equal(new[] { stale.Id, mismatched.Id, missing.Id }.Order(), summary.IssueFileIds);
    }

    [Fact]
    public void Preferred_version_mismatch_prefers_override_then_resolved_then_metadata_family()
    {
        var preferred = new BlenderVersion(4, 2, 1);
        var metadata = new BlendFileMetadata("/p/a.blend", 402, 0, null, false, DateTimeOffset.UnixEpoch);

        // An override equal to the preferred version hides an older resolved version. A resolved
        // 4.2.0 outranks the metadata and mismatches. Metadata alone is not counted, and with no
        // preferred version nothing mismatches.
        Assert.False(ProjectHealthEvaluator.IsPreferredVersionMismatch(new() { SelectedVersionOverride = preferred, ResolvedCreatedVersion = new(3, 6) }, preferred));
        Assert.True(ProjectHealthEvaluator.IsPreferredVersionMismatch(new() { ResolvedCreatedVersion = new(4, 2, 0), Metadata = metadata }, preferred));
        Assert.False(ProjectHealthEvaluator.IsPreferredVersionMismatch(new() { Metadata = metadata }, preferred));
        Assert.False(ProjectHealthEvaluator.IsPreferredVersionMismatch(new() { ResolvedCreatedVersion = new(3, 6) }, null));
    }
}
