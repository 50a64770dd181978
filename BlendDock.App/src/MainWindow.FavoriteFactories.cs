/*
 * Static factories build favorite entries of three kinds by filling one shared positional
 * constructor, and each entry derives its accessible names from its name and action text. Small
 * private records carry pending notices, destination choices and drag data.
 */
using BlendDock.Core.Versioning;

namespace BlendDock.App;

public partial class MainWindow
{
    public sealed partial record FavoriteItem
    {
        public string AutomationHelpText =>
            "Tab reaches remove favorite and action controls.";

        /// <summary>
        /// For a favorite named "Scene", this yields "Remove Scene from favorites".
        /// </summary>
        public string RemoveAutomationName => $"Remove {Name} from favorites";

        /// <summary>
        /// Joins the action verb and the name, so a file favorite "Scene" reads "Open Scene".
        /// </summary>
        public string ActionAutomationName => $"{ActionText} {Name}";

        /// <summary>
        /// Project favorites carry only a project id; file id and version stay null.
        /// </summary>
        public static FavoriteItem Project(Guid projectId, string name, string details) =>
            new(
                FavoriteKind.Project,
                "Project",
                name,
                details,
                "View",
                projectId,
                null,
                null,
                false);

        /// <summary>
        /// File favorites keep both the owning project id and the file id.
        /// </summary>
        public static FavoriteItem File(Guid projectId, Guid fileId, string name, string details) =>
            new(
                FavoriteKind.File,
                "Blend file",
                name,
                details,
                "Open",
                projectId,
                fileId,
                null,
                false);

        /// <summary>
        /// The version's string form becomes the name; both ids are null.
        /// </summary>
        public static FavoriteItem Blender(BlenderVersion version, string details) =>
            new(
                FavoriteKind.Version,
                "Blender",
                version.ToString(),
                details,
                "View",
                null,
                null,
                version,
                false);
    }

    private sealed record PendingIncrementalNotice(Guid ProjectId, Guid FileId, string FileName, int Count);

    private sealed record PendingUnregisteredFileNotice(
        Guid ProjectId,
        string FilePath,
        int ProcessId,
        DateTimeOffset ProcessStartUtc);

    private sealed record UnregisteredProjectDestination(Guid ProjectId, string Name)
    {
        /// <summary>
        /// Formatting this record shows only Name rather than the generated member listing.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed record UnregisteredGroupDestination(Guid? GroupId, string Name, bool KeepUngrouped)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// GroupId defaults to null when no group is given.
    /// </summary>
    private sealed record FileDragPayload(Guid ProjectId, IReadOnlyList<Guid> FileIds, Guid? GroupId = null);

}
