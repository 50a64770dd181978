/*
 * Exports, restores and resets the user's project registry and settings as zip backups holding
 * three JSON entries: a manifest, projects and settings. Restore and reset first load and validate
 * the current data and write an automatic safety backup of it to the data backup folder. They then
 * save the new snapshot through the stores and replace the launch registry and catalog cache with
 * empty documents. If applying fails, the previous snapshot is saved back without touching those
 * two stores, and the original exception is rethrown. Backups are written to a temporary file
 * beside the destination and moved into place once the archive is complete.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text.Json;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Catalog;
using BlendDock.Infrastructure.Runtime;

namespace BlendDock.Infrastructure.Persistence;

public sealed class UserDataBackupService
{
    /// <summary>
    /// Must equal the manifest's SchemaVersion on read, and is written into every manifest through
    /// BackupManifest's default.
    /// </summary>
    private const int BackupSchemaVersion = 1;
    /// <summary>
    /// Per-entry limit of 32 × 1024 × 1024 = 33,554,432 bytes, checked against an entry's
    /// uncompressed length before it is deserialized.
    /// </summary>
    private const long MaximumEntryBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Shared by reading and writing: property names match regardless of case on restore, and JSON
    /// is indented on export.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.General)
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
    /// <summary>
    /// The exact entry set a backup must contain; names are compared ordinally, so case matters.
    /// </summary>
    private static readonly string[] RequiredEntries = ["backup.json", "projects.json", "settings.json"];
    private readonly AppPaths paths;
    private readonly AtomicJsonStore<ProjectRegistryDocument> projectStore;
    private readonly AtomicJsonStore<BlendDockSettings> settingsStore;
    private readonly AtomicJsonStore<LaunchRegistryDocument> launchStore;
    private readonly AtomicJsonStore<CatalogCacheDocument> catalogStore;

    /// <summary>
    /// Builds the four stores from the file paths in AppPaths, each given a delegate that creates a
    /// new empty document.
    /// </summary>
    public UserDataBackupService(AppPaths paths) : this(paths,
        new AtomicJsonStore<ProjectRegistryDocument>(paths.ProjectsFile, static () => new ProjectRegistryDocument()),
        new AtomicJsonStore<BlendDockSettings>(paths.SettingsFile, static () => new BlendDockSettings()),
        new AtomicJsonStore<LaunchRegistryDocument>(paths.LaunchesFile, static () => new LaunchRegistryDocument()),
        new AtomicJsonStore<CatalogCacheDocument>(paths.CatalogCacheFile, static () => new CatalogCacheDocument())) { }

    /// <summary>
    /// Takes the stores directly; the paths are still needed for the automatic backup folder and
    /// the export destination check.
    /// </summary>
    public UserDataBackupService(
        AppPaths paths,
        AtomicJsonStore<ProjectRegistryDocument> projectStore,
        AtomicJsonStore<BlendDockSettings> settingsStore,
        AtomicJsonStore<LaunchRegistryDocument> launchStore,
        AtomicJsonStore<CatalogCacheDocument> catalogStore)
    {
        this.paths = paths;
        this.projectStore = projectStore;
        this.settingsStore = settingsStore;
        this.launchStore = launchStore;
        this.catalogStore = catalogStore;
    }

    public async Task ExportAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        // Runs before anything is loaded, so a destination that names one of the live data files
        // is refused before any work is done.
        ValidateExportDestination(destinationPath);
        var current = await LoadCurrentAsync(cancellationToken).ConfigureAwait(false);
        await WriteBackupAsync(current, destinationPath, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> RestoreAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        UserDataSnapshot incoming;
        // The whole backup is read and validated before current data is loaded or changed, so a
        // rejected file leaves the stores untouched.
        try { incoming = await ReadBackupAsync(sourcePath, cancellationToken).ConfigureAwait(false); }
        catch (JsonException exception)
        {
            // Only JSON parse errors are wrapped; missing-file, archive-format and schema errors
            // from ReadBackupAsync pass through unchanged.
            throw new InvalidDataException("The selected BlenDock backup contains invalid data.", exception);
        }
        var current = await LoadCurrentAsync(cancellationToken).ConfigureAwait(false);
        // The safety backup is written before anything is overwritten, and its path is what this
        // method returns.
        var safetyBackup = await WriteAutomaticBackupAsync(current, "before-restore", cancellationToken).ConfigureAwait(false);
        try
        {
            await ApplyAsync(incoming, resetTransientState: true, cancellationToken).ConfigureAwait(false);
            // Reached only after every save succeeded; if this call throws, the catch below still
            // rolls back.
            DisableWrites();
        }
        catch
        {
            // Rollback uses CancellationToken.None so a cancelled request still restores the old
            // snapshot; a failure during rollback is swallowed so the original exception is the
            // one rethrown.
            try { await ApplyAsync(current, resetTransientState: false, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { }
            throw;
        }
        return safetyBackup;
    }

    /// <summary>
    /// Same sequence as RestoreAsync, except that the replacement is a new project registry and new
    /// settings rather than a backup file.
    /// </summary>
    public async Task<string> ResetAsync(CancellationToken cancellationToken = default)
    {
        var current = await LoadCurrentAsync(cancellationToken).ConfigureAwait(false);
        var safetyBackup = await WriteAutomaticBackupAsync(current, "before-reset", cancellationToken).ConfigureAwait(false);
        try
        {
            // These new documents still pass through ValidateSchemas in ApplyAsync, so their
            // default SchemaVersion values must fall inside the accepted ranges.
            await ApplyAsync(new UserDataSnapshot(new ProjectRegistryDocument(), new BlendDockSettings()), resetTransientState: true, cancellationToken).ConfigureAwait(false);
            DisableWrites();
        }
        catch
        {
            try { await ApplyAsync(current, resetTransientState: false, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { }
            throw;
        }
        return safetyBackup;
    }

    /// <summary>
    /// Only projects and settings are captured; launches and the catalog cache are never part of a
    /// snapshot or a backup.
    /// </summary>
    private async Task<UserDataSnapshot> LoadCurrentAsync(CancellationToken cancellationToken)
    {
        var projects = await ProjectStore().LoadAsync(cancellationToken).ConfigureAwait(false);
        var settings = await SettingsStore().LoadAsync(cancellationToken).ConfigureAwait(false);
        // An out-of-range schema in the live files therefore aborts export, restore or reset
        // before any backup is written.
        ValidateSchemas(projects, settings);
        return new UserDataSnapshot(projects, settings);
    }

    private async Task ApplyAsync(UserDataSnapshot snapshot, bool resetTransientState, CancellationToken cancellationToken)
    {
        // Checked again here so reset snapshots and rollback snapshots obey the same range rule as
        // restored data.
        ValidateSchemas(snapshot.Projects, snapshot.Settings);
        // Projects are saved before settings, so a failure on settings leaves projects already
        // replaced until the caller's rollback runs.
        await ProjectStore().SaveAsync(snapshot.Projects, cancellationToken).ConfigureAwait(false);
        await SettingsStore().SaveAsync(snapshot.Settings, cancellationToken).ConfigureAwait(false);
        if (!resetTransientState) return;
        await LaunchStore().SaveAsync(new LaunchRegistryDocument(), cancellationToken).ConfigureAwait(false);
        await CatalogStore().SaveAsync(new CatalogCacheDocument(), cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> WriteAutomaticBackupAsync(UserDataSnapshot snapshot, string prefix, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(paths.DataBackupRoot);
        // The name combines the prefix, the UTC time as yyyyMMdd-HHmmss and a 32-digit hex GUID,
        // so two backups taken in the same second still get distinct files.
        var destination = Path.Combine(paths.DataBackupRoot, $"{prefix}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.blendock-backup");
        await WriteBackupAsync(snapshot, destination, cancellationToken).ConfigureAwait(false);
        return destination;
    }

    private static async Task WriteBackupAsync(UserDataSnapshot snapshot, string destinationPath, CancellationToken cancellationToken)
    {
        ValidateSchemas(snapshot.Projects, snapshot.Settings);
        // Resolving to a full path lets relative paths work and yields the directory for the
        // temporary file; a root-only path has no directory and throws.
        var destination = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(destination) ?? throw new InvalidOperationException("Backup destination has no directory.");
        Directory.CreateDirectory(directory);
        // Keeping the temporary file in the same directory keeps the final move on one volume; for
        // example, x.blendock-backup yields .x.blendock-backup.<guid>.tmp.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        // The finally cleanup also runs after success; by then the temporary file has been moved,
        // and deleting a missing file does nothing.
        try
        {
            // CreateNew fails instead of reusing an existing file, and WriteThrough asks the OS
            // not to hold the writes in its cache.
            await using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                // leaveOpen keeps the file stream usable after the archive is disposed, which
                // writes the central directory, so that data can be flushed before the stream
                // closes.
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
                {
                    await WriteEntryAsync(archive, "backup.json", new BackupManifest(), cancellationToken).ConfigureAwait(false);
                    await WriteEntryAsync(archive, "projects.json", snapshot.Projects, cancellationToken).ConfigureAwait(false);
                    await WriteEntryAsync(archive, "settings.json", snapshot.Settings, cancellationToken).ConfigureAwait(false);
                }
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // Only a completed archive reaches the destination; any existing file there is
            // replaced.
            File.Move(temporaryPath, destination, overwrite: true);
        }
        finally { TryDelete(temporaryPath); }
    }

    private static async Task WriteEntryAsync<TValue>(ZipArchive archive, string name, TValue value, CancellationToken cancellationToken)
    {
        // Each entry stream is disposed before the next entry is created, because create mode
        // allows only one open entry at a time.
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<UserDataSnapshot> ReadBackupAsync(string sourcePath, CancellationToken cancellationToken)
    {
        var source = Path.GetFullPath(sourcePath);
        if (!File.Exists(source)) throw new FileNotFoundException("The selected BlenDock backup is missing.", source);
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
        // Requires exactly three entries, all from the required set; a duplicate name paired with
        // a missing one passes here but fails the single-match check in ReadEntryAsync.
        if (archive.Entries.Count != RequiredEntries.Length || archive.Entries.Any(entry => !RequiredEntries.Contains(entry.FullName, StringComparer.Ordinal)))
            throw new InvalidDataException("This is not a supported BlenDock backup.");
        var manifest = await ReadEntryAsync<BackupManifest>(archive, "backup.json", cancellationToken).ConfigureAwait(false);
        // Product is compared ordinally, so a differently cased name is rejected.
        if (manifest.SchemaVersion != BackupSchemaVersion || !string.Equals(manifest.Product, "BlenDock", StringComparison.Ordinal))
            throw new InvalidDataException("This backup was created by an unsupported BlenDock version.");
        var projects = await ReadEntryAsync<ProjectRegistryDocument>(archive, "projects.json", cancellationToken).ConfigureAwait(false);
        var settings = await ReadEntryAsync<BlendDockSettings>(archive, "settings.json", cancellationToken).ConfigureAwait(false);
        // Ranges are checked before returning, so RestoreAsync is never handed an out-of-range
        // snapshot.
        ValidateSchemas(projects, settings);
        return new UserDataSnapshot(projects, settings);
    }

    private static async Task<TValue> ReadEntryAsync<TValue>(ZipArchive archive, string name, CancellationToken cancellationToken) where TValue : class
    {
        var matches = archive.Entries.Where(entry => entry.FullName.Equals(name, StringComparison.Ordinal)).ToList();
        // Length is the uncompressed size, so an empty entry or one above 33,554,432 bytes is
        // refused before parsing; for example, a 40 MiB projects.json fails here.
        if (matches.Count != 1 || matches[0].Length is < 1 or > MaximumEntryBytes)
            throw new InvalidDataException($"Backup entry '{name}' is missing or too large.");
        await using var stream = matches[0].Open();
        // A JSON null literal deserializes to null and is reported as an empty entry.
        return await JsonSerializer.DeserializeAsync<TValue>(stream, Options, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException($"Backup entry '{name}' is empty.");
    }

    private static void ValidateSchemas(ProjectRegistryDocument projects, BlendDockSettings settings)
    {
        // Project schemas 1 through 9 and settings schemas 1 through 5 are accepted; for example,
        // a project registry at schema 0 or 10 is refused.
        if (projects.SchemaVersion is < 1 or > 9)
            throw new InvalidDataException($"Project schema {projects.SchemaVersion} is not supported by this BlenDock version.");
        if (settings.SchemaVersion is < 1 or > 5)
            throw new InvalidDataException($"Settings schema {settings.SchemaVersion} is not supported by this BlenDock version.");
    }

    private void ValidateExportDestination(string destinationPath)
    {
        // Both sides are resolved to full paths and compared without regard to case, so a relative
        // or differently cased path to a live file is still caught.
        var destination = Path.GetFullPath(destinationPath);
        string[] active = [paths.ProjectsFile, paths.SettingsFile, paths.LaunchesFile, paths.CatalogCacheFile];
        if (active.Any(path => destination.Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Choose a backup location outside BlenDock's active data files.");
    }

    private AtomicJsonStore<ProjectRegistryDocument> ProjectStore() => projectStore;
    private AtomicJsonStore<BlendDockSettings> SettingsStore() => settingsStore;
    private AtomicJsonStore<LaunchRegistryDocument> LaunchStore() => launchStore;
    private AtomicJsonStore<CatalogCacheDocument> CatalogStore() => catalogStore;
    /// <summary>
    /// Called on all four stores after a successful restore or reset, including the launch and
    /// catalog stores that were just emptied.
    /// </summary>
    private void DisableWrites()
    {
        projectStore.DisableWrites();
        settingsStore.DisableWrites();
        launchStore.DisableWrites();
        catalogStore.DisableWrites();
    }

    /// <summary>
    /// Swallowing IO and access errors keeps cleanup in WriteBackupAsync's finally from replacing
    /// the original exception; other exception types still propagate.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Holds only the user-owned documents that are backed up and restored.
    /// </summary>
    private sealed record UserDataSnapshot(ProjectRegistryDocument Projects, BlendDockSettings Settings);

    /// <summary>
    /// Serialized as backup.json; every property has a default, so a new instance serves as the
    /// manifest for a fresh backup.
    /// </summary>
    private sealed class BackupManifest
    {
        public int SchemaVersion { get; init; } = BackupSchemaVersion;
        public string Product { get; init; } = "BlenDock";
        public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
        public string[] IncludedFiles { get; init; } = ["projects.json", "settings.json"];
    }
}
