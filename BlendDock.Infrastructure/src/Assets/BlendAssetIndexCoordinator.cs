/*
 * Runs the service to build a fresh index, then saves that snapshot through the cache before
 * returning it. A successful return therefore means the snapshot was both built and saved, and a
 * failure in either step propagates to the caller.
 */
namespace BlendDock.Infrastructure.Assets;

public sealed class BlendAssetIndexCoordinator
{
    private readonly BlendAssetIndexService service;
    private readonly IBlendAssetIndexCache cache;

    public BlendAssetIndexCoordinator(BlendAssetIndexService service, IBlendAssetIndexCache cache)
    {
        this.service = service;
        this.cache = cache;
    }

    public async Task<BlendAssetIndexSnapshot> IndexAsync(
        string filePath,
        BlendDock.Core.Models.BlenderInstall scanner,
        CancellationToken cancellationToken = default)
    {
        var snapshot = await service.IndexAsync(filePath, scanner, cancellationToken).ConfigureAwait(false);
        await cache.SaveAsync(snapshot, cancellationToken).ConfigureAwait(false);
        return snapshot;
    }
}
