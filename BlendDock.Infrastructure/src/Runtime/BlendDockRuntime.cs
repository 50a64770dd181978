/*
 * Builds the application's whole service graph in one constructor and exposes each service as a
 * property. Shared pieces are created once and handed to several consumers: the JSON stores, the
 * two HTTP clients, the inspection and asset index caches, and the Blender session bridge.
 * Construction order matters because later services take earlier ones as arguments. Callers await
 * LoadPlanAsync to load licence and trial state before relying on CurrentAccess, and Dispose
 * releases the save watcher and both HTTP clients.
 */
using BlendDock.Core;
using BlendDock.Core.Licensing;
using BlendDock.Core.Models;
using BlendDock.Core.Studio;
using BlendDock.Infrastructure.Assets;
using BlendDock.Infrastructure.Blender;
using BlendDock.Infrastructure.BlendFiles;
using BlendDock.Infrastructure.Catalog;
using BlendDock.Infrastructure.Downloads;
using BlendDock.Infrastructure.Health;
using BlendDock.Infrastructure.Installs;
using BlendDock.Infrastructure.Licensing;
using BlendDock.Infrastructure.Persistence;
using BlendDock.Infrastructure.Processes;
using BlendDock.Infrastructure.Projects;
using BlendDock.Infrastructure.Search;
using BlendDock.Infrastructure.Studio;
using BlendDock.Infrastructure.Updates;

namespace BlendDock.Infrastructure.Runtime;

public sealed class BlendDockRuntime : IDisposable
{
    /// <summary>
    /// Carries catalog, build lookup, download and update-installer traffic under a two-hour
    /// timeout.
    /// </summary>
    private readonly HttpClient httpClient;
    /// <summary>
    /// A separate client used by licensing and the update manifest check, so a stalled request
    /// there fails within 20 seconds.
    /// </summary>
    private readonly HttpClient licenseHttpClient;

    public BlendDockRuntime(AppPaths paths, CrashLogService? crashLogs = null)
    {
        Paths = paths;
        // The folders are created before any service receives its paths, and before the default
        // crash log service is built.
        Paths.EnsureDirectories();
        CrashLogs = crashLogs ?? new CrashLogService(paths);

        httpClient = new HttpClient { Timeout = TimeSpan.FromHours(2) };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("BlenDock/0.1 (+https://www.blender.org)");

        // Each store is built once and shared. The projects, settings, launches and catalog cache
        // stores also go to DataBackups, so both sides use the same instance. Each lambda supplies
        // a fresh default document.
        var settingsStore = new AtomicJsonStore<BlendDockSettings>(paths.SettingsFile, static () => new BlendDockSettings());
        var projectsStore = new AtomicJsonStore<ProjectRegistryDocument>(paths.ProjectsFile, static () => new ProjectRegistryDocument());
        var catalogCacheStore = new AtomicJsonStore<CatalogCacheDocument>(paths.CatalogCacheFile, static () => new CatalogCacheDocument());
        var launchesStore = new AtomicJsonStore<LaunchRegistryDocument>(paths.LaunchesFile, static () => new LaunchRegistryDocument());
        Settings = new SettingsService(settingsStore, paths);
        licenseHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        licenseHttpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"BlenDock/{ProductIdentity.InformationalVersion} (+https://vendor.example)");
        Licensing = new LicenseService(
            new AtomicJsonStore<Core.Licensing.LicenseDocument>(
                paths.LicenseFile,
                static () => new Core.Licensing.LicenseDocument()),
            licenseHttpClient,
            LicenseService.ResolveServiceRoot());
        AppUpdates = new AppUpdateService(
            licenseHttpClient,
            AppUpdateService.ResolveManifestUrl(),
            ProductIdentity.InformationalVersion);
        AppUpdateInstaller = new AppUpdateInstaller(httpClient, paths);
        Trial = new TrialService(
            new AtomicJsonStore<TrialDocument>(paths.TrialFile, static () => new TrialDocument()),
            new RegistryTrialMarker(),
            static () => DateTimeOffset.UtcNow);
        // ProjectLimit is evaluated on each call, so the registry sees the limit from the current
        // licence and trial state rather than a value fixed at construction.
        Projects = new ProjectRegistryService(projectsStore, new BlendFileMetadataReader(), new VersionResolver())
        {
            ProjectLimit = () => CurrentAccess.ProjectLimit
        };
        FileInspectorMetadata = new FileInspectorMetadataService();
        SafetyCopies = new BlendFileSafetyCopyService();
        FileThumbnails = new BlendFileThumbnailReader();
        ViewportThumbnails = new ViewportThumbnailCache(paths.ViewportThumbnailCacheRoot);
        FileInspections = new BlendFileInspectionService();
        FileInspectionCache = new BlendFileInspectionCache(paths.InspectionCacheRoot);
        // One inspection cache feeds the health checks, the project environments and the project
        // search index.
        ProjectHealth = new ProjectHealthService(FileInspectionCache);
        ProjectEnvironments = new ProjectEnvironmentService(
            FileInspectionCache,
            ProjectHealth,
            Projects,
            [new ClassicBlendProjectProvider()]);
        AssetIndexService = new BlendAssetIndexService();
        AssetIndexCache = new BlendAssetIndexCache(paths.AssetIndexCacheRoot);
        // The asset index service and cache are shared by the coordinator, project indexing and
        // the asset search index, and project indexing also receives the coordinator.
        AssetIndexing = new BlendAssetIndexCoordinator(AssetIndexService, AssetIndexCache);
        ProjectAssetIndexing = new ProjectAssetIndexingService(AssetIndexService, AssetIndexCache, AssetIndexing);
        ProjectAssetSearchIndex = new ProjectAssetSearchIndexService(AssetIndexCache, AssetIndexService, 4);
        ProjectSearchIndex = new ProjectSearchIndexService(FileInspectionCache, FileInspections, 4);
        InstallDiscovery = new BlenderInstallDiscovery(new BlenderExecutableProbe(), paths);
        BuildVersions = new BlenderBuildVersionLookup(httpClient);
        Catalog = new ReleaseCatalogClient(httpClient, new ReleaseArtifactParser(), catalogCacheStore);
        Downloads = new VerifiedDownloadService(httpClient);
        Installer = new ManagedBlenderInstaller();
        Uninstaller = new BlenderUninstallService(Installer);
        // The bridge script path sits under the application root, not the data root. The same
        // bridge instance goes to both the running-project tracker and the launcher.
        var sessionBridge = new BlenderSessionBridge(
            paths.BlenderSessionRoot,
            Path.Combine(paths.ApplicationRoot, "Assets", "Blender", "blendock_bridge.py"));
        var tracker = new RunningProjectTracker(launchesStore, sessionBridge);
        Launcher = new BlenderLaunchService(tracker, sessionBridge);
        // Only the projects, settings, launches and catalog cache stores are passed here; the
        // licence and trial stores are not.
        DataBackups = new UserDataBackupService(
            paths,
            projectsStore,
            settingsStore,
            launchesStore,
            catalogCacheStore);
        IncrementalSaves = new IncrementalSaveWatcher();
        FileHistory = new ProjectFileHistoryService();
        FileHistoryRestores = new ProjectFileHistoryRestoreService(SafetyCopies, Projects);
        // Built last because it needs both the project registry and the launcher.
        NewProjects = new NewProjectService(Projects, Launcher);
    }

    public AppPaths Paths { get; }
    public CrashLogService CrashLogs { get; }
    public SettingsService Settings { get; }
    public LicenseService Licensing { get; }
    public TrialService Trial { get; }
    public AppUpdateService AppUpdates { get; }
    public AppUpdateInstaller AppUpdateInstaller { get; }
    /// <summary>
    /// Recomputed on every read from the licence edition, the trial start and the trial service's
    /// current time, so nothing is cached.
    /// </summary>
    public PlanAccess CurrentAccess => PlanAccess.Resolve(
        Licensing.CurrentEdition,
        Trial.StartedAt,
        Trial.Now);

    /// <summary>
    /// Loads the licence first, then makes sure a trial start exists, and only then computes
    /// access, so the result reflects both loaded values.
    /// </summary>
    public async Task<PlanAccess> LoadPlanAsync(
        CancellationToken cancellationToken = default)
    {
        await Licensing.LoadAsync(cancellationToken).ConfigureAwait(false);
        await Trial.EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        return CurrentAccess;
    }

    public UserDataBackupService DataBackups { get; }
    public ProjectRegistryService Projects { get; }
    public FileInspectorMetadataService FileInspectorMetadata { get; }
    public BlendFileSafetyCopyService SafetyCopies { get; }
    public BlendFileThumbnailReader FileThumbnails { get; }
    public ViewportThumbnailCache ViewportThumbnails { get; }
    public BlendFileInspectionService FileInspections { get; }
    public BlendFileInspectionCache FileInspectionCache { get; }
    public ProjectHealthService ProjectHealth { get; }
    public ProjectEnvironmentService ProjectEnvironments { get; }
    public BlendAssetIndexService AssetIndexService { get; }
    public BlendAssetIndexCache AssetIndexCache { get; }
    public BlendAssetIndexCoordinator AssetIndexing { get; }
    public ProjectAssetIndexingService ProjectAssetIndexing { get; }
    public ProjectAssetSearchIndexService ProjectAssetSearchIndex { get; }
    public ProjectSearchIndexService ProjectSearchIndex { get; }
    public BlenderInstallDiscovery InstallDiscovery { get; }
    public BlenderBuildVersionLookup BuildVersions { get; }
    public ReleaseCatalogClient Catalog { get; }
    public VerifiedDownloadService Downloads { get; }
    public ManagedBlenderInstaller Installer { get; }
    public BlenderUninstallService Uninstaller { get; }
    public BlenderLaunchService Launcher { get; }
    public IncrementalSaveWatcher IncrementalSaves { get; }
    public ProjectFileHistoryService FileHistory { get; }
    public ProjectFileHistoryRestoreService FileHistoryRestores { get; }
    public NewProjectService NewProjects { get; }

    /// <summary>
    /// Releases the incremental save watcher and both HTTP clients; the other services are not
    /// disposed here.
    /// </summary>
    public void Dispose()
    {
        IncrementalSaves.Dispose();
        httpClient.Dispose();
        licenseHttpClient.Dispose();
    }
}
