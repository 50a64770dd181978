/*
 * Holds MainWindow's private value records for view state and inspector analysis, plus the display
 * projection of a global search hit. Records compare by value, so instances with equal fields are
 * equal. GlobalSearchResultItem computes each display string on read from its Document and stores
 * nothing else.
 */
using System;
using System.IO;
using System.Windows;
using BlendDock.Core.Models;
using BlendDock.Core.Search;
using BlendDock.Core.Versioning;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Snapshot of section, sidebar state, selected project, two search texts, six scroll offsets
    /// and five category names; change it only by creating a copy with a with-expression.
    /// </summary>
    private sealed record TutorialUiState(
        NavigationSection Section,
        bool SidebarCollapsed,
        Guid? ProjectId,
        string SidebarSearch,
        string FileSearch,
        double FileScrollOffset,
        double SidebarScrollOffset,
        double InstallsScrollOffset,
        double FavoritesScrollOffset,
        double SettingsScrollOffset,
        double HelpScrollOffset,
        string InstallCategory,
        string DownloadCategory,
        string FavoriteCategory,
        string SettingsCategory,
        string HelpCategory);

    private readonly record struct InspectorAnalysisRequest(Guid ProjectId, Guid FileId, string FileName)
    {
        public Guid ProjectId { get; init; } = ProjectId;
        public Guid FileId { get; init; } = FileId;
        public string FileName { get; init; } = FileName;
    }

    /// <summary>
    /// Leaves out FileName, so two requests for the same project and file give equal keys even when
    /// their names differ.
    /// </summary>
    private readonly record struct InspectorAnalysisKey(Guid ProjectId, Guid FileId)
    {
        public Guid ProjectId { get; init; } = ProjectId;

        public Guid FileId { get; init; } = FileId;
    }

    /// <summary>
    /// Two fingerprints are equal only when file id, existence, byte length and last-write ticks
    /// all match; a change in any one makes them unequal.
    /// </summary>
    private readonly record struct InspectorFileFingerprint(Guid FileId, bool Exists, long Length, long LastWriteUtcTicks)
    {
        public Guid FileId { get; init; } = FileId;

        public bool Exists { get; init; } = Exists;

        public long Length { get; init; } = Length;

        public long LastWriteUtcTicks { get; init; } = LastWriteUtcTicks;
    }

    public sealed partial record GlobalSearchResultItem
    {
        /// <summary>
        /// Set from the positional parameter; every property below reads Document.
        /// </summary>
        public ProjectSearchDocument Document { get; init; } = Document;

        public string Name => Document.Name;
        public string ProjectName => Document.ProjectName;
        public bool IsGroup => Document.Kind == ProjectSearchDocumentKind.Group;
        /// <summary>
        /// A file with GroupName "Renders" shows "Renders"; with a blank GroupName it shows "File".
        /// </summary>
        public string KindLabel => IsGroup ? "File group" : !string.IsNullOrWhiteSpace(Document.GroupName) ? Document.GroupName : "File";
        public string ContextText => IsGroup
            ? !string.IsNullOrWhiteSpace(Document.GroupRemark) ? Document.GroupRemark : "File group"
            : Path.GetDirectoryName(Document.FilePath) ?? Document.FilePath;
        public string Version => IsGroup ? "—" : Document.BlenderVersion?.ToString() ?? "Unknown";
        public string Status => IsGroup ? "Group" : !string.IsNullOrWhiteSpace(Document.StatusText) ? Document.StatusText : "Registered";
        /// <summary>
        /// Checked in order: group first, then currently open, then the four problem statuses, then
        /// the default color.
        /// </summary>
        public string StatusBrush => IsGroup
            ? "#C78A5C"
            : Document.IsCurrentlyOpen
                ? "#73A66B"
                : Document.FileStatus is ProjectFileStatus.FileMissing or ProjectFileStatus.ExactPatchUnknown or ProjectFileStatus.ExactVersionMissing or ProjectFileStatus.UnreadableFile
                    ? "#B66A64"
                    : "#E6E6E6";
        public string IconBrush => IsGroup ? "#C78A5C" : "#858585";
        public string RowBackground => IsGroup ? "#1C1A19" : "#191919";
        public string AutomationName => $"{(IsGroup ? "Group" : "File")} {Name}. Project {ProjectName}. {Status}.";
        public string AutomationHelpText => "Select this result, then press Enter or close search to show its registered location. Files are never opened from a result row.";
    }
}
