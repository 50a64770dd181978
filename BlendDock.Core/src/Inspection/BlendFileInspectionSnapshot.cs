namespace BlendDock.Core.Inspection;

/// <summary>Cached metadata extracted from one .blend file.</summary>
public sealed record BlendFileInspectionSnapshot
{
    /// <summary>Fingerprint of the inspected file version.</summary>
    public required BlendFileInspectionFingerprint Fingerprint { get; init; }

    /// <summary>UTC time when this version was inspected.</summary>
    public DateTimeOffset InspectedUtc { get; init; }

    /// <summary>Number of Blender scenes in the inspected file.</summary>
    public int SceneCount { get; init; }

    /// <summary>Blender version the file was saved with.</summary>
    public string SavedBlenderVersion { get; init; } = string.Empty;

    /// <summary>Render engine identifiers found across all scenes.</summary>
    public IReadOnlyList<string> RenderEngines { get; init; } = [];

    /// <summary>Object and scene counts.</summary>
    public BlendFileContentSummary Content { get; init; } = new();

    /// <summary>Dependencies referenced by the file.</summary>
    public IReadOnlyList<BlendFileDependency> Dependencies { get; init; } = [];

    /// <summary>Compatibility observations recorded with the snapshot.</summary>
    public IReadOnlyList<string> CompatibilitySignals { get; init; } = [];
}
