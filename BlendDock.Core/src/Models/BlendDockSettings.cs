/*
 * Holds app-wide preferences and UI state as a plain mutable object whose initializers give every
 * setting a default, so a new instance is usable before any saved values are applied.
 */
using BlendDock.Core.Tutorials;

namespace BlendDock.Core.Models;

public sealed class BlendDockSettings
{
    public const int CurrentSchemaVersion = 5;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string? InstallRoot { get; set; }
    public List<string> BlenderScanRoots { get; set; } = [];
    public string? DownloadRoot { get; set; }
    public List<string> FavoriteBlenderVersions { get; set; } = [];
    /// <summary>
    /// Category selections are plain strings that start at fixed labels such as "LTS" or "General";
    /// nothing here checks them against a known set.
    /// </summary>
    public string SelectedInstallCategory { get; set; } = "LTS";
    public string SelectedDownloadCategory { get; set; } = "LTS";
    public string SelectedFavoriteCategory { get; set; } = "All";
    public string SelectedSettingsCategory { get; set; } = "General";
    public string SelectedHelpCategory { get; set; } = "Guide";
    /// <summary>
    /// ColumnWidths and the other dictionaries and lists start empty rather than null, so callers
    /// can read or add keys without a null check.
    /// </summary>
    public Dictionary<string, double> ColumnWidths { get; set; } = [];
    public bool InspectorOpen { get; set; }
    public bool IncludeDailyBuilds { get; set; } = true;
    public bool IncludeExperimentalBuilds { get; set; } = true;
    public bool EnableHoverToolTips { get; set; } = true;
    public bool TrackIncrementalSaves { get; set; } = true;
    public DateTimeOffset? LastCatalogRefreshUtc { get; set; }
    /// <summary>
    /// InspectorWidth starts at 336, and nothing here limits its range.
    /// </summary>
    public double InspectorWidth { get; set; } = 336;
    public Dictionary<string, bool> InspectorSectionStates { get; set; } = [];
    public Dictionary<string, string> CatalogNotificationVersions { get; set; } = [];
    public string? AppUpdateNotifiedVersion { get; set; }
    public DateTimeOffset? AppUpdateNotifiedUtc { get; set; }
    public string? AppUpdateStartedVersion { get; set; }
    public TutorialProgressState TutorialProgress { get; set; } = new();
}
