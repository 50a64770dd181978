/*
 * Tests ProjectEnvironmentService, which turns a registered project into a setup package. The
 * package can be saved and loaded as a .blendock-project file, imported as a new project or into
 * an existing one, written out as a Markdown summary, or packed into a Handoff or GitReady zip.
 * RegisterProjectAsync builds the project Shot with scene.blend and props/chair.blend. The chair
 * is in group Props with remarks, and there is one shared library, Textures, at lib.
 * SaveSnapshotAsync caches an inspection of scene.blend with one wood.png image dependency. Each
 * test chooses its resolved path and availability. The `document` registry is passed to both the
 * service and data.Projects, so their changes land in the same object.
 */
using System.IO.Compression;
using System.Text;
using BlendDock.Core.Inspection;
using BlendDock.Core.Models;
using BlendDock.Core.Studio;
using BlendDock.Infrastructure.Projects;
using BlendDock.Infrastructure.Studio;
using BlendDock.Tests.Infrastructure;

namespace BlendDock.Tests.Studio;

public sealed class ProjectEnvironmentServiceTests : IAsyncLifetime
{
    private readonly TestServices data = new();
    private readonly ProjectRegistryDocument document = new();
    private readonly TestFolder folder;
    private readonly ProjectEnvironmentService service;

    public ProjectEnvironmentServiceTests() => (folder, service) = (data.Folder, data.Runtime.ProjectEnvironments);

    public Task InitializeAsync() => data.InitializeAsync();

    public Task DisposeAsync() => data.DisposeAsync();

    [Fact]
    public async Task ExportThenImportAsNewProjectGivesTheSameSetup()
    {
        var project = await RegisterProjectAsync();
        var setupPath = folder.PathOf("shot.blendock-project");
        await service.SaveAsync(await service.CreateAsync(project), setupPath);

        // The setup goes through a save and a load, so the test covers the file format as well as
        // the package.
        var (copy, result) = await service.ImportAsProjectAsync(document, await service.LoadAsync(setupPath));

        Assert.NotEqual(project.Id, copy.Id);
        // The tuple fields are compared as a whole. Compared with the existing-project import
        // below, one count moves from the second field to the third and the fourth.
        Assert.Equal(new ProjectEnvironmentImportResult(1, 2, 0, 0, 1), result);
        var saved = (await data.Projects.LoadAsync()).Projects.Single(candidate => candidate.Id == copy.Id);
        // Describe leaves out ids, so the copy matches when its paths, group names, remarks and
        // libraries match the original.
        Assert.Equal(Describe(project), Describe(saved));
    }

    [Fact]
    public async Task ImportIntoAnExistingProjectResolvesAgainstItsFolderAndReportsPathsToLocate()
    {
        var project = await RegisterProjectAsync();
        var package = await service.CreateAsync(project);
        // The target project holds only the moved scene.blend. The chair is deleted from Shot, so
        // the import has to add the chair from the package.
        var moved = WriteBlend("Moved", "scene.blend");
        File.Delete(folder.PathOf("Shot", "props", "chair.blend"));
        var target = await data.Projects.AddProjectAsync(document, "Moved");
        await data.Projects.AddFilesAsync(document, target.Id, [moved], []);

        var result = await service.ImportAsync(document, target.Id, package);

        Assert.Equal(new ProjectEnvironmentImportResult(1, 1, 1, 1, 1), result);
        // The chair is the only file the import added.
        var chair = target.Files.Single(file => file.FilePath != moved);
        // The chair's relative path is resolved against the target's folder, Moved, rather than
        // Shot. Nothing is there, so it is added as FileMissing but keeps its remark and group.
        Assert.Equal(folder.PathOf("Moved", "props", "chair.blend"), chair.FilePath);
        Assert.Equal(ProjectFileStatus.FileMissing, chair.Status);
        Assert.Equal(("Approved", "Props"), (chair.Remark, target.FileGroups.Single(group => group.Id == chair.ManualGroupId).Name));
    }

    [Fact]
    public async Task ReportNamesTheFilesAndTheirMissingDependencies()
    {
        var project = await RegisterProjectAsync();
        await SaveSnapshotAsync(folder.PathOf("Shot", "textures", "wood.png"), BlendFileDependencyAvailability.Missing);
        var reportPath = folder.PathOf("summary.md");

        await service.SaveReportAsync(await service.CreateAsync(project), reportPath);

        var report = await File.ReadAllTextAsync(reportPath);
        Assert.Contains("- scene.blend", report);
        // Each file line gives the relative path, the group, the version taken from its 4.2
        // header, and the remark after a colon.
        Assert.Contains("- props/chair.blend, group Props, Blender 4.2.0: Approved", report);
        // Missing dependency lines show the kind, the name and the stored path.
        Assert.Contains("Missing Image wood.png: //textures/wood.png", report);
        Assert.Contains("Missing dependencies: 1;", report);
    }

    /// <summary>
    /// With both include flags set, the package holds the blend file that exists under Project/ and
    /// the available library image under External/. It also has WARNINGS.txt, because the chair is
    /// deleted. Without the flags, only the summary and the setup are packed, and no warning is
    /// raised.
    /// </summary>
    [Theory]
    [InlineData(true, new[] { "BlenDock/PROJECT-SUMMARY.md", "BlenDock/WARNINGS.txt", "BlenDock/project.blendock-project", "External/wood.png", "Project/scene.blend" })]
    [InlineData(false, new[] { "BlenDock/PROJECT-SUMMARY.md", "BlenDock/project.blendock-project" })]
    public async Task HandoffZipHoldsTheFilesAskedForAndWarnsAboutMissingOnes(bool include, string[] expected)
    {
        var project = await RegisterProjectAsync();
        await SaveSnapshotAsync(WriteBlend("lib", "wood.png"), BlendFileDependencyAvailability.Available);
        File.Delete(folder.PathOf("Shot", "props", "chair.blend"));
        var zipPath = folder.PathOf("handoff.zip");

        var result = await service.CreatePackageAsync(
            await service.CreateAsync(project), zipPath, ProjectPackageKind.Handoff, include, include);

        using var zip = ZipFile.OpenRead(zipPath);
        // Sorting by ordinal order makes the check independent of the order entries were written.
        Assert.Equal(expected, zip.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
        Assert.Equal(include ? 1 : 0, result.Warnings.Count);
        if (include) Assert.Contains("chair.blend was not found", ReadEntry(zip, "BlenDock/WARNINGS.txt"));
    }

    [Fact]
    public async Task GitReadyZipHoldsRepositoryFilesAndWarnsAboutPathsOutsideTheProject()
    {
        var project = await RegisterProjectAsync();
        await SaveSnapshotAsync(WriteBlend("lib", "wood.png"), BlendFileDependencyAvailability.Available);
        var zipPath = folder.PathOf("git.zip");

        // The GitReady package holds no blend files even though scene.blend exists. It warns
        // because the image resolves under lib, outside the Shot folder.
        await service.CreatePackageAsync(await service.CreateAsync(project), zipPath, ProjectPackageKind.GitReady, false, false);

        using var zip = ZipFile.OpenRead(zipPath);
        Assert.Equal(
            [".gitattributes", ".gitignore", "BlenDock/WARNINGS.txt", "BlenDock/project.blendock-project", "README.md"],
            zip.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
        Assert.Contains("*.blend filter=lfs diff=lfs merge=lfs -text", ReadEntry(zip, ".gitattributes"));
        Assert.Contains("# Shot: project summary", ReadEntry(zip, "README.md"));
        Assert.Contains("Image wood.png used by scene.blend is outside the project folder", ReadEntry(zip, "BlenDock/WARNINGS.txt"));
    }

    [Theory]
    [InlineData("{\"schemaVersion\": 1, \"providerId\": \"classic\", \"proj")]
    [InlineData("null")]
    public async Task DamagedSetupFileIsRefusedWithAMessage(string content)
    {
        var setupPath = folder.PathOf("damaged.blendock-project");
        await File.WriteAllTextAsync(setupPath, content);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => service.LoadAsync(setupPath));

        Assert.StartsWith("damaged.blendock-project is damaged or is not a BlenDock project setup", error.Message);
    }

    /// <summary>
    /// Shot/scene.blend and Shot/props/chair.blend, the chair in group Props with remarks, and
    /// one shared library.
    /// </summary>
    private async Task<ProjectGroup> RegisterProjectAsync()
    {
        var project = await data.Projects.AddProjectAsync(document, "Shot");
        var files = await data.Projects.AddFilesAsync(
            document, project.Id, [WriteBlend("Shot", "scene.blend"), WriteBlend("Shot", "props", "chair.blend")], []);
        var group = await data.Projects.CreateFileGroupAsync(document, project.Id, "Props", [files[1].Id]);
        await data.Projects.UpdateFileGroupRemarkAsync(document, project.Id, group.Id, "Final props");
        // The remark is set on the returned entry directly rather than through the registry
        // service.
        files[1].Remark = "Approved";
        await data.Projects.SetSharedLibraryAsync(document, project.Id, null, "Textures", folder.PathOf("lib"));
        return project;
    }

    /// <summary>A small 4.2 .blend file at the path given.</summary>
    private string WriteBlend(params string[] parts) => BlendFileWriter.Write(folder.PathOf(parts), 402);

    /// <summary>
    /// The fingerprint names scene.blend with a fixed scanner path and version, so the cached
    /// dependency list belongs to scene.blend.
    /// </summary>
    private Task SaveSnapshotAsync(string dependencyPath, BlendFileDependencyAvailability availability) => data.Runtime.FileInspectionCache.SaveAsync(new BlendFileInspectionSnapshot
    {
        Fingerprint = new BlendFileInspectionFingerprint
        {
            FilePath = folder.PathOf("Shot", "scene.blend"), ScannerExecutablePath = "/usr/bin/blender", ScannerVersion = "3.4.1"
        },
        Dependencies =
        [
            new BlendFileDependency
            {
                Kind = BlendFileDependencyKind.Image, Name = "wood.png", StoredPath = "//textures/wood.png",
                ResolvedPath = dependencyPath, Availability = availability
            }
        ]
    });

    /// <summary>
    /// Builds one sorted line per file, group and library. Order and ids do not affect the
    /// comparison.
    /// </summary>
    private static string Describe(ProjectGroup project) => string.Join("\n",
        project.Files.Select(file => $"{file.FilePath}|{project.FileGroups.FirstOrDefault(group => group.Id == file.ManualGroupId)?.Name}|{file.Remark}")
            .Concat(project.FileGroups.Select(group => $"group {group.Name}|{group.Remark}"))
            .Concat(project.SharedLibraries.Select(library => $"library {library.Name}"))
            .Order(StringComparer.Ordinal));

    private static string ReadEntry(ZipArchive zip, string name)
    {
        using var reader = new StreamReader(zip.GetEntry(name)!.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
