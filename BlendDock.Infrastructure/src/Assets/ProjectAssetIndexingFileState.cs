namespace BlendDock.Infrastructure.Assets;

/// <summary>
/// Per-file indexing states. AlreadyCurrent is kept apart from Indexed, and Failed apart from
/// Missing. Started names no file: it is the one report a run sends before its first file.
/// </summary>
public enum ProjectAssetIndexingFileState
{
    Started,
    Indexing,
    Indexed,
    AlreadyCurrent,
    Missing,
    ScannerUnavailable,
    Failed
}
