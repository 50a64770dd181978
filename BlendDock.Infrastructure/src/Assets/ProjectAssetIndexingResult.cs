namespace BlendDock.Infrastructure.Assets;

/// <summary>
/// The counts of one indexing run, by what happened to each file.
/// </summary>
public sealed record ProjectAssetIndexingResult(
    int TotalFiles,
    int IndexedFiles,
    int AlreadyCurrentFiles,
    int MissingFiles,
    int ScannerUnavailableFiles,
    int FailedFiles);
