/*
 * Drives the main window from load to close. On load it shows an animated startup view, loads
 * settings and the project list, rereads every file against the Blender installs found now, and
 * marks the files Blender already has open. It then shows at most one notice before running
 * onboarding and the update checks. While loading runs, the startup logo grows along a per-frame
 * exponential curve. When loading ends, the logo flies into the header brand while the backdrop
 * fades. Escape is resolved through a fixed priority of dialogs, edits, notifications, menus and
 * search fields, and closing cancels running work, stops timers and unhooks handlers.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

using BlendDock.Infrastructure.Projects;
using BlendDock.Infrastructure.Processes;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Updates;
using DragDrop = System.Windows.DragDrop;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Path = System.IO.Path;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.WebSockets;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ContextMenuEventArgs = System.Windows.Controls.ContextMenuEventArgs;
using System.Windows.Threading;
using UserControl = System.Windows.Controls.UserControl;
using System.Linq;

namespace BlendDock.App;

public partial class MainWindow
{
    /// <summary>
    /// Each Escape press resolves one layer, in this order: global search, the
    /// add-unregistered-file dialog, a pending inspector edit, a focused inspector section, the
    /// update notification, then either the open menus or the current view's search text. The first
    /// layer that applies marks the key handled and stops.
    /// </summary>
    private async void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // While a tutorial is running, this handler ignores every key, Escape included.
        if (tutorialEngine?.IsRunning ?? false)
        {
            return;
        }

        if (e.Key == Key.Escape && isGlobalSearchActive)
        {
            e.Handled = true;
            await ExitGlobalSearchAsync(navigateToSelection: true);
            return;
        }

        if (e.Key != Key.Escape)
        {
            return;
        }

        // The dialog closes only while its cancel button is enabled, so Escape cannot dismiss it
        // while that button is disabled.
        if (AddUnregisteredFileOverlay.Visibility == Visibility.Visible && CancelAddUnregisteredFileButton.IsEnabled)
        {
            CloseAddUnregisteredFileDialog();
            e.Handled = true;
            return;
        }

        // CancelPendingEdit and CollapseFocusedSection report whether they acted, and a false
        // result lets Escape fall through to the next layer.
        if (InspectorView.CancelPendingEdit())
        {
            e.Handled = true;
            return;
        }

        if (InspectorView.CollapseFocusedSection())
        {
            e.Handled = true;
            return;
        }

        if (UpdateNotification.Visibility == Visibility.Visible)
        {
            // An open notification is dismissed before a view's search field is cleared.
            DismissNotification();
            e.Handled = true;
            return;
        }

        // If any one of these menus is visible, Escape closes menus instead of clearing a search
        // field.
        var hasPopOver = ProjectAddMenu.Visibility == Visibility.Visible ||
                         SidebarProjectMenu.Visibility == Visibility.Visible ||
                         MainAddMenu.Visibility == Visibility.Visible ||
                         GlobalSearchFilterMenu.Visibility == Visibility.Visible ||
                         InstallSettingsMenu.Visibility == Visibility.Visible ||
                         ActionMenu.Visibility == Visibility.Visible;
        if (!hasPopOver)
        {
            // Each case applies only when that view's search box has text. Assets is cleared in
            // place and its box refocused, while the other views go through helpers that also
            // restore their selection. Any other section, or an empty search, returns through
            // default without marking the key handled.
            switch (currentSection)
            {
                case NavigationSection.Projects when FileSearch.Text.Length > 0:
                    await ClearFileSearchAndRestoreSelectionAsync();
                    break;
                case NavigationSection.Assets when AssetsSearch.Text.Length > 0:
                    AssetsSearch.Text = string.Empty;
                    AssetsSearch.Focus();
                    break;
                case NavigationSection.Installs when InstallsSearch.Text.Length > 0:
                    await ClearPanelSearchAndRestoreSelectionAsync(NavigationSection.Installs);
                    break;
                case NavigationSection.Downloads when DownloadsSearch.Text.Length > 0:
                    await ClearPanelSearchAndRestoreSelectionAsync(NavigationSection.Downloads);
                    break;
                case NavigationSection.Favorites when FavoritesSearch.Text.Length > 0:
                    await ClearPanelSearchAndRestoreSelectionAsync(NavigationSection.Favorites);
                    break;
                default:
                    return;
            }

            e.Handled = true;
            return;
        }

        // Every menu is closed, not only the visible one. Focus goes back to the control that
        // opened the menu before that anchor is forgotten.
        ProjectAddMenu.Visibility = Visibility.Collapsed;
        SidebarProjectMenu.Visibility = Visibility.Collapsed;
        MainAddMenu.Visibility = Visibility.Collapsed;
        CloseGlobalSearchFilters();
        InstallSettingsMenu.Visibility = Visibility.Collapsed;
        ActionMenu.Visibility = Visibility.Collapsed;
        activeMenuAnchor?.Focus();
        activeMenuAnchor = null;
        e.Handled = true;
    }

    /// <summary>
    /// The order here matters. Settings are loaded before anything reads them, data is loaded
    /// before open-file states are restored, and the startup view is presented before the
    /// damaged-data notice, so that notice appears over the loaded window.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // These two steps run before the capture-mode check, so capture mode gets them as well.
        CloseGlobalSearchFilters();
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        // Capture mode stages its own preview projects and panels, so no stored data is loaded
        // over them.
        if (isCaptureMode)
        {
            return;
        }

        // Timed from here so CompleteStartupAnimationAsync can keep the startup view up for at
        // least 1600 ms in total.
        var startupElapsed = Stopwatch.StartNew();
        try
        {
            BeginStartupAnimation();
            appSettings = await runtime.Settings.LoadAsync();
            // The stored inspector width and section states are applied straight after settings
            // load.
            inspectorRequestedWidth = appSettings.InspectorWidth;
            InspectorView.RestoreSectionStates(appSettings.InspectorSectionStates);
            // A damaged project list is kept aside as DamagedCopyPath and loads as an empty list;
            // ShowDamagedDataNotice tells the user below.
            projectDocument = await runtime.Projects.LoadAsync();
            // Files may have been saved, moved or deleted and Blender installed or removed since
            // the last run, so every file is read again against the installs found now.
            var installs = await GetInstalledBlenderBuildsAsync();
            // Releases already held are reused, and the catalog cache is read only when none are
            // held yet.
            cachedReleases ??= await runtime.Catalog.LoadCachedAsync();
            await runtime.Projects.RefreshAsync(projectDocument, installs, cachedReleases);
            // The list is rebuilt before open-file states are restored, because restoring records
            // states by file id.
            ReloadProjects();
            await RestoreOpenFileStatusesAsync();
            await LoadPlanAsync();
            // The notification is reset to hidden, with both of its buttons enabled, before any
            // notice can use it.
            UpdateNotification.Visibility = Visibility.Collapsed;
            UpdateNotificationAction.IsEnabled = true;
            DismissNotificationButton.IsEnabled = true;
            await CompleteStartupAnimationAsync(startupElapsed);
            // The notices share one dialog, so at most one is shown: a damaged project list first,
            // then the result of an update restart, then a due trial notice.
            if (!ShowDamagedDataNotice() && !ShowAppUpdateResult())
            {
                await ShowTrialNoticeIfDueAsync();
            }

            // The inspector and keyboard focus are set only after the notice, so they act on the
            // loaded list.
            RefreshInspectorTarget();
            ProjectList.Focus();
            // Builds the tutorial engine, and starts the first-run tutorial when it is due.
            await InitializeOnboardingAsync();
            // The two update checks run one after the other, after onboarding has been set up.
            await CheckForAppUpdateAsync();
            await CheckForBlenderUpdatesAsync();
        }
        catch (Exception exception)
        {
            // A startup failure is logged as non-terminating, and the window stays open with an
            // error message on the toolbar.
            runtime.CrashLogs.TryWrite(exception, nameof(MainWindow_Loaded), isTerminating: false);
            // The startup view would otherwise stay over the window.
            if (StartupOverlay.Visibility == Visibility.Visible)
            {
                // Passing waitForMinimum false removes the startup view at once instead of holding
                // it for the minimum time.
                await CompleteStartupAnimationAsync(startupElapsed, waitForMinimum: false);
            }

            SetMainToolbarStatus(string.Format(CultureInfo.CurrentCulture, "{0}: {1}", "Unexpected error", exception.Message), true);
        }
    }

    /// <summary>
    /// Returns true only when the project list was damaged and its dialog was shown. Damaged
    /// settings only set a toolbar message and return false, so the next notice in line can still
    /// appear.
    /// </summary>
    private bool ShowDamagedDataNotice()
    {
        var damagedProjectListPath = runtime.Projects.DamagedCopyPath;
        if (damagedProjectListPath is not null)
        {
            // The project-name dialog is reused as a plain notice with no pending action, and it
            // shows only the file name of the kept copy.
            ShowProjectNameDialog(
                PendingProjectAction.None,
                "Your project list couldn't be read",
                "BlenDock's project list was damaged, for example by a power cut or a forced shutdown, " +
                "so BlenDock started with an empty list. Your .blend files are not affected. The damaged " +
                "list was kept as " + Path.GetFileName(damagedProjectListPath) + " in BlenDock's Data folder. If you exported a backup, choose " +
                "Settings → General → Restore backup to bring your projects back.",
                string.Empty,
                "Close");
            return true;
        }

        if (runtime.Settings.DamagedCopyPath is not null)
        {
            SetMainToolbarStatus("BlenDock's settings were damaged and have been reset to the defaults.", true);
        }

        return false;
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        // Cancelling first stops downloads and project tools before the views they report to are
        // torn down.
        downloadCancellation?.Cancel();
        projectToolsCancellation?.Cancel();
        DisposeAssetsWorkspace();
        DisposeGlobalSearch();
        fileDragAutoScrollTimer.Stop();
        StopStartupLogoGrowth();
        // Releases the startup artwork; BeginStartupAnimation reloads it whenever the source is
        // empty.
        StartupArtworkImage.Source = null;
        StopSmoothProjectScroll();
        openFileStatusTimer.Stop();
        // Both incremental-save handlers are detached before the tracker is cleared.
        runtime.IncrementalSaves.FileDetected -= IncrementalSaves_FileDetected;
        runtime.IncrementalSaves.FileChanged -= IncrementalSaves_FileChanged;
        runtime.IncrementalSaves.Clear();
        DisposeInspector();
    }

    /// <summary>
    /// The startup logo starts at this scale and grows from it; the company line fades in to the
    /// same value as its opacity.
    /// </summary>
    private const double StartupInitialScale = 0.6;
    /// <summary>
    /// After one time constant the growing logo has reached about its natural size (0.6 + 0.417).
    /// </summary>
    private const double StartupGrowthTimeConstantSeconds = 1.2;

    /// <summary>
    /// Every startup element is first returned to its starting state. Each running animation is
    /// removed with a null animation before its local value is set, because an active or held
    /// animation value takes precedence over a local value.
    /// </summary>
    private void BeginStartupAnimation()
    {
        StopStartupLogoGrowth();
        StartupArtworkImage.Source ??= LoadAssetBitmap("startup_background_art_clean.png");
        StartupOverlay.Visibility = Visibility.Visible;
        StartupOverlay.Opacity = 1;
        StartupBackdrop.BeginAnimation(OpacityProperty, null);
        StartupBackdrop.Opacity = 1;

        AppHeaderBrand.BeginAnimation(OpacityProperty, null);
        AppHeaderBrand.Opacity = 0;
        StartupBrand.BeginAnimation(OpacityProperty, null);
        StartupBrand.Opacity = 0;
        StartupName.BeginAnimation(OpacityProperty, null);
        StartupName.Opacity = 0;
        StartupCompany.BeginAnimation(OpacityProperty, null);
        StartupCompany.Opacity = 0;
        StartupContentScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        StartupContentScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        StartupContentScale.ScaleX = StartupInitialScale;
        StartupContentScale.ScaleY = StartupInitialScale;
        StartupBrandScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        StartupBrandScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        StartupBrandScale.ScaleX = 1;
        StartupBrandScale.ScaleY = 1;
        StartupBrandTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        StartupBrandTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        StartupBrandTranslate.X = 0;
        StartupBrandTranslate.Y = 0;
        StartupNameTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        // The name starts 8 pixels low and later slides up to rest.
        StartupNameTranslate.Y = 8;

        // With client-area animation off, every element is placed at its final state at once and
        // no per-frame growth is hooked.
        if (!MotionPreferences.ClientAreaAnimation)
        {
            StartupBrand.Opacity = 1;
            StartupName.Opacity = 1;
            StartupCompany.Opacity = 1;
            StartupContentScale.ScaleX = 1;
            StartupContentScale.ScaleY = 1;
            StartupBrandScale.ScaleX = 1;
            StartupBrandScale.ScaleY = 1;
            StartupNameTranslate.Y = 0;
            return;
        }

        // The growth has no fixed end, so it is driven frame by frame through
        // CompositionTarget.Rendering until StopStartupLogoGrowth unhooks it.
        isStartupLogoGrowing = true;
        startupLogoGrowthElapsed.Restart();
        CompositionTarget.Rendering += StartupLogoGrowth_Rendering;
        var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };
        // The fades are staggered: the brand starts at 140 ms for 900 ms, the name at 260 ms for
        // 720 ms and the company line at 360 ms for 680 ms. All of them hold their end values.
        StartupBrand.BeginAnimation(OpacityProperty, new DoubleAnimation(
            0,
            1,
            TimeSpan.FromMilliseconds(900))
        {
            BeginTime = TimeSpan.FromMilliseconds(140),
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        StartupName.BeginAnimation(OpacityProperty, new DoubleAnimation(
            0,
            1,
            TimeSpan.FromMilliseconds(720))
        {
            BeginTime = TimeSpan.FromMilliseconds(260),
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        // The company line fades in only to 0.6 opacity, not to full.
        StartupCompany.BeginAnimation(OpacityProperty, new DoubleAnimation(
            0,
            StartupInitialScale,
            TimeSpan.FromMilliseconds(680))
        {
            BeginTime = TimeSpan.FromMilliseconds(360),
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        StartupNameTranslate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
            8,
            0,
            TimeSpan.FromMilliseconds(720))
        {
            BeginTime = TimeSpan.FromMilliseconds(260),
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
    }

    /// <summary>
    /// Computes scale = 0.6 + 0.66 × (1 − e^(−t / 1.2)), which rises quickly at first and levels
    /// off toward 1.26. At t = 1.2 s the scale is about 1.017, and at the 1600 ms minimum it is
    /// about 1.086.
    /// </summary>
    private void StartupLogoGrowth_Rendering(object? sender, EventArgs e)
    {
        // Once growth has been flagged as stopped, any later frame leaves the scale alone.
        if (!isStartupLogoGrowing)
        {
            return;
        }

        var elapsedSeconds = startupLogoGrowthElapsed.Elapsed.TotalSeconds;
        var scale = StartupInitialScale + 0.66 *
            (1 - Math.Exp(-elapsedSeconds / StartupGrowthTimeConstantSeconds));
        StartupContentScale.ScaleX = scale;
        StartupContentScale.ScaleY = scale;
    }

    /// <summary>
    /// The flag check makes repeated calls harmless, and it ensures the frame handler is removed
    /// only once.
    /// </summary>
    private void StopStartupLogoGrowth()
    {
        if (!isStartupLogoGrowing)
        {
            return;
        }

        isStartupLogoGrowing = false;
        startupLogoGrowthElapsed.Stop();
        CompositionTarget.Rendering -= StartupLogoGrowth_Rendering;
    }

    /// <summary>
    /// First waits out the minimum display time, then either removes the startup view at once or
    /// flies the logo into the header. The returned task completes only when the view is gone.
    /// </summary>
    private async Task CompleteStartupAnimationAsync(
        Stopwatch elapsed,
        bool waitForMinimum = true)
    {
        if (waitForMinimum)
        {
            // For example, if loading took 1000 ms, the method waits 600 ms more. If loading took
            // 2000 ms, the result is negative and nothing is awaited.
            var remaining = TimeSpan.FromMilliseconds(1600) - elapsed.Elapsed;
            if (remaining > TimeSpan.Zero)
            {
                await Task.Delay(remaining);
            }
        }

        // Stopping the growth freezes the scale at its current value, which the scale animations
        // below then use as their starting point.
        StopStartupLogoGrowth();
        if (!MotionPreferences.ClientAreaAnimation)
        {
            AppHeaderBrand.Opacity = 1;
            StartupOverlay.Visibility = Visibility.Collapsed;
            StartupArtworkImage.Source = null;
            return;
        }

        // Forces layout so that the sizes and positions measured below are current.
        RootGrid.UpdateLayout();
        // If either brand has not been laid out yet, the flight is skipped. This also avoids
        // dividing by a zero width when targetScale is computed.
        if (StartupBrand.ActualWidth <= 0 ||
            AppHeaderBrandImage.ActualWidth <= 0)
        {
            AppHeaderBrand.Opacity = 1;
            StartupOverlay.Visibility = Visibility.Collapsed;
            StartupArtworkImage.Source = null;
            return;
        }

        // The hero may currently have grown to its maximum scale. Measure the
        // final origin with scale 1, then animate rendering transforms only.
        var headerCenter = AppHeaderBrandImage.TransformToAncestor(RootGrid).Transform(new Point(
            AppHeaderBrandImage.ActualWidth / 2,
            AppHeaderBrandImage.ActualHeight / 2));
        // The previous scale is put back in the same pass, so measuring at scale 1 causes no
        // visible jump.
        var previousScale = StartupContentScale.ScaleX;
        StartupContentScale.ScaleX = 1;
        StartupContentScale.ScaleY = 1;
        var heroCenter = StartupBrand.TransformToAncestor(RootGrid).Transform(new Point(
            StartupBrand.ActualWidth / 2,
            StartupBrand.ActualHeight / 2));
        StartupContentScale.ScaleX = previousScale;
        StartupContentScale.ScaleY = previousScale;
        // For example, a 40-pixel header image and a 200-pixel hero brand give a target scale of
        // 0.2.
        var targetScale = AppHeaderBrandImage.ActualWidth / StartupBrand.ActualWidth;

        var duration = TimeSpan.FromMilliseconds(900);
        var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };
        // Continuations run asynchronously, so the code after the await does not run inside the
        // animation's Completed handler.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The vertical move is kept in a variable because its Completed event ends the flight. It
        // starts last, with the other animations, and runs for the full 900 ms.
        var move = new DoubleAnimation(StartupBrandTranslate.Y, headerCenter.Y - heroCenter.Y, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        };
        // On completion the header brand's animation is replaced by a fixed opacity of 1, the
        // startup view is hidden, its artwork is released and the awaiting caller resumes.
        move.Completed += (_, _) =>
        {
            AppHeaderBrand.BeginAnimation(OpacityProperty, null);
            AppHeaderBrand.Opacity = 1;
            StartupOverlay.Visibility = Visibility.Collapsed;
            StartupArtworkImage.Source = null;
            completion.TrySetResult();
        };

        StartupBackdrop.BeginAnimation(OpacityProperty, new DoubleAnimation(
            1,
            0,
            duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        StartupName.BeginAnimation(OpacityProperty, new DoubleAnimation(
            StartupName.Opacity,
            0,
            TimeSpan.FromMilliseconds(360))
        {
            BeginTime = TimeSpan.FromMilliseconds(80),
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        StartupCompany.BeginAnimation(OpacityProperty, new DoubleAnimation(
            StartupCompany.Opacity,
            0,
            TimeSpan.FromMilliseconds(300))
        {
            BeginTime = TimeSpan.FromMilliseconds(40),
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        StartupNameTranslate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
            StartupNameTranslate.Y,
            -6,
            TimeSpan.FromMilliseconds(420))
        {
            BeginTime = TimeSpan.FromMilliseconds(60),
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        StartupContentScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(StartupContentScale.ScaleX, 1, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        StartupContentScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(StartupContentScale.ScaleY, 1, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        StartupBrandScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(StartupBrandScale.ScaleX, targetScale, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        StartupBrandScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(StartupBrandScale.ScaleY, targetScale, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        StartupBrandTranslate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(StartupBrandTranslate.X, headerCenter.X - heroCenter.X, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        StartupBrandTranslate.BeginAnimation(TranslateTransform.YProperty, move);
        // The header brand fades in only during the last 180 ms, starting at 720 ms, so it takes
        // over just as the flying logo arrives.
        AppHeaderBrand.BeginAnimation(OpacityProperty, new DoubleAnimation(
            0,
            1,
            TimeSpan.FromMilliseconds(180))
        {
            BeginTime = duration - TimeSpan.FromMilliseconds(180),
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        });
        await completion.Task;
    }

    private void MainWindow_ContentRendered(object? sender, EventArgs e)
    {
        // The handler removes itself, so this runs only after the first render. It turns Topmost
        // off and activates the window.
        ContentRendered -= MainWindow_ContentRendered;
        Topmost = false;
        Activate();
    }

    /// <summary>
    /// Marks as Open each listed file that a running Blender session has open. When tracking is
    /// enabled, it also starts watching that file for incremental saves.
    /// </summary>
    private async Task RestoreOpenFileStatusesAsync()
    {
        var sessions = await runtime.Launcher.RefreshOpenSessionsAsync();
        await ApplyBlenderSessionChangesAsync(sessions.Changes);
        // Paths are made absolute and compared ignoring case, so different spellings of the same
        // path still match.
        var openPaths = sessions.ActiveLaunches
            .Where(launch => !string.IsNullOrWhiteSpace(launch.FilePath))
            .Select(launch => Path.GetFullPath(launch.FilePath!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var project in projectDocument.Projects)
        {
            foreach (var file in project.Files)
            {
                if (!openPaths.Contains(Path.GetFullPath(file.FilePath)))
                {
                    continue;
                }

                projectLaunchStates[file.Id] = ProjectLaunchState.Open;
                if (appSettings.TrackIncrementalSaves)
                {
                    // A matching launch is found here again for the tracker. One always exists
                    // because openPaths was built from these same launches.
                    var launch = sessions.ActiveLaunches.First(candidate =>
                        !string.IsNullOrWhiteSpace(candidate.FilePath) &&
                        string.Equals(Path.GetFullPath(candidate.FilePath!), Path.GetFullPath(file.FilePath), StringComparison.OrdinalIgnoreCase));
                    runtime.IncrementalSaves.Track(project.Id, file.FilePath, launch);
                }
            }
        }
        // The open-file status timer starts only when at least one session is active.
        if (sessions.ActiveLaunches.Count > 0)
        {
            openFileStatusTimer.Start();
        }
    }
}
