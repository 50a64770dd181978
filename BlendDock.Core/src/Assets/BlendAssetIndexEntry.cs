/*
 * Data shapes for an asset index: enums for an asset's kind, link state and index freshness, a
 * base record of per-asset fields, and a sealed entry that adds the owning project, file and
 * optional group. Because these are records, equality compares values, but the two list properties
 * compare by reference, so entries with equal-looking tag lists can still differ.
 */
namespace BlendDock.Core.Assets;

public enum BlendAssetKind
{
    Unknown,
    Object,
    Collection,
    Mesh,
    Material,
    Image,
    Texture,
    NodeGroup,
    Action,
    Armature,
    Camera,
    Light,
    Scene,
    World,
    Curve,
    GreasePencil,
    Volume,
    ShapeKey,
    Brush,
    CacheFile,
    Font,
    HairCurves,
    Lattice,
    Library,
    LineStyle,
    Mask,
    Metaball,
    MovieClip,
    Palette,
    ParticleSettings,
    PointCloud,
    LightProbe,
    Sound,
    Speaker,
    TextBlock,
    Other,
}

public enum BlendAssetLinkState
{
    Local,
    Linked,
    IndirectLinked,
}

public enum BlendAssetIndexFreshness
{
    NotIndexed,
    Current,
    Stale,
}

/// <summary>
/// Required members must be set in an object initializer; optional strings default to empty and
/// both lists to empty arrays, so they start out non-null.
/// </summary>
public record BlendAssetRecord
{
    public required string AssetKey { get; init; }
    public required BlendAssetKind Kind { get; init; }
    public required string Name { get; init; }
    public string DataType { get; init; } = string.Empty;
    public BlendAssetLinkState LinkState { get; init; } = BlendAssetLinkState.Local;
    public string LibraryPath { get; init; } = string.Empty;
    public string StoredSourcePath { get; init; } = string.Empty;
    public string SourcePath { get; init; } = string.Empty;
    public bool IsAssetMarked { get; init; }
    public string AssetDescription { get; init; } = string.Empty;
    public string AssetCatalogId { get; init; } = string.Empty;
    public string AssetAuthor { get; init; } = string.Empty;
    public IReadOnlyList<string> AssetTags { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Nullable, so an unknown frame stays distinct from frame zero.
    /// </summary>
    public double? FrameStart { get; init; }
    public double? FrameEnd { get; init; }
    /// <summary>
    /// Null is kept separate from false.
    /// </summary>
    public bool? IsPacked { get; init; }
    public IReadOnlyList<BlendAssetRelationship> Relationships { get; init; } = Array.Empty<BlendAssetRelationship>();
}

/// <summary>
/// The record equality contract includes the runtime type, so a base record never equals an entry
/// even when all shared fields match.
/// </summary>
public sealed record BlendAssetIndexEntry : BlendAssetRecord
{
    public required Guid ProjectId { get; init; }
    public required Guid FileId { get; init; }
    /// <summary>
    /// Nothing here ties this to GroupName, so an empty name can sit beside a set id.
    /// </summary>
    public Guid? GroupId { get; init; }
    public required string ProjectName { get; init; }
    public string GroupName { get; init; } = string.Empty;
    public required string FileName { get; init; }
    public required string FilePath { get; init; }
    /// <summary>
    /// Stays NotIndexed unless set.
    /// </summary>
    public BlendAssetIndexFreshness IndexFreshness { get; init; } = BlendAssetIndexFreshness.NotIndexed;
}
