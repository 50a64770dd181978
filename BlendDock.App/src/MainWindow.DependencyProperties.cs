/*
 * Defines the main window's static brushes and WPF dependency properties, the row records its
 * asset list binds to, and a few small helpers. The properties cover the animated sidebar and
 * inspector widths, their label opacities, and whether a file drag is in progress.
 * AssetResultItem.From turns one BlendAssetIndexEntry into display text: a type badge, a readable
 * kind label, a detail line built from link and marking state, and a freshness text with a
 * matching brush. The other helpers restamp search documents with a batch number, build a Blender
 * favorite, and check whether a file or group is the one whose menu is open.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BlendDock.Core.Models;
using BlendDock.Infrastructure;
using WpfApplication = System.Windows.Application;
using WpfApplicationKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfClipboard = System.Windows.Clipboard;
using WpfMessageBox = System.Windows.MessageBox;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BlendDock.Core.Assets;
using BlendDock.Infrastructure.Assets;
using BlendDock.Core.Search;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Search;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every result row; From picks this brush for entries whose IndexFreshness is
    /// Current.
    /// </summary>
    private static readonly Brush CurrentAssetBrush = new SolidColorBrush(Color.FromRgb(125, 183, 122));
    /// <summary>
    /// Used for any freshness other than Current, paired with the "Needs refresh" text.
    /// </summary>
    private static readonly Brush StaleAssetBrush = new SolidColorBrush(Color.FromRgb(208, 138, 76));
    private static readonly TimeSpan AppUpdateReminderInterval = TimeSpan.FromDays(7);
    public static readonly DependencyProperty SidebarLabelOpacityProperty =
        DependencyProperty.Register(nameof(SidebarLabelOpacity), typeof(double), typeof(MainWindow), new PropertyMetadata(1.0));
    /// <summary>
    /// Starts at 252, and AnimatedSidebarWidthChanged runs on every change, including each step of
    /// an animation.
    /// </summary>
    public static readonly DependencyProperty AnimatedSidebarWidthProperty =
        DependencyProperty.Register(
            nameof(AnimatedSidebarWidth),
            typeof(double),
            typeof(MainWindow),
            new PropertyMetadata(252.0, AnimatedSidebarWidthChanged));
    /// <summary>
    /// Defaults to 0.0, so inspector labels start hidden, while the inspector width starts at 58.
    /// </summary>
    public static readonly DependencyProperty InspectorLabelOpacityProperty =
        DependencyProperty.Register(nameof(InspectorLabelOpacity), typeof(double), typeof(MainWindow), new PropertyMetadata(0.0));
    public static readonly DependencyProperty AnimatedInspectorWidthProperty =
        DependencyProperty.Register(
            nameof(AnimatedInspectorWidth),
            typeof(double),
            typeof(MainWindow),
            new PropertyMetadata(58.0, AnimatedInspectorWidthChanged));
    public static readonly DependencyProperty IsFileDragActiveProperty =
        DependencyProperty.Register(nameof(IsFileDragActive), typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    /// <summary>
    /// Pairs a display name with the key that identifies the filter.
    /// </summary>
    public sealed record AssetFilterOption(string Name, string Key);
    private sealed record AssetResultItem
    {
        public required BlendAssetIndexEntry Asset { get; init; }
        /// <summary>
        /// Joins project id, file id and asset key with "|"; the "N" format writes each Guid as 32
        /// hex digits without hyphens.
        /// </summary>
        public required string SelectionKey { get; init; }
        public required string TypeBadge { get; init; }
        public required string TypeLabel { get; init; }
        public required string Name { get; init; }
        public required string DetailText { get; init; }
        public required string FileName { get; init; }
        public required string FilePath { get; init; }
        public required string ProjectName { get; init; }
        public required string GroupText { get; init; }
        public required string FreshnessText { get; init; }
        public required Brush FreshnessBrush { get; init; }
        public string ShowFileAutomationName => $"Show source file for {Name}";
        /// <summary>
        /// Gives UI Automation clients a spoken summary such as "Material Steel, in props.blend,
        /// Props".
        /// </summary>
        public string AutomationName => $"{TypeLabel} {Name}, in {FileName}, {ProjectName}";
        public string AutomationHelpText =>
            "Enter or Show file navigates to the registered source without opening Blender.";

        /// <summary>
        /// Adds context parts in a fixed order and joins them with " · ". For example, a Linked,
        /// asset-marked entry with 3 relationships yields "Linked · Asset Browser asset · 3
        /// related".
        /// </summary>
        public static AssetResultItem From(BlendAssetIndexEntry asset)
        {
            var context = new List<string>();
            // DataType is added only when it differs from the kind's name, ignoring case, so
            // DataType "mesh" with Kind Mesh is skipped as redundant.
            if (!string.IsNullOrWhiteSpace(asset.DataType) &&
                !asset.DataType.Equals(asset.Kind.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                context.Add(asset.DataType);
            }
            // Any state other than Local or Linked is labeled "Indirect link".
            if (asset.LinkState != BlendAssetLinkState.Local)
            {
                context.Add(asset.LinkState == BlendAssetLinkState.Linked ? "Linked" : "Indirect link");
            }
            if (asset.IsAssetMarked)
            {
                context.Add("Asset Browser asset");
            }
            if (asset.Relationships.Count > 0)
            {
                context.Add($"{asset.Relationships.Count} related");
            }
            // Keeps the detail line from being empty when no other part applies.
            if (context.Count == 0)
            {
                context.Add("Local datablock");
            }

            return new AssetResultItem
            {
                Asset = asset,
                SelectionKey = $"{asset.ProjectId:N}|{asset.FileId:N}|{asset.AssetKey}",
                TypeBadge = TypeBadgeFor(asset.Kind),
                TypeLabel = FormatAssetKind(asset.Kind),
                Name = asset.Name,
                DetailText = string.Join(" · ", context),
                FileName = asset.FileName,
                FilePath = asset.FilePath,
                ProjectName = asset.ProjectName,
                GroupText = string.IsNullOrWhiteSpace(asset.GroupName) ? "No group" : asset.GroupName,
                FreshnessText = asset.IndexFreshness == BlendAssetIndexFreshness.Current ? "Current" : "Needs refresh",
                FreshnessBrush = asset.IndexFreshness == BlendAssetIndexFreshness.Current ? CurrentAssetBrush : StaleAssetBrush
            };
        }

        /// <summary>
        /// Kinds not listed fall back to the first two letters of the enum name in upper case, so
        /// GreasePencil gives "GR". Math.Min keeps a one-letter name from throwing.
        /// </summary>
        private static string TypeBadgeFor(BlendAssetKind kind) => kind switch
        {
            BlendAssetKind.Object => "OB",
            BlendAssetKind.Collection => "CO",
            BlendAssetKind.Mesh => "ME",
            BlendAssetKind.Material => "MA",
            BlendAssetKind.Image => "IM",
            BlendAssetKind.Texture => "TX",
            BlendAssetKind.NodeGroup => "NO",
            BlendAssetKind.Action => "AC",
            BlendAssetKind.Armature => "AR",
            BlendAssetKind.Camera => "CA",
            BlendAssetKind.Light => "LI",
            BlendAssetKind.Scene => "SC",
            BlendAssetKind.World => "WO",
            _ => kind.ToString()[..Math.Min(2, kind.ToString().Length)].ToUpperInvariant()
        };

        /// <summary>
        /// Kinds not listed show the enum name unchanged, for example "Mesh".
        /// </summary>
        private static string FormatAssetKind(BlendAssetKind kind) => kind switch
        {
            BlendAssetKind.NodeGroup => "Node group",
            BlendAssetKind.GreasePencil => "Grease Pencil",
            BlendAssetKind.ShapeKey => "Shape key",
            BlendAssetKind.HairCurves => "Hair curves",
            BlendAssetKind.LightProbe => "Light probe",
            BlendAssetKind.MovieClip => "Movie clip",
            BlendAssetKind.ParticleSettings => "Particles",
            BlendAssetKind.PointCloud => "Point cloud",
            BlendAssetKind.TextBlock => "Text block",
            _ => kind.ToString()
        };
    }
    public sealed partial record GlobalSearchResultItem(ProjectSearchDocument Document);

    /// <summary>
    /// Yields a copy of each globalSearchIndex document with QueryCacheBucket set to batch. The
    /// copies are built lazily each time the result is enumerated.
    /// </summary>
    private IEnumerable<ProjectSearchDocument> NextBatch(int batch) =>
        globalSearchIndex.Select(item => item with { QueryCacheBucket = batch });

    /// <summary>
    /// The version must not be null, because .Value on a null version throws. The label is
    /// "Installed" only when installedBlenderBuilds holds that version. A null list makes the
    /// comparison false and gives "Saved version".
    /// </summary>
    private FavoriteItem CreateBlenderFavorite(BlenderVersion? version) =>
        FavoriteItem.Blender(version!.Value, installedBlenderBuilds?.Any(install => install.Version == version.Value) == true ? "Installed" : "Saved version");

    /// <summary>
    /// Every file-menu check compares against the same activeFileMenuId, so all of them are true
    /// for the same single file at once.
    /// </summary>
    private bool IsActiveFileMenu(ProjectFileEntry candidate) => candidate.Id == activeFileMenuId;
    private bool IsActiveFileVisibilityMenu(ProjectFileEntry candidate) => candidate.Id == activeFileMenuId;
    private bool IsActiveFileTagMenu(ProjectFileEntry candidate) => candidate.Id == activeFileMenuId;
    private bool IsActiveFileBuildMenu(ProjectFileEntry candidate) => candidate.Id == activeFileMenuId;
    /// <summary>
    /// Both group checks use activeFileGroupMenuId, which is tracked separately from the file menu.
    /// </summary>
    private bool IsActiveGroupMenu(ProjectFileGroup candidate) => candidate.Id == activeFileGroupMenuId;
    private bool IsActiveGroupTagMenu(ProjectFileGroup candidate) => candidate.Id == activeFileGroupMenuId;
    private bool IsActiveFileHintMenu(ProjectFileEntry candidate) => candidate.Id == activeFileMenuId;
    private bool IsActiveFileHandoffMenu(ProjectFileEntry candidate) => candidate.Id == activeFileMenuId;
}
