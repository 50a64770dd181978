/*
 * Records the inspected file's path, size and write time together with the scanner's path, size,
 * write time, version and build hash. Record value equality makes two fingerprints equal only when
 * every field, including SchemaVersion, matches.
 */
namespace BlendDock.Core.Inspection;

public sealed record BlendFileInspectionFingerprint
{
    public const int CurrentSchemaVersion = 2;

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
