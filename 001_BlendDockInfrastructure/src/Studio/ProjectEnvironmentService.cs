// TODO-SKELETON
using BlendDock.Core.Studio;
using BlendDock.Infrastructure.BlendFiles;
using BlendDock.Infrastructure.Health;
using BlendDock.Infrastructure.Projects;
namespace BlendDock.Infrastructure.Studio;
public sealed class ProjectEnvironmentService
{
    public ProjectEnvironmentService(IBlendFileInspectionCache cache, ProjectHealthService health, ProjectRegistryService projects, IEnumerable<IProjectEnvironmentProvider> providers) { }
}
