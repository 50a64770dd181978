// TODO-SKELETON
namespace BlendDock.Infrastructure.Blender;
public sealed class BlenderBuildVersionLookup
{
    public BlenderBuildVersionLookup(HttpClient httpClient) { }
}
