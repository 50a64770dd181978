namespace BlendDock.Infrastructure.Assets;

/// <summary>
/// Per-file indexing states. AlreadyCurrent is kept apart from Indexed, and Failed apart from
/// Missing.
/// </summary>
public enum ProjectAssetIndexingFileState
{
    Indexing,
    Indexed,
    AlreadyCurrent,
    Missing,
    ScannerUnavailable,
    Failed
}
