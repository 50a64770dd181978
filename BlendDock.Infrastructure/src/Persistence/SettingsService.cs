/*
 * Loads settings through the atomic store, upgrades older schema versions step by step to 5, and
 * repairs missing or invalid values before handing them out. LoadAsync refuses a newer schema,
 * runs each pending migration in order, then normalizes and writes back only if something changed.
 * SaveAsync stamps the current schema and normalizes every time before delegating to the store.
 * Normalize is the step both share: it fills null collections, resolves directories to full paths
 * and clamps the inspector width.
 */
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Runtime;

namespace BlendDock.Infrastructure.Persistence;

public sealed class SettingsService(AtomicJsonStore<BlendDockSettings> store, AppPaths paths)
{
    /// <summary>
    /// Bump together with a new migration block in LoadAsync; SaveAsync stamps this value onto
    /// every saved document.
    /// </summary>
    private const int CurrentSchemaVersion = 5;

    public string? DamagedCopyPath => store.DamagedCopyPath;

    public async Task<BlendDockSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        var settings = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A NEWER schema is the one legitimate refusal: running this build over it and
        // writing it back would downgrade a newer install's file, silently dropping every
        // field this build does not know about. Everything at or below the current schema
        // is migrated or defaulted, never refused.
        if (settings.SchemaVersion > CurrentSchemaVersion)
            throw new InvalidDataException($"Settings schema {settings.SchemaVersion} is newer than this BlenDock version supports.");

        // Captured before the migrations raise SchemaVersion, so an upgraded file is written back
        // even when normalization finds nothing else to fix.
        var needsSave = settings.SchemaVersion < CurrentSchemaVersion;
        if (settings.SchemaVersion < 2)
        {
            // Older releases showed only stable Blender, so schema 2 enables the complete
            // catalog for upgraders. Daily or experimental files carrying schema 2 or later
            // are settings the user chose themselves and must survive unchanged.
            settings.IncludeDailyBuilds = true;
            settings.IncludeExperimentalBuilds = true;
            settings.SchemaVersion = 2;
        }

        // Schema 3 needs no field changes here; the step only advances the version so the later
        // blocks still run in order.
        if (settings.SchemaVersion < 3)
            settings.SchemaVersion = 3;

        if (settings.SchemaVersion < 4)
        {
            settings.InspectorOpen = false;
            settings.InspectorWidth = 336;
            settings.SchemaVersion = 4;
        }

        if (settings.SchemaVersion < 5)
        {
            settings.InspectorSectionStates = new Dictionary<string, bool>();
            settings.SchemaVersion = 5;
        }

        // The non-short-circuit | makes Normalize run even when needsSave is already true, so a
        // migrated file is also repaired before it is written.
        if (needsSave | Normalize(settings))
            await store.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
        return settings;
    }

    public Task SaveAsync(BlendDockSettings settings, CancellationToken cancellationToken = default)
    {
        if (settings.SchemaVersion > CurrentSchemaVersion)
            throw new InvalidDataException($"Settings schema {settings.SchemaVersion} is newer than this BlenDock version supports.");
        settings.SchemaVersion = CurrentSchemaVersion;
        // Its changed flag is ignored here because a save always writes.
        Normalize(settings);
        return store.SaveAsync(settings, cancellationToken);
    }

    /// <summary>
    /// Returns true when any stored value differed from its normalized form, which LoadAsync uses
    /// to decide on a write-back.
    /// </summary>
    private bool Normalize(BlendDockSettings settings)
    {
        var changed = false;
        var installRoot = NormalizeDirectory(settings.InstallRoot, paths.InstallRoot);
        var downloadRoot = NormalizeDirectory(settings.DownloadRoot, paths.DownloadRoot);
        // Comparison ignores case, so a root differing only in case does not count as a change,
        // though the full-path form still replaces it below.
        changed |= !string.Equals(settings.InstallRoot, installRoot, StringComparison.OrdinalIgnoreCase);
        changed |= !string.Equals(settings.DownloadRoot, downloadRoot, StringComparison.OrdinalIgnoreCase);
        settings.InstallRoot = installRoot;
        settings.DownloadRoot = downloadRoot;
        // Blank entries and entries Path.GetFullPath rejects are dropped, and duplicates are
        // removed ignoring case, keeping the first occurrence.
        var normalizedScanRoots = (settings.BlenderScanRoots ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(TryNormalizeDirectory)
            .Where(value => value is not null)
            .Select(value => value!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A null list counts as a change even when it normalizes to empty.
        changed |= settings.BlenderScanRoots is null ||
            !settings.BlenderScanRoots.SequenceEqual(normalizedScanRoots, StringComparer.OrdinalIgnoreCase);
        settings.BlenderScanRoots = normalizedScanRoots;
        if (settings.FavoriteBlenderVersions is null)
        {
            settings.FavoriteBlenderVersions = [];
            changed = true;
        }

        if (settings.ColumnWidths is null)
        {
            settings.ColumnWidths = [];
            changed = true;
        }

        if (settings.CatalogNotificationVersions is null)
        {
            settings.CatalogNotificationVersions = [];
            changed = true;
        }

        if (settings.InspectorSectionStates is null)
        {
            settings.InspectorSectionStates = [];
            changed = true;
        }

        if (settings.TutorialProgress is null)
        {
            settings.TutorialProgress = new BlendDock.Core.Tutorials.TutorialProgressState();
            changed = true;
        }

        if (settings.TutorialProgress.Tutorials is null)
        {
            settings.TutorialProgress.Tutorials = new();
            changed = true;
        }

        if (settings.TutorialProgress.DismissedTips is null)
        {
            settings.TutorialProgress.DismissedTips = [];
            changed = true;
        }

        // Non-finite widths reset to 336; finite ones clamp into 280 to 420, so 500 becomes 420
        // and 200 becomes 280, and the 0.01 tolerance keeps tiny floating-point differences from
        // triggering a save.
        var normalizedInspectorWidth = double.IsFinite(settings.InspectorWidth)
            ? Math.Clamp(settings.InspectorWidth, 280d, 420d)
            : 336;
        changed |= Math.Abs(settings.InspectorWidth - normalizedInspectorWidth) > 0.01;
        settings.InspectorWidth = normalizedInspectorWidth;
        return changed;
    }

    /// <summary>
    /// A blank value falls back to the AppPaths default; if the value cannot be resolved, the
    /// fallback is resolved instead, and that call can throw for a bad fallback.
    /// </summary>
    private static string NormalizeDirectory(string? value, string fallback) =>
        TryNormalizeDirectory(string.IsNullOrWhiteSpace(value) ? fallback : value) ?? Path.GetFullPath(fallback);

    private static string? TryNormalizeDirectory(string value)
    {
        try { return Path.GetFullPath(value); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }
    }
}
