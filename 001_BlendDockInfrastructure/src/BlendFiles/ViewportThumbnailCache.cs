// TODO-SKELETON
namespace BlendDock.Infrastructure.BlendFiles;
public sealed class ViewportThumbnailCache
{
    public ViewportThumbnailCache(string root) { }
}
