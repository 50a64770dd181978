/*
 * Covers the runtime's user data: saving and migrating settings, exporting and restoring all data,
 * resetting it, and writing crash reports. Each test starts its own TestServices. ReopenAsync
 * opens a second set of services over the same folder, so the assertions read what reached disk
 * rather than objects held in memory. Restore and reset both return the path of a safety backup
 * written under DataBackupRoot before any data is overwritten. That backup can be restored later
 * like any export.
 */
using System.IO.Compression;

namespace BlendDock.Tests.Infrastructure;

public sealed class UserDataTests
{
    [Fact]
    public async Task Settings_SaveNormalizesAndTheNextLoadReadsThemBack()
    {
        using var data = await TestServices.StartAsync();
        var settings = await data.Settings.LoadAsync();
        settings.InspectorWidth = 500;
        settings.TrackIncrementalSaves = false;
        // The list has a duplicate and a whitespace-only entry, and the assertion below expects
        // one path back, so saving drops blank and repeated roots.
        settings.BlenderScanRoots = [data.Folder.PathOf("blender"), " ", data.Folder.PathOf("blender")];

        await data.Settings.SaveAsync(settings);

        // Reading through reopened services shows the values were written to the settings file.
        var loaded = await (await data.ReopenAsync()).Settings.LoadAsync();
        // The 500 that was saved comes back as 420, so the width is capped on save. InstallRoot
        // was never set, yet it reads back as the paths' InstallRoot.
        Assert.Equal((420d, false, data.Paths.InstallRoot), (loaded.InspectorWidth, loaded.TrackIncrementalSaves, loaded.InstallRoot));
        Assert.Equal([data.Folder.PathOf("blender")], loaded.BlenderScanRoots);
    }

    [Fact]
    public async Task Settings_OldSchemaIsMigratedAndANewerOneRefused()
    {
        using var data = await TestServices.StartAsync();
        // This is a version-1 file. After loading, the stored IncludeDailyBuilds false comes back
        // true and InspectorOpen true comes back false, so migrating to 5 resets those two values.
        File.WriteAllText(data.Paths.SettingsFile, """{ "SchemaVersion": 1, "IncludeDailyBuilds": false, "InspectorOpen": true }""");

        var migrated = await data.Settings.LoadAsync();

        Assert.Equal((5, true, false), (migrated.SchemaVersion, migrated.IncludeDailyBuilds, migrated.InspectorOpen));
        // The migrated document is written back to disk at once, not only returned.
        Assert.Contains("\"SchemaVersion\": 5", File.ReadAllText(data.Paths.SettingsFile));
        // Version 6 is one above the version migration produces. Reopening keeps the earlier
        // load's result from being reused, so the load must reject the file with
        // InvalidDataException.
        File.WriteAllText(data.Paths.SettingsFile, """{ "SchemaVersion": 6 }""");
        var next = await data.ReopenAsync();
        await Assert.ThrowsAsync<InvalidDataException>(() => next.Settings.LoadAsync());
    }

    [Fact]
    public async Task Backup_RestoreBringsBackTheExportAfterASafetyBackup()
    {
        using var data = await TestServices.StartAsync();
        // The project this creates is named Main, as the assertion after the restore shows.
        var (document, _) = await data.ProjectWithFilesAsync();
        var exported = data.Folder.PathOf("out", "data.blendock-backup");
        await data.DataBackups.ExportAsync(exported);
        // Added after the export, so the restore has to remove it.
        await data.Projects.AddProjectAsync(document, "Later");

        var safety = await data.DataBackups.RestoreAsync(exported);

        Assert.Equal(["Main"], (await data.ReloadProjectsAsync()).Projects.Select(project => project.Name));
        // Writes stay off until the program starts again on the restored data.
        await Assert.ThrowsAsync<InvalidOperationException>(() => data.Projects.AddProjectAsync(document, "Blocked"));
        Assert.StartsWith(Path.Combine(data.Paths.DataBackupRoot, "before-restore-"), safety);
        // A separate instance restores the safety backup. Finding Later there shows the backup
        // holds the data as it was just before the restore replaced it.
        using var other = await TestServices.StartAsync();
        await other.DataBackups.RestoreAsync(safety);
        Assert.Equal(["Main", "Later"], (await other.ReloadProjectsAsync()).Projects.Select(project => project.Name));
    }

    [Fact]
    public async Task Backup_RefusesActiveDataFilesAsTargetsAndForeignZipsAsSources()
    {
        using var data = await TestServices.StartAsync();
        var foreign = data.Folder.PathOf("other.zip");
        // The archive has a projects.json entry but did not come from ExportAsync. The restore
        // below still rejects it, so a matching entry name is not enough.
        using (var archive = ZipFile.Open(foreign, ZipArchiveMode.Create))
        {
            archive.CreateEntry("projects.json");
        }

        // Export refuses to overwrite the live projects file. A missing source throws
        // FileNotFoundException rather than InvalidDataException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => data.DataBackups.ExportAsync(data.Paths.ProjectsFile));
        await Assert.ThrowsAsync<InvalidDataException>(() => data.DataBackups.RestoreAsync(foreign));
        await Assert.ThrowsAsync<FileNotFoundException>(() => data.DataBackups.RestoreAsync(data.Folder.PathOf("absent.blendock-backup")));
    }

    [Fact]
    public async Task Reset_ClearsProjectsAndSettingsAfterASafetyBackup()
    {
        using var data = await TestServices.StartAsync();
        await data.ProjectWithFilesAsync();
        var settings = await data.Settings.LoadAsync();
        settings.InspectorWidth = 400;
        await data.Settings.SaveAsync(settings);

        // The settings saved with width 400 just before this call are in the returned safety
        // backup.
        var safety = await data.DataBackups.ResetAsync();

        Assert.StartsWith(Path.Combine(data.Paths.DataBackupRoot, "before-reset-"), safety);
        var fresh = await data.ReopenAsync();
        Assert.Empty((await fresh.Projects.LoadAsync()).Projects);
        // 336 is the width the settings load with once reset has removed them.
        Assert.Equal(336, (await fresh.Settings.LoadAsync()).InspectorWidth);
        await fresh.DataBackups.RestoreAsync(safety);
        // Both service sets share one folder, so a restore through fresh can be read back through
        // data.
        Assert.Equal(400, (await (await data.ReopenAsync()).Settings.LoadAsync()).InspectorWidth);
    }

    [Fact]
    public async Task CrashLog_WritesOneReportPerExceptionAndKeepsTheNewest20()
    {
        using var data = await TestServices.StartAsync();
        var logs = data.Runtime.CrashLogs;
        var error = new InvalidOperationException("boom");

        // TryWrite returns a nullable path, which this exception is expected to fill.
        var path = logs.TryWrite(error, "Dispatcher", isTerminating: true);

        var report = File.ReadAllText(path!);
        Assert.Contains("Source: Dispatcher", report);
        Assert.Contains("Terminating: True", report);
        Assert.Contains("System.InvalidOperationException: boom", report);
        // A second handler reporting the same exception gets the same report.
        Assert.Equal(path, logs.TryWrite(error, "AppDomain", isTerminating: true));
        // These are 25 distinct exceptions, so with the first report there are 26 files. Only the
        // newest 20 remain.
        for (var index = 0; index < 25; index++)
        {
            logs.TryWrite(new Exception($"error {index}"), "Task", isTerminating: false);
        }
        Assert.Equal(20, Directory.GetFiles(logs.DirectoryPath, "crash-*.log").Length);
    }
}
