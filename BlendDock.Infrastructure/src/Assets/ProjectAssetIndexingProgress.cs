namespace BlendDock.Infrastructure.Assets;

/// <summary>
/// One progress report of an indexing run: how many files are done of the total, and the state of
/// the file it names.
/// </summary>
public sealed record ProjectAssetIndexingProgress(
    int CompletedFiles,
    int TotalFiles,
    string FileName,
    ProjectAssetIndexingFileState State,
    string Message);
