/*
 * Checks safety copies, file history and incremental save detection through the services that
 * TestServices builds over a temporary work folder. A safety copy is first planned and then
 * created from the plan, so a plan can be inspected or altered before any file is written. The
 * history tests build numbered saves, restore one or pick a current one, and reload the register
 * from disk to confirm what was saved. The watcher test waits on the event raised when a numbered
 * follow-on save appears.
 */
using System.Diagnostics;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.BlendFiles;
using BlendDock.Infrastructure.Projects;

namespace BlendDock.Tests.Infrastructure;

public sealed class FileHistoryTests
{
    /// <summary>
    /// An empty install list for the calls that need one; none of these tests depends on an
    /// installed Blender.
    /// </summary>
    private static readonly BlenderInstall[] NoInstalls = [];

    [Theory]
    [InlineData(BlendFileSafetyCopyKind.OpenAsCopy, "scene__test_in_4_2")]
    [InlineData(BlendFileSafetyCopyKind.Backup, "scene__backup_before_4_2")]
    public async Task SafetyCopy_PlansAFreeNameBesideTheFileAndCopiesIt(BlendFileSafetyCopyKind kind, string name)
    {
        using var data = await TestServices.StartAsync();
        var (source, copies) = (data.Blend("scene.blend"), data.Runtime.SafetyCopies);

        // The copy name carries only the major and minor version, so 4.2.1 gives "_4_2".
        var plan = copies.Plan(source, new BlenderVersion(4, 2, 1), kind);
        var created = await copies.CreateAsync(plan);

        Assert.Equal(data.Folder.PathOf("work", name + ".blend"), created);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(created));
        // Creating from the same plan again fails with IOException because the destination now
        // exists. A fresh plan for 4.2.3 maps to the same base name and so gets the " (2)" suffix.
        await Assert.ThrowsAsync<IOException>(() => copies.CreateAsync(plan));
        Assert.Equal(data.Folder.PathOf("work", name + " (2).blend"), copies.Plan(source, new BlenderVersion(4, 2, 3), kind).DestinationPath);
    }

    [Fact]
    public async Task SafetyCopy_RefusesOtherFilesKindsAndFolders()
    {
        using var data = await TestServices.StartAsync();
        var (source, copies) = (data.Blend("scene.blend"), data.Runtime.SafetyCopies);
        var version = new BlenderVersion(4, 2);

        // Plan refuses the RestoreAsCopy kind and a source that is not a .blend file.
        Assert.Throws<ArgumentException>(() => copies.Plan(source, version, BlendFileSafetyCopyKind.RestoreAsCopy));
        Assert.Throws<ArgumentException>(() => copies.Plan(data.Folder.PathOf("scene.txt"), version, BlendFileSafetyCopyKind.Backup));
        // A plan whose destination is moved out of the source's folder gets through Plan but is
        // refused by CreateAsync.
        var elsewhere = copies.Plan(source, version, BlendFileSafetyCopyKind.Backup) with { DestinationPath = data.Folder.PathOf("copy.blend") };
        await Assert.ThrowsAsync<InvalidOperationException>(() => copies.CreateAsync(elsewhere));
    }

    [Fact]
    public async Task RestoreAsCopy_CopiesAnOlderSaveAndRegistersItOutsideTheSeries()
    {
        using var data = await TestServices.StartAsync();
        // The three numbered saves form one series, listed newest first, with the newest as
        // current.
        var (document, project) = await data.ProjectWithFilesAsync("shot1.blend", "shot2.blend", "shot3.blend");
        var shot1 = project.Files[0];
        var history = data.Runtime.FileHistory.Build(project, shot1.Id)!;
        Assert.Equal(["shot3.blend", "shot2.blend", "shot1.blend"], history.Entries.Select(entry => entry.Name));
        Assert.Equal(("shot3.blend", 2), (history.Current.Name, history.PreviousCount));

        var restored = await data.Runtime.FileHistoryRestores.RestoreAsCopyAsync(document, project.Id, shot1.Id, NoInstalls);

        var copy = data.Folder.PathOf("work", "shot1__restored_copy.blend");
        // The restored copy is excluded from incremental grouping, so the series still has three
        // entries afterwards.
        Assert.Equal((copy, true), (restored.File.FilePath, restored.File.IsIncrementalGroupingExcluded));
        Assert.Equal(File.ReadAllBytes(shot1.FilePath), File.ReadAllBytes(copy));
        Assert.Equal(3, data.Runtime.FileHistory.Build(project, shot1.Id)!.Entries.Count);
        Assert.Contains((await data.ReloadProjectsAsync()).Projects[0].Files, file => file.FilePath == copy);
    }

    [Fact]
    public async Task History_ChosenCurrentSaveIsKeptAndAMissingSaveIsUnavailable()
    {
        using var data = await TestServices.StartAsync();
        var (document, project) = await data.ProjectWithFilesAsync("shot1.blend", "shot2.blend");
        var (shot1, shot2) = (project.Files[0], project.Files[1]);

        // shot1 is chosen as current, and that choice must survive deleting shot2 and refreshing
        // the project.
        await data.Projects.SetFileHistoryCurrentAsync(document, project.Id, shot1.Id);
        File.Delete(shot2.FilePath);
        await data.Projects.RefreshProjectAsync(document, project.Id, NoInstalls);

        var history = data.Runtime.FileHistory.Build((await data.ReloadProjectsAsync()).Projects[0], shot2.Id)!;
        Assert.Equal(shot1.Id, history.Current.FileId);
        // Entries stay newest first, so the deleted shot2 is still listed but unavailable, and it
        // can no longer be made current.
        Assert.Equal([false, true], history.Entries.Select(entry => entry.IsAvailable));
        await Assert.ThrowsAsync<InvalidOperationException>(() => data.Projects.SetFileHistoryCurrentAsync(document, project.Id, shot2.Id));
    }

    /// <summary>
    /// The rows expected to be false cover an identical name, a change in number padding only,
    /// another stem, a name with a space, a subfolder and another extension.
    /// </summary>
    [Theory]
    [InlineData("scene.blend", "scene_002.blend", true)]
    [InlineData("shot10_v003.blend", "shot10_v004.blend", true)]
    [InlineData("scene.blend", "scene.blend", false)]
    [InlineData("scene_002.blend", "scene_2.blend", false)]
    [InlineData("scene.blend", "props1.blend", false)]
    [InlineData("scene.blend", "scene copy.blend", false)]
    [InlineData("scene.blend", "sub/scene1.blend", false)]
    [InlineData("scene.blend", "scene1.blend1", false)]
    public void IsIncrementalSave_NeedsANewNumberInTheSameFamilyAndFolder(string source, string candidate, bool expected)
        => Assert.Equal(expected, IncrementalSaveWatcher.IsIncrementalSave(source, candidate));

    [Fact]
    public async Task IncrementalSaveWatcher_ReportsName1AfterName()
    {
        using var data = await TestServices.StartAsync();
        var source = data.Blend("name.blend");
        using var self = Process.GetCurrentProcess();
        // The launch record uses this test process's own id and start time, so it describes a
        // process that keeps running for the whole test.
        var launch = new LaunchRecord { FilePath = source, ProcessId = self.Id, ProcessStartUtc = self.StartTime.ToUniversalTime() };
        // Continuations run asynchronously so the test does not resume on the watcher's event
        // thread; TrySetResult ignores any later detection.
        var detected = new TaskCompletionSource<IncrementalSaveDetectedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        data.Runtime.IncrementalSaves.FileDetected += (_, args) => detected.TrySetResult(args);
        var projectId = Guid.NewGuid();
        Assert.True(data.Runtime.IncrementalSaves.Track(projectId, source, launch));

        // other1.blend has another stem and is expected to be ignored, so only name1.blend is
        // reported, with the source as its previous save.
        data.Blend("other1.blend");
        var next = data.Blend("name1.blend");

        var args = await detected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((projectId, source, source, next), (args.ProjectId, args.SourceFilePath, args.PreviousFilePath, args.FilePath));
    }
}
