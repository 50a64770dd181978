using System.Text;
using System.Text.RegularExpressions;
using BlendDock.Core.Tutorials;
using BlendDock.Tests.Blender;

namespace BlendDock.Tests.Core;

public class TutorialTests
{
    [Fact]
    public void Default_catalog_has_one_first_run_tour_and_every_tutorial_the_app_starts()
    {
        var tutorials = TutorialCatalog.LoadDefault();

        Assert.Equal("getting-started", Assert.Single(tutorials, tutorial => tutorial.IsFirstRun).Id);
        Assert.Subset(tutorials.Select(tutorial => tutorial.Id).ToHashSet(),
            new HashSet<string> { "projects-basics", "installs-basics", "downloads-basics", "favorites-basics", "search-basics", "blender-detection" });
    }

    [Fact]
    public void Every_step_spotlights_an_element_the_window_tags_and_runs_actions_the_app_registers()
    {
        var app = Path.Combine(BlenderHost.RepoRoot, "BlendDock.App", "src");
        var tagged = Matches(Path.Combine(app, "MainWindow.xaml"), "TutorialTarget\\.Id=\"([^\"]+)\"");
        var registered = Matches(Path.Combine(app, "MainWindow.PlansAndTutorials.cs"), "tutorialActions\\.Register\\(\"([^\"]+)\"");
        var tutorials = TutorialCatalog.LoadDefault();

        Assert.All(tutorials.SelectMany(tutorial => tutorial.Steps), step => Assert.Contains(step.TargetId!, tagged));
        Assert.Subset(registered, tutorials
            .SelectMany(tutorial => tutorial.Steps.Select(step => step.ActionId).Append(tutorial.StartActionId).Append(tutorial.EndActionId))
            .OfType<string>().ToHashSet());
    }

    [Fact]
    public void Catalog_reads_enum_names_and_fills_step_defaults()
    {
        var step = Load("""{"tutorials":[{"id":"t","title":"T","steps":[{"id":"s","title":"S","description":"D","placement":"Left"}]}]}""")[0].Steps[0];

        Assert.Equal((TutorialPlacement.Left, TutorialHighlightStyle.Accent, 6d, 12d), (step.Placement, step.HighlightStyle, step.HighlightPadding, step.HighlightCornerRadius));
    }

    [Theory]
    [InlineData("""{"tutorials":[]}""")]
    [InlineData("""{"tutorials":[{"id":"t","title":"T","steps":[]}]}""")]
    [InlineData("""{"tutorials":[{"id":"t","title":"T","steps":[{"id":"s","title":"S","description":"D"}]},{"id":"T","title":"T","steps":[{"id":"s","title":"S","description":"D"}]}]}""")]
    [InlineData("""{"tutorials":[{"id":"t","title":"T","steps":[{"id":"s","title":"S","description":"D"},{"id":"S","title":"S","description":"D"}]}]}""")]
    [InlineData("""{"tutorials":[{"id":"t","title":"T","steps":[{"id":"s","title":"S","description":" "}]}]}""")]
    [InlineData("""{"tutorials":[{"id":"t","title":"T","steps":[{"id":"s","title":"S","description":"D","highlightPadding":48.5}]}]}""")]
    [InlineData("""{"tutorials":[{"id":"t","title":"T","steps":[{"id":"s","title":"S","description":"D","highlightCornerRadius":-1}]}]}""")]
    [InlineData("null")]
    public void Catalog_rejects_empty_duplicate_or_out_of_range_content(string json) =>
        Assert.Throws<InvalidDataException>(() => Load(json));

    [Fact]
    public void Navigator_steps_within_bounds_without_wrapping()
    {
        var navigator = new TutorialNavigator(TutorialCatalog.LoadDefault().First(tutorial => tutorial.Steps.Count > 1), 1);

        Assert.True(navigator.MovePrevious());
        Assert.False(navigator.MovePrevious());
        Assert.Equal(0, navigator.Index);
        while (navigator.MoveNext()) { }
        Assert.True(navigator.IsLast);
        Assert.Same(navigator.Tutorial.Steps[^1], navigator.Current);
        Assert.False(navigator.MoveNext());
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(2, -1)]
    [InlineData(1, 1)]
    public void Navigator_refuses_empty_tutorials_and_starts_out_of_range(int steps, int start)
    {
        var tutorial = new TutorialDefinition { Steps = [.. Enumerable.Range(0, steps).Select(_ => new TutorialStepDefinition())] };

        Assert.ThrowsAny<ArgumentException>(() => new TutorialNavigator(tutorial, start));
    }

    private static HashSet<string> Matches(string file, string pattern) =>
        Regex.Matches(File.ReadAllText(file), pattern).Select(match => match.Groups[1].Value).ToHashSet();

    private static IReadOnlyList<TutorialDefinition> Load(string json) =>
        TutorialCatalog.Load(new MemoryStream(Encoding.UTF8.GetBytes(json)));
}
