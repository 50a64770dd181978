/*
 * Starts the WPF application in one of two modes: an update-apply run, which hands the arguments
 * to AppUpdateApplier and exits with the code it returns, or a normal run, which builds the app
 * paths, crash logging, the runtime and the main window, in that order. When '--capture' is
 * followed by an output path, a one-shot ContentRendered handler drives the window through a
 * scripted scenario chosen by the other flags and environment variables. It then saves the client
 * area to that path and shuts down. Animation scenarios capture and return as soon as they match.
 * Otherwise static preview steps are layered in a fixed order before a final delay and capture.
 * The crash handlers share the crashLogs field, and OnExit disposes the runtime.
 */
using System.Windows;
using BlendDock.Infrastructure.Runtime;
using BlendDock.Infrastructure.Updates;

namespace BlendDock.App;

/// <summary>
/// The application owns the runtime's lifetime. OnStartup creates it on the normal path and OnExit
/// disposes it. It stays unassigned when the process only applies an update.
/// </summary>
public class App : Application
{
    /// <summary>
    /// This wait, in milliseconds, comes before sampling the short disclosure steps, the history
    /// remark and link openings, and the drop and grab release steps. Sharing one constant makes
    /// all of those captures sample the same moment after their step begins.
    /// </summary>
    private const int DisclosureAnimationSampleMilliseconds = 80;
    /// <summary>
    /// Stays null on the update-apply path, because OnStartup returns before assigning it, so
    /// OnExit reaches it only through the null-conditional call.
    /// </summary>
    private BlendDockRuntime? runtime;
    /// <summary>
    /// Also null on the update-apply path. Every crash handler and OnExit therefore call TryWrite
    /// through ?. and log nothing when no service exists.
    /// </summary>
    private CrashLogService? crashLogs;

    /// <summary>
    /// STAThread is required for the WPF UI thread. Application.Run returns the exit code passed to
    /// Shutdown, so the result of AppUpdateApplier.Run becomes the process exit code in
    /// update-apply mode.
    /// </summary>
    [STAThread]
    public static int Main() => new App().Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        // The base call raises the Startup event before any mode decision is made here.
        base.OnStartup(e);

        // The update-apply check comes before anything else is built. In this mode no paths, crash
        // handlers, runtime or window exist, and the application shuts down with the code returned
        // by Run.
        if (AppUpdateApplier.IsApplyRequest(e.Args))
        {
            Shutdown(AppUpdateApplier.Run(AppContext.BaseDirectory, e.Args));
            return;
        }

        // Order matters here. crashLogs is assigned before the handlers are registered, so a
        // handler never sees it null on this path, and the runtime receives that same
        // CrashLogService instance.
        var paths = AppPaths.Create();
        crashLogs = new CrashLogService(paths);
        RegisterCrashHandlers();
        runtime = new BlendDockRuntime(paths, crashLogs);
        var window = new MainWindow(runtime);
        // Assigning MainWindow makes this the application's main window. It is not shown until the
        // end of OnStartup, after the capture hook has been attached.
        MainWindow = window;

        // Each capture flag is a case-insensitive presence test over all arguments, regardless of
        // position. The ContentRendered handler below closes over these booleans. Only --capture,
        // --preview-assets, --preview-global-search, --preview-tutorial, --tutorial-step and
        // --tutorial-transition-from read the argument that follows them.
        var captureCollapsed = e.Args.Contains("--collapsed", StringComparer.OrdinalIgnoreCase);
        var captureSidebarRoundTrip = e.Args.Contains("--sidebar-roundtrip", StringComparer.OrdinalIgnoreCase);
        var captureSearchExpand = e.Args.Contains("--search-expand", StringComparer.OrdinalIgnoreCase);
        var captureSidebarEarly = e.Args.Contains("--sidebar-early", StringComparer.OrdinalIgnoreCase);
        var captureSidebarMidpoint = e.Args.Contains("--sidebar-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureSidebarLate = e.Args.Contains("--sidebar-late", StringComparer.OrdinalIgnoreCase);
        var captureSidebarExpandEarly = e.Args.Contains("--sidebar-expand-early", StringComparer.OrdinalIgnoreCase);
        var captureSidebarExpandMidpoint = e.Args.Contains("--sidebar-expand-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureSidebarExpandLate = e.Args.Contains("--sidebar-expand-late", StringComparer.OrdinalIgnoreCase);
        var captureInspectorCollapseEarly = e.Args.Contains("--inspector-collapse-early", StringComparer.OrdinalIgnoreCase);
        var captureInspectorCollapseMidpoint = e.Args.Contains("--inspector-collapse-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureInspectorCollapseLate = e.Args.Contains("--inspector-collapse-late", StringComparer.OrdinalIgnoreCase);
        var captureInspectorExpandEarly = e.Args.Contains("--inspector-expand-early", StringComparer.OrdinalIgnoreCase);
        var captureInspectorExpandMidpoint = e.Args.Contains("--inspector-expand-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureInspectorExpandLate = e.Args.Contains("--inspector-expand-late", StringComparer.OrdinalIgnoreCase);
        var captureInspectorSectionExpandMidpoint = e.Args.Contains("--inspector-section-expand-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureInspectorSectionCollapseMidpoint = e.Args.Contains("--inspector-section-collapse-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureInspectorScrollBottom = e.Args.Contains("--inspector-scroll-bottom", StringComparer.OrdinalIgnoreCase);
        var captureInspectorScrollGlide = e.Args.Contains("--inspector-scroll-glide", StringComparer.OrdinalIgnoreCase);
        var captureScrollBottom = e.Args.Contains("--scroll-bottom", StringComparer.OrdinalIgnoreCase);
        var captureMaximized = e.Args.Contains("--maximized", StringComparer.OrdinalIgnoreCase);
        var captureGroupExpandMidpoint = e.Args.Contains("--group-expand-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureGroupCollapseMidpoint = e.Args.Contains("--group-collapse-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureGroupExpandEarly = e.Args.Contains("--group-expand-early", StringComparer.OrdinalIgnoreCase);
        var captureGroupExpandLate = e.Args.Contains("--group-expand-late", StringComparer.OrdinalIgnoreCase);
        var captureGroupCollapseEarly = e.Args.Contains("--group-collapse-early", StringComparer.OrdinalIgnoreCase);
        var captureGroupCollapseLate = e.Args.Contains("--group-collapse-late", StringComparer.OrdinalIgnoreCase);
        var captureFileMoveEarly = e.Args.Contains("--file-move-early", StringComparer.OrdinalIgnoreCase);
        var captureFileMoveMidpoint = e.Args.Contains("--file-move-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureFileMoveLate = e.Args.Contains("--file-move-late", StringComparer.OrdinalIgnoreCase);
        var captureScrollGlideEarly = e.Args.Contains("--scroll-glide-early", StringComparer.OrdinalIgnoreCase);
        var captureScrollGlideMidpoint = e.Args.Contains("--scroll-glide-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureScrollGlideLate = e.Args.Contains("--scroll-glide-late", StringComparer.OrdinalIgnoreCase);
        var captureGroupCreateEarly = e.Args.Contains("--group-create-early", StringComparer.OrdinalIgnoreCase);
        var captureGroupCreateMidpoint = e.Args.Contains("--group-create-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureGroupCreateLate = e.Args.Contains("--group-create-late", StringComparer.OrdinalIgnoreCase);
        var captureGroupRemoveEarly = e.Args.Contains("--group-remove-early", StringComparer.OrdinalIgnoreCase);
        var captureGroupRemoveMidpoint = e.Args.Contains("--group-remove-midpoint", StringComparer.OrdinalIgnoreCase);
        var captureGroupRemoveLate = e.Args.Contains("--group-remove-late", StringComparer.OrdinalIgnoreCase);
        // This is the final wait before a static capture. An unset or non-integer variable gives
        // 500, and a parsed value is clamped to 0..10000, so '20000' becomes 10000 and '-5'
        // becomes 0.
        var captureDelay = int.TryParse(Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_DELAY_MS"), out var parsedDelay)
            ? Math.Clamp(parsedDelay, 0, 10_000)
            : 500;
        // The sidebar, inspector and group animation lengths share one pattern: default 1200,
        // clamped to 200..5000, so '100' becomes 200. Early, midpoint and late samples wait a
        // quarter, half and three quarters of this value with integer division. With 1200 that is
        // 300, 600 and 900 ms, and with 1201 it is 300, 600 and 900 as well.
        var sidebarCaptureDuration = int.TryParse(Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_SIDEBAR_DURATION_MS"), out var parsedSidebarDuration)
            ? Math.Clamp(parsedSidebarDuration, 200, 5_000)
            : 1_200;
        var inspectorCaptureDuration = int.TryParse(Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_INSPECTOR_DURATION_MS"), out var parsedInspectorDuration)
            ? Math.Clamp(parsedInspectorDuration, 200, 5_000)
            : 1_200;
        var groupCaptureDuration = int.TryParse(Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_GROUP_DURATION_MS"), out var parsedGroupDuration)
            ? Math.Clamp(parsedGroupDuration, 200, 5_000)
            : 1_200;
        // These optional sample times stay null when unset or unparseable, and null means each
        // scenario falls back to its own sample point. A parsed value, clamped to 0..6000,
        // overrides the early, midpoint and late choice, so all three variants then sample the
        // same moment.
        var groupCaptureSampleMilliseconds = int.TryParse(Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_GROUP_SAMPLE_MS"), out var parsedGroupSample)
            ? (int?)Math.Clamp(parsedGroupSample, 0, 6_000)
            : null;
        var scrollCaptureSampleMilliseconds = int.TryParse(Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_SCROLL_SAMPLE_MS"), out var parsedScrollSample)
            ? (int?)Math.Clamp(parsedScrollSample, 0, 6_000)
            : null;
        // Capture mode needs '--capture' followed by an output path. If the flag is absent or is
        // the last argument, no hook is attached and the window simply opens. Only the first
        // '--capture' counts, and the argument after it is the path given to every
        // CaptureClientArea call below.
        var captureIndex = Array.FindIndex(e.Args, argument => argument.Equals("--capture", StringComparison.OrdinalIgnoreCase));
        if (captureIndex >= 0 && captureIndex + 1 < e.Args.Length)
        {
            // The optional size overrides are parsed with the current culture and applied before
            // the window is shown. Each dimension is set independently, and only when its variable
            // parses.
            if (double.TryParse(Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_WIDTH"), out var captureWidth))
            {
                window.Width = captureWidth;
            }

            if (double.TryParse(Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_HEIGHT"), out var captureHeight))
            {
                window.Height = captureHeight;
            }

            // This is a one-shot guard. The handler sets it before its first await, so any later
            // ContentRendered raise returns immediately instead of starting a second scenario.
            var captureStarted = false;
            // The handler is async void, as event handlers are. Each awaited delay resumes on the
            // dispatcher thread, so every window call runs on the UI thread. Scenarios are checked
            // in a fixed priority order, and the first animation scenario that matches captures,
            // shuts down and returns, so later flags are ignored.
            window.ContentRendered += async (_, _) =>
            {
                if (captureStarted)
                {
                    return;
                }

                captureStarted = true;
                // Maximizing happens before any scenario and is followed by a 250 ms pause, so it
                // combines with every other capture mode.
                if (captureMaximized)
                {
                    window.WindowState = WindowState.Maximized;
                    await Task.Delay(250);
                }

                // This is shared setup for both sidebar directions. Optional panel previews are
                // applied before the sidebar animation starts. These calls run here only for
                // sidebar scenarios, because both sidebar branches return before the general
                // preview section is reached.
                if (captureSidebarEarly || captureSidebarMidpoint || captureSidebarLate
                    || captureSidebarExpandEarly || captureSidebarExpandMidpoint || captureSidebarExpandLate)
                {
                    // For a collapse, the sidebar is first forced open without animation and given
                    // 100 ms, so the animated collapse starts from the expanded state.
                    if (captureSidebarEarly || captureSidebarMidpoint || captureSidebarLate)
                    {
                        window.SetSidebarCollapsed(false, animate: false);
                        await Task.Delay(100);
                    }

                    // The file selection is shown first, and its outline is refreshed after a 100
                    // ms wait.
                    if (e.Args.Contains("--preview-file-selection", StringComparer.OrdinalIgnoreCase))
                    {
                        window.ShowManualGroupSelectionForCapture();
                        await Task.Delay(100);
                        window.RefreshFileSelectionOutlineForCapture();
                    }

                    // Each panel flag is checked independently, so several can be applied in this
                    // order before the sidebar moves.
                    if (e.Args.Contains("--preview-installs", StringComparer.OrdinalIgnoreCase))
                    {
                        window.ShowInstallsPanelForCapture();
                    }

                    if (e.Args.Contains("--preview-downloads", StringComparer.OrdinalIgnoreCase))
                    {
                        window.ShowDownloadsPanelForCapture();
                    }

                    if (e.Args.Contains("--preview-favorites", StringComparer.OrdinalIgnoreCase))
                    {
                        window.ShowFavoritesPanelForCapture();
                    }

                    if (e.Args.Contains("--preview-settings", StringComparer.OrdinalIgnoreCase))
                    {
                        window.ShowSettingsPanelForCapture();
                    }

                    if (e.Args.Contains("--preview-help", StringComparer.OrdinalIgnoreCase))
                    {
                        window.ShowHelpPanelForCapture();
                    }
                }

                // Collapse sample point: early waits duration/4, late waits duration*3/4, and
                // anything else waits duration/2. With the default 1200 that is 300, 900 or 600 ms
                // after the animation starts. If several of the three flags are given, early wins
                // over late, and late wins over midpoint.
                if (captureSidebarEarly || captureSidebarMidpoint || captureSidebarLate)
                {
                    window.SetSidebarCollapsed(true, animate: true, durationMilliseconds: sidebarCaptureDuration);
                    await Task.Delay(captureSidebarEarly ? sidebarCaptureDuration / 4 : captureSidebarLate ? sidebarCaptureDuration * 3 / 4 : sidebarCaptureDuration / 2);
                    // The capture is taken mid-animation and shutdown follows at once, so none of
                    // the later scenarios or previews run.
                    window.CaptureClientArea(e.Args[captureIndex + 1]);
                    Shutdown();
                    return;
                }

                // Expand mirrors the collapse. The sidebar snaps closed without animation, waits
                // 100 ms, then animates open and is sampled at the same fractions of the duration.
                if (captureSidebarExpandEarly || captureSidebarExpandMidpoint || captureSidebarExpandLate)
                {
                    window.SetSidebarCollapsed(true, animate: false);
                    await Task.Delay(100);
                    window.SetSidebarCollapsed(false, animate: true, durationMilliseconds: sidebarCaptureDuration);
                    await Task.Delay(captureSidebarExpandEarly ? sidebarCaptureDuration / 4 : captureSidebarExpandLate ? sidebarCaptureDuration * 3 / 4 : sidebarCaptureDuration / 2);
                    window.CaptureClientArea(e.Args[captureIndex + 1]);
                    Shutdown();
                    return;
                }

                // This is the inspector open/close animation. The content is the analysis view
                // when --preview-inspector-analysis is present and the file view otherwise, and it
                // is set 100 ms before the motion starts. The direction is expanding whenever any
                // expand flag is set. The sample point comes from whichever early or late flag of
                // either direction is present, with early checked first and the midpoint as
                // fallback.
                if (captureInspectorCollapseEarly || captureInspectorCollapseMidpoint || captureInspectorCollapseLate
                    || captureInspectorExpandEarly || captureInspectorExpandMidpoint || captureInspectorExpandLate)
                {
                    if (e.Args.Contains("--preview-inspector-analysis", StringComparer.OrdinalIgnoreCase))
                    {
                        window.ShowInspectorAnalysisForCapture("current");
                    }
                    else
                    {
                        window.ShowInspectorFileForCapture();
                    }
                    await Task.Delay(100);
                    var expanding = captureInspectorExpandEarly || captureInspectorExpandMidpoint || captureInspectorExpandLate;
                    if (expanding)
                    {
                        // For expansion, the inspector is closed instantly (duration 0) and given
                        // 100 ms before the animated open begins.
                        window.SetInspectorOpenForCapture(false, durationMilliseconds: 0);
                        await Task.Delay(100);
                    }
                    window.SetInspectorOpenForCapture(expanding, durationMilliseconds: inspectorCaptureDuration);
                    // With the analysis preview, the analysis view is applied a second time after
                    // the open call has started.
                    if (expanding && e.Args.Contains("--preview-inspector-analysis", StringComparer.OrdinalIgnoreCase))
                    {
                        window.ShowInspectorAnalysisForCapture("current");
                    }
                    await Task.Delay(captureInspectorCollapseEarly || captureInspectorExpandEarly ? inspectorCaptureDuration / 4
                        : captureInspectorCollapseLate || captureInspectorExpandLate ? inspectorCaptureDuration * 3 / 4 : inspectorCaptureDuration / 2);
                    window.CaptureClientArea(e.Args[captureIndex + 1]);
                    Shutdown();
                    return;
                }

                // This captures the file-facts section in the analysis view. For a collapse, the
                // section is first expanded and given 240 ms. The facts area is then scrolled, and
                // after 60 ms the section is toggled to its target state: true for the expand
                // flag, false for the collapse flag. The capture follows 80 ms after the toggle.
                if (captureInspectorSectionExpandMidpoint || captureInspectorSectionCollapseMidpoint)
                {
                    window.ShowInspectorAnalysisForCapture("current");
                    await Task.Delay(100);
                    if (captureInspectorSectionCollapseMidpoint)
                    {
                        window.SetInspectorFileFactsExpandedForCapture(true);
                        await Task.Delay(240);
                    }
                    window.ScrollInspectorFileFactsForCapture();
                    await Task.Delay(60);
                    window.SetInspectorFileFactsExpandedForCapture(captureInspectorSectionExpandMidpoint);
                    await Task.Delay(DisclosureAnimationSampleMilliseconds);
                    window.CaptureClientArea(e.Args[captureIndex + 1]);
                    Shutdown();
                    return;
                }

                // The next three flags do not return. They adjust the sidebar and fall through, so
                // they combine with the group, file-move, scroll and static preview captures that
                // follow. This one calls SetSidebarCollapsed with its default arguments and waits
                // 450 ms.
                if (captureCollapsed)
                {
                    window.SetSidebarCollapsed(true);
                    await Task.Delay(450);
                }

                // Round trip: collapse, wait 450 ms, expand over 250 ms, then wait another 450 ms.
                // That last wait is longer than the expand duration given, so later steps begin
                // after it.
                if (captureSidebarRoundTrip)
                {
                    window.SetSidebarCollapsed(true);
                    await Task.Delay(450);
                    window.SetSidebarCollapsed(false, animate: true, durationMilliseconds: 250);
                    await Task.Delay(450);
                }

                // Search expand starts from a sidebar snapped closed. It then awaits the window's
                // combined expand-and-focus call before continuing.
                if (captureSearchExpand)
                {
                    window.SetSidebarCollapsed(true, animate: false);
                    await Task.Delay(100);
                    await window.ExpandSidebarAndFocusSearchAsync();
                }

                // This is the group disclosure on an incremental group. Expansion first shows the
                // group collapsed and waits 100 ms. With --preview-file-selection, a group
                // selection is shown and given another 100 ms. The direction is expanding whenever
                // any expand flag is set.
                if (captureGroupExpandEarly || captureGroupExpandMidpoint || captureGroupExpandLate
                    || captureGroupCollapseEarly || captureGroupCollapseMidpoint || captureGroupCollapseLate)
                {
                    var expanding = captureGroupExpandEarly || captureGroupExpandMidpoint || captureGroupExpandLate;
                    if (expanding)
                    {
                        window.ShowIncrementalGroupCollapsedForCapture();
                        await Task.Delay(100);
                    }
                    if (e.Args.Contains("--preview-file-selection", StringComparer.OrdinalIgnoreCase))
                    {
                        window.ShowIncrementalGroupSelectionForCapture();
                        await Task.Delay(100);
                    }
                    // The returned task is not awaited, so the delay below runs while the motion
                    // is in progress.
                    window.StartGroupMotionForCaptureAsync(
                        incremental: true,
                        expanding,
                        groupCaptureDuration);
                    // The sample time is the group sample override if set. Otherwise it is a
                    // quarter, three quarters or half of groupCaptureDuration for early, late or
                    // midpoint, with early checked first. With the default 1200 that is 300, 900
                    // or 600 ms.
                    await Task.Delay(groupCaptureSampleMilliseconds
                        ?? (captureGroupExpandEarly || captureGroupCollapseEarly ? groupCaptureDuration / 4
                            : captureGroupExpandLate || captureGroupCollapseLate ? groupCaptureDuration * 3 / 4
                            : groupCaptureDuration / 2));
                    window.CaptureClientArea(e.Args[captureIndex + 1]);
                    Shutdown();
                    return;
                }

                // File move reuses the group duration and group sample override, with the same
                // quarter, three-quarter and half fallback for early, late and midpoint.
                if (captureFileMoveEarly || captureFileMoveMidpoint || captureFileMoveLate)
                {
                    window.StartFileMoveForCapture(groupCaptureDuration);
                    await Task.Delay(groupCaptureSampleMilliseconds
                        ?? (captureFileMoveEarly ? groupCaptureDuration / 4
                            : captureFileMoveLate ? groupCaptureDuration * 3 / 4
                            : groupCaptureDuration / 2));
                    window.CaptureClientArea(e.Args[captureIndex + 1]);
                    Shutdown();
                    return;
                }

                // A scrollable project is shown, and after 100 ms the smooth scroll starts with
                // the argument 560. Unless the scroll sample variable is set, the capture waits
                // 70, 520 or 220 ms for early, late or midpoint.
                if (captureScrollGlideEarly || captureScrollGlideMidpoint || captureScrollGlideLate)
                {
                    window.ShowScrollableProjectForCapture();
                    await Task.Delay(100);
                    window.StartSmoothProjectScrollForCapture(560);
                    await Task.Delay(scrollCaptureSampleMilliseconds
                        ?? (captureScrollGlideEarly ? 70 : captureScrollGlideLate ? 520 : 220));
                    window.CaptureClientArea(e.Args[captureIndex + 1]);
                    Shutdown();
                    return;
                }

                // Creation and removal share their timing. Creation runs when any create flag is
                // present and removal otherwise. With a mix of create and remove flags, creation
                // is animated while the sample point can come from either kind of flag.
                if (captureGroupCreateEarly || captureGroupCreateMidpoint || captureGroupCreateLate
                    || captureGroupRemoveEarly || captureGroupRemoveMidpoint || captureGroupRemoveLate)
                {
                    if (captureGroupCreateEarly || captureGroupCreateMidpoint || captureGroupCreateLate)
                    {
                        window.StartFileGroupCreationForCapture(groupCaptureDuration);
                    }
                    else
                    {
                        window.StartFileGroupRemovalForCapture(groupCaptureDuration);
                    }

                    await Task.Delay(groupCaptureSampleMilliseconds
                        ?? (captureGroupCreateEarly || captureGroupRemoveEarly ? groupCaptureDuration / 4
                            : captureGroupCreateLate || captureGroupRemoveLate ? groupCaptureDuration * 3 / 4
                            : groupCaptureDuration / 2));
                    window.CaptureClientArea(e.Args[captureIndex + 1]);
                    Shutdown();
                    return;
                }

                // From here on, every matching preview step is applied in sequence and none
                // returns, so several flags can be layered into one capture. The order of these
                // checks, not the order of the arguments, decides the order in which the steps are
                // applied.
                if (e.Args.Contains("--preview-menu", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowPreviewMenuForCapture();
                }
                if (e.Args.Contains("--preview-project-add", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowProjectAddMenuForCapture();
                }
                if (e.Args.Contains("--preview-sidebar-project-menu", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowSidebarProjectMenuForCapture();
                }
                if (e.Args.Contains("--preview-project-name", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowProjectNameDialogForCapture();
                }
                if (e.Args.Contains("--preview-project-custom-initials", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowCustomProjectInitialsDialogForCapture();
                }
                if (e.Args.Contains("--preview-main-add", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowMainAddMenuForCapture();
                }
                if (e.Args.Contains("--preview-create-file", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowCreateFilePanelForCapture();
                }
                if (e.Args.Contains("--preview-scrollbar", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowScrollableFilesForCapture();
                }
                if (e.Args.Contains("--preview-installs", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInstallsPanelForCapture();
                }
                if (e.Args.Contains("--preview-installs-refreshing", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInstallsRefreshingForCapture();
                }
                if (e.Args.Contains("--preview-downloads", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowDownloadsPanelForCapture();
                }
                if (e.Args.Contains("--preview-requested-download", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowRequestedDownloadForCapture();
                }
                if (e.Args.Contains("--preview-downloads-refreshing", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowDownloadsRefreshingForCapture();
                }
                if (e.Args.Contains("--preview-download-progress", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowDownloadsProgressForCapture();
                }
                if (e.Args.Contains("--preview-download-success", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowDownloadsSuccessForCapture();
                }
                if (e.Args.Contains("--preview-download-failure", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowDownloadsFailureForCapture();
                }
                if (e.Args.Contains("--preview-favorites", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowFavoritesPanelForCapture();
                }
                // The argument after --preview-assets is passed as the panel mode, and 'results'
                // is used when the flag is the last argument. The --preview-global-search check
                // below follows the same rule.
                var assetsIndex = Array.FindIndex(e.Args, argument => argument.Equals("--preview-assets", StringComparison.OrdinalIgnoreCase));
                if (assetsIndex >= 0)
                {
                    window.ShowAssetsPanelForCapture(assetsIndex + 1 < e.Args.Length ? e.Args[assetsIndex + 1] : "results");
                }
                if (e.Args.Contains("--preview-main-search", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowMainSearchForCapture();
                }
                var globalSearchIndex = Array.FindIndex(e.Args, argument => argument.Equals("--preview-global-search", StringComparison.OrdinalIgnoreCase));
                if (globalSearchIndex >= 0)
                {
                    window.ShowGlobalSearchForCapture(globalSearchIndex + 1 < e.Args.Length ? e.Args[globalSearchIndex + 1] : "results");
                }
                // The restored-selection previews are awaited, so later preview steps start only
                // after they complete.
                if (e.Args.Contains("--preview-global-search-restored", StringComparer.OrdinalIgnoreCase))
                {
                    await window.ShowGlobalSearchRestoredSelectionForCaptureAsync();
                }
                if (e.Args.Contains("--preview-secondary-search-restored", StringComparer.OrdinalIgnoreCase))
                {
                    await window.ShowSecondarySearchRestoredSelectionForCaptureAsync();
                }
                // Sidebar reload waits 100 ms after the preceding steps before reloading.
                if (e.Args.Contains("--preview-sidebar-reload", StringComparer.OrdinalIgnoreCase))
                {
                    await Task.Delay(100);
                    window.ReloadSidebarForCapture();
                }
                if (e.Args.Contains("--preview-settings", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowSettingsPanelForCapture();
                }
                if (e.Args.Contains("--preview-settings-onboarding", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowSettingsOnboardingForCapture();
                }
                if (e.Args.Contains("--preview-settings-blender", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowSettingsBlenderPanelForCapture();
                }
                if (e.Args.Contains("--preview-settings-downloads", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowSettingsDownloadsPanelForCapture();
                }
                if (e.Args.Contains("--preview-settings-tooltip", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowSettingsTooltipForCapture();
                }
                if (e.Args.Contains("--preview-help", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowHelpPanelForCapture();
                }
                if (e.Args.Contains("--preview-help-diagnostics", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowHelpDiagnosticsPanelForCapture();
                }
                if (e.Args.Contains("--preview-help-about", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowHelpAboutPanelForCapture();
                }
                if (e.Args.Contains("--preview-plan-limit", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowPlanLimitDialogForCapture();
                }
                if (e.Args.Contains("--preview-licence-error", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowLicenseErrorForCapture();
                }
                if (e.Args.Contains("--preview-plan-feature", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowPlanFeatureDialogForCapture();
                }
                // The trial-ending dialog is given 3 for the ending preview and 1 for the last-day
                // preview. If both flags are present, it is called twice in that order.
                if (e.Args.Contains("--preview-trial-ending", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowTrialEndingDialogForCapture(3);
                }
                if (e.Args.Contains("--preview-trial-last-day", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowTrialEndingDialogForCapture(1);
                }
                if (e.Args.Contains("--preview-trial-ended", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowTrialEndedDialogForCapture();
                }
                if (e.Args.Contains("--preview-app-update", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowAppUpdateNotificationForCapture();
                }
                if (e.Args.Contains("--preview-app-update-progress", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowAppUpdateProgressForCapture();
                }
                if (e.Args.Contains("--preview-app-update-ready", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowAppUpdateReadyForCapture();
                }
                if (e.Args.Contains("--preview-help-update-status", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowHelpUpdateStatusForCapture();
                }
                // Scrolling the main list to the bottom comes after the panel and dialog previews
                // above and is followed by a 100 ms wait.
                if (captureScrollBottom)
                {
                    window.ScrollMainListToBottomForCapture();
                    await Task.Delay(100);
                }
                if (e.Args.Contains("--preview-install-settings", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInstallSettingsMenuForCapture();
                }
                if (e.Args.Contains("--preview-resized-columns", StringComparer.OrdinalIgnoreCase))
                {
                    window.ResizeColumnsForCapture();
                }
                if (e.Args.Contains("--preview-project-name-sort", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowProjectNameSortForCapture();
                }
                if (e.Args.Contains("--preview-changed-version", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowChangedVersionForCapture();
                }
                if (e.Args.Contains("--preview-version-dropdown", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowVersionDropdownForCapture();
                }
                if (e.Args.Contains("--preview-launch-statuses", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowLaunchStatusesForCapture();
                }
                if (e.Args.Contains("--preview-incrementals-collapsed", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowIncrementalGroupCollapsedForCapture();
                }
                if (e.Args.Contains("--preview-manual-group-collapsed", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowManualGroupCollapsedForCapture();
                }
                if (e.Args.Contains("--preview-collapsed-group-search", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowCollapsedGroupSearchForCapture();
                }
                if (e.Args.Contains("--preview-manual-group-selection", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowManualGroupSelectionForCapture();
                }
                if (e.Args.Contains("--preview-empty-manual-group", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowEmptyManualGroupForCapture();
                }
                if (e.Args.Contains("--preview-long-manual-group", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowLongManualGroupForCapture();
                }
                if (e.Args.Contains("--preview-file-group-menu", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowFileGroupMenuForCapture();
                }
                if (e.Args.Contains("--preview-selected-file-menu", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowSelectedFileMenuForCapture();
                }
                if (e.Args.Contains("--preview-file-context-menu", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowFileContextMenuForCapture();
                }
                if (e.Args.Contains("--preview-missing-file-menu", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowMissingFileMenuForCapture();
                }
                if (e.Args.Contains("--preview-exact-version-menu", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowExactVersionMenuForCapture();
                }
                if (e.Args.Contains("--preview-search-restored", StringComparer.OrdinalIgnoreCase))
                {
                    await window.ShowSearchRestoredSelectionForCaptureAsync();
                }
                if (e.Args.Contains("--preview-search-restored-centered", StringComparer.OrdinalIgnoreCase))
                {
                    await window.ShowCenteredSearchRestoredSelectionForCaptureAsync();
                }
                // Release variant: the drop target is shown, held for 80 ms, then hidden. Because
                // of the else-if, the release flag takes precedence over
                // --preview-file-group-drop-target. The final captureDelay still follows the hide,
                // so with the default 500 the capture comes about 500 ms after release.
                if (e.Args.Contains("--preview-file-group-drop-release", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowFileGroupDropTargetForCapture();
                    await Task.Delay(DisclosureAnimationSampleMilliseconds);
                    window.HideFileGroupDropTargetForCapture();
                }
                else if (e.Args.Contains("--preview-file-group-drop-target", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowFileGroupDropTargetForCapture();
                }
                if (e.Args.Contains("--preview-file-ungrouped-drop-target", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowFileUngroupedDropTargetForCapture();
                }
                if (e.Args.Contains("--preview-project-drop-target", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowProjectDropTargetForCapture();
                }
                // This uses the same show, 80 ms, hide pattern for the grabbed-file state. The
                // release flag wins over --preview-file-grabbed.
                if (e.Args.Contains("--preview-file-grabbed-release", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowFileGrabbedForCapture();
                    await Task.Delay(DisclosureAnimationSampleMilliseconds);
                    window.HideFileGrabbedForCapture();
                }
                else if (e.Args.Contains("--preview-file-grabbed", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowFileGrabbedForCapture();
                }
                if (e.Args.Contains("--preview-multi-file-grabbed", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowMultiFileGrabbedForCapture();
                }
                if (e.Args.Contains("--preview-already-open", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowAlreadyOpenForCapture();
                }
                if (e.Args.Contains("--preview-version-confirm", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowVersionConfirmationForCapture();
                }
                // The registration flag also satisfies this check. Its registration preview is
                // therefore applied after the plain open preview rather than on its own.
                if (e.Args.Contains("--preview-safe-open", StringComparer.OrdinalIgnoreCase)
                    || e.Args.Contains("--preview-safe-open-register", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowSafeOpenForCapture();
                }
                if (e.Args.Contains("--preview-safe-open-register", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowSafeOpenRegistrationForCapture();
                }
                if (e.Args.Contains("--preview-remove", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowRemovalConfirmationForCapture();
                }
                // One method serves both tooltip previews, and the string 'Open' or 'Install'
                // selects the action.
                if (e.Args.Contains("--preview-open-tooltip", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowProjectActionToolTipForCapture("Open");
                }
                if (e.Args.Contains("--preview-install-tooltip", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowProjectActionToolTipForCapture("Install");
                }
                if (e.Args.Contains("--preview-long-content", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowLongContentForCapture();
                }
                if (e.Args.Contains("--preview-update-notification", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowUpdateNotificationForCapture();
                }
                if (e.Args.Contains("--preview-incremental-notification", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowIncrementalNotificationForCapture();
                }
                if (e.Args.Contains("--preview-unregistered-notification", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowUnregisteredFileNotificationForCapture();
                }
                if (e.Args.Contains("--preview-unregistered-destination", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowUnregisteredFileDestinationForCapture();
                }
                if (e.Args.Contains("--preview-unregistered-destination-selection", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowUnregisteredFileDestinationSelectionForCapture();
                }
                if (e.Args.Contains("--preview-project-tools", StringComparer.OrdinalIgnoreCase))
                {
                    await window.ShowProjectToolsForCaptureAsync();
                }
                if (e.Args.Contains("--preview-inspector-file", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorFileForCapture();
                }
                if (e.Args.Contains("--preview-inspector-history-manual", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorManualHistoryForCapture();
                }
                if (e.Args.Contains("--preview-inspector-group", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorGroupForCapture();
                }
                if (e.Args.Contains("--preview-inspector-project", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorProjectForCapture();
                }
                if (e.Args.Contains("--preview-inspector-install", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorInstallForCapture();
                }
                if (e.Args.Contains("--preview-inspector-download", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorDownloadForCapture();
                }
                if (e.Args.Contains("--preview-inspector-favorite", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorFavoriteSourceForCapture();
                }
                if (e.Args.Contains("--preview-inspector-multi", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorMultiForCapture();
                }
                if (e.Args.Contains("--preview-inspector-empty", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorEmptyForCapture();
                }
                // The analysis previews pass a state string. If several flags are present, each
                // call runs in this order (current, missing, stale, running, queued, add-to-queue,
                // failed), so the last matching one is applied last.
                if (e.Args.Contains("--preview-inspector-analysis", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorAnalysisForCapture("current");
                }
                if (e.Args.Contains("--preview-inspector-analysis-missing", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorAnalysisForCapture("missing");
                }
                if (e.Args.Contains("--preview-inspector-analysis-stale", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorAnalysisForCapture("stale");
                }
                if (e.Args.Contains("--preview-inspector-analysis-running", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorAnalysisForCapture("running");
                }
                if (e.Args.Contains("--preview-inspector-analysis-queued", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorAnalysisForCapture("queued");
                }
                if (e.Args.Contains("--preview-inspector-analysis-add-to-queue", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorAnalysisForCapture("add-to-queue");
                }
                if (e.Args.Contains("--preview-inspector-analysis-failed", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowInspectorAnalysisForCapture("failed");
                }
                // The following inspector steps act on whatever inspector content the steps above
                // selected. The history and facts scrolls wait 60 ms, the history and facts
                // expansions wait 220 ms, and the remark and link openings wait 80 ms before the
                // next step runs.
                if (e.Args.Contains("--inspector-analysis-expanded", StringComparer.OrdinalIgnoreCase))
                {
                    window.SetInspectorAnalysisSectionsExpandedForCapture(true);
                }
                if (e.Args.Contains("--inspector-scroll-history", StringComparer.OrdinalIgnoreCase))
                {
                    window.ScrollInspectorFileHistoryForCapture();
                    await Task.Delay(60);
                }
                if (e.Args.Contains("--inspector-history-expanded", StringComparer.OrdinalIgnoreCase))
                {
                    window.SetInspectorFileHistoryExpandedForCapture(true);
                    await Task.Delay(220);
                }
                if (e.Args.Contains("--inspector-history-remark", StringComparer.OrdinalIgnoreCase))
                {
                    window.OpenInspectorFileHistoryRemarkForCapture();
                    await Task.Delay(DisclosureAnimationSampleMilliseconds);
                }
                if (e.Args.Contains("--inspector-history-link", StringComparer.OrdinalIgnoreCase))
                {
                    window.OpenInspectorFileHistoryLinkForCapture();
                    await Task.Delay(DisclosureAnimationSampleMilliseconds);
                }
                if (e.Args.Contains("--inspector-external-expanded", StringComparer.OrdinalIgnoreCase))
                {
                    window.SetInspectorExternalFilesExpandedForCapture(true);
                }
                if (e.Args.Contains("--inspector-scroll-facts", StringComparer.OrdinalIgnoreCase))
                {
                    window.ScrollInspectorFileFactsForCapture();
                    await Task.Delay(60);
                }
                if (e.Args.Contains("--inspector-facts-expanded", StringComparer.OrdinalIgnoreCase))
                {
                    window.SetInspectorFileFactsExpandedForCapture(true);
                    await Task.Delay(220);
                }
                if (e.Args.Contains("--inspector-scroll-external", StringComparer.OrdinalIgnoreCase))
                {
                    window.ScrollInspectorExternalFilesForCapture();
                }
                // Closing the inspector here is instant, with duration 0, so no extra wait is
                // added before the later steps.
                if (e.Args.Contains("--inspector-collapsed", StringComparer.OrdinalIgnoreCase))
                {
                    window.SetInspectorOpenForCapture(false, durationMilliseconds: 0);
                }
                if (e.Args.Contains("--inspector-scroll-middle", StringComparer.OrdinalIgnoreCase))
                {
                    window.ScrollInspectorToMiddleForCapture();
                }
                if (captureInspectorScrollBottom)
                {
                    window.ScrollInspectorToBottomForCapture();
                    await Task.Delay(100);
                }
                // The inspector glide is sampled after the scroll sample override, or after 220 ms
                // when it is unset. The final captureDelay still follows, so with defaults the
                // capture comes 720 ms after the glide starts.
                if (captureInspectorScrollGlide)
                {
                    window.StartInspectorSmoothScrollForCapture();
                    await Task.Delay(scrollCaptureSampleMilliseconds ?? 220);
                }
                if (e.Args.Contains("--preview-startup", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowStartupForCapture();
                }
                if (e.Args.Contains("--preview-startup-transition", StringComparer.OrdinalIgnoreCase))
                {
                    window.ShowStartupTransitionForCapture();
                }
                // The tutorial preview needs a name after --preview-tutorial. --tutorial-step and
                // --tutorial-transition-from are 1-based on the command line and converted to
                // 0-based with a floor of 0: '3' becomes 2, '0' or '-4' becomes 0, and a missing
                // or non-numeric step gives 0.
                var tutorialIndex = Array.FindIndex(e.Args, argument => argument.Equals("--preview-tutorial", StringComparison.OrdinalIgnoreCase));
                if (tutorialIndex >= 0 && tutorialIndex + 1 < e.Args.Length)
                {
                    var transitionFromIndex = Array.FindIndex(e.Args, argument => argument.Equals("--tutorial-transition-from", StringComparison.OrdinalIgnoreCase));
                    var tutorialStepIndex = Array.FindIndex(e.Args, argument => argument.Equals("--tutorial-step", StringComparison.OrdinalIgnoreCase));
                    var tutorialStepIndex0 = tutorialStepIndex >= 0 && tutorialStepIndex + 1 < e.Args.Length
                        && int.TryParse(e.Args[tutorialStepIndex + 1], out var tutorialStepNumber)
                        ? Math.Max(0, tutorialStepNumber - 1)
                        : 0;
                    // A parseable --tutorial-transition-from selects the transition preview
                    // starting from that step. The computed tutorialStepIndex0 is not used in that
                    // case.
                    if (transitionFromIndex >= 0
                        && transitionFromIndex + 1 < e.Args.Length
                        && int.TryParse(e.Args[transitionFromIndex + 1], out var transitionFromNumber))
                    {
                        await window.ShowTutorialTransitionForCaptureAsync(
                            e.Args[tutorialIndex + 1],
                            Math.Max(0, transitionFromNumber - 1));
                    }
                    else
                    {
                        await window.ShowTutorialForCaptureAsync(e.Args[tutorialIndex + 1], tutorialStepIndex0);
                    }
                }

                // Every static scenario ends here. It waits captureDelay (default 500 ms),
                // captures to the path after --capture, and shuts down with the default exit code
                // of 0.
                await Task.Delay(captureDelay);
                window.CaptureClientArea(e.Args[captureIndex + 1]);
                Shutdown();
            };
        }

        // The window is shown after the capture hook has been attached, so the handler receives
        // its first ContentRendered.
        window.Show();
    }

    /// <summary>
    /// A disposal failure is logged as terminating and then rethrown, and finally makes base.OnExit
    /// run either way. On the update-apply path, runtime and crashLogs are null, so both calls are
    /// skipped.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            runtime?.Dispose();
        }
        catch (Exception ex)
        {
            crashLogs?.TryWrite(ex, "Application shutdown", isTerminating: true);
            throw;
        }
        finally
        {
            base.OnExit(e);
        }
    }

    /// <summary>
    /// Three sources are covered: exceptions on the WPF dispatcher thread, unhandled exceptions on
    /// any thread of the app domain, and faulted tasks whose exceptions were never observed.
    /// </summary>
    private void RegisterCrashHandlers()
    {
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
    }

    private void App_DispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // The value TryWrite returns is used as the report path. When it is null, or crashLogs is
        // null, the message leaves out the location line. Only the report's directory is shown,
        // not its file name.
        var reportPath = crashLogs?.TryWrite(e.Exception, "WPF dispatcher", isTerminating: true);
        var reportLocation = reportPath is null
            ? string.Empty
            : $"\n\nA crash report was saved in:\n{Path.GetDirectoryName(reportPath)}";
        // e.Handled is left unset, so after the box is closed WPF still treats the exception as
        // unhandled. This matches the isTerminating: true passed to the log.
        MessageBox.Show(
            $"BlenDock ran into a problem and has to close.{reportLocation}\n\nPlease send the report to hello@blendock.example so we can fix it.",
            "BlenDock",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    private void CurrentDomain_UnhandledException(
        object sender,
        System.UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object and need not be an Exception. Such a value is wrapped
        // in an InvalidOperationException whose message holds its string form, so TryWrite always
        // receives an Exception. e.IsTerminating is passed through unchanged.
        var exception = e.ExceptionObject as Exception
            ?? new InvalidOperationException($"Unhandled object: {e.ExceptionObject}");
        crashLogs?.TryWrite(exception, "Application domain", e.IsTerminating);
    }

    private void TaskScheduler_UnobservedTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs e)
    {
        // Flatten merges nested AggregateException layers into one list of inner exceptions before
        // logging, and the entry is marked non-terminating. SetObserved then marks the task
        // exception as observed.
        crashLogs?.TryWrite(e.Exception.Flatten(), "Unobserved background task", isTerminating: false);
        e.SetObserved();
    }
}
