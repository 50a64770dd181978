/*
 * Filters and ranks indexed blend assets against a search query. Both public entry points first
 * apply the exact filters (kinds, project, file, link state, asset mark), then run the query text
 * through TextMatcher. TextMatcher treats commas as OR between alternatives and spaces as AND
 * between terms. Each term is matched case-insensitively at word boundaries across many asset
 * fields, with lower scores for stronger fields and for whole-word hits. Search keeps every asset
 * that passes, ordered by that score and then by its position in the input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace BlendDock.Core.Assets;

public static class BlendAssetSearchEvaluator
{
    /// <summary>
    /// Returns matches best first. Without query text, every result carries the int.MaxValue
    /// relevance of TextMatch.None, so the output keeps the input order.
    /// </summary>
    public static IReadOnlyList<BlendAssetSearchResult> Search(
        IEnumerable<BlendAssetIndexEntry> assets,
        BlendAssetSearchQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(assets);
        ArgumentNullException.ThrowIfNull(query);

        var textMatcher = new TextMatcher(query.Text);
        var matches = new List<(BlendAssetSearchResult Result, int Relevance, int Order)>();
        var order = 0;

        foreach (var asset in assets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The position is taken before filtering, so skipped assets are counted too; it is
            // only used to break relevance ties.
            var sourceOrder = order++;
            if (!MatchesFilters(asset, query))
            {
                continue;
            }

            var textEvaluation = textMatcher.Match(asset);
            // An empty text query accepts every asset that passed the filters, but a non-empty one
            // must hit at least one field.
            if (textMatcher.HasText && textEvaluation.Fields == BlendAssetMatchField.None)
            {
                continue;
            }

            matches.Add((new BlendAssetSearchResult(asset, textEvaluation.Fields), textEvaluation.Relevance, sourceOrder));
        }

        return matches
            .OrderBy(result => result.Relevance)
            .ThenBy(result => result.Order)
            .Select(result => result.Result)
            .ToArray();
    }

    /// <summary>
    /// Applies the same accept rule as Search to a single asset, without ranking or cancellation.
    /// </summary>
    public static bool Matches(BlendAssetIndexEntry asset, BlendAssetSearchQuery query)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(query);
        if (!MatchesFilters(asset, query))
        {
            return false;
        }

        var textMatcher = new TextMatcher(query.Text);
        return !textMatcher.HasText || textMatcher.Match(asset).Fields != BlendAssetMatchField.None;
    }

    /// <summary>
    /// A filter that is unset, or an empty Kinds set, places no constraint on the asset.
    /// </summary>
    private static bool MatchesFilters(BlendAssetIndexEntry asset, BlendAssetSearchQuery query)
    {
        return (query.Kinds.Count == 0 || query.Kinds.Contains(asset.Kind)) &&
               (!query.ProjectId.HasValue || query.ProjectId == asset.ProjectId) &&
               (!query.FileId.HasValue || query.FileId == asset.FileId) &&
               (!query.LinkState.HasValue || query.LinkState == asset.LinkState) &&
               (!query.IsAssetMarked.HasValue || query.IsAssetMarked == asset.IsAssetMarked);
    }

    private sealed class TextMatcher
    {
        /// <summary>
        /// The outer array holds the comma-separated alternatives and each inner array holds that
        /// alternative's space-separated terms; for example "tree bark, rock" gives [[tree, bark],
        /// [rock]].
        /// </summary>
        private readonly string[][] alternatives;

        public TextMatcher(string query)
        {
            // Null or whitespace text yields no alternatives. The split options drop empty pieces,
            // so every stored term has at least one character, which the value[index - 1] read in
            // IsWordEnd relies on.
            alternatives = string.IsNullOrWhiteSpace(query)
                ? Array.Empty<string[]>()
                : query.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(alternative => alternative
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    .Where(terms => terms.Length != 0)
                    .ToArray();
        }

        public bool HasText => alternatives.Length != 0;

        /// <summary>
        /// Every term of an alternative must match. The alternative's relevance is that of its
        /// weakest term, and the alternative with the lowest relevance wins, with the earlier one
        /// kept on ties because the comparison is strict. Only the winning alternative's fields are
        /// reported.
        /// </summary>
        public TextMatch Match(BlendAssetIndexEntry asset)
        {
            var best = TextMatch.None;
            foreach (var alternative in alternatives)
            {
                var fields = BlendAssetMatchField.None;
                var relevance = 0;
                foreach (var term in alternative)
                {
                    var termMatch = MatchTerm(asset, term);
                    if (termMatch.Fields == BlendAssetMatchField.None)
                    {
                        fields = BlendAssetMatchField.None;
                        break;
                    }
                    fields |= termMatch.Fields;
                    relevance = Math.Max(relevance, termMatch.Relevance);
                }
                if (fields != BlendAssetMatchField.None && relevance < best.Relevance)
                {
                    best = new TextMatch(fields, relevance);
                }
            }
            return best;
        }

        /// <summary>
        /// The base relevance is 0 for the name, 1 for kind and asset metadata, 2 for project,
        /// file, group and data type, and 3 for library, source and relationships. AddIfMatch adds
        /// 1 when the term only matches as a word prefix. The lowest score across all hits is kept.
        /// </summary>
        private static TextMatch MatchTerm(BlendAssetIndexEntry asset, string term)
        {
            var fields = BlendAssetMatchField.None;
            var relevance = int.MaxValue;

            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.Name, asset.Name, term, 0);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.Kind, asset.Kind.ToString(), term, 1);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.Project, asset.ProjectName, term, 2);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.File, Path.GetFileNameWithoutExtension(asset.FileName), term, 2);
            // Path.GetDirectoryName can return null; AddIfMatch skips that value through its
            // whitespace check.
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.File, Path.GetDirectoryName(asset.FilePath), term, 2);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.Group, asset.GroupName, term, 2);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.DataType, asset.DataType, term, 2);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.Library, asset.LinkState.ToString(), term, 3);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.Library, asset.LibraryPath, term, 3);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.Source, asset.StoredSourcePath, term, 3);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.Source, asset.SourcePath, term, 3);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.AssetMetadata, asset.AssetDescription, term, 1);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.AssetMetadata, asset.AssetCatalogId, term, 1);
            AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.AssetMetadata, asset.AssetAuthor, term, 1);
            foreach (var tag in asset.AssetTags)
            {
                AddIfMatch(ref fields, ref relevance, BlendAssetMatchField.AssetMetadata, tag, term, 1);
            }

            // A relationship counts only on a whole-word hit in one of its four strings, and it
            // scores at most 3.
            foreach (var relationship in asset.Relationships)
            {
                if (!ContainsWholeWord(relationship.Role, term) &&
                    !ContainsWholeWord(relationship.TargetKind.ToString(), term) &&
                    !ContainsWholeWord(relationship.TargetName, term) &&
                    !ContainsWholeWord(relationship.LibraryPath, term))
                {
                    continue;
                }

                fields |= BlendAssetMatchField.Relationship;
                relevance = Math.Min(relevance, 3);
            }

            return fields == BlendAssetMatchField.None ? TextMatch.None : new TextMatch(fields, relevance);
        }

        /// <summary>
        /// A hit requires the term to begin at a word start in value. For example, in "TreeBark02"
        /// the term "ba" scores base + 1 and the term "bark" scores base + 0.
        /// </summary>
        private static void AddIfMatch(
            ref BlendAssetMatchField fields,
            ref int relevance,
            BlendAssetMatchField field,
            string value,
            string term,
            int baseRelevance)
        {
            if (string.IsNullOrWhiteSpace(value) || !StartsAtWord(value, term))
            {
                return;
            }

            fields |= field;
            relevance = Math.Min(relevance, baseRelevance + (ContainsWholeWord(value, term) ? 0 : 1));
        }

        /// <summary>
        /// Tries each word start where the term begins (ignoring case) and accepts the first
        /// occurrence that also ends on a word boundary. The loop bound keeps every compared slice
        /// inside value.
        /// </summary>
        private static bool ContainsWholeWord(string value, string term)
        {
            for (var index = 0; index <= value.Length - term.Length; index++)
            {
                if (!IsWordStart(value, index) || !value.AsSpan(index).StartsWith(term, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var end = index + term.Length;
                if (IsWordEnd(value, end))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A word ends where the string ends, where the next character is not a letter or digit,
        /// where case changes from lower to upper, or where digit-ness changes. In "TreeBark02",
        /// index 8 ends "Bark" because 'k' and '0' differ in digit-ness.
        /// </summary>
        private static bool IsWordEnd(string value, int index) =>
            index == value.Length || !char.IsLetterOrDigit(value[index]) ||
            char.IsLower(value[index - 1]) && char.IsUpper(value[index]) ||
            char.IsDigit(value[index - 1]) != char.IsDigit(value[index]);

        private static bool StartsAtWord(string value, string term)
        {
            for (var index = 0; index <= value.Length - term.Length; index++)
            {
                if (IsWordStart(value, index) &&
                    value.AsSpan(index).StartsWith(term, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same rules as IsWordEnd, applied to word starts: "TreeBark02" has word starts
        /// at indexes 0, 4 and 8.
        /// </summary>
        private static bool IsWordStart(string value, int index) =>
            index == 0 || !char.IsLetterOrDigit(value[index - 1]) ||
            char.IsLower(value[index - 1]) && char.IsUpper(value[index]) ||
            char.IsDigit(value[index - 1]) != char.IsDigit(value[index]);

        public readonly record struct TextMatch(BlendAssetMatchField Fields, int Relevance)
        {
            /// <summary>
            /// The int.MaxValue relevance makes any real match compare lower than None.
            /// </summary>
            public static TextMatch None => new(BlendAssetMatchField.None, int.MaxValue);
        }
    }
}
