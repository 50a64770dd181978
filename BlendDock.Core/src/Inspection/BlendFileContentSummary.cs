/*
 * Holds scene counts and settings as an immutable record whose init-only properties are set once
 * in an object initializer; strings left unset stay empty and numbers stay zero.
 */
namespace BlendDock.Core.Inspection;

/// <summary>Object and scene counts extracted from the active Blender scene.</summary>
public sealed record BlendFileContentSummary
{
    /// <summary>
    /// Defaults to an empty string rather than null, so readers need no null check.
    /// </summary>
    public string ActiveSceneName { get; init; } = string.Empty;
    public int ObjectCount { get; init; }
    public int CollectionCount { get; init; }
    public int MeshCount { get; init; }
    public int MaterialCount { get; init; }
    public int ImageCount { get; init; }
    public int CameraCount { get; init; }
    public int LightCount { get; init; }
    public int ActionCount { get; init; }
    public int FrameStart { get; init; }
    public int FrameEnd { get; init; }
    public double FramesPerSecond { get; init; }
    public int ResolutionWidth { get; init; }
    public int ResolutionHeight { get; init; }
    public int ResolutionScalePercent { get; init; }
    /// <summary>
    /// Like the scene name, this starts empty instead of null.
    /// </summary>
    public string UnitSystem { get; init; } = string.Empty;
    public double UnitScale { get; init; }
}
