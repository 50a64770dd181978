// TODO-SKELETON
namespace BlendDock.Infrastructure.Assets;
public sealed class ProjectAssetIndexingService
{
    public ProjectAssetIndexingService(BlendAssetIndexService service, IBlendAssetIndexCache cache, BlendAssetIndexCoordinator coordinator) { }
}
