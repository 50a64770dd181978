/*
 * Contract for a per-file asset index cache: LoadAsync takes a file path and an optional expected
 * fingerprint and returns a freshness plus a snapshot that may be null.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BlendDock.Core.Assets;
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Assets;

public interface IBlendAssetIndexCache
{
    Task<BlendAssetIndexCacheResult> LoadAsync(
        string filePath,
        BlendAssetIndexFingerprint? expectedFingerprint,
        CancellationToken cancellationToken = default);

    Task SaveAsync(BlendAssetIndexSnapshot snapshot, CancellationToken cancellationToken = default);
}
