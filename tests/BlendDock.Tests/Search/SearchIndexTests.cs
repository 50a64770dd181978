/*
 * Builds one project, Robot, with a group named Shots and four files. The current file is at 4.2.1
 * in Shots, the stale file is at 4.2.0, legacy.blend is at 3.6.5 with nothing cached, and the last
 * file is marked missing. The only scanner is a managed 4.2.1 install whose executable is written
 * as a small file under InstallRoot. Each test saves cache snapshots keyed by fingerprints made
 * from a file and that scanner. It then appends to the stale file so its fingerprint no longer
 * matches. Finally it checks what the project search index and the asset search index derive.
 * TestServices is initialised and disposed through IAsyncLifetime.
 */
using BlendDock.Core.Assets;
using BlendDock.Core.Health;
using BlendDock.Core.Inspection;
using BlendDock.Core.Models;
using BlendDock.Core.Search;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Assets;

namespace BlendDock.Tests.Search;

/// <summary>
/// The runtime's project search index and asset search index, built from a registry whose files
/// have a current, a stale and no saved analysis, one without a matching Blender, and one missing.
/// </summary>
public sealed class SearchIndexTests : IAsyncLifetime
{
    private readonly TestServices data = new();
    private readonly BlenderInstall scanner;
    private readonly ProjectFileGroup shots = new() { Name = "Shots" };
    private readonly ProjectFileEntry current;
    private readonly ProjectFileEntry stale;
    private readonly ProjectRegistryDocument registry;

    public SearchIndexTests()
    {
        // The executable file is created on disk under the install root before the install record
        // points to it.
        var executable = Path.Combine(data.Paths.InstallRoot, "blender-4.2.1", "blender.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
        File.WriteAllText(executable, "blender");
        scanner = new BlenderInstall("4.2.1", new BlenderVersion(4, 2, 1), executable, "abc123", BuildChannel.Lts, CpuArchitecture.X64, IsManaged: true);
        // Only the current file is placed in the Shots group. The others are ungrouped.
        current = Blend("robot.blend", new BlenderVersion(4, 2, 1), shots.Id);
        stale = Blend("robot_old.blend", new BlenderVersion(4, 2, 0));
        var missing = new ProjectFileEntry { FilePath = data.Folder.PathOf("gone.blend"), Status = ProjectFileStatus.FileMissing };
        registry = new ProjectRegistryDocument
        {
            Projects = [new ProjectGroup { Name = "Robot", FileGroups = [shots], Files = [current, stale, Blend("legacy.blend", new BlenderVersion(3, 6, 5)), missing] }]
        };
    }

    [Fact]
    public async Task ProjectSearchIndexCarriesEachFilesSavedAnalysisAndFreshness()
    {
        var (cache, inspections) = (data.Runtime.FileInspectionCache, data.Runtime.FileInspections);
        await cache.SaveAsync(new BlendFileInspectionSnapshot
        {
            Fingerprint = inspections.CreateFingerprint(current.FilePath, scanner),
            RenderEngines = ["CYCLES", "cycles", " "],
            Content = new BlendFileContentSummary { FrameStart = 1, FrameEnd = 250, FramesPerSecond = 24 },
            Dependencies =
            [
                new BlendFileDependency { Kind = BlendFileDependencyKind.Image, Name = "wood.png", Availability = BlendFileDependencyAvailability.Missing },
                new BlendFileDependency { Kind = BlendFileDependencyKind.LinkedLibrary, Name = "", StoredPath = "//lib/rig.blend" }
            ]
        });
        // A snapshot saved before the append below stops matching the changed file, so it is
        // reported as Stale.
        await cache.SaveAsync(new BlendFileInspectionSnapshot { Fingerprint = inspections.CreateFingerprint(stale.FilePath, scanner) });
        File.AppendAllText(stale.FilePath, " saved again");

        // The current file's path is passed as open, which sets IsCurrentlyOpen on its document.
        var documents = await data.Runtime.ProjectSearchIndex.BuildAsync(registry, [scanner], [current.FilePath]);

        // One group document comes first, then one file document per registered file, in registry
        // order.
        Assert.Equal(
            [ProjectSearchDocumentKind.Group, ProjectSearchDocumentKind.File, ProjectSearchDocumentKind.File, ProjectSearchDocumentKind.File, ProjectSearchDocumentKind.File],
            documents.Select(document => document.Kind));
        var robot = documents[1];
        Assert.Equal(
            ("Shots", true, BlendFileInspectionFreshness.Current, FileHealthSeverity.Warning, 1, true, 24.0),
            (robot.GroupName, robot.IsCurrentlyOpen, robot.InspectionFreshness, robot.Health, robot.MissingExternalFileCount, robot.HasTimeline, robot.FramesPerSecond));
        Assert.EndsWith("Missing external files.", robot.HealthText);
        Assert.Equal(["CYCLES"], robot.RenderEngines);
        Assert.Equal(["wood.png", "rig.blend"], robot.ExternalFileNames);
        // The remaining documents are the stale file, legacy.blend and the missing file. Legacy
        // has no matching scanner but is still Healthy. Only the missing file is a Problem.
        Assert.Equal(
            [(BlendFileInspectionFreshness.Stale, FileHealthSeverity.Healthy), (BlendFileInspectionFreshness.NotScanned, FileHealthSeverity.Healthy), (BlendFileInspectionFreshness.NotScanned, FileHealthSeverity.Problem)],
            documents.Skip(2).Select(document => (document.InspectionFreshness, document.Health!.Value)));
        Assert.Equal("File missing", documents[4].StatusText);
    }

    [Fact]
    public async Task AssetSearchIndexStampsCachedAssetsAndCountsEveryFile()
    {
        var (cache, indexer) = (data.Runtime.AssetIndexCache, data.Runtime.AssetIndexService);
        await cache.SaveAsync(new BlendAssetIndexSnapshot
        {
            Fingerprint = indexer.CreateFingerprint(current.FilePath, scanner),
            Assets = [Asset("Robot", BlendAssetKind.Object), Asset("Steel", BlendAssetKind.Material)]
        });
        await cache.SaveAsync(new BlendAssetIndexSnapshot
        {
            Fingerprint = indexer.CreateFingerprint(stale.FilePath, scanner),
            Assets = [Asset("OldRobot", BlendAssetKind.Object)],
            IsTruncated = true
        });
        File.AppendAllText(stale.FilePath, " saved again");

        var index = await data.Runtime.ProjectAssetSearchIndex.BuildAsync(registry, [scanner]);

        // Two files are not indexed: legacy and the missing file. One file is scanner-unavailable.
        // One is truncated, from the stale snapshot's IsTruncated flag.
        Assert.Equal(
            (4, 1, 1, 2, 1, 1, 1),
            (index.RegisteredFileCount, index.CurrentFileCount, index.StaleFileCount, index.NotIndexedFileCount, index.MissingFileCount, index.ScannerUnavailableFileCount, index.TruncatedFileCount));
        // The stale file's cached assets are still listed, marked Stale. An ungrouped file gives
        // an empty GroupName.
        Assert.Equal(
            [("Robot", current.Id, "Shots", BlendAssetIndexFreshness.Current), ("Steel", current.Id, "Shots", BlendAssetIndexFreshness.Current), ("OldRobot", stale.Id, "", BlendAssetIndexFreshness.Stale)],
            index.Assets.Select(asset => (asset.Name, asset.FileId, asset.GroupName, asset.IndexFreshness)));
        Assert.All(index.Assets, asset => Assert.Equal("Robot", asset.ProjectName));
    }

    public Task InitializeAsync() => data.InitializeAsync();

    public Task DisposeAsync() => data.DisposeAsync();

    /// <summary>
    /// Writes the file to disk so fingerprints and missing-file checks see it. The registry entry
    /// carries the version through ResolvedCreatedVersion.
    /// </summary>
    private ProjectFileEntry Blend(string name, BlenderVersion version, Guid? groupId = null)
    {
        var entry = new ProjectFileEntry { FilePath = data.Folder.PathOf(name), ManualGroupId = groupId, ResolvedCreatedVersion = version };
        File.WriteAllText(entry.FilePath, "BLENDER-v402");
        return entry;
    }

    /// <summary>
    /// The key is formed as kind and name joined by a colon.
    /// </summary>
    private static BlendAssetRecord Asset(string name, BlendAssetKind kind) => new() { AssetKey = $"{kind}:{name}", Kind = kind, Name = name };
}
