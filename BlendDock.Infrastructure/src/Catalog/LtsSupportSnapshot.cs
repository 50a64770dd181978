using BlendDock.Core.Versioning;

namespace BlendDock.Infrastructure.Catalog;

/// <summary>
/// Snapshot of every release family Blender still publishes together with the subset that is
/// actively receiving bug fixes. <see cref="AllFamilies"/> preserves upstream order while
/// <see cref="MaintainedFamilies"/> mirrors the currently supported feature releases.
/// </summary>
/// <param name="AllFamilies">All release families observed upstream, newest first.</param>
/// <param name="MaintainedFamilies">The subset of <paramref name="AllFamilies"/> that is currently maintained.</param>
public sealed record LtsSupportSnapshot(
    IReadOnlyList<BlenderVersion> AllFamilies,
    IReadOnlyList<BlenderVersion> MaintainedFamilies)
{
    /// <summary>
    /// Conservative fallback used when the upstream manifest is unreachable.
    /// </summary>
    public static LtsSupportSnapshot Fallback { get; } = new(
        AllFamilies:
        [
            new BlenderVersion(5, 2),
            new BlenderVersion(4, 5),
            new BlenderVersion(4, 2),
            new BlenderVersion(3, 6),
            new BlenderVersion(3, 3),
            new BlenderVersion(2, 93),
            new BlenderVersion(2, 83),
        ],
        MaintainedFamilies:
        [
            new BlenderVersion(5, 2),
            new BlenderVersion(4, 5),
        ]);

    /// <summary>
    /// Compares only the Family of each entry, so any version sharing a family with a maintained
    /// entry counts as maintained regardless of its other parts. Returns false when
    /// MaintainedFamilies is empty, and entries in AllFamilies alone never count.
    /// </summary>
    public bool IsMaintained(BlenderVersion version) =>
        MaintainedFamilies.Any(family => family.Family == version.Family);
}
