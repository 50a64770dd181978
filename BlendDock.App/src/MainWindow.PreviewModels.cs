/*
 * Defines the immutable view models that MainWindow binds for the project sidebar, the project
 * library list, preferred-version choices and file rows. Library mappings become display rows by
 * checking the disk once, at creation. File rows carry manual-group flags, and computed properties
 * turn those flags into visibility, margins, colors and secondary text. Because the records are
 * init-only, changing a row's group or selection state means building a new instance, for example
 * with a `with` expression.
 */
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using ComboBox = System.Windows.Controls.ComboBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridRow = System.Windows.Controls.DataGridRow;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using TextBox = System.Windows.Controls.TextBox;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Version is nullable, so a choice can carry a label without any version.
    /// </summary>
    private sealed record PreferredVersionChoice(string Label, BlenderVersion? Version);

    private sealed record ProjectLibraryView(
        Guid Id,
        string Name,
        string LocalPath,
        string PathText,
        string StatusText,
        Brush StatusBrush,
        string MapActionText,
        bool CanReveal)
    {
        /// <summary>
        /// Availability is a snapshot. A folder created or deleted later keeps its old status until
        /// From runs again. An empty or whitespace path counts as missing and shows "Not mapped on
        /// this PC" with the Locate action. CanReveal is true only when the folder exists.
        /// </summary>
        public static ProjectLibraryView From(ProjectLibraryMapping mapping)
        {
            // The whitespace test runs first, so Directory.Exists is never called for unmapped
            // entries.
            var isAvailable = !string.IsNullOrWhiteSpace(mapping.LocalPath) && Directory.Exists(mapping.LocalPath);
            return new ProjectLibraryView(
                mapping.Id,
                mapping.Name,
                mapping.LocalPath,
                string.IsNullOrWhiteSpace(mapping.LocalPath) ? "Not mapped on this PC" : mapping.LocalPath,
                isAvailable ? "Ready" : "Missing",
                new SolidColorBrush(isAvailable
                    ? Color.FromRgb(115, 166, 107)
                    : Color.FromRgb(208, 138, 76)),
                isAvailable ? "Change" : "Locate",
                isAvailable);
        }
    }

    public sealed record PreviewProject(
        string Name,
        string Summary,
        string Path,
        IReadOnlyList<PreviewFile> Files)
    {
        public Guid Id { get; init; } = Guid.Empty;
        /// <summary>
        /// Header rows are excluded, so one header plus three members gives 3. The initializer runs
        /// only at construction, so a `with` that replaces Files keeps the old count unless
        /// FileCount is also set.
        /// </summary>
        public int FileCount { get; init; } = Files.Count(file => !file.IsManualGroupHeader);
        public string CustomInitials { get; init; } = string.Empty;
        /// <summary>
        /// Custom initials are cut to at most two characters: "ABC" becomes "AB" and "X" stays "X".
        /// Blank custom initials fall back to initials built from Name.
        /// </summary>
        public string Initials =>
            string.IsNullOrWhiteSpace(CustomInitials)
                ? BuildProjectInitials(Name)
                : CustomInitials[..Math.Min(2, CustomInitials.Length)];
        public string AutomationName => $"{Name}. {Summary}.";
        public string AutomationHelpText => "Use Up and Down Arrow to choose a sidebar destination. Press Shift+F10 for project options.";
    }

    public sealed partial record PreviewFile(
        string Name,
        string Folder,
        string ModifiedDate,
        string ModifiedTime,
        string Version,
        string Status,
        string StatusBrush,
        string ActionText,
        bool IsActionEnabled,
        string FavoriteBrush,
        string VersionBrush = "#E6E6E6")
    {
        public Guid Id { get; init; } = Guid.Empty;
        public DateTime? SortModifiedAt { get; init; }
        public string Remark { get; init; } = string.Empty;
        /// <summary>
        /// OriginalVersion defaults to the constructor's Version. A later `with { Version = ... }`
        /// leaves it unchanged, so both values stay available.
        /// </summary>
        public string OriginalVersion { get; init; } = Version;
        /// <summary>
        /// By default the list holds a single option built from the current Version.
        /// </summary>
        public IReadOnlyList<VersionOption> VersionOptions { get; init; } = new List<VersionOption>
        {
            new(Version, true)
        };
        public Guid? ManualGroupId { get; init; }
        public bool IsManualGroupHeader { get; init; }
        public bool IsManualGroupExpanded { get; init; }
        public bool IsManualGroupVisible { get; init; } = true;
        public bool IsFirstManualGroupMember { get; init; }
        public bool IsLastManualGroupMember { get; init; }
        public int ManualGroupFileCount { get; init; }
        public bool IsIncrementalGroupHeader { get; init; }
        public bool HasGroupTopSpacing { get; init; }
        /// <summary>
        /// A row is a member only if it has a group id and is not that group's header.
        /// </summary>
        public bool IsManualGroupMember => ManualGroupId.HasValue && !IsManualGroupHeader;
        public bool IsSelected { get; init; }
        public Visibility FileControlVisibility => IsManualGroupHeader ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ManualGroupHeaderVisibility => IsManualGroupHeader ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ManualGroupControlVisibility => IsManualGroupHeader ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// A collapsed group hides both header and member containers. An expanded header with a
        /// ManualGroupFileCount of 0 also stays collapsed, so an empty group draws no container.
        /// </summary>
        public Visibility GroupContainerVisibility =>
            IsManualGroupExpanded && ((IsManualGroupHeader && ManualGroupFileCount > 0) || IsManualGroupMember)
                ? Visibility.Visible
                : Visibility.Collapsed;
        /// <summary>
        /// Headers get their own shade, and expanded members get a lighter one than ungrouped rows.
        /// </summary>
        public string RowBackground => IsManualGroupHeader
            ? "#24211F"
            : IsManualGroupMember && IsManualGroupExpanded ? "#1E1E1E" : "#191919";
        public string RowHoverBackground => IsManualGroupHeader ? "#2A2521" : "#202020";
        public string SecondaryText => IsManualGroupHeader
            ? IsIncrementalGroupHeader ? "Incremental group" : "Group"
            : Folder;
        public string ManualGroupFileCountText => $"{ManualGroupFileCount} {(ManualGroupFileCount == 1 ? "file" : "files")}";
        public string SecondaryTextBrush => IsManualGroupHeader ? "#C78A5C" : "#858585";
        public Thickness NameMargin => new(12, 0, 8, 0);
        /// <summary>
        /// Members get no top margin, so they stack flush under their header. Every other row,
        /// including headers, is spaced 8 units from the row above.
        /// </summary>
        public Thickness RowMargin => IsManualGroupMember
            ? new Thickness(0)
            : new Thickness(0, 8, 0, 0);
        public Thickness GroupSurfaceMargin => new(0);
        /// <summary>
        /// The shadow appears only under an expanded header that has at least one member.
        /// </summary>
        public Visibility GroupShadowVisibility =>
            IsManualGroupHeader && IsManualGroupExpanded && ManualGroupFileCount > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
    }
}
