using BlendDock.Core.Inspection;
using BlendDock.Infrastructure.BlendFiles;

namespace BlendDock.Tests.Analysis;

[Collection(BlenderCollection.Name)]
public sealed class FileAnalysisTests(BlendFileFixture blend)
{
    private readonly BlendFileInspectionService service = new();

    [Fact]
    public async Task AnalysisReportsContentsAndMissingLinksAndIsCurrentUntilTheFileChanges()
    {
        using var folder = new TestFolder();
        var path = blend.CopyScene(folder.Root, "scene.blend");
        var cache = new BlendFileInspectionCache(folder.PathOf("Inspections"));

        var snapshot = await service.InspectAsync(path, BlendFileFixture.Scanner);
        await cache.SaveAsync(snapshot);

        Assert.Equal(("Scene", 4), (snapshot.Content.ActiveSceneName, snapshot.Content.ObjectCount));
        Assert.Contains(snapshot.Dependencies, dependency => dependency is
            { Kind: BlendFileDependencyKind.LinkedLibrary, Availability: BlendFileDependencyAvailability.Missing }
            && dependency.ResolvedPath == folder.PathOf("rocks.blend"));
        Assert.Contains(snapshot.Dependencies, dependency => dependency is
            { Kind: BlendFileDependencyKind.Image, Name: "crate_albedo", Availability: BlendFileDependencyAvailability.Missing });
        var current = await cache.LoadAsync(path, service.CreateFingerprint(path, BlendFileFixture.Scanner));
        Assert.Equal(BlendFileInspectionFreshness.Current, current.Freshness);
        Assert.Equal(snapshot.Dependencies, current.Snapshot!.Dependencies);

        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        var stale = await cache.LoadAsync(path, service.CreateFingerprint(path, BlendFileFixture.Scanner));
        Assert.Equal(BlendFileInspectionFreshness.Stale, stale.Freshness);
    }

    [Fact]
    public async Task AnalysisOfAFileBlenderCannotOpenFails()
    {
        using var folder = new TestFolder();
        var path = folder.PathOf("notes.blend");
        await File.WriteAllTextAsync(path, "not a blend file");

        var error = await Assert.ThrowsAsync<BlenderInspectionException>(
            () => service.InspectAsync(path, BlendFileFixture.Scanner));
        Assert.Contains("not supported", error.Message);
    }
}
