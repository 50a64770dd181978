/*
 * Exercises the project register service through TestServices. Each test starts the services over
 * a temporary work folder, loads the document, calls one or more mutating methods and reloads from
 * disk to check what was saved. The same in-memory document is passed to every call, and its
 * projects and files change in place, so assertions can check either the live objects or the
 * reloaded copy. Further cases cover file status against installed Blenders and known releases,
 * groups, manual history families, the project limit per edition, and recovery from a damaged
 * projects file.
 */
using BlendDock.Core.Licensing;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Projects;

namespace BlendDock.Tests.Infrastructure;

public sealed class ProjectRegistryServiceTests
{
    /// <summary>
    /// With this empty list a readable file gets the status VersionFamilyMissing, as the relink
    /// test expects.
    /// </summary>
    private static readonly BlenderInstall[] NoInstalls = [];

    [Fact]
    public async Task AddBlankProject_IsSavedWithCleanedNameAndInitials()
    {
        using var data = await TestServices.StartAsync();
        var document = await data.Projects.LoadAsync();

        // The name and initials are trimmed and the initials upper-cased. A blank project has no
        // folder until files are added.
        var project = await data.Projects.AddProjectAsync(document, "  Blank  ", " ab ");

        var saved = Assert.Single((await data.ReloadProjectsAsync()).Projects);
        Assert.Equal((project.Id, "Blank", "AB", ""), (saved.Id, saved.Name, saved.CustomInitials, saved.FolderPath));
        // Three-letter initials and a blank name are both refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => data.Projects.AddProjectAsync(document, "Other", "abc"));
        await Assert.ThrowsAsync<ArgumentException>(() => data.Projects.AddProjectAsync(document, "   "));
    }

    [Fact]
    public async Task ImportFolder_ReadsEveryBlendFileAndGroupsNumberedSaves()
    {
        using var data = await TestServices.StartAsync();
        data.Blend("b.blend");
        data.Blend("sub/a.blend");
        data.Blend("shot.blend");
        // version: 304 gives one file a different format version, which is checked below.
        data.Blend("shot1.blend", version: 304);
        File.WriteAllText(data.Folder.PathOf("work", "notes.txt"), "");
        Directory.CreateDirectory(data.Folder.PathOf("empty"));
        var document = await data.Projects.LoadAsync();

        var project = await data.Projects.ImportFolderAsync(document, "Work", data.Folder.PathOf("work"), NoInstalls);

        // Files directly in the folder come before the one in sub; notes.txt and the empty folder
        // are skipped.
        Assert.Equal(["b.blend", "shot.blend", "shot1.blend", "a.blend"], project.Files.Select(file => file.Name));
        Assert.Equal([405, 405, 304, 405], project.Files.Select(file => file.Metadata!.FormatVersionCode));
        // shot and shot1 form the only incremental series, named after their stem. Each member
        // records that group as its ManualGroupId.
        var series = Assert.Single(project.FileGroups);
        Assert.Equal(("shot", true), (series.Name, series.IsIncrementalGroup));
        Assert.Equal([null, series.Id, series.Id, null], project.Files.Select(file => file.ManualGroupId));
        Assert.Equal(project.Id, Assert.Single((await data.ReloadProjectsAsync()).Projects).Id);
        // A folder with no .blend files is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            data.Projects.ImportFolderAsync(document, "Empty", data.Folder.PathOf("empty"), NoInstalls));
    }

    /// <summary>
    /// In the rows, no install gives VersionFamilyMissing, and a 4.5 install with another build
    /// hash gives ExactPatchUnknown when no release knows the file's hash. An install with the
    /// file's hash gives Ready. A known 4.5.1 release with that hash but no such install gives
    /// ExactVersionMissing.
    /// </summary>
    [Theory]
    [InlineData(null, false, ProjectFileStatus.VersionFamilyMissing)]
    [InlineData("0000000", false, ProjectFileStatus.ExactPatchUnknown)]
    [InlineData(BlendFileWriter.BuildHash, false, ProjectFileStatus.Ready)]
    [InlineData("0000000", true, ProjectFileStatus.ExactVersionMissing)]
    public async Task AddFile_StatusFollowsTheInstalledBlenders(string? installedHash, bool releaseKnowsHash, ProjectFileStatus expected)
    {
        using var data = await TestServices.StartAsync();
        var (document, project) = await data.ProjectWithFilesAsync();
        BlenderInstall[] installs = installedHash is null ? [] :
            [new("4.5.2", new BlenderVersion(4, 5, 2), "/opt/blender/blender", installedHash, BuildChannel.Stable, CpuArchitecture.X64, false)];
        ReleaseArtifact[] releases = releaseKnowsHash
            ? [new(new BlenderVersion(4, 5, 1), BuildChannel.Stable, CpuArchitecture.X64, PackageKind.Zip,
                new Uri("https://download.blender.org/b.zip"), new Uri("https://download.blender.org/b.sha256"), BlendFileWriter.BuildHash)]
            : [];

        var entry = await data.Projects.AddFileAsync(document, project.Id, data.Blend("scene.blend"), installs, releases);

        Assert.Equal(expected, entry.Status);
    }

    [Fact]
    public async Task AddFiles_AddsEachPathOnceAndMarksMissingAndUnreadableFiles()
    {
        using var data = await TestServices.StartAsync();
        var (document, project) = await data.ProjectWithFilesAsync();
        var scene = data.Blend("scene.blend");
        var broken = data.Folder.PathOf("work", "broken.blend");
        File.WriteAllText(broken, "not a Blender file");

        var first = await data.Projects.AddFileAsync(document, project.Id, scene, NoInstalls);
        // The batch repeats scene, which is already present, and lists broken twice. Only new
        // paths are added, each once, and a path that does not exist is still registered, as
        // FileMissing.
        var added = await data.Projects.AddFilesAsync(document, project.Id, [scene, broken, broken, data.Folder.PathOf("work", "gone.blend")], NoInstalls);

        Assert.Equal([ProjectFileStatus.UnreadableFile, ProjectFileStatus.FileMissing], added.Select(file => file.Status));
        // Adding a registered path again returns the existing entry rather than a new one.
        Assert.Same(first, await data.Projects.AddFileAsync(document, project.Id, scene, NoInstalls));
        // The project's folder is taken from its first file.
        Assert.Equal((3, data.Folder.PathOf("work")), (project.Files.Count, project.FolderPath));
        // A batch that holds a non-.blend path is refused as a whole: new.blend is not added
        // either, as the reload confirms.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            data.Projects.AddFilesAsync(document, project.Id, [data.Blend("new.blend"), "notes.txt"], NoInstalls));
        Assert.Equal(3, (await data.ReloadProjectsAsync()).Projects[0].Files.Count);
    }

    [Fact]
    public async Task FileGroups_CreateRenameMoveAndRemove()
    {
        using var data = await TestServices.StartAsync();
        var (document, project) = await data.ProjectWithFilesAsync("a.blend", "b.blend", "shot1.blend", "shot2.blend");
        // shot1 and shot2 already form the automatic series, so it is the project's single group.
        var (a, b, series) = (project.Files[0], project.Files[1], project.FileGroups.Single());

        var group = await data.Projects.CreateFileGroupAsync(document, project.Id, "Props", [a.Id]);
        // Group names clash regardless of case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => data.Projects.CreateFileGroupAsync(document, project.Id, "props"));
        await data.Projects.RenameFileGroupAsync(document, project.Id, group.Id, "Layout");
        await data.Projects.MoveFilesToGroupAsync(document, project.Id, [b.Id], group.Id);
        // An automatic group only takes files of its own series.
        await Assert.ThrowsAsync<InvalidOperationException>(() => data.Projects.MoveFilesToGroupAsync(document, project.Id, [a.Id], series.Id));

        var saved = (await data.ReloadProjectsAsync()).Projects[0];
        // The series stays first and the new group follows it; a and b both ended up in the
        // renamed group.
        Assert.Equal(["shot", "Layout"], saved.FileGroups.Select(candidate => candidate.Name));
        Assert.Equal([group.Id, group.Id, series.Id, series.Id], saved.Files.Select(file => file.ManualGroupId));

        await data.Projects.RemoveFileGroupAsync(document, project.Id, group.Id);
        // Removing the series group marks its files excluded, so it is not rebuilt at once.
        await data.Projects.RemoveFileGroupAsync(document, project.Id, series.Id);
        Assert.Empty(project.FileGroups);
        Assert.All(project.Files, file => Assert.Null(file.ManualGroupId));
        // Only the series' files are marked excluded; removing a manual group just ungroups its
        // files.
        Assert.Equal([false, false, true, true], project.Files.Select(file => file.IsIncrementalGroupingExcluded));
    }

    [Fact]
    public async Task MoveFilesToProject_TheyArriveUngroupedAndLeaveTheSource()
    {
        using var data = await TestServices.StartAsync();
        var (document, source) = await data.ProjectWithFilesAsync("a.blend", "b.blend");
        var a = source.Files[0];
        await data.Projects.CreateFileGroupAsync(document, source.Id, "Props", [a.Id]);
        var target = await data.Projects.AddProjectAsync(document, "Target");

        // Moving returns the same entry objects, which are now held by the target project.
        var moved = await data.Projects.MoveFilesToProjectAsync(document, source.Id, target.Id, [a.Id]);

        Assert.Same(a, Assert.Single(moved));
        Assert.Equal(["b.blend"], source.Files.Select(file => file.Name));
        Assert.Equal((a.Id, data.Folder.PathOf("work")), (Assert.Single(target.Files).Id, target.FolderPath));
        // The group belonged to the source project, so it is cleared on arrival. The target's
        // folder is taken from the moved file.
        Assert.Null(a.ManualGroupId);
        // A second move finds no such file in the source and throws KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => data.Projects.MoveFilesToProjectAsync(document, source.Id, target.Id, [a.Id]));
        Assert.Equal(a.Id, (await data.ReloadProjectsAsync()).Projects[1].Files.Single().Id);
    }

    [Fact]
    public async Task RenameAndRelinkFile_FollowTheFileOnDisk()
    {
        using var data = await TestServices.StartAsync();
        var (document, project) = await data.ProjectWithFilesAsync("draft.blend", "taken.blend");
        var file = project.Files[0];

        // Renaming takes a bare name: the .blend extension is kept and the file is moved on disk.
        await data.Projects.RenameFileAsync(document, project.Id, file.Id, "hero");
        // A name already used in the folder is refused with IOException, and the file keeps the
        // name it had.
        await Assert.ThrowsAsync<IOException>(() => data.Projects.RenameFileAsync(document, project.Id, file.Id, "taken"));
        var hero = data.Folder.PathOf("work", "hero.blend");
        Assert.Equal(hero, file.FilePath);
        Assert.False(File.Exists(data.Folder.PathOf("work", "draft.blend")));

        var moved = data.Folder.PathOf("elsewhere.blend");
        File.Move(hero, moved);
        // Refresh sees that the file is gone and marks it FileMissing, keeping the entry so that
        // it can be relinked.
        await data.Projects.RefreshFileAsync(document, project.Id, file.Id, NoInstalls);
        Assert.Equal(ProjectFileStatus.FileMissing, file.Status);
        await data.Projects.RelinkFileAsync(document, project.Id, file.Id, moved, NoInstalls);
        // Relinking to a path that another entry already holds is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            data.Projects.RelinkFileAsync(document, project.Id, file.Id, project.Files[1].FilePath, NoInstalls));

        var saved = (await data.ReloadProjectsAsync()).Projects[0].Files[0];
        // With no installs, the relinked file has no matching Blender, hence VersionFamilyMissing.
        Assert.Equal((moved, ProjectFileStatus.VersionFamilyMissing), (saved.FilePath, saved.Status));
    }

    [Fact]
    public async Task RemoveFileAndProject_LeaveTheFilesOnDisk()
    {
        using var data = await TestServices.StartAsync();
        var (document, project) = await data.ProjectWithFilesAsync("a.blend", "b.blend");
        var a = project.Files[0];

        await data.Projects.RemoveFileAsync(document, project.Id, a.Id);
        Assert.Equal(["b.blend"], (await data.ReloadProjectsAsync()).Projects[0].Files.Select(file => file.Name));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => data.Projects.RemoveFileAsync(document, project.Id, a.Id));

        await data.Projects.RemoveProjectAsync(document, project.Id);
        Assert.Empty((await data.ReloadProjectsAsync()).Projects);
        // Removing entries and projects only changes the register; the .blend files stay on disk.
        Assert.True(File.Exists(a.FilePath));
    }

    [Fact]
    public async Task PreferredVersion_IsSavedAndCleared()
    {
        using var data = await TestServices.StartAsync();
        var (document, project) = await data.ProjectWithFilesAsync();

        await data.Projects.SetPreferredBlenderVersionAsync(document, project.Id, new BlenderVersion(4, 2, 3));
        Assert.Equal(new BlenderVersion(4, 2, 3), (await data.ReloadProjectsAsync()).Projects[0].PreferredBlenderVersion);

        // Passing null clears the stored preference.
        await data.Projects.SetPreferredBlenderVersionAsync(document, project.Id, null);
        Assert.Null((await data.ReloadProjectsAsync()).Projects[0].PreferredBlenderVersion);
    }

    [Fact]
    public async Task LinkAndUnlinkHistory_FormAndDissolveAManualFamily()
    {
        using var data = await TestServices.StartAsync();
        var (document, project) = await data.ProjectWithFilesAsync("draft.blend", "final.blend", "shot1.blend", "shot2.blend");
        var (draft, final, shot1) = (project.Files[0], project.Files[1], project.Files[2]);

        // Two unnumbered files are linked into one manual family, which gets the name "Linked
        // saves".
        await data.Projects.LinkFileHistoryAsync(document, project.Id, draft.Id, final.Id);
        var history = data.Runtime.FileHistory.Build(project, draft.Id);
        Assert.Equal(("Linked saves", 2), (history!.FamilyName, history.Entries.Count));
        Assert.NotNull((await data.ReloadProjectsAsync()).Projects[0].Files[1].ManualHistoryFamilyId);
        // Numbered saves already have an automatic history.
        await Assert.ThrowsAsync<InvalidOperationException>(() => data.Projects.LinkFileHistoryAsync(document, project.Id, draft.Id, shot1.Id));

        await data.Projects.UnlinkFileHistoryAsync(document, project.Id, final.Id);
        // A family left with one file is dissolved.
        Assert.Null(draft.ManualHistoryFamilyId);
        Assert.Null(data.Runtime.FileHistory.Build(project, draft.Id));
        // draft now belongs to no family, so unlinking it fails.
        await Assert.ThrowsAsync<InvalidOperationException>(() => data.Projects.UnlinkFileHistoryAsync(document, project.Id, draft.Id));
    }

    [Fact]
    public async Task BasicPlan_RefusesAFourthProject_ATrialDoesNot()
    {
        // These services, whose trial started 15 days back, apply the basic project limit; the
        // default services below do not.
        using var basic = await TestServices.StartAsync(trialStartedDaysAgo: 15);
        using var trial = await TestServices.StartAsync();
        var (document, trialDocument) = (await basic.Projects.LoadAsync(), await trial.Projects.LoadAsync());
        foreach (var name in new[] { "One", "Two", "Three" })
        {
            await basic.Projects.AddProjectAsync(document, name);
            await trial.Projects.AddProjectAsync(trialDocument, name);
        }

        // The third project was still accepted, so refusal comes at the fourth, and the exception
        // reports EditionRules.BasicProjectLimit.
        var refused = await Assert.ThrowsAsync<ProjectLimitReachedException>(() => basic.Projects.AddProjectAsync(document, "Four"));
        Assert.Equal(EditionRules.BasicProjectLimit, refused.Limit);
        // The limit is checked before the folder is looked at.
        await Assert.ThrowsAsync<ProjectLimitReachedException>(() =>
            basic.Projects.ImportFolderAsync(document, "Four", basic.Folder.PathOf("absent"), NoInstalls));
        // The refused attempts saved nothing.
        Assert.Equal(3, (await basic.ReloadProjectsAsync()).Projects.Count);

        await trial.Projects.AddProjectAsync(trialDocument, "Four");
        // The trial's fourth project goes into the same document that was passed in.
        Assert.Equal(4, trialDocument.Projects.Count);
    }

    [Fact]
    public async Task DamagedProjectsJson_FallsBackToTheBackupThenToAnEmptyRegister()
    {
        using var data = await TestServices.StartAsync();
        var document = await data.Projects.LoadAsync();
        await data.Projects.AddProjectAsync(document, "First");
        await data.Projects.AddProjectAsync(document, "Second");

        // A truncated file makes the load fall back to the .bak. That copy holds the document as
        // it was before the latest save, so only "First" comes back.
        File.WriteAllText(data.Paths.ProjectsFile, "{ \"Projects\": [");
        Assert.Equal(["First"], (await data.ReloadProjectsAsync()).Projects.Select(project => project.Name));

        File.WriteAllText(data.Paths.ProjectsFile, "{ damaged");
        File.WriteAllText(data.Paths.ProjectsFile + ".bak", "[");
        // With both files unreadable, freshly opened services start an empty register and keep the
        // damaged text at DamagedCopyPath.
        var fresh = (await data.ReopenAsync()).Projects;
        Assert.Empty((await fresh.LoadAsync()).Projects);
        Assert.Equal("{ damaged", File.ReadAllText(fresh.DamagedCopyPath));

        // A newer schema is refused rather than treated as damage.
        File.WriteAllText(data.Paths.ProjectsFile, "{ \"SchemaVersion\": 10 }");
        await Assert.ThrowsAsync<InvalidDataException>(() => data.ReloadProjectsAsync());
    }
}
