/*
 * Creates a new blend file through NewProjects.CreateAsync, which also opens it with the bridge,
 * then polls RefreshOpenSessionsAsync. Each refresh returns the session changes it found and the
 * launches still open. The same launch list drives the cleanup.
 */
using System.Diagnostics;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Processes;

namespace BlendDock.Tests.Blender;

/// <summary>
/// Runs the real Blender through the runtime's new-project service, launcher and session bridge.
/// </summary>
public sealed class BlenderLaunchTests
{
    [Fact]
    public async Task NewProjectIsMadeByBlenderThenOpenedAndItsSaveIsReportedByTheBridge()
    {
        using var data = await TestServices.StartAsync();
        BlenderHost.CopyBridgeScript(data.Paths);
        // Stands in for the user: the Blender opened with the bridge saves its file under a new name
        // and stays open.
        var executable = data.Folder.PathOf("blender.exe");
        // Without the session variable the script runs Blender as called, which serves file
        // creation. With it, Blender saves under a _final name and sleeps, so the process stays
        // open while the bridge is read.
        BlenderHost.WriteScript(executable, $"""
            #!/bin/sh
            [ -z "$BLENDDOCK_SESSION_PATH" ] && exec "{BlenderHost.Wrapper}" "$@"
            exec "{BlenderHost.Wrapper}" --background "$@" --python-expr "import bpy, time; bpy.ops.wm.save_as_mainfile(filepath=bpy.data.filepath.replace('.blend', '_final.blend')); time.sleep(60)"
            """);
        var install = new BlenderInstall("3.4.1", new BlenderVersion(3, 4, 1), executable, "", BuildChannel.Stable, CpuArchitecture.X64, false);
        var document = await data.Projects.LoadAsync();
        var project = await data.Projects.AddProjectAsync(document, "Shots");

        try
        {
            var entry = await data.Runtime.NewProjects.CreateAsync(document, project.Id, data.Folder.PathOf("scene"), install, [install]);

            // The path was given without an extension. The created file records the 3.4 format
            // family of the 3.4.1 install.
            Assert.Equal((data.Folder.PathOf("scene.blend"), new BlenderVersion(3, 4)), (entry.FilePath, entry.Metadata!.FormatVersion));
            BlenderFileSessionChange? change = null;
            // Polls at most 100 times at 200 ms, about 20 seconds, until one change arrives.
            for (var attempt = 0; change is null && attempt < 100; attempt++)
            {
                await Task.Delay(200);
                change = (await data.Runtime.Launcher.RefreshOpenSessionsAsync()).Changes.SingleOrDefault();
            }
            Assert.NotNull(change);
            var renamed = data.Folder.PathOf("scene_final.blend");
            Assert.Equal((true, entry.FilePath, renamed, 1L), (change.IsSave, change.PreviousFilePath, change.CurrentFilePath, change.Launch.BridgeSequence));
            // The launch follows the file to its new name.
            Assert.Equal(renamed, Assert.Single((await data.Runtime.Launcher.RefreshOpenSessionsAsync()).ActiveLaunches).FilePath);
        }
        finally
        {
            // Kills every launch still open so the sleeping Blender does not outlive the test. A
            // process that has already ended is passed over through the two caught exceptions.
            foreach (var launch in (await data.Runtime.Launcher.RefreshOpenSessionsAsync()).ActiveLaunches)
            {
                try { Process.GetProcessById(launch.ProcessId).Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
            }
        }
    }
}
