using BlendDock.Core.Assets;

namespace BlendDock.Infrastructure.Assets;

/// <summary>
/// The searchable assets of every registered file, with how many files were current, stale, not
/// indexed, missing, without a scanner or truncated when the catalogue was built.
/// </summary>
public sealed record ProjectAssetSearchIndexSnapshot
{
    public IReadOnlyList<BlendAssetIndexEntry> Assets { get; init; } = [];
    public int RegisteredFileCount { get; init; }
    public int CurrentFileCount { get; init; }
    public int StaleFileCount { get; init; }
    public int NotIndexedFileCount { get; init; }
    public int MissingFileCount { get; init; }
    public int ScannerUnavailableFileCount { get; init; }
    public int TruncatedFileCount { get; init; }
}
