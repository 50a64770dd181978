/*
 * Builds a project with two files and puts only the first in a manual group. It saves an
 * inspection snapshot with one missing image for each file, then asks ProjectHealth for that
 * group's health. Snapshots are keyed by the fingerprint that FileInspections makes from each
 * path, so the group evaluation finds them without further setup.
 */
using BlendDock.Core.Inspection;

namespace BlendDock.Tests.Analysis;

/// <summary>
/// The services the App's inspector joins for group health.
/// </summary>
public sealed class InspectorAnalysisTests
{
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
                Fingerprint = services.Runtime.FileInspections.CreateFingerprint(file.FilePath, BlendFileFixture.Scanner),
                Dependencies = [new BlendFileDependency
                {
                    Kind = BlendFileDependencyKind.Image, Name = "wood", Availability = BlendFileDependencyAvailability.Missing
                }]
            });
        }

        // The non-member also has a saved snapshot with a missing image, so any count above one
        // would show files from outside the group.
        var health = await services.Runtime.ProjectHealth.EvaluateGroupAsync(project, member.ManualGroupId.Value);

        Assert.Equal((1, 1, 1), (health.TotalFiles, health.AnalyzedFiles, health.MissingDependencies));
        Assert.Equal([member.Id], health.IssueFileIds);
    }
}
