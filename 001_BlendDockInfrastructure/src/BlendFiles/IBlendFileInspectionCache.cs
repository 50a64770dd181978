using System.Threading;
using System.Threading.Tasks;
using BlendDock.Core.Inspection;

namespace BlendDock.Infrastructure.BlendFiles;

/// <summary>
/// Unlike the asset index cache, this one requires a non-null expected fingerprint.
/// </summary>
public interface IBlendFileInspectionCache
{
    Task<BlendFileInspectionCacheResult> LoadAsync(
        string filePath,
        BlendFileInspectionFingerprint expectedFingerprint,
        CancellationToken cancellationToken = default);
}
