/*
 * Runs the app's self-update flow through one shared notification area, and holds the window's
 * state fields and its constructor. CheckForAppUpdateAsync asks for a newer version and clears
 * leftover copies. It then reuses an installer already prepared on disk, or throttles repeat
 * reminders with values kept in settings and parks the offer in pendingAppUpdate until the
 * notification area is free. The notification button runs whatever notificationAction names:
 * preparing the download with live progress, restarting into the prepared plan, or opening the
 * download page after a failure recorded in failedAppUpdate. Every step reads and writes
 * appUpdateInProgress, pendingAppUpdate, preparedAppUpdate and failedAppUpdate, so the order in
 * which these are set and cleared decides what the next notice shows. The constructor reads the
 * capture flag first, because the preview data, the startup overlay and the topmost window depend
 * on it.
 */
using BlendDock.App.Inspector;
using BlendDock.Core;
using BlendDock.Core.Models;
using BlendDock.Core.Search;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Assets;
using BlendDock.Infrastructure.BlendFiles;
using BlendDock.Infrastructure.Catalog;
using BlendDock.Infrastructure.Persistence;
using BlendDock.Infrastructure.Runtime;
using BlendDock.Infrastructure.Projects;
using BlendDock.Infrastructure.Updates;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Collapses the project tools overlay and detaches both lists from their sources, so no
    /// mappings stay bound while it is hidden. Clearing activeProjectToolsProjectId marks that no
    /// project's tools are open, and focus is restored last, once the overlay has already
    /// collapsed.
    /// </summary>
    private void CloseProjectTools()
    {
        ProjectToolsOverlay.Visibility = Visibility.Collapsed;
        ProjectPreferredVersionChoice.ItemsSource = null;
        ProjectLibraryMappings.ItemsSource = null;
        activeProjectToolsProjectId = null;
        SetProjectToolsStatus(string.Empty);
        RestoreModalFocus();
    }

    /// <summary>
    /// Maps each character that GetInvalidFileNameChars lists to an underscore, then trims
    /// surrounding whitespace; on Windows "Shot: A/B" becomes "Shot_ A_B". When only whitespace is
    /// left, as with "   ", the fixed fallback name is returned instead. value must not be null,
    /// since Select is called on it directly.
    /// </summary>
    private static string SafeExportName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "BlenDock-project" : safe;
    }

    /// <summary>
    /// Opens project tools for the selected preview project and does nothing when none is selected.
    /// The registry entry with the same Id is used when it exists. Otherwise a ProjectGroup is
    /// built in memory from the preview's name and path, with a preferred version and two library
    /// mappings, and it is not added to projectDocument.
    /// </summary>
    public async Task ShowProjectToolsForCaptureAsync()
    {
        if (selectedProject is null)
        {
            return;
        }

        var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == selectedProject.Id)
            ?? new ProjectGroup
            {
                Id = selectedProject.Id,
                Name = selectedProject.Name,
                FolderPath = selectedProject.Path,
                PreferredBlenderVersion = new BlenderVersion(5, 0, 1),
                SharedLibraries =
                [
                    new ProjectLibraryMapping { Name = "Character library", LocalPath = @"D:\Studio\Characters" },
                    new ProjectLibraryMapping { Name = "Materials", LocalPath = string.Empty }
                ]
            };
        await ShowProjectToolsAsync(project);
    }

    /// <summary>
    /// The background update check; capture mode skips it, so no network call and no settings write
    /// happen there.
    /// </summary>
    private async Task CheckForAppUpdateAsync()
    {
        if (isCaptureMode)
        {
            return;
        }

        var check = await runtime.AppUpdates.CheckWithOutcomeAsync();
        // Clean-up runs on the thread pool so its file work stays off the UI thread. A failed
        // check skips it, because the current version is then unknown. Otherwise the offered
        // version is passed on, or null when there is none.
        if (check.Outcome != AppUpdateCheckOutcome.Failed)
        {
            // Leftover copies of the previous version are safe to remove once
            // nothing new needs them.
            await Task.Run(() => runtime.AppUpdateInstaller.CleanUp(check.Update?.Version));
        }

        // No newer version means nothing to show, and the reminder fields in settings are left
        // untouched.
        var update = check.Update;
        if (update is null)
        {
            return;
        }

        // An installer prepared earlier wins over the reminder throttle: the restart offer appears
        // even if this version was announced moments ago.
        if (TryShowPreparedAppUpdate(update))
        {
            return;
        }

        // A download of this version that started before, recorded by InstallAppUpdateAsync,
        // bypasses the throttle, so the offer comes back on each check. Versions are compared
        // without regard to case.
        var installStartedEarlier = string.Equals(
            appSettings.AppUpdateStartedVersion, update.Version, StringComparison.OrdinalIgnoreCase);
        // All four conditions must hold for the check to stay quiet. Example: the last notice
        // named this same version and was given less than AppUpdateReminderInterval ago, so the
        // method returns. A different version, a missing timestamp or an older notice each lead on
        // to a new offer.
        var alreadyNotifiedForThisVersion =
            !installStartedEarlier
            && string.Equals(appSettings.AppUpdateNotifiedVersion, update.Version, StringComparison.OrdinalIgnoreCase)
            && appSettings.AppUpdateNotifiedUtc is { } notifiedAtUtc
            && DateTimeOffset.UtcNow - notifiedAtUtc < AppUpdateReminderInterval;
        if (alreadyNotifiedForThisVersion)
        {
            return;
        }

        // The notice is recorded and saved before it is shown, so the reminder window starts now
        // and still holds after the app restarts.
        appSettings.AppUpdateNotifiedVersion = update.Version;
        appSettings.AppUpdateNotifiedUtc = DateTimeOffset.UtcNow;
        await SaveSettingsAsync();

        // The offer is parked in pendingAppUpdate. If another notification is visible it is not
        // shown here and simply stays in the slot.
        pendingAppUpdate = update;
        ShowPendingAppUpdateIfFree();
    }

    /// <summary>
    /// Whether a new version can be installed rather than only downloaded: the
    /// update allows it and BlenDock's folder can be written to. Anywhere else
    /// the update page remains the way to get it.
    /// </summary>
    private static bool CanInstallAppUpdate(AppUpdateInfo update)
    {
        // Both conditions must hold. The write check targets AppContext.BaseDirectory, the folder
        // the running app was loaded from, which is also the folder RestartIntoAppUpdateAsync
        // hands to the installer.
        return update.CanInstall
               && AppUpdateInstaller.CanWriteTo(AppContext.BaseDirectory);
    }

    /// <summary>
    /// Turns a previously downloaded and verified update back into "restart to
    /// install". Returns false when the update is not installable here or
    /// nothing valid is on disk for it.
    /// </summary>
    private bool TryShowPreparedAppUpdate(AppUpdateInfo update)
    {
        // The in-memory entry is matched by version alone and reused without asking the installer
        // again or repeating the install check.
        if (preparedAppUpdate is { } reminded
            && string.Equals(reminded.Update.Version, update.Version, StringComparison.OrdinalIgnoreCase))
        {
            // Reminded again while the installer is already prepared.
            ShowAppUpdateReady(reminded.Update);
            return true;
        }

        // Otherwise an installable update is looked up on disk; the property pattern both tests
        // the FindPrepared result for null and captures the plan path.
        if (!CanInstallAppUpdate(update)
            || runtime.AppUpdateInstaller.FindPrepared(update) is not { } planPath)
        {
            return false;
        }

        // This cached pair is what RestartIntoAppUpdateAsync later deconstructs, so the restart
        // offer has a plan to run.
        preparedAppUpdate = (update, planPath);
        ShowAppUpdateReady(update);
        return true;
    }

    /// <summary>
    /// Shows the pending update once no other notification owns the
    /// notification area.
    /// </summary>
    private void ShowPendingAppUpdateIfFree()
    {
        // The area counts as busy whenever UpdateNotification is visible, whatever it shows. The
        // pending offer is not cleared here, so a later call can still show it.
        if (pendingAppUpdate is not { } update
            || UpdateNotification.Visibility == Visibility.Visible)
        {
            return;
        }

        ShowAppUpdateAvailable(update);
    }

    private void ShowAppUpdateAvailable(AppUpdateInfo update)
    {
        // Both variants use NotificationAction.AppUpdate and differ only in wording and button
        // label. Which path a click takes is decided again in RunAppUpdateActionAsync.
        if (CanInstallAppUpdate(update))
        {
            ShowNotification(
                "BlenDock update available",
                $"BlenDock {update.Version} is available (you have {ProductIdentity.InformationalVersion}). "
                + "Update now installs it and restarts BlenDock: your projects, settings and licence stay as they are.",
                "Update now",
                "Update now: download BlenDock " + update.Version + ", check it and install it",
                NotificationAction.AppUpdate);
            return;
        }

        ShowNotification(
            "BlenDock update available",
            $"BlenDock {update.Version} is available (you have {ProductIdentity.InformationalVersion}). "
            + "Install it over this version: your projects, settings and licence stay as they are.",
            "Download",
            "Download: open the BlenDock downloads page on solvovio.com",
            NotificationAction.AppUpdate);
    }

    private async Task RunAppUpdateActionAsync(AppUpdateInfo update)
    {
        // The install check is repeated at click time, so the folder's state when the button is
        // pressed decides between installing and opening the page.
        if (CanInstallAppUpdate(update))
        {
            await InstallAppUpdateAsync(update);
        }
        else
        {
            OpenAppUpdatePage(update);
        }
    }

    /// <summary>
    /// Downloads and verifies the update in the background, then offers a
    /// restart.
    /// </summary>
    private async Task InstallAppUpdateAsync(AppUpdateInfo update)
    {
        // Stops a second download from starting while one runs, for example when the button is
        // clicked twice.
        if (appUpdateInProgress)
        {
            return;
        }

        // The order matters: the in-progress flag must be set before ShowAppUpdateProgress is
        // called, or outside capture mode that method returns without showing anything. Recording
        // AppUpdateStartedVersion lets later checks bypass the reminder throttle for this version.
        // Resetting the dismissed flag lets progress show even if an earlier download's progress
        // was closed.
        appUpdateInProgress = true;
        appUpdateProgressDismissed = false;
        appSettings.AppUpdateStartedVersion = update.Version;
        await SaveSettingsAsync();
        ShowAppUpdateProgress(update, 0);

        // Progress<double> captures the UI thread's synchronization context when it is created
        // here, so each report reaches ShowAppUpdateProgress on the UI thread. Reports are
        // fractions, shown as percentages.
        var progress = new Progress<double>(value => ShowAppUpdateProgress(update, value));
        try
        {
            var planPath = await runtime.AppUpdateInstaller.PrepareAsync(update, progress);
            preparedAppUpdate = (update, planPath);
            // The flag is cleared before the ready notice appears, so progress reports still
            // queued on the dispatcher are dropped by ShowAppUpdateProgress instead of covering
            // the restart offer.
            appUpdateInProgress = false;
            ShowAppUpdateReady(update);
        }
        catch (Exception exception) when (exception is HttpRequestException
                                                    or TaskCanceledException
                                                    or IOException
                                                    or InvalidDataException
                                                    or UnauthorizedAccessException
                                                    or InvalidOperationException)
        {
            // Only the listed exception types are caught; any other propagates. The failed update
            // is kept in failedAppUpdate so the AppUpdatePage action has a target, and the button,
            // which the progress notice disabled, is enabled again.
            appUpdateInProgress = false;
            failedAppUpdate = update;
            UpdateNotificationAction.IsEnabled = true;
            ShowNotification(
                "The update couldn't be installed",
                exception.Message + " Nothing was changed. You can download BlenDock " + update.Version
                + " from solvovio.com instead.",
                "Download",
                "Download: open the BlenDock downloads page on solvovio.com",
                NotificationAction.AppUpdatePage);
        }
        finally
        {
            appUpdateInProgress = false;
        }
    }

    /// <summary>
    /// Shows the download progress. The notification is closable and the
    /// download keeps going in the background, but it never fights a failure
    /// notice, and progress reports stop once the user has closed it.
    /// </summary>
    private void ShowAppUpdateProgress(AppUpdateInfo update, double fraction)
    {
        // Outside capture mode, reports that arrive with no download running are ignored, which
        // covers reports delivered after success or failure.
        if (!appUpdateInProgress && !isCaptureMode)
        {
            return;
        }

        // A visible notice that carries an action, such as a failure or restart offer, is never
        // replaced. Progress notices use NotificationAction.None themselves, so each report
        // replaces the one before it.
        if (appUpdateProgressDismissed
            || (UpdateNotification.Visibility == Visibility.Visible
                && notificationAction != NotificationAction.None))
        {
            return;
        }

        // Example: a fraction of 0.42 is multiplied to 42 and shown as 42%.
        ShowNotification(
            "Updating BlenDock",
            $"Downloading and checking BlenDock {update.Version}… {Math.Round(fraction * 100):0}%",
            "Update now",
            "Update now: the update is downloading",
            NotificationAction.None);
        // The button stays disabled while downloading; ShowAppUpdateReady and the failure path
        // enable it again.
        UpdateNotificationAction.IsEnabled = false;
    }

    private void ShowAppUpdateReady(AppUpdateInfo update)
    {
        // Re-enabled because a preceding progress notice leaves the button disabled.
        UpdateNotificationAction.IsEnabled = true;
        ShowNotification(
            "BlenDock " + update.Version + " is ready",
            "Restart BlenDock to finish the update. It takes a few seconds.",
            "Restart now",
            "Restart now: close BlenDock, install the update and open it again",
            NotificationAction.AppUpdateRestart);
    }

    private async Task RestartIntoAppUpdateAsync()
    {
        // The positional pattern deconstructs the cached tuple; with nothing prepared there is
        // nothing to restart into.
        if (preparedAppUpdate is not (var update, var planPath))
        {
            return;
        }

        try
        {
            // Settings are saved first because the app shuts down right after the installer
            // starts.
            await SaveSettingsAsync();
            // The trailing separator is trimmed from the app folder, which is passed along with
            // the plan path and the running version.
            runtime.AppUpdateInstaller.StartApply(
                planPath,
                AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
                ProductIdentity.InformationalVersion);
        }
        catch (Exception exception) when (exception is InvalidOperationException
                                                   or System.ComponentModel.Win32Exception
                                                   or IOException)
        {
            // Same fallback as a failed download: the download page becomes the action and the app
            // keeps running.
            failedAppUpdate = update;
            ShowNotification(
                "The update couldn't start",
                exception.Message + " Nothing was changed. You can download BlenDock " + update.Version
                + " from solvovio.com instead.",
                "Download",
                "Download: open the BlenDock downloads page on solvovio.com",
                NotificationAction.AppUpdatePage);
            return;
        }

        // Shutdown is reached only when StartApply returned without throwing.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Reports the outcome of the restart-to-update this launch follows: either a
    /// failure notice or a quiet confirmation in the toolbar status.
    /// </summary>
    private bool ShowAppUpdateResult()
    {
        // The flags are matched without regard to case against every argument, the program path
        // included. The failure flag wins when both flags are present, and true is returned only
        // when the failure dialog was shown.
        var args = Environment.GetCommandLineArgs();
        if (args.Contains("--update-failed", StringComparer.OrdinalIgnoreCase))
        {
            ShowProjectNameDialog(
                PendingProjectAction.None,
                "The update couldn't be finished",
                "BlenDock couldn't replace its files, so it is still the previous version and nothing was changed."
                + " You can download the new version from solvovio.com/downloads and unzip it over this folder.",
                string.Empty,
                "Close");
            return true;
        }

        if (args.Contains("--updated-from", StringComparer.OrdinalIgnoreCase))
        {
            SetMainToolbarStatus("BlenDock was updated to " + ProductIdentity.InformationalVersion + ".");
        }

        return false;
    }

    private void OpenAppUpdatePage(AppUpdateInfo update)
    {
        try
        {
            // UseShellExecute lets the shell open the URI in the default browser; only the two
            // listed exception types are caught and turned into a toolbar message.
            Process.Start(new ProcessStartInfo(update.DownloadPage.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            SetMainToolbarStatus("Couldn't open the browser. Download BlenDock " + update.Version
                + " from solvovio.com/downloads.", true);
        }
    }

    /// <summary>
    /// Runs the action of the notice on show. The notice is closed first, so the download progress
    /// or a failure notice can take its place, and an update offer is taken out of the pending slot
    /// before that, so closing does not bring the same offer back. An incremental-save notice shows
    /// its file in its project the way a search result is shown.
    /// </summary>
    private async void ViewUpdateNotification_Click(object sender, RoutedEventArgs e)
    {
        // A case with a when guard needs its slot filled; when the slot is empty no case matches
        // and the notice stays open. A failed update also leaves failedAppUpdate before its page
        // opens, so that failure is not offered again.
        switch (notificationAction)
        {
            case NotificationAction.AppUpdate when pendingAppUpdate is { } update:
                pendingAppUpdate = null;
                DismissNotification();
                await RunAppUpdateActionAsync(update);
                break;
            case NotificationAction.AppUpdateRestart:
                DismissNotification();
                await RestartIntoAppUpdateAsync();
                break;
            case NotificationAction.AppUpdatePage when failedAppUpdate is { } failed:
                failedAppUpdate = null;
                DismissNotification();
                OpenAppUpdatePage(failed);
                break;
            case NotificationAction.Downloads:
                DismissNotification();
                await ShowDownloadsAsync(null);
                break;
            // The file is revealed through a file search document built here. When the project or
            // file is no longer in projectDocument, the project name falls back to empty and
            // GroupId to null.
            case NotificationAction.IncrementalFile when pendingIncrementalNotice is { } notice:
            {
                DismissNotification();
                var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == notice.ProjectId);
                await RevealGlobalSearchTargetAsync(new ProjectSearchDocument
                {
                    Kind = ProjectSearchDocumentKind.File,
                    ProjectId = notice.ProjectId,
                    ProjectName = project?.Name ?? string.Empty,
                    GroupId = project?.Files.FirstOrDefault(file => file.Id == notice.FileId)?.ManualGroupId,
                    FileId = notice.FileId,
                    Name = notice.FileName
                });
                break;
            }
        }
    }

    private void DismissUpdateNotification_Click(object sender, RoutedEventArgs e) => DismissNotification();

    /// <summary>
    /// A routed event handler has to be async void; an exception that CheckForUpdatesNowAsync does
    /// not catch is raised on the dispatcher.
    /// </summary>
    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesNowAsync();
    }

    /// <summary>
    /// The Help panel's manual update check: shows the BlenDock version that is
    /// running and tells the user plainly whether a newer one is available, or
    /// that the check could not be completed — it never stays silent.
    /// </summary>
    private async Task CheckForUpdatesNowAsync()
    {
        // The button stays disabled for the whole check, and the finally block enables it again on
        // every exit, the early returns and exceptions included.
        HelpCheckForUpdatesButton.IsEnabled = false;
        SetLiveRegionText(HelpUpdateStatus, "Checking solvovio.com…");
        try
        {
            var check = await runtime.AppUpdates.CheckWithOutcomeAsync();
            var update = check.Update;
            if (update is null)
            {
                // A null update covers both a failed check and an up-to-date one; Outcome tells
                // them apart.
                SetLiveRegionText(
                    HelpUpdateStatus,
                    check.Outcome == AppUpdateCheckOutcome.Failed
                        ? "Couldn't reach solvovio.com. Try again later."
                        : "You have the latest version, BlenDock " + ProductIdentity.InformationalVersion + ".");
                return;
            }

            // Downloading right now: offering "Update now" again would only
            // start a second download.
            if (appUpdateInProgress)
            {
                SetLiveRegionText(
                    HelpUpdateStatus,
                    "BlenDock " + update.Version + " is downloading.");
                // Clearing the dismissed flag makes the running download's progress notice
                // reappear on its next report.
                appUpdateProgressDismissed = false;
                return;
            }

            SetLiveRegionText(HelpUpdateStatus, "BlenDock " + update.Version + " is available.");
            // Unlike the background check, this manual path ignores the reminder throttle and
            // writes no settings. It also shows the offer even when another notice is visible,
            // because it calls ShowAppUpdateAvailable directly.
            if (TryShowPreparedAppUpdate(update))
            {
                return;
            }

            pendingAppUpdate = update;
            ShowAppUpdateAvailable(update);
        }
        finally
        {
            HelpCheckForUpdatesButton.IsEnabled = true;
        }
    }

    // The explicit capture states show BlenDock's real updater surfaces without
    // waiting for the public catalog that is published separately from app code.
    public void ShowHelpUpdateStatusForCapture()
    {
        // Sets the up-to-date text directly, with no network check.
        ShowHelpAboutPanelForCapture();
        SetLiveRegionText(
            HelpUpdateStatus,
            "You have the latest version, BlenDock " + ProductIdentity.InformationalVersion + ".");
    }

    /// <summary>
    /// Builds the update that the three capture methods below hand to the same notification methods
    /// a real check uses.
    /// </summary>
    private static AppUpdateInfo CaptureAppUpdate()
    {
        return new AppUpdateInfo(
            "1.0.3",
            new Uri("https://solvovio.com/downloads"),
            ReleasedOn: string.Empty,
            PackageUri: new Uri("https://solvovio.com/download/BlenDock-win-x64.zip"),
            Sha256: new string('0', 64));
    }

    public void ShowAppUpdateNotificationForCapture()
    {
        // Goes through the pending slot, so the free-area rule applies just as it does after a
        // real check.
        pendingAppUpdate = CaptureAppUpdate();
        ShowPendingAppUpdateIfFree();
    }

    public void ShowAppUpdateProgressForCapture()
    {
        // The in-progress gate passes because isCaptureMode is set, so progress shows at 42% with
        // no download running.
        ShowAppUpdateProgress(CaptureAppUpdate(), 0.42);
    }

    public void ShowAppUpdateReadyForCapture()
    {
        ShowAppUpdateReady(CaptureAppUpdate());
    }

    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    private IReadOnlyList<BlendDock.Core.Assets.BlendAssetIndexEntry> assetSearchIndex = Array.Empty<BlendDock.Core.Assets.BlendAssetIndexEntry>();
    /// <summary>
    /// Filter keys compare without regard to case.
    /// </summary>
    private readonly HashSet<string> selectedAssetFilters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each entry pairs a plural label with a single-word key for one asset kind.
    /// </summary>
    public IReadOnlyList<AssetFilterOption> AssetFilterOptions { get; } =
    [
        new("Actions", "Action"), new("Armatures (rigs)", "Armature"), new("Brushes", "Brush"),
        new("Cache files", "CacheFile"), new("Cameras", "Camera"), new("Collections", "Collection"),
        new("Curves", "Curve"), new("Fonts", "Font"), new("Grease Pencil data", "GreasePencil"),
        new("Hair curves", "HairCurves"), new("Images", "Image"), new("Lattices", "Lattice"),
        new("Libraries", "Library"), new("Lights", "Light"), new("Light probes", "LightProbe"),
        new("Line styles", "LineStyle"), new("Masks", "Mask"), new("Materials", "Material"),
        new("Meshes", "Mesh"), new("Metaballs", "Metaball"), new("Movie clips", "MovieClip"),
        new("Node groups", "NodeGroup"), new("Objects", "Object"), new("Palettes", "Palette"),
        new("Particle settings", "ParticleSettings"), new("Point clouds", "PointCloud"),
        new("Scenes", "Scene"), new("Shape keys", "ShapeKey"), new("Sounds", "Sound"),
        new("Speakers", "Speaker"), new("Text blocks", "TextBlock"), new("Textures", "Texture"),
        new("Volumes", "Volume"), new("Worlds", "World")
    ];

    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    private IReadOnlyList<ProjectSearchDocument> globalSearchIndex = Array.Empty<ProjectSearchDocument>();
    public ObservableCollection<GlobalSearchResultItem> GlobalSearchResults { get; } = [];

    private readonly InspectorCoordinator inspectorCoordinator = new();
    private readonly List<InspectorAnalysisRequest> inspectorAnalysisQueue = [];
    private readonly Dictionary<InspectorAnalysisKey, InspectorAnalysisViewState> inspectorAnalysisTransientStates = [];
    private string inspectorAnalysisFileName = string.Empty;
    /// <summary>
    /// Background priority places this timer's ticks behind input and rendering on the dispatcher.
    /// </summary>
    private readonly DispatcherTimer inspectorFileRefreshTimer = new(DispatcherPriority.Background);
    /// <summary>
    /// The requested and displayed inspector widths are stored separately and both start at 336.
    /// </summary>
    private double inspectorRequestedWidth = 336;
    private double inspectorDisplayWidth = 336;
    private readonly List<InstallItem> allInstallItems = [];
    private readonly List<DownloadItem> allDownloadItems = [];
    /// <summary>
    /// Each semaphore starts with one free slot and a maximum of one, so at most one holder runs at
    /// a time: one gate for catalog refreshes, one for incremental saves.
    /// </summary>
    private readonly SemaphoreSlim catalogRefreshGate = new(1, 1);
    private readonly SemaphoreSlim incrementalSaveGate = new(1, 1);
    private readonly Dictionary<Guid, ProjectLaunchState> projectLaunchStates = [];
    private readonly Stopwatch startupLogoGrowthElapsed = new();
    private ProjectRegistryDocument projectDocument = new();
    /// <summary>
    /// Starts with default settings; the update reminder and the hover-tip check in this file read
    /// it.
    /// </summary>
    private BlendDockSettings appSettings = new();
    private LtsSupportSnapshot ltsSupport = LtsSupportSnapshot.Fallback;
    private readonly HashSet<Guid> selectedFileIds = [];
    private readonly HashSet<Guid> activeGroupTransitions = [];
    private IReadOnlyList<Guid> pendingGroupFileIds = [];
    private double expandedSidebarWidth = 252;
    private readonly BlendDockRuntime runtime;
    /// <summary>
    /// Fixed at construction from the --capture argument.
    /// </summary>
    private readonly bool isCaptureMode;
    /// <summary>
    /// Filled only in capture mode; otherwise an empty list.
    /// </summary>
    private readonly List<PreviewProject> allProjects;
    private readonly DispatcherTimer openFileStatusTimer;
    private readonly DispatcherTimer fileDragAutoScrollTimer;
    private PreviewProject? selectedProject;
    private NavigationSection currentSection;
    private TutorialEngine? tutorialEngine;
    private TutorialProgressManager? tutorialProgress;
    private bool tutorialDemoWorkspaceActive;
    private bool settingsPanelInitialized;
    private bool helpPanelInitialized;
    private bool isPopulatingSettings;
    private bool licenseActionRunning;
    private bool isStartupLogoGrowing;

    private IReadOnlyList<ReleaseArtifact>? cachedReleases;
    /// <summary>
    /// Null until the first discovery, and set back to null when installs change.
    /// </summary>
    private IReadOnlyList<BlenderInstall>? installedBlenderBuilds;
    private bool isRefreshingInstalls;
    private bool isRefreshingDownloads;
    private bool isDownloadingBuild;
    private CancellationTokenSource? downloadCancellation;
    private BlenderVersion? requestedDownloadVersion;
    private string? selectedInstallKey;
    private string? selectedDownloadKey;
    private string? selectedFavoriteKey;

    /// <summary>
    /// True only while PrepareAsync runs; it blocks a second download and gates progress reports.
    /// </summary>
    private bool appUpdateInProgress;
    /// <summary>
    /// Checked by ShowAppUpdateProgress; reset when a download starts or a manual check finds one
    /// running.
    /// </summary>
    private bool appUpdateProgressDismissed;
    /// <summary>
    /// An offer waiting for the notification area or shown in it; cleared when its button is
    /// pressed.
    /// </summary>
    private AppUpdateInfo? pendingAppUpdate;
    /// <summary>
    /// The update whose download or restart failed; the AppUpdatePage action opens its download
    /// page.
    /// </summary>
    private AppUpdateInfo? failedAppUpdate;
    /// <summary>
    /// The update and its installer plan path on disk, set when preparation succeeds or a prepared
    /// plan is found.
    /// </summary>
    private (AppUpdateInfo Update, string PlanPath)? preparedAppUpdate;
    /// <summary>
    /// Which action the shared notification button runs; ViewUpdateNotification_Click switches on
    /// it.
    /// </summary>
    private NotificationAction notificationAction;
    private PendingIncrementalNotice? pendingIncrementalNotice;
    private PendingUnregisteredFileNotice? pendingUnregisteredFileNotice;

    private FrameworkElement? activeMenuAnchor;
    private FrameworkElement? activeFileMenuRoot;
    private Point? activeActionMenuCursorPoint;
    private Guid? activeFileMenuId;
    private Guid? activeFileGroupMenuId;
    private UIElement? modalFocusReturn;
    private PendingConfirmation pendingConfirmation;
    private PendingProjectAction pendingProjectAction;
    private string? pendingFolderPath;
    private BlenderInstall? pendingUninstall;
    private string? pendingUserDataBackupPath;
    private CancellationTokenSource? deleteUserDataCancellation;
    private ProjectFileEntry? pendingSafeOpenFile;
    private BlenderVersion? pendingSafeOpenVersion;
    private BlendFileSafetyCopyPlan? pendingSafeOpenCopyPlan;
    private BlendFileSafetyCopyPlan? pendingSafeOpenBackupPlan;
    private CancellationTokenSource? safeOpenCancellation;
    private Guid? activeProjectToolsProjectId;
    private bool projectToolsBusy;
    private CancellationTokenSource? projectToolsCancellation;
    private bool projectSetupImportBusy;
    private ToolTip? captureToolTip;

    private Guid? selectionAnchorFileId;
    private ListBoxItem? activeProjectDropTarget;
    private Border? activeFileDropTarget;
    private Guid? activeFileDropTargetGroupId;
    private GroupMotionAnimation? _groupMotionAnimation;
    private AnimationClock? _groupCollapseClock;
    private int activeGroupMotionCount;
    private bool fileSelectionOutlineUpdatePending;
    private bool groupShadowBoundsUpdatePending;
    private bool activeProjectConnectorUpdatePending;
    private bool isSmoothProjectScrollActive;
    private double smoothProjectScrollPosition;
    private double smoothProjectScrollTarget;
    private double smoothProjectScrollVelocity;
    private TimeSpan smoothProjectScrollLastFrame;
    private bool isSidebarCollapsed;
    private bool isSidebarWidthAnimating;
    private int sidebarAnimationGeneration;

    private bool isInspectorOpen;
    private int inspectorAnimationGeneration;
    private bool isDisposingInspector;
    private bool isRefreshingInspectorFile;
    private Guid? activeInspectorGroupId;
    private CancellationTokenSource? inspectorMetadataCancellation;
    private CancellationTokenSource? inspectorAnalysisCancellation;
    private Guid? inspectorAnalysisProjectId;
    private Guid? inspectorAnalysisFileId;
    private Task? inspectorAnalysisQueueTask;
    private CancellationTokenSource? historyRestoreCancellation;
    private InspectorFileFingerprint? observedInspectorFile;
    private InspectorFileFingerprint? pendingInspectorFile;

    private bool isGlobalSearchActive;
    private bool globalSearchIndexReady;
    private int globalSearchGeneration;
    private CancellationTokenSource? globalSearchIndexCancellation;
    private CancellationTokenSource? globalSearchQueryCancellation;
    private GlobalSearchResultItem? selectedGlobalSearchResult;
    private ProjectSearchQuickFilter globalSearchQuickFilters;
    private bool globalSearchRecentFilter;
    private Guid? globalSearchProjectScopeId;
    private Guid? globalSearchGroupScopeId;
    private bool suppressGlobalSearchTextChanged;
    private bool suppressGlobalSearchFilterChanged;
    private bool suppressGlobalSearchAdvancedFilterChanged;

    private ProjectAssetSearchIndexSnapshot? assetIndexSnapshot;
    private AssetResultItem? selectedAssetResult;
    private int assetIndexGeneration;
    private int assetQueryGeneration;
    private CancellationTokenSource? assetIndexLoadCancellation;
    private CancellationTokenSource? assetQueryCancellation;
    private CancellationTokenSource? assetWorkspaceIndexingCancellation;
    private bool isAssetWorkspaceIndexing;
    private bool assetWorkspaceRailsLocked;
    private bool assetWorkspaceSidebarWasCollapsed;
    private bool assetWorkspaceInspectorWasOpen;

    /// <summary>
    /// The easing of list rows that slide, grow or fold while groups change.
    /// </summary>
    internal static IEasingFunction PureListMotion => new CubicEase { EasingMode = EasingMode.EaseInOut };

    public ObservableCollection<PreviewProject> Projects { get; } = [];
    public ObservableCollection<PreviewFile> Files { get; } = [];
    public ObservableCollection<InstallItem> InstallItems { get; } = [];
    public ObservableCollection<DownloadItem> DownloadItems { get; } = [];
    public ObservableCollection<FavoriteItem> FavoriteItems { get; } = [];
    public ObservableCollection<string> SettingsScanRoots { get; } = [];
    public ColumnLayoutState ColumnLayout { get; } = new();

    /// <summary>
    /// isCaptureMode is read first because allProjects and several later branches depend on it.
    /// InitializeComponent must run before any named element such as ProjectList or StartupOverlay
    /// is touched.
    /// </summary>
    public MainWindow(BlendDockRuntime runtime)
    {
        this.runtime = runtime;
        isCaptureMode = Environment.GetCommandLineArgs().Contains("--capture", StringComparer.OrdinalIgnoreCase);
        allProjects = isCaptureMode ? CreatePreviewProjects() : [];
        InitializeComponent();
        InitializeInspector();
        if (!isCaptureMode)
        {
            // Outside capture mode the window starts topmost and hooks ContentRendered for its
            // first render.
            Topmost = true;
            ContentRendered += MainWindow_ContentRendered;
        }
        // Bindings in the markup resolve against this window's public collections and properties.
        DataContext = this;
        openFileStatusTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        openFileStatusTimer.Tick += OpenFileStatusTimer_Tick;
        fileDragAutoScrollTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            // Matches the display refresh rate: the scroll is velocity-based,
            // so a faster timer takes smaller steps and feels smoother.
            Interval = TimeSpan.FromMilliseconds(16)
        };
        fileDragAutoScrollTimer.Tick += FileDragAutoScrollTimer_Tick;
        // The window subscribes to the runtime's incremental-save events here, so the runtime
        // holds a reference to the window while it stays subscribed.
        runtime.IncrementalSaves.FileDetected += IncrementalSaves_FileDetected;
        runtime.IncrementalSaves.FileChanged += IncrementalSaves_FileChanged;
        // UI-level toggle: every tooltip in the app honours EnableHoverToolTips.
        AddHandler(ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler(MainWindow_ToolTipOpening), handledEventsToo: true);

        // Outside capture mode allProjects is empty, so the list starts empty and the display is
        // cleared; in capture mode the first project is selected.
        Replace(Projects, allProjects);
        ProjectList.ItemsSource = Projects;
        ProjectList.ItemContainerGenerator.StatusChanged += ProjectList_ItemContainerGenerator_StatusChanged;
        if (allProjects.Count > 0)
        {
            ProjectList.SelectedIndex = 0;
        }
        else
        {
            ClearProjectDisplay();
        }
        if (isCaptureMode)
        {
            StartupOverlay.Visibility = Visibility.Collapsed;
        }
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    /// <summary>
    /// These properties wrap dependency properties through GetValue and SetValue, which lets
    /// animations and bindings drive their values.
    /// </summary>
    public double SidebarLabelOpacity
    {
        get => (double)GetValue(SidebarLabelOpacityProperty);
        set => SetValue(SidebarLabelOpacityProperty, value);
    }

    public double AnimatedSidebarWidth
    {
        get => (double)GetValue(AnimatedSidebarWidthProperty);
        set => SetValue(AnimatedSidebarWidthProperty, value);
    }

    public double InspectorLabelOpacity
    {
        get => (double)GetValue(InspectorLabelOpacityProperty);
        set => SetValue(InspectorLabelOpacityProperty, value);
    }

    public double AnimatedInspectorWidth
    {
        get => (double)GetValue(AnimatedInspectorWidthProperty);
        set => SetValue(AnimatedInspectorWidthProperty, value);
    }

    public bool IsFileDragActive
    {
        get => (bool)GetValue(IsFileDragActiveProperty);
        set => SetValue(IsFileDragActiveProperty, value);
    }

    // App-wide: BlenDock does not get tooltips when the user switches off the
    // "Show hover tips" setting.
    private void MainWindow_ToolTipOpening(object sender, ToolTipEventArgs e)
    {
        // Marking ToolTipOpening handled cancels the tooltip. The handler was added with
        // handledEventsToo, so it runs even when another handler has already marked the event.
        if (!appSettings.EnableHoverToolTips)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The unregistered-file notice comes first. It is cleared before its dialog opens, so the next
    /// activation does not show it again, and the early return leaves any incremental notice for a
    /// later activation.
    /// </summary>
    private void Window_Activated(object sender, EventArgs e)
    {
        // Check for an unregistered .blend that appeared while the window was in the
        // background and could not be offered over another context.
        if (pendingUnregisteredFileNotice is { } pendingFile)
        {
            pendingUnregisteredFileNotice = null;
            ShowAddUnregisteredFileDialog(pendingFile, restoring: true);
            return;
        }

        if (pendingIncrementalNotice is not null)
        {
            ShowPendingIncrementalNotification();
        }
    }
}
