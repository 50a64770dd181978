// TODO-SKELETON
namespace BlendDock.Infrastructure.Installs;
public sealed class BlenderUninstallService
{
    public BlenderUninstallService(ManagedBlenderInstaller installer) { }
}
