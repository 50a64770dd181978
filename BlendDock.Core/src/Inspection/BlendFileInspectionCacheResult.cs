/*
 * Pairs a freshness verdict with a snapshot that may be null.
 */
namespace BlendDock.Core.Inspection;

public sealed record BlendFileInspectionCacheResult(
    BlendFileInspectionFreshness Freshness,
    BlendFileInspectionSnapshot? Snapshot
);
