/*
 * Builds the display rows for the main window's Blender install list and .blend file list.
 * InstallItem.From turns a BlenderInstall into a row. It asks BlenderUninstallService whether
 * removal is possible, promotes the channel to LTS when the version's family is in the LTS
 * snapshot, and picks the source label, action text and favorite brush. PreviewFile adds computed
 * layout, accessibility and tutorial properties, derived from its manual-group flags, status and
 * action text, so that a group header and its members draw as one outlined block. Its factories
 * fix the status, brushes and action for the ready, missing-version and missing-file cases, and
 * ModifiedAt rebuilds a sortable timestamp from the stored value or the displayed date and time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Catalog;
using BlendDock.Infrastructure.Installs;

namespace BlendDock.App;

public partial class MainWindow
{
    public sealed partial record InstallItem(
        BlenderInstall Install,
        BuildChannel Channel,
        string Version,
        string ReleaseStatus,
        string ReleaseStatusBrush,
        string Source,
        string Location,
        string ActionText,
        bool CanUninstall,
        string FavoriteBrush,
        bool IsSelected = false)
    {
        /// <summary>
        /// Selection follows the install's Id rather than record equality, because record equality
        /// compares every positional field, including IsSelected and the brushes.
        /// </summary>
        public string SelectionKey => Install.Id;
        public string AutomationName =>
            $"Blender {Version}, {ReleaseStatus}, {Source}, {ActionText}";
        public string AutomationHelpText =>
            "Tab reaches favorite, launch, and uninstall controls.";
        public string FavoriteAutomationName => $"Toggle favorite for Blender {Version}";
        public string LaunchAutomationName => $"Launch Blender {Version}";
        public string UninstallAutomationName => $"{ActionText} Blender {Version}";
        /// <summary>
        /// Uninstallable rows always have an action; "Show folder" rows offer it only while the
        /// install directory still exists on disk.
        /// </summary>
        public bool IsActionAvailable =>
            CanUninstall || Directory.Exists(Install.InstallDirectory);
        public string ActionToolTip =>
            CanUninstall
                ? "Remove this Blender installation"
                : "Open this portable Blender folder; BlenDock will not delete external files";

        public static InstallItem From(
            BlenderInstall install,
            bool favorite,
            LtsSupportSnapshot ltsSupport,
            BlenderVersion? latestStable)
        {
            // Every uninstall kind except NotAvailable counts as removable, and this one flag
            // drives ActionText, CanUninstall and the tooltip.
            var canUninstall = BlenderUninstallService.GetKind(install) != UninstallKind.NotAvailable;
            // A matching family in the snapshot overrides the install's recorded channel; an
            // install stored as stable whose family appears in AllFamilies is shown and judged as
            // Lts, since the overridden channel is also what GetReleaseStatus receives.
            var channel = ltsSupport.AllFamilies.Any(
                family => family.Family == install.Version.Family)
                ? BuildChannel.Lts
                : install.Channel;
            var (releaseStatus, releaseStatusBrush) = GetReleaseStatus(
                install.Version,
                channel,
                ltsSupport,
                latestStable);
            // Source precedence: IsManaged wins, then a blank or whitespace uninstall command
            // means Portable, otherwise Installed. The favorite brush pair matches
            // PreviewFile.Ready.
            return new InstallItem(
                install,
                channel,
                install.Version.ToString(),
                releaseStatus,
                releaseStatusBrush,
                install.IsManaged
                    ? "Managed"
                    : string.IsNullOrWhiteSpace(install.UninstallCommand)
                        ? "Portable"
                        : "Installed",
                install.ExecutablePath,
                canUninstall ? "Uninstall" : "Show folder",
                canUninstall,
                favorite ? "#A85F2A" : "#858585");
        }
    }

    public sealed partial record PreviewFile
    {
        /// <summary>
        /// An expanded header with files omits its bottom edge, members keep only side edges, and
        /// the last member closes the bottom, so the outline is continuous. Collapsed or empty
        /// groups and ungrouped rows get no outline.
        /// </summary>
        public Thickness GroupOutlineThickness =>
            IsManualGroupHeader && IsManualGroupExpanded && ManualGroupFileCount > 0
                ? new Thickness(1, 1, 1, 0)
                : IsManualGroupMember && IsManualGroupExpanded
                    ? IsLastManualGroupMember
                        ? new Thickness(1, 0, 1, 1)
                        : new Thickness(1, 0, 1, 0)
                    : new Thickness(0);

        /// <summary>
        /// Unlike the normal outline, this one does not depend on expansion for members, and a
        /// collapsed or empty header gets a full 2-unit border.
        /// </summary>
        public Thickness GroupDropTargetOutlineThickness =>
            IsManualGroupHeader
                ? IsManualGroupExpanded && ManualGroupFileCount > 0
                    ? new Thickness(2, 2, 2, 0)
                    : new Thickness(2)
                : IsManualGroupMember
                    ? IsLastManualGroupMember
                        ? new Thickness(2, 0, 2, 2)
                        : new Thickness(2, 0, 2, 0)
                    : new Thickness(0);

        /// <summary>
        /// The -1 bottom margin pulls the overlay into the next row exactly where the outline
        /// continues downward: below an expanded non-empty header or a non-last member.
        /// </summary>
        public Thickness GroupDropTargetOverlayMargin =>
            (IsManualGroupHeader && IsManualGroupExpanded && ManualGroupFileCount > 0) ||
            (IsManualGroupMember && !IsLastManualGroupMember)
                ? new Thickness(0, 0, 0, -1)
                : new Thickness(0);

        /// <summary>
        /// Corners follow the same block shape: an expanded non-empty header rounds only the top
        /// (10), the last member only the bottom, middle members are square, and standalone rows or
        /// collapsed headers use 8 all round.
        /// </summary>
        public CornerRadius RowCornerRadius =>
            IsManualGroupHeader
                ? IsManualGroupExpanded && ManualGroupFileCount > 0
                    ? new CornerRadius(10, 10, 0, 0)
                    : new CornerRadius(8)
                : IsManualGroupMember
                    ? IsLastManualGroupMember
                        ? new CornerRadius(0, 0, 10, 10)
                        : new CornerRadius(0)
                    : new CornerRadius(8);

        public string OptionsToolTip => IsManualGroupHeader ? "Group options" : "File options";

        /// <summary>
        /// Status is lowercased with the invariant culture so it reads inside the sentence, for
        /// example "Scene, Blender 4.1, ready, modified Today 14:30".
        /// </summary>
        public string AutomationName =>
            IsManualGroupHeader
                ? $"{Name}, {(IsIncrementalGroupHeader ? "incremental group" : "group")}, {ManualGroupFileCountText}, {Status.ToLowerInvariant()}"
                : $"{Name}, Blender {Version}, {Status.ToLowerInvariant()}, modified {ModifiedDate} {ModifiedTime}";

        public string AutomationHelpText =>
            IsManualGroupHeader
                ? "Press Enter or Space to collapse or expand this group. Use Up and Down Arrow to move between rows."
                : "Use Up and Down Arrow to move between rows. Tab reaches favorite, Blender version, remark, action, and options controls. Enter does not open the file.";

        public string FavoriteAutomationName => $"Toggle favorite for {Name}";

        public string VersionAutomationName => $"Blender version for {Name}";

        public string RemarkAutomationName =>
            IsManualGroupHeader ? $"Remark for group {Name}" : $"Remark for {Name}";

        public string ActionAutomationName => $"{ActionText} {Name}";

        public string OptionsAutomationName =>
            IsManualGroupHeader ? $"Options for group {Name}" : $"Options for {Name}";

        public string TutorialRowTargetId =>
            IsManualGroupHeader ? "projects.file-group" : string.Empty;

        public string TutorialFavoriteTargetId =>
            IsManualGroupHeader ? string.Empty : "projects.file-favorite";

        public string TutorialVersionTargetId =>
            IsManualGroupHeader ? string.Empty : "projects.file-version";

        /// <summary>
        /// ActionText "Install" comes only from the MissingVersion factory and takes precedence
        /// over Status here and in ActionToolTip.
        /// </summary>
        public string TutorialActionTargetId =>
            IsManualGroupHeader
                ? string.Empty
                : ActionText == "Install"
                    ? "projects.missing-install"
                    : "projects.file-open";

        public string ActionToolTip =>
            ActionText == "Install"
                ? "Find this missing Blender version in Downloads."
                : Status switch
                {
                    "File missing" => "This .blend file is missing and cannot be opened.",
                    "File unreadable" => "This .blend file cannot be read or opened.",
                    "Opening..." => "Blender is opening this .blend file.",
                    "Open" => "This .blend file is open in Blender.",
                    "Already open" => "This .blend file is already open.",
                    _ => "Open this .blend file with the selected Blender version.",
                };

        public DateTime ModifiedAt
        {
            get
            {
                // A stored sort timestamp is preferred, and the text fields are only a fallback.
                if (SortModifiedAt.HasValue)
                {
                    return SortModifiedAt.Value;
                }

                // "Today" and "Yesterday" resolve against the current local date at the time of
                // reading; other text is parsed with the invariant culture, and unparseable text
                // becomes DateTime.MinValue, so such rows sort as oldest.
                var date = ModifiedDate switch
                {
                    "Today" => DateTime.Today,
                    "Yesterday" => DateTime.Today.AddDays(-1),
                    _ when DateTime.TryParse(
                        ModifiedDate,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AllowWhiteSpaces,
                        out var parsed) => parsed,
                    _ => DateTime.MinValue,
                };
                // date.Date drops any time part of the parsed date before adding ModifiedTime; for
                // example "Yesterday" with "14:30" gives yesterday at 14:30. When the time is
                // unparseable, the date is returned as parsed.
                return TimeSpan.TryParse(ModifiedTime, CultureInfo.InvariantCulture, out var time)
                    ? date.Date.Add(time)
                    : date;
            }
        }

        /// <summary>
        /// Here favorite only chooses the favorite brush; the two missing-state factories always
        /// use the neutral brush.
        /// </summary>
        public static PreviewFile Ready(
            string name,
            string folder,
            string date,
            string time,
            string version,
            bool favorite = false) =>
            new(name, folder, date, time, version, "Ready", "#E6E6E6", "Open", true, favorite ? "#A85F2A" : "#858585", "#E6E6E6");

        /// <summary>
        /// "Install" as the action routes the row to Downloads through ActionToolTip and
        /// TutorialActionTargetId.
        /// </summary>
        public static PreviewFile MissingVersion(
            string name,
            string folder,
            string date,
            string time,
            string version) =>
            new(name, folder, date, time, version, "Version missing", "#B66A64", "Install", true, "#858585", "#B66A64");

        /// <summary>
        /// The action stays "Open", but the "File missing" status gives the tooltip that says the
        /// file cannot be opened.
        /// </summary>
        public static PreviewFile MissingFile(
            string name,
            string folder,
            string date,
            string time,
            string version) =>
            new(name, folder, date, time, version, "File missing", "#B66A64", "Open", false, "#858585", "#E6E6E6");
    }

    public sealed record VersionOption(string Label, bool IsOriginal);
}
