/*
 * Loads the tutorial list from a JSON catalog, by default one embedded in this assembly, and
 * throws InvalidDataException for catalogs that break its rules. LoadDefault opens the embedded
 * resource and passes the stream to Load. Load deserializes into TutorialCatalogDocument with
 * shared options, then runs Validate before returning the list. Validation stops at the first
 * problem, so callers get either a fully checked list or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BlendDock.Core.Tutorials;

public static class TutorialCatalog
{
    private const string ResourceName = "BlendDock.Core.Tutorials.Tutorials.json";
    /// <summary>
    /// Web defaults expect camelCase names; the enum converter lets Placement and HighlightStyle be
    /// written as names in the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static IReadOnlyList<TutorialDefinition> LoadDefault()
    {
        using var stream = typeof(TutorialCatalog).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidDataException(
                               $"Embedded tutorial catalog '{ResourceName}' was not found.");
        return Load(stream);
    }

    public static IReadOnlyList<TutorialDefinition> Load(Stream stream)
    {
        // A literal JSON null is reported as an empty catalog, while an absent tutorials property
        // keeps the empty default list and fails in Validate instead.
        var document = JsonSerializer.Deserialize<TutorialCatalogDocument>(stream, Options)
                       ?? throw new InvalidDataException("The tutorial catalog is empty.");
        Validate(document.Tutorials);
        return document.Tutorials;
    }

    private static void Validate(IReadOnlyList<TutorialDefinition> tutorials)
    {
        if (tutorials.Count == 0)
        {
            throw new InvalidDataException("The tutorial catalog has no tutorials.");
        }

        // Ids compare case-insensitively, so "Intro" and "intro" count as duplicates.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tutorial in tutorials)
        {
            if (string.IsNullOrWhiteSpace(tutorial.Id) || !ids.Add(tutorial.Id))
            {
                throw new InvalidDataException($"Tutorial id '{tutorial.Id}' is missing or duplicated.");
            }

            if (string.IsNullOrWhiteSpace(tutorial.Title) || tutorial.Steps.Count == 0)
            {
                throw new InvalidDataException($"Tutorial '{tutorial.Id}' is incomplete.");
            }

            // Step ids only need to be unique within their own tutorial, since this set is rebuilt
            // for each one.
            var stepIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var step in tutorial.Steps)
            {
                if (string.IsNullOrWhiteSpace(step.Id) || !stepIds.Add(step.Id))
                {
                    throw new InvalidDataException(
                        $"Step id '{step.Id}' in '{tutorial.Id}' is missing or duplicated.");
                }

                if (string.IsNullOrWhiteSpace(step.Title) || string.IsNullOrWhiteSpace(step.Description))
                {
                    throw new InvalidDataException($"Step '{step.Id}' in '{tutorial.Id}' has no content.");
                }

                // Values must be finite and lie in 0 to 48 inclusive, so 48 passes while 48.5 or
                // NaN throws.
                if (!double.IsFinite(step.HighlightPadding) || step.HighlightPadding is < 0 or > 48)
                {
                    throw new InvalidDataException(
                        $"Step '{step.Id}' in '{tutorial.Id}' has invalid highlight padding.");
                }

                if (!double.IsFinite(step.HighlightCornerRadius) || step.HighlightCornerRadius is < 0 or > 48)
                {
                    throw new InvalidDataException(
                        $"Step '{step.Id}' in '{tutorial.Id}' has invalid highlight corner radius.");
                }
            }
        }
    }
}
