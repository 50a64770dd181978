/*
 * Search input and output shapes: a query with free text and optional kind, project, file,
 * link-state and marked filters, and a result pairing an entry with its matched fields.
 */
namespace BlendDock.Core.Assets;

/// <summary>
/// Bit flags, so fields combine: Name | File is 1 + 8 = 9.
/// </summary>
[Flags]
public enum BlendAssetMatchField
{
    None = 0,
    Name = 1 << 0,
    Kind = 1 << 1,
    Project = 1 << 2,
    File = 1 << 3,
    Group = 1 << 4,
    DataType = 1 << 5,
    Library = 1 << 6,
    AssetMetadata = 1 << 7,
    Relationship = 1 << 8,
    Source = 1 << 9,
}

public sealed partial record BlendAssetSearchQuery
{
    public string Text { get; init; } = string.Empty;
    public IReadOnlyList<BlendAssetKind> Kinds { get; init; } = Array.Empty<BlendAssetKind>();
    public Guid? ProjectId { get; init; }
    public Guid? FileId { get; init; }
    public BlendAssetLinkState? LinkState { get; init; }
    public bool? IsAssetMarked { get; init; }
}

public sealed record BlendAssetSearchResult(BlendAssetIndexEntry Asset, BlendAssetMatchField MatchedFields);
