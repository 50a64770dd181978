/*
 * Defines the data shapes for the tutorial catalog and saved progress, plus a cursor for stepping
 * through one tutorial. The catalog and step classes are plain settable classes filled by JSON
 * deserialization, with defaults for any property the JSON omits. TutorialNavigator holds a
 * tutorial and a step index that it keeps inside the step list. TutorialProgressState and
 * TutorialProgressEntry record per-tutorial progress in a dictionary keyed by string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BlendDock.Core.Tutorials;

public sealed class TutorialCatalogDocument
{
    public List<TutorialDefinition> Tutorials { get; set; } = [];
}

public sealed class TutorialDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public bool IsFirstRun { get; set; }
    public string? StartActionId { get; set; }
    public string? EndActionId { get; set; }
    public List<TutorialStepDefinition> Steps { get; set; } = [];
}

public sealed class TutorialStepDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? TargetId { get; set; }
    public TutorialPlacement Placement { get; set; }
    public TutorialHighlightStyle HighlightStyle { get; set; }
    /// <summary>
    /// These defaults apply when a step omits the values, and both fall within the 0 to 48 range
    /// that TutorialCatalog validates.
    /// </summary>
    public double HighlightPadding { get; set; } = 6;
    public double HighlightCornerRadius { get; set; } = 12;
    public string? ActionId { get; set; }
    public string? ValidationId { get; set; }
    public bool AllowTargetInteraction { get; set; }
}

public sealed class TutorialNavigator
{
    /// <summary>
    /// Rejecting empty tutorials and out-of-range start steps keeps Index a valid position, so
    /// Current does not throw as long as the step list is not changed afterwards.
    /// </summary>
    public TutorialNavigator(TutorialDefinition tutorial, int initialStep = 0)
    {
        if (tutorial.Steps.Count == 0)
        {
            throw new ArgumentException("Tutorial has no steps.", nameof(tutorial));
        }

        if (initialStep < 0 || initialStep >= tutorial.Steps.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(initialStep));
        }

        Tutorial = tutorial;
        Index = initialStep;
    }

    public TutorialDefinition Tutorial { get; }
    public int Index { get; private set; }
    public int Count => Tutorial.Steps.Count;
    public bool CanMovePrevious => Index > 0;
    public bool IsLast => Index == Count - 1;
    public TutorialStepDefinition Current => Tutorial.Steps[Index];

    /// <summary>
    /// At the last step this returns false and leaves Index alone; with 3 steps at index 2, IsLast
    /// is true and nothing moves.
    /// </summary>
    public bool MoveNext()
    {
        if (IsLast)
        {
            return false;
        }

        Index++;
        return true;
    }

    /// <summary>
    /// At index 0 this returns false instead of letting Index go negative.
    /// </summary>
    public bool MovePrevious()
    {
        if (!CanMovePrevious)
        {
            return false;
        }

        Index--;
        return true;
    }
}

public sealed class TutorialProgressState
{
    public string LastCompletedTutorialId { get; set; } = string.Empty;
    public Dictionary<string, TutorialProgressEntry> Tutorials { get; set; } = [];
    public List<string> DismissedTips { get; set; } = [];
}

public sealed class TutorialProgressEntry
{
    public bool HasBeenShown { get; set; }
    public bool Completed { get; set; }
    public bool Skipped { get; set; }
    public int LastStepIndex { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
}
