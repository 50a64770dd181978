using BlendDock.Core.Inspection;
using BlendDock.Infrastructure.BlendFiles;

namespace BlendDock.Tests.Analysis;

[Collection(BlenderCollection.Name)]
public sealed class FileAnalysisTests(BlendFileFixture blend)
{
    [Fact]
    public async Task AnalysisReportsContentsAndMissingLinksAndIsCurrentUntilTheFileChanges()
    {
        using var data = await TestServices.StartAsync();
        var (service, cache) = (data.Runtime.FileInspections, data.Runtime.FileInspectionCache);
        var path = blend.CopyScene(data.Folder.Root, "scene.blend");

        var snapshot = await service.InspectAsync(path, BlendFileFixture.Scanner);
        await cache.SaveAsync(snapshot);

        Assert.Equal(("Scene", 4), (snapshot.Content.ActiveSceneName, snapshot.Content.ObjectCount));
        Assert.Contains(snapshot.Dependencies, dependency => dependency is
            { Kind: BlendFileDependencyKind.LinkedLibrary, Availability: BlendFileDependencyAvailability.Missing }
            && dependency.ResolvedPath == data.Folder.PathOf("rocks.blend"));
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
        using var data = await TestServices.StartAsync();
        var path = data.Folder.PathOf("notes.blend");
        await File.WriteAllTextAsync(path, "not a blend file");

        var error = await Assert.ThrowsAsync<BlenderInspectionException>(
            () => data.Runtime.FileInspections.InspectAsync(path, BlendFileFixture.Scanner));
        Assert.Contains("not supported", error.Message);
    }
}
