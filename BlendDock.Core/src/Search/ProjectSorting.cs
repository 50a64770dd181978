/*
 * Orders a registry's project groups, or one group's file entries, by the sort field and direction
 * stored on them. It also updates a group's field and direction when a field is toggled. Both sort
 * methods pick a key selector and order with one shared comparer that handles nulls. They then
 * break ties by name, ignoring case, and return a new list without reordering the source.
 */
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;

namespace BlendDock.Core.Search;

public static class ProjectSorting
{
    /// <summary>
    /// Choosing the current field again flips the direction. A new field starts ascending for Name
    /// and Status and descending for every other field.
    /// </summary>
    public static void Toggle(ProjectGroup project, ProjectSortField field)
    {
        if (project.SortField == field)
        {
            project.SortDirection = project.SortDirection == SortDirection.Ascending
                ? SortDirection.Descending
                : SortDirection.Ascending;
            return;
        }

        project.SortField = field;
        project.SortDirection = field is ProjectSortField.Name or ProjectSortField.Status
            ? SortDirection.Ascending
            : SortDirection.Descending;
    }

    public static IReadOnlyList<ProjectGroup> SortProjects(ProjectRegistryDocument document)
    {
        // Any unrecognised field falls back to the latest edit time.
        Func<ProjectGroup, object?> selector = document.SortField switch
        {
            ProjectGroupSortField.Name => project => project.Name,
            ProjectGroupSortField.Created => project => project.CreatedUtc,
            _ => project => project.LatestEditUtc
        };

        IOrderedEnumerable<ProjectGroup> ordered = document.SortDirection == SortDirection.Ascending
            ? document.Projects.OrderBy(selector, Comparer<object?>.Create(Compare))
            : document.Projects.OrderByDescending(selector, Comparer<object?>.Create(Compare));
        // Items with equal keys, including equal nulls, are ordered by name ascending, even when
        // the main order is descending.
        return ordered.ThenBy(project => project.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static IReadOnlyList<ProjectFileEntry> Sort(ProjectGroup project)
    {
        Func<ProjectFileEntry, object?> selector = project.SortField switch
        {
            ProjectSortField.Name => file => file.Name,
            ProjectSortField.Modified => file => file.LastActivityUtc ?? file.Metadata?.LastModifiedUtc,
            ProjectSortField.BlenderVersion => file => file.ResolvedCreatedVersion,
            ProjectSortField.Status => file => file.Status,
            ProjectSortField.Favorite => file => file.IsFavorite,
            _ => file => file.LastActivityUtc ?? file.Metadata?.LastModifiedUtc
        };

        IOrderedEnumerable<ProjectFileEntry> ordered = project.SortDirection == SortDirection.Ascending
            ? project.Files.OrderBy(selector, Comparer<object?>.Create(Compare))
            : project.Files.OrderByDescending(selector, Comparer<object?>.Create(Compare));
        return ordered.ThenBy(file => file.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Nulls sort before any value. Strings compare ignoring case and versions use their own
    /// ordering. Other IComparable values use CompareTo, and anything else is compared as
    /// case-insensitive ToString text.
    /// </summary>
    private static int Compare(object? left, object? right)
    {
        if (ReferenceEquals(left, right))
            return 0;
        if (left is null)
            return -1;
        if (right is null)
            return 1;

        if (left is string leftText && right is string rightText)
            return StringComparer.OrdinalIgnoreCase.Compare(leftText, rightText);

        if (left is BlenderVersion leftVersion && right is BlenderVersion rightVersion)
            return leftVersion.CompareTo(rightVersion);

        if (left is IComparable comparable)
            return comparable.CompareTo(right);

        return string.Compare(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
