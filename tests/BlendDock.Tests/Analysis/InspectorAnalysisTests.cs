using BlendDock.Core.Inspection;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.BlendFiles;

namespace BlendDock.Tests.Analysis;

/// <summary>
/// The services the App's inspector joins for group health and for a file whose matching Blender
/// is not installed.
/// </summary>
public sealed class InspectorAnalysisTests
{
    private readonly BlendFileInspectionService inspections = new();

    /// <summary>A Blender the inspector stands in for when the file's version is not installed.</summary>
    private static BlenderInstall NotInstalled(TestFolder folder) => new(
        "placeholder:9.9.0", BlenderVersion.Parse("9.9.0"), folder.PathOf("Blender 9.9.0", "blender.exe"),
        "", BuildChannel.Stable, CpuArchitecture.Unknown, false);

    [Fact]
    public async Task GroupHealthCountsOnlyItsMembersSavedAnalyses()
    {
        using var services = await TestServices.StartAsync();
        var (_, project) = await services.ProjectWithFilesAsync("hero.blend", "set.blend");
        var cache = services.Runtime.FileInspectionCache;
        var member = project.Files[0];
        member.ManualGroupId = Guid.NewGuid();
        foreach (var file in project.Files)
        {
            await cache.SaveAsync(new BlendFileInspectionSnapshot
            {
                Fingerprint = inspections.CreateFingerprint(file.FilePath, NotInstalled(services.Folder)),
                Dependencies = [new BlendFileDependency
                {
                    Kind = BlendFileDependencyKind.Image, Name = "wood", Availability = BlendFileDependencyAvailability.Missing
                }]
            });
        }

        var health = await services.Runtime.ProjectHealth.EvaluateGroupAsync(project, member.ManualGroupId.Value);

        Assert.Equal((1, 1, 1), (health.TotalFiles, health.AnalyzedFiles, health.MissingDependencies));
        Assert.Equal([member.Id], health.IssueFileIds);
    }

    [Fact]
    public async Task ABlenderThatIsNotInstalledLeavesTheSavedAnalysisStaleAndCannotRun()
    {
        using var folder = new TestFolder();
        var path = folder.PathOf("scene.blend");
        await File.WriteAllTextAsync(path, "scene");
        var cache = new BlendFileInspectionCache(folder.PathOf("Inspections"));
        await cache.SaveAsync(new BlendFileInspectionSnapshot { Fingerprint = inspections.CreateFingerprint(path, BlendFileFixture.Scanner) });

        var saved = await cache.LoadAsync(path, inspections.CreateFingerprint(path, NotInstalled(folder)));
        var error = await Assert.ThrowsAsync<BlenderInspectionException>(() => inspections.InspectAsync(path, NotInstalled(folder)));

        Assert.Equal(BlendFileInspectionFreshness.Stale, saved.Freshness);
        Assert.Contains("Blender 9.9.0 could not be started", error.Message);
    }
}
