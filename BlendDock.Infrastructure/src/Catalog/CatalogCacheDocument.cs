using System.Text.Json.Serialization;
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Catalog;

/// <summary>
/// Persisted shape of the catalog cache. Versioned so future schema changes can rewrite on the write path while safely rebuilding
/// after a one-time refresh.
/// </summary>
public sealed class CatalogCacheDocument
{
    /// <summary>Current schema version understood by this build. Bumped when the on-disk shape changes.</summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>Schema version the document was written under.</summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>Wall-clock UTC timestamp at which the artifacts below were last refreshed; null if never.</summary>
    public DateTimeOffset? RefreshedUtc { get; set; }

    /// <summary>All release-artifact metadata currently known to BlendDock, across every release family.</summary>
    public List<ReleaseArtifact> Artifacts { get; set; } = [];

    /// <summary>
    /// Detected stable LTS family labels (e.g. <c>"5.2"</c>, <c>"4.2"</c>, <c>"3.6"</c>).
    /// Populated from upstream metadata when available and otherwise pinned to the known defaults.
    /// </summary>
    public List<string> LtsFamilies { get; set; } = [];

    /// <summary>
    /// Stable Blender release families that are still actively maintained.
    /// Refreshed from upstream metadata when available, otherwise derived from local compatibility knowledge.
    /// </summary>
    public List<string> MaintainedLtsFamilies { get; set; } = [];
}
