namespace BlendDock.Infrastructure.Assets;

/// <summary>Freshness identity that a cached asset index must match before it can be reused.</summary>
public sealed record BlendAssetIndexFingerprint
{
    /// <summary>
    /// Being a record, two fingerprints are equal only when every property matches. Any change to
    /// the file, the scanner or SchemaVersion therefore makes them differ.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Increment when inspection semantics change without changing the scanner executable bytes.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string FilePath { get; init; }
    public long FileSize { get; init; }
    public long FileLastWriteUtcTicks { get; init; }
    public required string ScannerExecutablePath { get; init; }
    public long ScannerFileSize { get; init; }
    public long ScannerLastWriteUtcTicks { get; init; }
    public required string ScannerVersion { get; init; }
    public string ScannerBuildHash { get; init; } = string.Empty;
}
