using System.Text.Json;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Licensing;
using BlendDock.Infrastructure.Persistence;
using BlendDock.Infrastructure.Projects;
using BlendDock.Infrastructure.Runtime;
using BlendDock.Tests.Infrastructure;

namespace BlendDock.Tests;

/// <summary>
/// A BlendDockRuntime on AppPaths.Create(folder, forcePortable: true), so all its data stays in a
/// temp folder. Its plan is loaded as the program loads it at start: by StartAsync, or by
/// InitializeAsync when a test class holds one. A fresh folder is in its trial.
/// </summary>
public sealed class TestServices : IAsyncLifetime, IDisposable
{
    private readonly List<BlendDockRuntime> reopened = [];

    public TestServices() => Runtime = new BlendDockRuntime(AppPaths.Create(Folder.Root, forcePortable: true));

    public TestFolder Folder { get; } = new();
    public BlendDockRuntime Runtime { get; }
    public AppPaths Paths => Runtime.Paths;
    public ProjectRegistryService Projects => Runtime.Projects;
    public SettingsService Settings => Runtime.Settings;
    public UserDataBackupService DataBackups => Runtime.DataBackups;

    /// <summary>
    /// Builds the runtime and loads its plan; given a day count, trial.json first says the trial
    /// started that long ago.
    /// </summary>
    public static async Task<TestServices> StartAsync(double? trialStartedDaysAgo = null)
    {
        var services = new TestServices();
        if (trialStartedDaysAgo is { } days)
        {
            await File.WriteAllTextAsync(services.Paths.TrialFile,
                JsonSerializer.Serialize(new TrialDocument { StartedAt = DateTimeOffset.UtcNow.AddDays(-days) }));
        }

        await services.InitializeAsync();
        return services;
    }

    public Task InitializeAsync() => Runtime.LoadPlanAsync();

    /// <summary>A second runtime on the same folder, started as the next start of the program would be.</summary>
    public async Task<BlendDockRuntime> ReopenAsync()
    {
        var runtime = new BlendDockRuntime(Paths);
        reopened.Add(runtime);
        await runtime.LoadPlanAsync();
        return runtime;
    }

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

    /// <summary>Loads projects.json through a second runtime, as the next start would.</summary>
    public async Task<ProjectRegistryDocument> ReloadProjectsAsync() => await (await ReopenAsync()).Projects.LoadAsync();

    public Task DisposeAsync()
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        reopened.ForEach(runtime => runtime.Dispose());
        Runtime.Dispose();
        Folder.Dispose();
    }
}
