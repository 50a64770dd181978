/*
 * Builds the display rows that the main window binds to for installs, downloads, sidebar
 * categories and favorites. Each record carries ready-made text, hex brush strings and
 * screen-reader names, so the view reads them without any conversion. A download row is built
 * through From, which turns a release artifact and its installed, requested and favorite flags
 * into these fields. Its status label and brush come from a switch on the build channel.
 * SelectionKey gives download and favorite rows a string identity.
 */
using System;
using System.Windows;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Catalog;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    public sealed partial record InstallItem
    {
        /// <summary>
        /// Arms are tried top down, so a maintained LTS version is caught before the plain LTS
        /// fallback. A stable build whose family matches the latest stable family is "Current
        /// stable". With no known latest stable, a stable build shows the neutral "Stable build".
        /// </summary>
        private static (string Name, string Brush) GetReleaseStatus(
            BlenderVersion version,
            BuildChannel channel,
            LtsSupportSnapshot ltsSupport,
            BlenderVersion? latestStable)
        {
            return channel switch
            {
                BuildChannel.Lts when ltsSupport.IsMaintained(version) => ("Maintained LTS", "#C78A5C"),
                BuildChannel.Lts => ("Previous LTS", "#858585"),
                BuildChannel.Stable when latestStable is { } stable && version.Family == stable.Family =>
                    ("Current stable", "#A85F2A"),
                BuildChannel.Stable when latestStable is not null => ("Previous build", "#858585"),
                BuildChannel.Stable => ("Stable build", "#B0B0B0"),
                BuildChannel.Daily => ("Daily build", "#B0B0B0"),
                _ => ("Experimental", "#B0B0B0")
            };
        }
    }

    public sealed record DownloadItem(
        ReleaseArtifact Artifact,
        string Version,
        string ReleaseStatus,
        string ReleaseStatusBrush,
        string Architecture,
        string Package,
        string Source,
        string ActionText,
        bool CanInstall,
        string RowBackground,
        bool IsRequested,
        string FavoriteBrush,
        bool IsSelected = false)
    {
        /// <summary>
        /// Two artifacts with the same absolute download URI get the same key.
        /// </summary>
        public string SelectionKey => Artifact.DownloadUri.AbsoluteUri;

        public string AutomationName => $"Blender {Version}, {ReleaseStatus}, {Architecture}, {Package}, {ActionText}";

        public string AutomationHelpText => "Tab reaches favorite and install controls.";

        public string FavoriteAutomationName => $"Toggle favorite for Blender {Version}";

        public string ActionAutomationName => $"{ActionText} Blender {Version}";

        public static DownloadItem From(
            ReleaseArtifact artifact,
            bool installed,
            bool requested,
            bool favorite,
            LtsSupportSnapshot ltsSupport,
            BlenderVersion? latestStable)
        {
            // The status here comes from this record's own switch, not the one in InstallItem.
            var (status, brush) = GetReleaseStatus(artifact, ltsSupport, latestStable);
            // Arguments are positional and must follow the record's parameter order. An installed
            // artifact reads "Installed" and cannot be installed again. Any architecture other
            // than X64 is labelled ARM64. The source is the download host, and IsSelected keeps
            // its false default.
            return new DownloadItem(
                artifact,
                artifact.Version.ToString(),
                status,
                brush,
                artifact.Architecture == CpuArchitecture.X64 ? "x64" : "ARM64",
                artifact.PackageKind.ToString().ToUpperInvariant(),
                artifact.DownloadUri.Host,
                installed ? "Installed" : "Install",
                !installed,
                "#191919",
                requested,
                favorite ? "#A85F2A" : "#858585");
        }

        /// <summary>
        /// Unlike InstallItem's switch, a stable build with a null latestStable falls through to
        /// "Previous build", not "Stable build". An LTS version that is no longer maintained is
        /// "Previous LTS"; any other LTS version is "Maintained LTS".
        /// </summary>
        private static (string Name, string Brush) GetReleaseStatus(
            ReleaseArtifact artifact,
            LtsSupportSnapshot ltsSupport,
            BlenderVersion? latestStable)
        {
            return artifact.Channel switch
            {
                BuildChannel.Stable when latestStable is { } stable && artifact.Version.Family == stable.Family =>
                    ("Current stable", "#A85F2A"),
                BuildChannel.Stable => ("Previous build", "#858585"),
                BuildChannel.Daily => ("Daily build", "#B0B0B0"),
                BuildChannel.Lts when !ltsSupport.IsMaintained(artifact.Version) =>
                    ("Previous LTS", "#858585"),
                BuildChannel.Lts => ("Maintained LTS", "#C78A5C"),
                _ => ("Experimental", "#B0B0B0")
            };
        }
    }

    public sealed record CategoryItem(string Key, string Name, string Summary, string Initials)
    {
        /// <summary>
        /// Read by screen readers as the sidebar entry's name and summary.
        /// </summary>
        public string AutomationName => $"{Name}. {Summary}.";

        public string AutomationHelpText => "Use Up and Down Arrow to choose this sidebar destination.";
    }

    public sealed partial record FavoriteItem(
        FavoriteKind Kind,
        string Type,
        string Name,
        string Details,
        string ActionText,
        Guid? ProjectId,
        Guid? FileId,
        BlenderVersion? Version,
        bool IsSelected = false)
    {
        /// <summary>
        /// The prefixes keep project, file and version keys apart. The N format writes a Guid as 32
        /// hex digits with no hyphens, and a null id adds nothing. Every kind other than Project
        /// and File is keyed by its version.
        /// </summary>
        public string SelectionKey =>
            Kind switch
            {
                FavoriteKind.Project => $"project:{ProjectId:N}",
                FavoriteKind.File => $"file:{ProjectId:N}:{FileId:N}",
                _ => $"version:{Version}"
            };

        public string AutomationName => $"{Type}, {Name}, {Details}, {ActionText}";
    }
}
