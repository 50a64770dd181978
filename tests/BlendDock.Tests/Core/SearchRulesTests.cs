/*
 * Checks the search rules for project files, file names, project names and the asset index.
 * ProjectSearchEvaluator matches one document against a query whose text, quick filters, scope,
 * time, version and render settings must all pass, and Filter applies this to a list.
 * ProjectSearch holds the simpler name matchers. BlendAssetSearchEvaluator filters asset entries
 * and ranks them by which field matched.
 */
using BlendDock.Core.Assets;
using BlendDock.Core.Health;
using BlendDock.Core.Inspection;
using BlendDock.Core.Models;
using BlendDock.Core.Search;
using BlendDock.Core.Versioning;

namespace BlendDock.Tests.Core;

public class SearchRulesTests
{
    private static readonly Guid ProjectA = Guid.NewGuid();

    /// <summary>
    /// Every document here is a file in the same project named Hero Film, so project-name words can
    /// be searched.
    /// </summary>
    private static ProjectSearchDocument Doc(string name, ProjectFileStatus? status = null) => new()
    {
        Kind = ProjectSearchDocumentKind.File,
        ProjectId = ProjectA,
        ProjectName = "Hero Film",
        Name = name,
        FileStatus = status,
    };

    private static bool Hit(ProjectSearchDocument document, ProjectSearchQuery query) =>
        ProjectSearchEvaluator.Matches(document, query);

    /// <summary>
    /// Space-separated terms must all match, and commas separate alternatives. A term matches,
    /// ignoring case, the start of a word in the project name, file name or path, render engines or
    /// external file names. ERO sits inside Hero, not at a word start. blend fails although the
    /// paths end in it. v2 and oak start words after an underscore, and text made only of
    /// separators matches everything.
    /// </summary>
    [Theory]
    [InlineData("hero", true)]
    [InlineData("ERO", false)]
    [InlineData("hero cycles", true)]
    [InlineData("hero lamp", false)]
    [InlineData("lamp, cycles", true)]
    [InlineData("blend", false)]
    [InlineData("v2", true)]
    [InlineData("shots", true)]
    [InlineData("oak", true)]
    [InlineData(" , ", true)]
    public void Text_terms_match_word_starts_across_fields_with_commas_as_or(string text, bool expected)
    {
        var document = Doc("scene_v2.blend") with
        {
            FilePath = "/work/shots/scene_v2.blend",
            RenderEngines = ["CYCLES"],
            ExternalFileNames = ["/tex/wood_oak.png"],
        };

        Assert.Equal(expected, Hit(document, new ProjectSearchQuery { Text = text }));
    }

    /// <summary>
    /// Each row's flags must all hold, and results keep input order. Both version-missing statuses
    /// count as a missing Blender version, both Warning and Problem count as health warnings, and
    /// only the Stale analysis counts as outdated.
    /// </summary>
    [Theory]
    [InlineData(ProjectSearchQuickFilter.None, "abcd")]
    [InlineData(ProjectSearchQuickFilter.Favorites, "ab")]
    [InlineData(ProjectSearchQuickFilter.Favorites | ProjectSearchQuickFilter.MissingFile, "b")]
    [InlineData(ProjectSearchQuickFilter.Ready, "a")]
    [InlineData(ProjectSearchQuickFilter.CurrentlyOpen, "d")]
    [InlineData(ProjectSearchQuickFilter.MissingBlenderVersion, "cd")]
    [InlineData(ProjectSearchQuickFilter.MissingExternalFiles, "b")]
    [InlineData(ProjectSearchQuickFilter.HealthWarnings, "cd")]
    [InlineData(ProjectSearchQuickFilter.AnalysisOutdated, "c")]
    [InlineData(ProjectSearchQuickFilter.HasTimeline, "a")]
    public void Quick_filters_combine_as_and(ProjectSearchQuickFilter filters, string expected)
    {
        ProjectSearchDocument[] documents =
        [
            Doc("a", ProjectFileStatus.Ready) with { IsFavorite = true, Health = FileHealthSeverity.Healthy, HasTimeline = true },
            Doc("b", ProjectFileStatus.FileMissing) with { IsFavorite = true, MissingExternalFileCount = 2 },
            Doc("c", ProjectFileStatus.VersionFamilyMissing) with { Health = FileHealthSeverity.Problem, InspectionFreshness = BlendFileInspectionFreshness.Stale },
            Doc("d", ProjectFileStatus.ExactVersionMissing) with { Health = FileHealthSeverity.Warning, IsCurrentlyOpen = true },
        ];

        var found = ProjectSearchEvaluator.Filter(documents, new ProjectSearchQuery { QuickFilters = filters });

        Assert.Equal(expected, string.Concat(found.Select(document => document.Name)));
    }

    [Fact]
    public void Scope_limits_to_project_and_group()
    {
        var group = Guid.NewGuid();
        var grouped = Doc("a") with { GroupId = group };

        // A project scope and a group scope must both match, and a document without a group fails
        // any group scope.
        Assert.True(Hit(grouped, new() { ProjectId = ProjectA, GroupId = group }));
        Assert.False(Hit(grouped, new() { ProjectId = Guid.NewGuid() }));
        Assert.False(Hit(Doc("a"), new() { GroupId = group }));
    }

    [Fact]
    public void Opened_since_needs_an_open_at_or_after_the_bound()
    {
        var bound = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var query = new ProjectSearchQuery { OpenedSinceUtc = bound };

        // The bound is inclusive, and a document that was never opened fails.
        Assert.True(Hit(Doc("a") with { LastOpenedUtc = bound }, query));
        Assert.False(Hit(Doc("a") with { LastOpenedUtc = bound.AddSeconds(-1) }, query));
        Assert.False(Hit(Doc("a"), query));
    }

    [Theory]
    [InlineData("4.2.1", ProjectSearchVersionMatch.Exact, true)]
    [InlineData("4.2.3", ProjectSearchVersionMatch.Exact, false)]
    [InlineData("4.2.3", ProjectSearchVersionMatch.Family, true)]
    [InlineData("4.1.1", ProjectSearchVersionMatch.Family, false)]
    [InlineData(null, ProjectSearchVersionMatch.Family, false)]
    public void Blender_version_matches_exactly_or_by_family(string? actual, ProjectSearchVersionMatch mode, bool expected)
    {
        // Exact compares all three parts of 4.2.1, while Family compares only 4.2. A document
        // without a version never matches.
        var document = Doc("a") with { BlenderVersion = actual is null ? null : BlenderVersion.Parse(actual) };
        var query = new ProjectSearchQuery { BlenderVersion = new BlenderVersion(4, 2, 1), VersionMatch = mode };

        Assert.Equal(expected, Hit(document, query));
    }

    [Fact]
    public void Engine_fps_and_resolution_filters_compare_whole_values()
    {
        var document = Doc("a") with { RenderEngines = ["BLENDER_EEVEE"], FramesPerSecond = 29.9704, ResolutionWidth = 1920, ResolutionHeight = 1080 };

        // The engine is trimmed and compared, ignoring case, with the whole engine name, so
        // blender is not enough. 29.9704 passes a 29.97 query while 30 fails.
        Assert.True(Hit(document, new() { RenderEngine = " blender_eevee ", FramesPerSecond = 29.97, ResolutionWidth = 1920, ResolutionHeight = 1080 }));
        Assert.False(Hit(document, new() { RenderEngine = "blender" }));
        Assert.False(Hit(document, new() { FramesPerSecond = 30 }));
        Assert.False(Hit(document, new() { ResolutionHeight = 720 }));
    }

    [Fact]
    public void Filter_throws_when_cancelled()
    {
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();

        // An already cancelled token throws even for a one-document list.
        Assert.Throws<OperationCanceledException>(() => ProjectSearchEvaluator.Filter([Doc("a")], new(), cancellation.Token));
    }

    [Fact]
    public void Version_match_or_blank_text_alone_is_no_criteria()
    {
        // Blank text and a blank engine add nothing, and a version match mode without a version is
        // no criterion. Any quick filter counts.
        Assert.False(new ProjectSearchQuery { Text = "  ", RenderEngine = " ", VersionMatch = ProjectSearchVersionMatch.Family }.HasCriteria);
        Assert.True(new ProjectSearchQuery { QuickFilters = ProjectSearchQuickFilter.Favorites }.HasCriteria);
    }

    [Theory]
    [InlineData("cube", "my_cube_low.blend", true)]
    [InlineData("ube", "cube.blend", false)]
    [InlineData("blend", "scene.blend", false)]
    [InlineData("cube_low", "low-cube.blend", true)]
    [InlineData("cube high", "cube_low.blend", false)]
    [InlineData("rock, tree", "tree_02.blend", true)]
    [InlineData("--", "scene.blend", true)]
    public void File_names_match_word_starts_without_extension(string query, string fileName, bool expected) =>
        Assert.Equal(expected, ProjectSearch.MatchesFileName(fileName, query));

    [Fact]
    public void Project_names_match_terms_anywhere()
    {
        var project = new ProjectGroup { Name = "Hero Film" };

        // Unlike file names, project names match each term anywhere, so ero and fil are found
        // mid-word but short is not.
        Assert.True(ProjectSearch.MatchesProject(project, "ero fil"));
        Assert.False(ProjectSearch.MatchesProject(project, "ero short"));
    }

    private static BlendAssetIndexEntry Asset(string name, BlendAssetKind kind = BlendAssetKind.Object) => new()
    {
        AssetKey = name,
        Kind = kind,
        Name = name,
        ProjectId = ProjectA,
        FileId = Guid.NewGuid(),
        ProjectName = "Forest",
        FileName = "props.blend",
        FilePath = "/work/props.blend",
    };

    [Fact]
    public void Asset_filters_restrict_kind_project_link_and_mark()
    {
        // Each filter given must hold: the kind must be in the set, and the project, link state
        // and asset mark must equal the entry's.
        var asset = Asset("Oak", BlendAssetKind.Mesh) with { LinkState = BlendAssetLinkState.Linked, IsAssetMarked = true };

        Assert.True(BlendAssetSearchEvaluator.Matches(asset, new() { Kinds = [BlendAssetKind.Material, BlendAssetKind.Mesh], ProjectId = ProjectA, LinkState = BlendAssetLinkState.Linked, IsAssetMarked = true }));
        Assert.False(BlendAssetSearchEvaluator.Matches(asset, new() { Kinds = [BlendAssetKind.Material] }));
        Assert.False(BlendAssetSearchEvaluator.Matches(asset, new() { ProjectId = Guid.NewGuid() }));
        Assert.False(BlendAssetSearchEvaluator.Matches(asset, new() { LinkState = BlendAssetLinkState.Local }));
        Assert.False(BlendAssetSearchEvaluator.Matches(asset, new() { IsAssetMarked = false }));
    }

    /// <summary>
    /// Asset names split into words at underscores, at lower-to-upper case changes and at
    /// letter-digit changes. Rock02Mossy gives Rock, 02 and Mossy, so ock is not a word start.
    /// </summary>
    [Theory]
    [InlineData("Rock02Mossy", "mossy", true)]
    [InlineData("Rock02Mossy", "02", true)]
    [InlineData("Rock02Mossy", "ock", false)]
    [InlineData("oak_bark", "bark oak", true)]
    [InlineData("oak_bark", "bark pine", false)]
    [InlineData("oak_bark", "pine, bark", true)]
    public void Asset_text_matches_word_starts_including_case_and_digit_changes(string name, string text, bool expected) =>
        Assert.Equal(expected, BlendAssetSearchEvaluator.Matches(Asset(name), new() { Text = text }));

    [Fact]
    public void Asset_results_rank_whole_name_then_prefix_then_other_fields_keeping_input_order()
    {
        BlendAssetIndexEntry[] assets =
        [
            Asset("Rock") with { GroupName = "tree line" },
            Asset("Trees"),
            Asset("Oak") with { AssetTags = ["tree"] },
            Asset("Stone"),
            Asset("TreeLarge"),
        ];

        // Stone matches nowhere and drops out. TreeLarge holds tree as a whole word and ranks
        // above Trees, where tree is only a prefix, even though Trees came first in the input. The
        // tag on Oak follows, then the group name on Rock.
        var results = BlendAssetSearchEvaluator.Search(assets, new() { Text = "tree" });

        Assert.Equal(["TreeLarge", "Trees", "Oak", "Rock"], results.Select(result => result.Asset.Name));
        Assert.Equal([BlendAssetMatchField.Name, BlendAssetMatchField.Name, BlendAssetMatchField.AssetMetadata, BlendAssetMatchField.Group],
            results.Select(result => result.MatchedFields));
    }

    [Fact]
    public void Asset_relationships_match_only_whole_words()
    {
        var asset = Asset("Floor") with
        {
            Relationships = [new BlendAssetRelationship { Role = "material", TargetKind = BlendAssetKind.Material, TargetName = "WoodPlanks" }],
        };

        // WoodPlanks splits into Wood and Planks. Relationship targets need a whole word, so wood
        // matches, while plank, only a prefix of Planks, does not.
        Assert.Equal(BlendAssetMatchField.Relationship, BlendAssetSearchEvaluator.Search([asset], new() { Text = "wood" }).Single().MatchedFields);
        Assert.False(BlendAssetSearchEvaluator.Matches(asset, new() { Text = "plank" }));
    }
}
