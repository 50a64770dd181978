using System.IO.Compression;

namespace BlendDock.Tests.Infrastructure;

public sealed class UserDataTests
{
    [Fact]
    public async Task Settings_SaveNormalizesAndTheNextLoadReadsThemBack()
    {
        using var data = new TestServices();
        var settings = await data.Settings.LoadAsync();
        settings.InspectorWidth = 500;
        settings.TrackIncrementalSaves = false;
        settings.BlenderScanRoots = [data.Folder.PathOf("blender"), " ", data.Folder.PathOf("blender")];

        await data.Settings.SaveAsync(settings);

        var loaded = await new TestServices(data.Folder).Settings.LoadAsync();
        Assert.Equal((420d, false, data.Paths.InstallRoot), (loaded.InspectorWidth, loaded.TrackIncrementalSaves, loaded.InstallRoot));
        Assert.Equal([data.Folder.PathOf("blender")], loaded.BlenderScanRoots);
    }

    [Fact]
    public async Task Settings_OldSchemaIsMigratedAndANewerOneRefused()
    {
        using var data = new TestServices();
        File.WriteAllText(data.Paths.SettingsFile, """{ "SchemaVersion": 1, "IncludeDailyBuilds": false, "InspectorOpen": true }""");

        var migrated = await data.Settings.LoadAsync();

        Assert.Equal((5, true, false), (migrated.SchemaVersion, migrated.IncludeDailyBuilds, migrated.InspectorOpen));
        Assert.Contains("\"SchemaVersion\": 5", File.ReadAllText(data.Paths.SettingsFile));
        File.WriteAllText(data.Paths.SettingsFile, """{ "SchemaVersion": 6 }""");
        await Assert.ThrowsAsync<InvalidDataException>(() => new TestServices(data.Folder).Settings.LoadAsync());
    }

    [Fact]
    public async Task Backup_RestoreBringsBackTheExportAfterASafetyBackup()
    {
        using var data = new TestServices();
        var (document, _) = await data.ProjectWithFilesAsync();
        var exported = data.Folder.PathOf("out", "data.blendock-backup");
        await data.DataBackups.ExportAsync(exported);
        await data.Projects.AddProjectAsync(document, "Later");

        var safety = await data.DataBackups.RestoreAsync(exported);

        Assert.Equal(["Main"], (await data.ReloadProjectsAsync()).Projects.Select(project => project.Name));
        // Writes stay off until the program starts again on the restored data.
        await Assert.ThrowsAsync<InvalidOperationException>(() => data.Projects.AddProjectAsync(document, "Blocked"));
        Assert.StartsWith(Path.Combine(data.Paths.DataBackupRoot, "before-restore-"), safety);
        using var other = new TestServices();
        await other.DataBackups.RestoreAsync(safety);
        Assert.Equal(["Main", "Later"], (await other.ReloadProjectsAsync()).Projects.Select(project => project.Name));
    }

    [Fact]
    public async Task Backup_RefusesActiveDataFilesAsTargetsAndForeignZipsAsSources()
    {
        using var data = new TestServices();
        var foreign = data.Folder.PathOf("other.zip");
        using (var archive = ZipFile.Open(foreign, ZipArchiveMode.Create))
        {
            archive.CreateEntry("projects.json");
        }

        await Assert.ThrowsAsync<InvalidOperationException>(() => data.DataBackups.ExportAsync(data.Paths.ProjectsFile));
        await Assert.ThrowsAsync<InvalidDataException>(() => data.DataBackups.RestoreAsync(foreign));
        await Assert.ThrowsAsync<FileNotFoundException>(() => data.DataBackups.RestoreAsync(data.Folder.PathOf("absent.blendock-backup")));
    }

    [Fact]
    public async Task Reset_ClearsProjectsAndSettingsAfterASafetyBackup()
    {
        using var data = new TestServices();
        await data.ProjectWithFilesAsync();
        var settings = await data.Settings.LoadAsync();
        settings.InspectorWidth = 400;
        await data.Settings.SaveAsync(settings);

        var safety = await data.DataBackups.ResetAsync();

        Assert.StartsWith(Path.Combine(data.Paths.DataBackupRoot, "before-reset-"), safety);
        var fresh = new TestServices(data.Folder);
        Assert.Empty((await fresh.Projects.LoadAsync()).Projects);
        Assert.Equal(336, (await fresh.Settings.LoadAsync()).InspectorWidth);
        await fresh.DataBackups.RestoreAsync(safety);
        Assert.Equal(400, (await new TestServices(data.Folder).Settings.LoadAsync()).InspectorWidth);
    }

    [Fact]
    public void CrashLog_WritesOneReportPerExceptionAndKeepsTheNewest20()
    {
        using var data = new TestServices();
        var error = new InvalidOperationException("boom");

        var path = data.CrashLogs.TryWrite(error, "Dispatcher", isTerminating: true);

        var report = File.ReadAllText(path!);
        Assert.Contains("Source: Dispatcher", report);
        Assert.Contains("Terminating: True", report);
        Assert.Contains("System.InvalidOperationException: boom", report);
        // A second handler reporting the same exception gets the same report.
        Assert.Equal(path, data.CrashLogs.TryWrite(error, "AppDomain", isTerminating: true));
        for (var index = 0; index < 25; index++)
        {
            data.CrashLogs.TryWrite(new Exception($"error {index}"), "Task", isTerminating: false);
        }
        Assert.Equal(20, Directory.GetFiles(data.CrashLogs.DirectoryPath, "crash-*.log").Length);
    }
}
