/*
 * Record of a named role linking an asset to a target asset of some kind, with an optional library
 * path.
 */
namespace BlendDock.Core.Assets;

public sealed record BlendAssetRelationship
{
    public required string Role { get; init; }
    public required BlendAssetKind TargetKind { get; init; }
    public required string TargetName { get; init; }
    public string LibraryPath { get; init; } = string.Empty;
}
