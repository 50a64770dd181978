/*
 * Runs file inspection against the real scanner Blender and checks both what it reports and how
 * the inspection cache judges freshness. The first test inspects a copied scene and saves the
 * snapshot. It then reloads the snapshot with a fresh fingerprint, before and after moving the
 * file's write time. The second test gives a file that is not a .blend to a working scanner and to
 * one whose executable does not exist, and checks each failure message.
 */
using BlendDock.Core.Inspection;
using BlendDock.Core.Versioning;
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
        // A fingerprint made now matches the saved one, so the cache reports Current and returns
        // the saved dependencies.
        var current = await cache.LoadAsync(path, service.CreateFingerprint(path, BlendFileFixture.Scanner));
        Assert.Equal(BlendFileInspectionFreshness.Current, current.Freshness);
        Assert.Equal(snapshot.Dependencies, current.Snapshot!.Dependencies);

        // Only the write time changes, not the bytes, and that alone makes the cache report Stale.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        var stale = await cache.LoadAsync(path, service.CreateFingerprint(path, BlendFileFixture.Scanner));
        Assert.Equal(BlendFileInspectionFreshness.Stale, stale.Freshness);
    }

    /// <summary>
    /// A file Blender cannot open, and a scanner that is not installed, such as the one the inspector
    /// stands in for a file whose version is missing.
    /// </summary>
    [Theory]
    [InlineData(true, "not supported")]
    [InlineData(false, "Blender 9.9.0 could not be started")]
    public async Task AnalysisFailsWhenBlenderCannotOpenTheFileOrCannotRun(bool installed, string message)
    {
        using var data = await TestServices.StartAsync();
        var path = data.Folder.PathOf("notes.blend");
        await File.WriteAllTextAsync(path, "not a blend file");
        // The with expression copies the fixture scanner and changes only its version and
        // executable path. The path points into the test folder, where no executable is ever
        // created.
        var scanner = installed ? BlendFileFixture.Scanner : BlendFileFixture.Scanner with
        {
            Version = BlenderVersion.Parse("9.9.0"), ExecutablePath = data.Folder.PathOf("Blender 9.9.0", "blender.exe")
        };

        var error = await Assert.ThrowsAsync<BlenderInspectionException>(
            () => data.Runtime.FileInspections.InspectAsync(path, scanner));
        Assert.Contains(message, error.Message);
    }
}
