/*
 * Decides whether a search query matches a project name, a file name or a set of text fields, with
 * an empty or whitespace query always matching. Commas split a query into alternatives, any of
 * which may match, and each alternative's terms must all match. Project names only need to contain
 * each space-separated term. File names check term prefixes against the words of the name without
 * its extension. MatchesText needs each term to begin at a word boundary inside some non-blank
 * field.
 */
using System.Text.RegularExpressions;

using BlendDock.Core.Models;

namespace BlendDock.Core.Search;

/// <summary>Shared matching rules for Studio project and file search.</summary>
public static class ProjectSearch
{
    /// <summary>
    /// Runs of anything but letters and digits count as breaks between words.
    /// </summary>
    private static readonly Regex WordSeparator = new(@"[^\p{L}\p{N}]+", RegexOptions.Compiled);

    public static bool MatchesProject(ProjectGroup project, string query)
    {
        var terms = Terms(query);
        return terms.Length == 0 || terms.All(term =>
            project.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    public static bool MatchesFile(ProjectFileEntry file, string query)
        => MatchesFileName(file.Name, query);

    /// <summary>Queries with one term match words starting with it. Commas add alternatives,
    /// and spaces within an alternative require matches for all of its terms.</summary>
    public static bool MatchesFileName(string fileName, string query)
    {
        var alternatives = Alternatives(query);
        if (alternatives.Length == 0)
        {
            return true;
        }

        // For example, "Scene_01 final.blend" gives the words Scene, 01 and final, so the query
        // "sc fin" matches.
        return MatchesWords(alternatives, Words(Path.GetFileNameWithoutExtension(fileName)));
    }

    /// <summary>Generic multi-field matcher: one term checks every field, commas are OR,
    /// spaces are AND. Terms match starts of words within each field.</summary>
    public static bool MatchesText(string query, params string[] values)
    {
        var alternatives = TextAlternatives(query);
        if (alternatives.Length == 0)
        {
            return true;
        }

        return alternatives.Any(terms => terms.All(term =>
            values.Any(value => !string.IsNullOrWhiteSpace(value) && StartsAtWord(value, term))));
    }

    private static string[] Terms(string query) =>
        string.IsNullOrWhiteSpace(query) ? [] :
        query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Words splits each alternative on punctuation too, so "my-rig" becomes the two terms my and
    /// rig.
    /// </summary>
    private static string[][] Alternatives(string query) =>
        string.IsNullOrWhiteSpace(query) ? [] :
        query.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Words)
            .Where(terms => terms.Length > 0)
            .ToArray();

    /// <summary>
    /// Terms splits only on spaces, so punctuation stays inside a term and must appear in the field
    /// as typed.
    /// </summary>
    private static string[][] TextAlternatives(string query) =>
        string.IsNullOrWhiteSpace(query) ? [] :
        query.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Terms)
            .Where(terms => terms.Length > 0)
            .ToArray();

    private static string[] Words(string value) =>
        WordSeparator.Split(value).Where(word => word.Length > 0).ToArray();

    private static bool MatchesWords(string[][] alternatives, string[] words) =>
        alternatives.Any(terms => terms.All(term =>
            words.Any(word => word.StartsWith(term, StringComparison.OrdinalIgnoreCase))));

    private static bool StartsAtWord(string value, string term)
    {
        // If the term is longer than the value, the loop never runs and the result is false.
        for (var index = 0; index <= value.Length - term.Length; index++)
        {
            // A match counts only at the start of the value or after a character that is neither a
            // letter nor a digit.
            if ((index <= 0 || !char.IsLetterOrDigit(value[index - 1]))
                && value.AsSpan(index).StartsWith(term, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
