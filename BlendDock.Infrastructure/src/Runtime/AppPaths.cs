/*
 * Works out where the application lives and where its data goes, then derives every settings file,
 * cache, log and install folder from that data root. Create chooses portable or per-user storage.
 * EnsureDirectories makes the folders exist and leaves the files to whatever writes them.
 */
namespace BlendDock.Infrastructure.Runtime;

public sealed class AppPaths
{
    /// <summary>
    /// Private, so every instance comes from Create. All file and folder paths hang off dataRoot
    /// and none off applicationRoot.
    /// </summary>
    private AppPaths(string applicationRoot, string dataRoot)
    {
        ApplicationRoot = applicationRoot;
        DataRoot = dataRoot;
        ProjectsFile = Path.Combine(dataRoot, "projects.json");
        SettingsFile = Path.Combine(dataRoot, "settings.json");
        LicenseFile = Path.Combine(dataRoot, "licence.json");
        TrialFile = Path.Combine(dataRoot, "trial.json");
        LaunchesFile = Path.Combine(dataRoot, "launches.json");
        CatalogCacheFile = Path.Combine(dataRoot, "catalog-cache.json");
        DataBackupRoot = Path.Combine(dataRoot, "Backups");
        CrashLogRoot = Path.Combine(dataRoot, "Logs", "Crashes");
        InspectionCacheRoot = Path.Combine(dataRoot, "Cache", "Inspections");
        AssetIndexCacheRoot = Path.Combine(dataRoot, "Cache", "AssetIndex");
        ViewportThumbnailCacheRoot = Path.Combine(dataRoot, "Cache", "ViewportThumbnails");
        BlenderSessionRoot = Path.Combine(dataRoot, "Runtime", "BlenderSessions");
        InstallRoot = Path.Combine(dataRoot, "Blender");
        DownloadRoot = Path.Combine(dataRoot, "Downloads");
    }

    public string ApplicationRoot { get; }
    public string DataRoot { get; }
    public string ProjectsFile { get; }
    public string SettingsFile { get; }
    public string LicenseFile { get; }
    public string TrialFile { get; }
    public string LaunchesFile { get; }
    public string CatalogCacheFile { get; }
    public string DataBackupRoot { get; }
    public string CrashLogRoot { get; }
    public string InspectionCacheRoot { get; }
    public string AssetIndexCacheRoot { get; }
    public string ViewportThumbnailCacheRoot { get; }
    public string BlenderSessionRoot { get; }
    public string InstallRoot { get; }
    public string DownloadRoot { get; }

    public static AppPaths Create(string? applicationRoot = null, bool? forcePortable = null)
    {
        var root = Path.GetFullPath(applicationRoot ?? AppContext.BaseDirectory);
        // An explicit forcePortable wins. Otherwise only the presence of a portable.mode file in
        // the root decides, and its contents are never read.
        var portable = forcePortable ?? File.Exists(Path.Combine(root, "portable.mode"));
        // For example, root D:\Tools\App in portable mode gives D:\Tools\App\Data\projects.json.
        // Without portable mode the data sits in a BlendDock folder under the user's local
        // application data.
        var data = portable
            ? Path.Combine(root, "Data")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BlendDock");
        return new AppPaths(root, data);
    }

    /// <summary>
    /// Directory.CreateDirectory creates missing parents and ignores folders that already exist, so
    /// repeated calls change nothing. The Logs and Cache parents are created through their child
    /// folders.
    /// </summary>
    public void EnsureDirectories()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(DataBackupRoot);
        Directory.CreateDirectory(CrashLogRoot);
        Directory.CreateDirectory(InspectionCacheRoot);
        Directory.CreateDirectory(AssetIndexCacheRoot);
        Directory.CreateDirectory(ViewportThumbnailCacheRoot);
        Directory.CreateDirectory(BlenderSessionRoot);
        Directory.CreateDirectory(InstallRoot);
        Directory.CreateDirectory(DownloadRoot);
    }
}
