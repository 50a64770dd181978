/*
 * Indexes a three-file project end to end with the real scanner Blender. The first run is
 * cancelled once a file reports Indexed. A second, uncancelled run is then checked against the
 * expected result and progress order. Finally the project asset search is built, to show that
 * records from both remaining files are found by text.
 */
using BlendDock.Core.Assets;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Assets;

namespace BlendDock.Tests.Analysis;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so the scanner Blender is not driven by two
/// tests at once.
/// </summary>
[Collection(BlenderCollection.Name)]
public sealed class AssetIndexingTests(BlendFileFixture blend)
{
    [Fact]
    public async Task IndexingAProjectCountsEachFileKeepsWorkDoneBeforeACancelAndFeedsAssetSearch()
    {
        using var data = await TestServices.StartAsync();
        var (projects, indexing) = (data.Projects, data.Runtime.ProjectAssetIndexing);
        BlenderInstall[] installs = [BlendFileFixture.Scanner];
        var document = await projects.LoadAsync();
        var project = await projects.AddProjectAsync(document, "Depot");
        foreach (var name in new[] { "first.blend", "second.blend", "gone.blend" })
        {
            await projects.AddFileAsync(document, project.Id, blend.CopyScene(data.Folder.Root, name), installs);
        }
        // gone.blend is added while it exists and deleted afterwards, so indexing meets it as a
        // missing file.
        File.Delete(data.Folder.PathOf("gone.blend"));

        using var cancellation = new CancellationTokenSource();
        // The first run is cancelled as soon as any file reports Indexed, so it ends with at least
        // one file indexed.
        var cancelled = new Reports(report =>
        {
            if (report.State == ProjectAssetIndexingFileState.Indexed) cancellation.Cancel();
        });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => indexing.IndexAsync(document, installs, project.Id, cancelled, cancellation.Token));
        var reports = new Reports(_ => { });
        // No token this time, so the run finishes. Reports keeps every progress report in order.
        var result = await indexing.IndexAsync(document, installs, project.Id, reports);

        Assert.Equal(new ProjectAssetIndexingResult(3, 1, 1, 1, 0, 0), result);
        // The run opens with Started at zero completed files and closes with Missing at three, so
        // the deleted file is reported last.
        Assert.Equal((ProjectAssetIndexingFileState.Started, 0), (reports[0].State, reports[0].CompletedFiles));
        Assert.Equal((ProjectAssetIndexingFileState.Missing, 3), (reports[^1].State, reports[^1].CompletedFiles));
        var catalogue = await data.Runtime.ProjectAssetSearchIndex.BuildAsync(document, installs);
        // Subset lets the search return more matches than the four listed, which span kinds and
        // both remaining files.
        var found = BlendAssetSearchEvaluator.Search(catalogue.Assets, new BlendAssetSearchQuery { Text = "crate" })
            .Select(match => (match.Asset.Kind, match.Asset.Name, match.Asset.FileName))
            .ToHashSet();
        Assert.Subset(found, new HashSet<(BlendAssetKind, string, string)>
        {
            (BlendAssetKind.Object, "Crate", "first.blend"),
            (BlendAssetKind.Mesh, "CrateMesh", "second.blend"),
            (BlendAssetKind.Material, "CrateMetal", "first.blend"),
            (BlendAssetKind.Image, "crate_albedo", "second.blend")
        });
    }

    /// <summary>Records every report as it is made, so a test can act between files.</summary>
    private sealed class Reports(Action<ProjectAssetIndexingProgress> onReport)
        : List<ProjectAssetIndexingProgress>, IProgress<ProjectAssetIndexingProgress>
    {
        /// <summary>
        /// The report is stored before the callback runs, so it is recorded even when the callback
        /// cancels.
        /// </summary>
        public void Report(ProjectAssetIndexingProgress value)
        {
            Add(value);
            onReport(value);
        }
    }
}
