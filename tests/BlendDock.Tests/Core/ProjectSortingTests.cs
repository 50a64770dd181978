/*
 * Checks ProjectSorting for the files inside a project and for the projects of a registry. Toggle
 * changes a project's sort field and direction, and Sort orders its files by that pair.
 * SortProjects orders projects by the registry's own field and direction.
 */
using BlendDock.Core.Models;
using BlendDock.Core.Search;
using BlendDock.Core.Versioning;

namespace BlendDock.Tests.Core;

public class ProjectSortingTests
{
    private static readonly DateTimeOffset Day = new(2025, 3, 1, 0, 0, 0, TimeSpan.Zero);

    private static string Names(IEnumerable<ProjectFileEntry> files) => string.Join(",", files.Select(file => file.Name));

    [Fact]
    public void Toggle_flips_the_same_field_and_resets_direction_for_a_new_one()
    {
        var project = new ProjectGroup { SortField = ProjectSortField.Modified, SortDirection = SortDirection.Descending };

        // Repeating the current field flips its direction. A new field takes its own starting
        // direction: ascending for Name, descending for Favorite.
        ProjectSorting.Toggle(project, ProjectSortField.Modified);
        Assert.Equal(SortDirection.Ascending, project.SortDirection);
        ProjectSorting.Toggle(project, ProjectSortField.Name);
        Assert.Equal((ProjectSortField.Name, SortDirection.Ascending), (project.SortField, project.SortDirection));
        ProjectSorting.Toggle(project, ProjectSortField.Favorite);
        Assert.Equal((ProjectSortField.Favorite, SortDirection.Descending), (project.SortField, project.SortDirection));
    }

    [Fact]
    public void Files_by_modified_newest_first_use_metadata_time_and_put_unknown_last()
    {
        var project = new ProjectGroup
        {
            Files =
            [
                new() { FilePath = "/p/never.blend" },
                new() { FilePath = "/p/B.blend", LastActivityUtc = Day },
                new() { FilePath = "/p/meta.blend", Metadata = new("/p/meta.blend", 402, 0, null, false, Day.AddDays(1)) },
                new() { FilePath = "/p/a.blend", LastActivityUtc = Day },
            ],
        };

        // The default sort is by modified time, newest first. meta.blend's metadata time one day
        // later ranks first, and a and B share an activity time, so they fall back to name order
        // ignoring case. The file with no time comes last.
        Assert.Equal("meta.blend,a.blend,B.blend,never.blend", Names(ProjectSorting.Sort(project)));
    }

    [Fact]
    public void Files_by_blender_version_order_numerically()
    {
        var project = new ProjectGroup { SortField = ProjectSortField.BlenderVersion, SortDirection = SortDirection.Ascending };
        foreach (var version in new[] { "4.10.0", "2.79b", "4.2.0" })
        {
            project.Files.Add(new() { FilePath = $"/p/{version}.blend", ResolvedCreatedVersion = BlenderVersion.Parse(version) });
        }

        // Versions compare as numbers, so 4.10.0 follows 4.2.0, whereas text order would put it
        // first.
        Assert.Equal("2.79b.blend,4.2.0.blend,4.10.0.blend", Names(ProjectSorting.Sort(project)));
    }

    [Fact]
    public void Files_by_favorite_descending_put_favorites_first()
    {
        var project = new ProjectGroup
        {
            SortField = ProjectSortField.Favorite,
            Files = [new() { FilePath = "/p/a.blend" }, new() { FilePath = "/p/b.blend", IsFavorite = true }],
        };

        // No direction is set, so the default applies and favorites come first.
        Assert.Equal("b.blend,a.blend", Names(ProjectSorting.Sort(project)));
    }

    [Fact]
    public void Projects_sort_by_latest_edit_with_creation_fallback_or_by_name_ignoring_case()
    {
        var document = new ProjectRegistryDocument
        {
            Projects =
            [
                new() { Name = "Beta", CreatedUtc = Day.AddDays(-5) },
                new() { Name = "alpha", CreatedUtc = Day.AddDays(-9), Files = [new() { FilePath = "/p/a.blend", LastActivityUtc = Day }] },
                new() { Name = "gamma", CreatedUtc = Day.AddDays(-1) },
            ],
        };

        // Projects rank by their latest file activity or, when they have none, by their creation
        // time. Alpha's activity beats gamma's creation a day earlier, and alpha's own older
        // creation time is not used.
        Assert.Equal(["alpha", "gamma", "Beta"], ProjectSorting.SortProjects(document).Select(project => project.Name));

        document.SortField = ProjectGroupSortField.Name;
        document.SortDirection = SortDirection.Ascending;
        Assert.Equal(["alpha", "Beta", "gamma"], ProjectSorting.SortProjects(document).Select(project => project.Name));
    }
}
