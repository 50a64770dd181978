/*
 * Decides in memory which ProjectSearchDocument snapshots satisfy a ProjectSearchQuery. Filter and
 * the public Matches both parse the query text once into a TextMatcher and pass it to the private
 * Matches. The private Matches then checks project and group scope, text, quick filters and exact
 * metadata criteria. A document passes only when every criterion that is set holds. Filter keeps
 * matches in input order and checks cancellation before each document.
 */
using System.IO;
using BlendDock.Core.Health;
using BlendDock.Core.Inspection;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;

namespace BlendDock.Core.Search;

/// <summary>Runs the metadata search in memory, with cancellation.</summary>
public static class ProjectSearchEvaluator
{
    /// <summary>
    /// Two frame rates count as equal within this gap, so 24 matches 24.0005 but not 23.976, which
    /// is 0.024 away.
    /// </summary>
    private const double FramesPerSecondTolerance = 0.001;

    /// <summary>
    /// Builds the text matcher once for the whole sequence instead of once per document.
    /// </summary>
    public static IReadOnlyList<ProjectSearchDocument> Filter(
        IEnumerable<ProjectSearchDocument> documents,
        ProjectSearchQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(query);
        var text = new TextMatcher(query.Text);
        var matches = new List<ProjectSearchDocument>();
        foreach (var document in documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Matches(document, query, text)) matches.Add(document);
        }
        return matches;
    }

    /// <summary>
    /// Parses the query text again on each call, so Filter is cheaper for many documents.
    /// </summary>
    public static bool Matches(ProjectSearchDocument document, ProjectSearchQuery query)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(query);
        return Matches(document, query, new TextMatcher(query.Text));
    }

    private static bool Matches(ProjectSearchDocument document, ProjectSearchQuery query, TextMatcher text)
    {
        if (query.ProjectId is { } projectId && document.ProjectId != projectId) return false;
        // A document with no group fails whenever the query names a group.
        if (query.GroupId is { } groupId && document.GroupId != groupId) return false;
        if (!text.Matches(document)) return false;
        var filters = query.QuickFilters;
        if (filters.HasFlag(ProjectSearchQuickFilter.Favorites) && !document.IsFavorite) return false;
        if (filters.HasFlag(ProjectSearchQuickFilter.Ready) && document.FileStatus != ProjectFileStatus.Ready) return false;
        if (filters.HasFlag(ProjectSearchQuickFilter.CurrentlyOpen) && !document.IsCurrentlyOpen) return false;
        if (filters.HasFlag(ProjectSearchQuickFilter.MissingFile) && document.FileStatus != ProjectFileStatus.FileMissing) return false;
        // Either missing-version status satisfies this filter.
        if (filters.HasFlag(ProjectSearchQuickFilter.MissingBlenderVersion) &&
            document.FileStatus is not (ProjectFileStatus.ExactVersionMissing or ProjectFileStatus.VersionFamilyMissing)) return false;
        if (filters.HasFlag(ProjectSearchQuickFilter.MissingExternalFiles) && document.MissingExternalFileCount <= 0) return false;
        if (filters.HasFlag(ProjectSearchQuickFilter.HealthWarnings) &&
            document.Health is not (FileHealthSeverity.Warning or FileHealthSeverity.Problem)) return false;
        if (filters.HasFlag(ProjectSearchQuickFilter.AnalysisOutdated) &&
            document.InspectionFreshness != BlendFileInspectionFreshness.Stale) return false;
        if (filters.HasFlag(ProjectSearchQuickFilter.HasTimeline) && !document.HasTimeline) return false;

        // A document opened exactly at the cutoff still passes.
        if (query.OpenedSinceUtc is { } since && (document.LastOpenedUtc is not { } opened || opened < since)) return false;
        if (query.BlenderVersion is { } requestedVersion)
        {
            if (document.BlenderVersion is not { } actual) return false;
            // Exact compares whole versions and Family compares only Family. Any other
            // VersionMatch value only requires the document to have a version.
            if (query.VersionMatch == ProjectSearchVersionMatch.Exact && actual != requestedVersion) return false;
            if (query.VersionMatch == ProjectSearchVersionMatch.Family && actual.Family != requestedVersion.Family) return false;
        }
        // The trimmed engine name must equal a listed engine, ignoring case. A prefix does not
        // count.
        if (!string.IsNullOrWhiteSpace(query.RenderEngine) &&
            !document.RenderEngines.Contains(query.RenderEngine.Trim(), StringComparer.OrdinalIgnoreCase)) return false;
        if (query.FramesPerSecond is { } fps && (document.FramesPerSecond is not { } actualFps || Math.Abs(actualFps - fps) > FramesPerSecondTolerance)) return false;
        // A document without a resolution fails once a width or height is requested.
        if (query.ResolutionWidth is { } width && document.ResolutionWidth != width) return false;
        if (query.ResolutionHeight is { } height && document.ResolutionHeight != height) return false;
        return true;
    }

    private sealed class TextMatcher
    {
        private readonly string[][] alternatives;

        /// <summary>
        /// Commas separate alternatives and spaces separate terms within one, so "cycles 4k,
        /// archive" becomes [["cycles","4k"],["archive"]]. Blank or comma-only text yields no
        /// alternatives.
        /// </summary>
        public TextMatcher(string query) => alternatives = string.IsNullOrWhiteSpace(query)
            ? []
            : query.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(alternative => alternative.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Where(terms => terms.Length > 0).ToArray();

        /// <summary>
        /// With no alternatives every document passes. Otherwise at least one alternative must have
        /// all its terms found, each term in any field.
        /// </summary>
        public bool Matches(ProjectSearchDocument document) => alternatives.Length == 0 ||
            alternatives.Any(terms => terms.All(term => MatchesTerm(document, term)));

        private static bool MatchesTerm(ProjectSearchDocument document, string term)
        {
            var displayName = document.Kind == ProjectSearchDocumentKind.File ? Path.GetFileNameWithoutExtension(document.Name) : document.Name;
            if (MatchesValue(document.ProjectName, term) || MatchesValue(document.GroupName, term) || MatchesValue(displayName, term) ||
                MatchesValue(Path.GetDirectoryName(document.FilePath), term) || MatchesValue(document.Remark, term) ||
                MatchesValue(document.GroupRemark, term) || MatchesValue(document.BlenderVersion?.ToString(), term) ||
                MatchesValue(document.FileStatus?.ToString(), term) || MatchesValue(document.Health?.ToString(), term) ||
                MatchesValue(document.StatusText, term) || MatchesValue(document.HealthText, term) ||
                MatchesValue(document.InspectionFreshness.ToString(), term)) return true;
            // External file names are matched without their extensions.
            return document.RenderEngines.Any(value => StartsAtWord(value, term)) ||
                document.ExternalFileNames.Any(value => StartsAtWord(Path.GetFileNameWithoutExtension(value), term));
        }

        /// <summary>
        /// Null or blank fields never match.
        /// </summary>
        private static bool MatchesValue(string? value, string term) => !string.IsNullOrWhiteSpace(value) && StartsAtWord(value, term);

        /// <summary>
        /// A term matches only where it begins the value or follows a character that is not a
        /// letter or digit. In "my_scene", "scene" matches after '_', but "cene" is skipped because
        /// 's' precedes it.
        /// </summary>
        private static bool StartsAtWord(string value, string term)
        {
            // When the term is longer than the value, the loop does not run and the result is
            // false.
            for (var index = 0; index <= value.Length - term.Length; index++)
            {
                if (index > 0 && char.IsLetterOrDigit(value[index - 1])) continue;
                if (value.AsSpan(index).StartsWith(term, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
