using System.Diagnostics;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Blender;
using BlendDock.Infrastructure.BlendFiles;
using BlendDock.Infrastructure.Persistence;
using BlendDock.Infrastructure.Processes;
using BlendDock.Infrastructure.Projects;
using BlendDock.Infrastructure.Runtime;

namespace BlendDock.Tests.Blender;

/// <summary>
/// Runs the real Blender through the wrapper, with the session bridge and launcher built as
/// BlendDockRuntime builds them.
/// </summary>
public sealed class BlenderLaunchTests
{
    [Fact]
    public async Task BridgeScriptReportsASaveThatTheBridgeReadsBack()
    {
        using var folder = new TestFolder();
        var paths = BlenderHost.CreatePaths(folder);
        var target = folder.PathOf("saved.blend");
        var startInfo = new ProcessStartInfo(BlenderHost.Wrapper) { UseShellExecute = false, RedirectStandardOutput = true };
        startInfo.ArgumentList.Add("--background");
        startInfo.ArgumentList.Add("--factory-startup");
        var bridge = CreateBridge(paths);
        var bridgeLaunch = bridge.PrepareLaunch(startInfo)!;
        startInfo.ArgumentList.Add("--python-expr");
        startInfo.ArgumentList.Add($"import bpy; bpy.ops.wm.save_as_mainfile(filepath='{target}')");

        using var process = Process.Start(startInfo)!;
        await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        var snapshot = await bridge.ReadAsync(new LaunchRecord
        {
            ProcessId = process.Id,
            BridgeSessionId = bridgeLaunch.SessionId,
            BridgeToken = bridgeLaunch.Token,
        });

        Assert.Equal((1L, target, "save"), (snapshot!.Sequence, snapshot.FilePath, snapshot.Event));
    }

    [Fact]
    public async Task NewProjectServiceCreatesABlendFileWithRealBlender()
    {
        using var folder = new TestFolder();
        var paths = BlenderHost.CreatePaths(folder);
        var projects = new ProjectRegistryService(
            new AtomicJsonStore<ProjectRegistryDocument>(paths.ProjectsFile, static () => new ProjectRegistryDocument()),
            new BlendFileMetadataReader(),
            new VersionResolver());
        var launcher = new BlenderLaunchService(
            new RunningProjectTracker(new AtomicJsonStore<LaunchRegistryDocument>(paths.LaunchesFile, static () => new LaunchRegistryDocument()), CreateBridge(paths)),
            CreateBridge(paths));
        var install = (await new BlenderExecutableProbe().ProbeAsync(BlenderHost.Wrapper, false, null))!;
        var document = await projects.LoadAsync();
        var project = await projects.AddProjectAsync(document, "Shots");

        try
        {
            var entry = await new NewProjectService(projects, launcher).CreateAsync(document, project.Id, folder.PathOf("scene"), install, [install]);

            var metadata = await new BlendFileMetadataReader().ReadAsync(entry.FilePath);
            Assert.Equal((folder.PathOf("scene.blend"), new BlenderVersion(3, 4)), (entry.FilePath, metadata.FormatVersion));
        }
        finally
        {
            // The created file is opened in Blender's window; without a display that Blender ends alone.
            foreach (var launch in (await launcher.RefreshOpenSessionsAsync()).ActiveLaunches)
            {
                try { Process.GetProcessById(launch.ProcessId).Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
            }
        }
    }

    [Fact]
    public async Task ASaveUnderANewNameInRunningBlenderReachesTheLauncherAsAChange()
    {
        using var folder = new TestFolder();
        var paths = BlenderHost.CreatePaths(folder);
        var original = folder.PathOf("shot.blend");
        var renamed = folder.PathOf("shot_final.blend");
        var bridge = CreateBridge(paths);
        var tracker = new RunningProjectTracker(new AtomicJsonStore<LaunchRegistryDocument>(paths.LaunchesFile, static () => new LaunchRegistryDocument()), bridge);
        var launcher = new BlenderLaunchService(tracker, bridge);
        var startInfo = new ProcessStartInfo(BlenderHost.Wrapper) { UseShellExecute = false };
        startInfo.ArgumentList.Add("--background");
        startInfo.ArgumentList.Add("--factory-startup");
        var session = bridge.PrepareLaunch(startInfo)!;
        startInfo.ArgumentList.Add("--python-expr");
        // Blender stays open after the save, as it does while the user works on.
        startInfo.ArgumentList.Add($"import bpy, time; bpy.ops.wm.save_as_mainfile(filepath='{renamed}'); time.sleep(60)");
        using var process = Process.Start(startInfo)!;
        try
        {
            await tracker.TrackAsync(new LaunchRecord
            {
                FilePath = original,
                ProcessId = process.Id,
                ProcessStartUtc = process.StartTime.ToUniversalTime(),
                BridgeSessionId = session.SessionId,
                BridgeToken = session.Token,
            });
            BlenderSessionRefresh refresh;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            do
            {
                await Task.Delay(200);
                refresh = await launcher.RefreshOpenSessionsAsync();
            }
            while (refresh.Changes.Count == 0 && DateTime.UtcNow < deadline);

            var change = Assert.Single(refresh.Changes);
            Assert.Equal((original, renamed, true), (change.PreviousFilePath, change.CurrentFilePath, change.IsSave));
            Assert.Equal(renamed, Assert.Single(refresh.ActiveLaunches).FilePath);
        }
        finally
        {
            process.Kill();
        }
    }

    private static BlenderSessionBridge CreateBridge(AppPaths paths) =>
        new(paths.BlenderSessionRoot, Path.Combine(paths.ApplicationRoot, "Assets", "Blender", "blendock_bridge.py"));
}
