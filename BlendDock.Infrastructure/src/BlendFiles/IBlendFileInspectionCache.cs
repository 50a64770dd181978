using System.Threading;
using System.Threading.Tasks;
using BlendDock.Core.Inspection;

namespace BlendDock.Infrastructure.BlendFiles;

/// <summary>
/// A null expected fingerprint returns a cached snapshot as Stale.
/// </summary>
public interface IBlendFileInspectionCache
{
    Task<BlendFileInspectionCacheResult> LoadAsync(
        string filePath,
        BlendFileInspectionFingerprint? expectedFingerprint = null,
        CancellationToken cancellationToken = default);
}
