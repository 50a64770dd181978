using BlendDock.Core.Licensing;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Blender;
using BlendDock.Infrastructure.BlendFiles;
using BlendDock.Infrastructure.Catalog;
using BlendDock.Infrastructure.Persistence;
using BlendDock.Infrastructure.Projects;
using BlendDock.Infrastructure.Runtime;

namespace BlendDock.Tests.Infrastructure;

/// <summary>
/// The services these tests use, built as BlendDockRuntime builds them on
/// AppPaths.Create(folder, forcePortable: true). The runtime itself can't be built here while its
/// licence service is a placeholder. A second instance on the same folder reads what the first saved.
/// </summary>
public sealed class TestServices : IDisposable
{
    private readonly bool ownsFolder;

    public TestServices(TestFolder? folder = null)
    {
        ownsFolder = folder is null;
        Folder = folder ?? new TestFolder();
        Paths = AppPaths.Create(Folder.Root, forcePortable: true);
        Paths.EnsureDirectories();
        CrashLogs = new CrashLogService(Paths);
        var settingsStore = new AtomicJsonStore<BlendDockSettings>(Paths.SettingsFile, static () => new BlendDockSettings());
        var projectsStore = new AtomicJsonStore<ProjectRegistryDocument>(Paths.ProjectsFile, static () => new ProjectRegistryDocument());
        var catalogCacheStore = new AtomicJsonStore<CatalogCacheDocument>(Paths.CatalogCacheFile, static () => new CatalogCacheDocument());
        var launchesStore = new AtomicJsonStore<LaunchRegistryDocument>(Paths.LaunchesFile, static () => new LaunchRegistryDocument());
        Settings = new SettingsService(settingsStore, Paths);
        Projects = new ProjectRegistryService(projectsStore, new BlendFileMetadataReader(), new VersionResolver())
        {
            ProjectLimit = () => Access.ProjectLimit
        };
        SafetyCopies = new BlendFileSafetyCopyService();
        DataBackups = new UserDataBackupService(Paths, projectsStore, settingsStore, launchesStore, catalogCacheStore);
        FileHistory = new ProjectFileHistoryService();
        FileHistoryRestores = new ProjectFileHistoryRestoreService(SafetyCopies, Projects);
    }

    public TestFolder Folder { get; }
    public AppPaths Paths { get; }
    /// <summary>Stands in for the runtime's CurrentAccess; Basic is what an unlicensed user without a trial gets.</summary>
    public PlanAccess Access { get; set; } = PlanAccess.Basic;
    public CrashLogService CrashLogs { get; }
    public SettingsService Settings { get; }
    public ProjectRegistryService Projects { get; }
    public BlendFileSafetyCopyService SafetyCopies { get; }
    public BlendFileThumbnailReader FileThumbnails { get; } = new();
    public UserDataBackupService DataBackups { get; }
    public IncrementalSaveWatcher IncrementalSaves { get; } = new();
    public ProjectFileHistoryService FileHistory { get; }
    public ProjectFileHistoryRestoreService FileHistoryRestores { get; }

    /// <summary>Writes a small .blend file under the test folder and returns its full path.</summary>
    public string Blend(string relativePath, int version = 405) =>
        BlendFileWriter.Write(Folder.PathOf("work", relativePath), version);

    /// <summary>Loads the register, adds a project "Main" and adds the named .blend files to it.</summary>
    public async Task<(ProjectRegistryDocument Document, ProjectGroup Project)> ProjectWithFilesAsync(params string[] names)
    {
        var document = await Projects.LoadAsync();
        var project = await Projects.AddProjectAsync(document, "Main");
        await Projects.AddFilesAsync(document, project.Id, names.Select(name => Blend(name)).ToList(), []);
        return (document, project);
    }

    /// <summary>Loads projects.json through a second set of services, as the next start would.</summary>
    public Task<ProjectRegistryDocument> ReloadProjectsAsync() => new TestServices(Folder).Projects.LoadAsync();

    public void Dispose()
    {
        IncrementalSaves.Dispose();
        if (ownsFolder) Folder.Dispose();
    }
}
