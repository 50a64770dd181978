/*
 * Connects the main window to plan licensing and to the guided tutorials. On the plan side, it
 * reads the current access from the runtime, turns it into settings and help text, and activates
 * or deactivates licence keys. It also blocks new projects or premium features the current plan
 * lacks, showing a purchase prompt in the reused project-name dialog. On the tutorial side, it
 * lazily builds one tutorial engine, registers named actions that move the window between
 * sections, and gives the engine callbacks to save and restore the UI around a tour. Capture-mode
 * entry points drive the same dialogs and tours from fixed preview states.
 */
using BlendDock.App.Onboarding;
using BlendDock.Core.Licensing;
using BlendDock.Infrastructure.Persistence;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace BlendDock.App;

public partial class MainWindow
{
    /// <summary>
    /// The vendor's site, where Pro and Studio are bought.
    /// </summary>
    private const string PlansUrl = "https://solvovio.com";

    /// <summary>
    /// The first-run tour in the tutorial catalog.
    /// </summary>
    private const string GettingStartedTutorialId = "getting-started";

    /// <summary>
    /// Shows at most one notice per call, and marks it as shown before displaying it so it is not
    /// shown again. A trial gets an ending reminder only when the trial rules say one is due. A
    /// non-trial gets the ended notice only if it is on Basic, a trial was ever started, and that
    /// notice hasn't been shown yet.
    /// </summary>
    private async Task ShowTrialNoticeIfDueAsync()
    {
        var access = runtime.CurrentAccess;
        if (access.IsTrial)
        {
            if (!TrialRules.EndingReminderDue(access.TrialDaysLeft, runtime.Trial.EndingReminderDaysLeft))
            {
                return;
            }
            await runtime.Trial.MarkEndingReminderShownAsync(access.TrialDaysLeft);
            ShowTrialEndingMessage(access.TrialDaysLeft);
            return;
        }
        if (access.Edition != Edition.Basic || runtime.Trial.StartedAt is null || runtime.Trial.EndNoticeShown)
        {
            return;
        }
        await runtime.Trial.MarkEndNoticeShownAsync();
        ShowTrialEndedMessage();
    }

    private void ShowTrialEndingMessage(int daysLeft)
    {
        // Uses singular wording for the final day; for example, 3 days left reads "ends in 3
        // days".
        ShowPlanMessage(
            daysLeft == 1 ? "Last day of your free trial" : $"Your free trial ends in {daysLeft} days",
            "After that BlenDock moves to the free Basic plan: three projects and the basic features. Nothing you made is removed. To keep every feature, buy BlenDock Pro or Studio on solvovio.com, then enter your licence key.",
            Edition.Pro);
    }

    private void ShowTrialEndedMessage()
    {
        ShowPlanMessage(
            "Your free trial has ended",
            "BlenDock is now on the free Basic plan. Everything you made is still here, and the basic features keep working. Buy BlenDock Pro or Studio on solvovio.com to unlock every feature again, then enter your licence key.",
            Edition.Pro);
    }

    /// <summary>
    /// Reuses the project-name dialog with the open-plan-settings action, an empty input value and
    /// a licence-key button label. The buy button is relabelled afterwards with the plan's display
    /// name, so the Pro default gives "Buy" plus Pro's name.
    /// </summary>
    private void ShowPlanMessage(string title, string description, Edition plan = Edition.Pro)
    {
        ShowProjectNameDialog(PendingProjectAction.OpenPlanSettings, title, description, string.Empty,
            "Enter licence key");
        PlanBuyButton.Content = "Buy " + EditionRules.DisplayName(plan);
    }

    /// <summary>
    /// Closes the prompt, brings up plan settings, then opens the purchase page in the browser.
    /// </summary>
    private void PlanBuy_Click(object sender, RoutedEventArgs e)
    {
        CloseProjectNameDialog();
        OpenPlanSettings();
        OpenPlansPage();
    }

    private void UpdatePlanDisplay()
    {
        PlanAccess access;
        LicenseDocument document;
        // A capture preview, when configured, replaces the live access and licence document so
        // screenshots show a chosen plan.
        if (isCaptureMode && CapturePlanPreview() is { } preview)
        {
            access = preview.Access;
            document = preview.Document;
        }
        else
        {
            access = runtime.CurrentAccess;
            document = runtime.Licensing.Current;
        }

        (string Name, string Detail, string Summary) description = access switch
        {
            { IsTrial: true } => ("Free trial",
                access.TrialDaysLeft == 1
                    ? "Every feature is unlocked. Last day of your 14-day trial."
                    : $"Every feature is unlocked for {access.TrialDaysLeft} more days.",
                $"Free trial · {access.TrialDaysLeft} {(access.TrialDaysLeft == 1 ? "day" : "days")} left"),
            { Edition: Edition.Studio } => ("BlenDock Studio", "Every feature, for your team.",
                "BlenDock Studio · Activated"),
            { Edition: Edition.Pro } => ("BlenDock Pro", "Unlimited projects and the advanced features.",
                "BlenDock Pro · Activated"),
            _ => ("BlenDock Basic", "Free: three projects and the basic features.", "BlenDock Basic · Free")
        };
        SettingsPlanName.Text = description.Name;
        SettingsPlanDetail.Text = description.Detail;
        HelpLicenseValue.Text = description.Summary;

        // Shows either the key entry row or the masked active key, never both.
        var activated = document.IsActivated();
        SettingsLicenseKeyRow.Visibility = activated ? Visibility.Collapsed : Visibility.Visible;
        SettingsActiveLicenseRow.Visibility = activated ? Visibility.Visible : Visibility.Collapsed;
        SettingsActiveLicenseKey.Text = activated ? "Licence key " + document.MaskedKey() : string.Empty;
        // Only a paid Studio hides the buy button. A paid Pro is offered the upgrade, while trials
        // and Basic get the general label.
        SettingsBuyPlanButton.Visibility = access.Edition == Edition.Studio && !access.IsTrial
            ? Visibility.Collapsed : Visibility.Visible;
        SettingsBuyPlanButton.Content = access.Edition == Edition.Pro && !access.IsTrial
            ? "Upgrade to Studio" : "Buy Pro or Studio";
    }

    private void SetLicenseStatus(string message, bool isError)
    {
        // A null, empty or whitespace message hides the status line instead of showing a blank
        // one.
        SettingsLicenseStatus.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed : Visibility.Visible;
        SetLiveRegionText(SettingsLicenseStatus, message);
        // The brush keys must exist as resources, because FindResource throws when a key is not
        // found.
        SettingsLicenseStatus.Foreground = (Brush)FindResource(
            isError ? "DangerBrush" : "QuietTextBrush");
    }

    private void BuyPlan_Click(object sender, RoutedEventArgs e) => OpenPlansPage();

    private void OpenPlansPage()
    {
        try
        {
            // UseShellExecute is required to open a URL in the default browser on .NET, where it
            // defaults to false.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PlansUrl)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            SetLicenseStatus("Couldn't open the browser. Visit solvovio.com to buy BlenDock Pro or Studio.", true);
        }
    }

    private async void ActivateLicense_Click(object sender, RoutedEventArgs e) => await ActivateLicenseAsync();

    private async void SettingsLicenseKeyInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // The key is marked handled before the await, because routing of this event finishes when
        // the handler first yields.
        e.Handled = true;
        await ActivateLicenseAsync();
    }

    private async Task ActivateLicenseAsync()
    {
        // The shared busy flag blocks overlapping licence calls, whether from the button, the
        // Enter key or deactivation.
        if (licenseActionRunning)
        {
            return;
        }

        licenseActionRunning = true;
        SettingsActivateLicenseButton.IsEnabled = false;
        SettingsActivateLicenseButton.Content = "Activating...";
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the controls below can be touched
            // after the call.
            var result = await runtime.Licensing.ActivateAsync(SettingsLicenseKeyInput.Text,
                Environment.MachineName).ConfigureAwait(true);
            // The key is cleared only on success, so a mistyped key stays in the box to be
            // corrected.
            if (result.Succeeded)
            {
                SettingsLicenseKeyInput.Clear();
            }

            // The display is refreshed on failure too, and the result message goes to the status
            // line coloured as an error when activation failed.
            UpdatePlanDisplay();
            SetLicenseStatus(result.Message, !result.Succeeded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetLicenseStatus("The licence was accepted but couldn't be saved on this computer: " + ex.Message, true);
        }
        finally
        {
            licenseActionRunning = false;
            SettingsActivateLicenseButton.IsEnabled = true;
            SettingsActivateLicenseButton.Content = "Activate";
        }
    }

    /// <summary>
    /// Mirrors activation: guarded by the same busy flag, refreshes the display from the result,
    /// and reports local I/O or permission failures.
    /// </summary>
    private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
    {
        if (licenseActionRunning)
        {
            return;
        }

        licenseActionRunning = true;
        SettingsDeactivateLicenseButton.IsEnabled = false;
        SettingsDeactivateLicenseButton.Content = "Deactivating...";
        try
        {
            var result = await runtime.Licensing.DeactivateAsync().ConfigureAwait(true);
            UpdatePlanDisplay();
            SetLicenseStatus(result.Message, !result.Succeeded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetLicenseStatus("Couldn't update the licence on this computer: " + ex.Message, true);
        }
        finally
        {
            licenseActionRunning = false;
            SettingsDeactivateLicenseButton.IsEnabled = true;
            SettingsDeactivateLicenseButton.Content = "Deactivate";
        }
    }

    /// <summary>
    /// Allows a new project when the plan has no limit or the count is under it. For example, with
    /// a limit of 3, two projects pass, but three fail and show the limit prompt.
    /// </summary>
    private bool EnsurePlanAllowsNewProject()
    {
        int limit;
        if (runtime.CurrentAccess.ProjectLimit is not { } maxProjects
            || projectDocument.Projects.Count < (limit = maxProjects))
        {
            return true;
        }

        ShowProjectLimitMessage();
        return false;
    }

    private void ShowProjectLimitMessage()
    {
        ShowPlanMessage(
            "The free plan includes three projects",
            "BlenDock Basic includes three projects, and your existing projects stay exactly as they are. To add more, buy BlenDock Pro or Studio on solvovio.com and enter your licence key.",
            Edition.Pro);
    }

    /// <summary>
    /// Returns whether the current plan unlocks the feature; when it doesn't, the purchase prompt
    /// is shown and callers should stop.
    /// </summary>
    private bool EnsurePlanIncludes(PremiumFeature feature)
    {
        if (runtime.CurrentAccess.Has(feature))
        {
            return true;
        }

        ShowPlanFeatureDialog(feature);
        return false;
    }

    private void ShowPlanFeatureDialog(PremiumFeature feature)
    {
        // Closes the project tools overlay first if it is open, before the plan prompt is shown.
        if (ProjectToolsOverlay.Visibility == Visibility.Visible)
        {
            CloseProjectTools();
        }

        // The prompt names the edition that unlocks the feature and uses it for the buy label.
        // Only when that name is "Pro" does the text add " and Studio".
        var requiredEdition = FeatureRules.RequiredEdition(feature);
        var editionName = EditionRules.DisplayName(requiredEdition);
        ShowPlanMessage(
            FeatureRules.DisplayName(feature) + " is in BlenDock " + editionName,
            "This feature is part of BlenDock " + editionName + (editionName == "Pro" ? " and Studio" : string.Empty) +
            ". Buy it on solvovio.com, then enter your licence key to unlock it.",
            requiredEdition);
    }

    /// <summary>
    /// Reads a preview plan from an environment variable, ignoring case. "trial" gives a Studio
    /// trial with 5 days left and an empty licence document. "pro" and "studio" give paid access
    /// with a filled-in licence document. An unset or unknown value gives null, so the live state
    /// is used.
    /// </summary>
    private static (PlanAccess Access, LicenseDocument Document)? CapturePlanPreview()
    {
        return (Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_PLAN")?.ToLowerInvariant()) switch
        {
            "trial" => (new PlanAccess(Edition.Studio, true, 5), new LicenseDocument()),
            "pro" => (new PlanAccess(Edition.Pro, false, 0),
                new LicenseDocument { LicenseKey = "PREVIEW-KEY-7F3A", InstanceId = "lki_preview", Edition = Edition.Pro }),
            "studio" => (new PlanAccess(Edition.Studio, false, 0),
                new LicenseDocument { LicenseKey = "PREVIEW-KEY-7F3A", InstanceId = "lki_preview", Edition = Edition.Studio }),
            _ => null
        };
    }

    /// <summary>
    /// Public capture entry points that show each plan dialog directly, without checking the real
    /// plan.
    /// </summary>
    public void ShowPlanLimitDialogForCapture() => ShowProjectLimitMessage();

    public void ShowTrialEndingDialogForCapture(int daysLeft) => ShowTrialEndingMessage(daysLeft);

    public void ShowTrialEndedDialogForCapture() => ShowTrialEndedMessage();

    public void ShowLicenseErrorForCapture()
    {
        ShowSettingsPanelForCapture();
        // Puts a fixed error message in the licence status line for capture.
        SetLicenseStatus(
            "This key is already active on its maximum number of computers. Deactivate it on one of them first (Settings → General → Deactivate).",
            true);
    }
    
    public void ShowPlanFeatureDialogForCapture() => ShowPlanFeatureDialog(PremiumFeature.FileHistory);
    
    /// <summary>
    /// Maps an inspector action to the premium feature that gates it: analysis needs file
    /// inspection and every history action needs file history. Null means the action is not gated.
    /// </summary>
    private static PremiumFeature? PremiumFeatureFor(BlendDock.App.Inspector.InspectorAction action)
    {
        return action switch
        {
            BlendDock.App.Inspector.InspectorAction.Analyze => PremiumFeature.FileInspection,
            BlendDock.App.Inspector.InspectorAction.HistoryOpen
                or BlendDock.App.Inspector.InspectorAction.HistoryMakeCurrent
                or BlendDock.App.Inspector.InspectorAction.HistoryRestoreAsCopy
                or BlendDock.App.Inspector.InspectorAction.HistoryLink
                or BlendDock.App.Inspector.InspectorAction.HistoryUnlink => PremiumFeature.FileHistory,
            _ => null
        };
    }

    private void OpenPlanSettings()
    {
        // The settings panel is filled lazily, so it is populated here on first use.
        if (!settingsPanelInitialized)
        {
            PopulateSettingsPanel();
        }

        ShowNavigationSection(NavigationSection.Settings);
        ShowSettingsCategory("General");
        UpdatePlanDisplay();
        SettingsScrollViewer.ScrollToTop();
        // Focus is deferred to Input priority, after the panel has been shown and laid out. The
        // key box is focused only if its row is visible, which is when no licence is activated.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (SettingsLicenseKeyRow.IsVisible)
            {
                SettingsLicenseKeyInput.Focus();
            }
        });
    }

    /// <summary>
    /// Idempotent: once the engine exists, later calls return at once. The engine is assigned
    /// before any await, so only one engine is ever built.
    /// </summary>
    private async Task InitializeOnboardingAsync(bool allowFirstRun = true)
    {
        if (tutorialEngine is not null)
        {
            return;
        }

        // Register tutorial targets first, then create TutorialEngine.
        var tutorialActions = new BlendDock.App.Onboarding.TutorialActionRegistry();
        // Each action is registered under a string id with an async callback. Each callback
        // switches the window to a section and completes after the layout pass.
        tutorialActions.Register("show-projects", () => ShowTutorialSectionAsync(BlendDock.App.MainWindow.NavigationSection.Projects));
        tutorialActions.Register("begin-demo-workspace", BeginTutorialDemoWorkspaceAsync);
        tutorialActions.Register("end-demo-workspace", EndTutorialDemoWorkspaceAsync);
        tutorialActions.Register("show-projects-expanded", () =>
        {
            SetSidebarCollapsed(false, animate: false);
            return ShowTutorialSectionAsync(BlendDock.App.MainWindow.NavigationSection.Projects);
        });
        tutorialActions.Register("show-installs", () => ShowInstallsForTutorialAsync(false));
        tutorialActions.Register("show-installs-expanded", () => ShowInstallsForTutorialAsync(true));
        tutorialActions.Register("show-downloads", () => ShowDownloadsForTutorialAsync(false));
        tutorialActions.Register("show-downloads-expanded", () => ShowDownloadsForTutorialAsync(true));
        tutorialActions.Register("show-favorites", () => ShowFavoritesForTutorialAsync(false));
        tutorialActions.Register("show-favorites-expanded", () => ShowFavoritesForTutorialAsync(true));
        tutorialActions.Register("show-settings-general", () =>
        {
            if (!settingsPanelInitialized)
            {
                PopulateSettingsPanel();
            }

            // The category is saved to settings before the section is shown, and so is the help
            // category below.
            appSettings.SelectedSettingsCategory = "General";
            ShowSettingsCategory("General");
            return ShowTutorialSectionAsync(BlendDock.App.MainWindow.NavigationSection.Settings);
        });
        tutorialActions.Register("show-help-guide", () =>
        {
            if (!helpPanelInitialized)
            {
                PopulateHelpPanel();
            }

            appSettings.SelectedHelpCategory = "Guide";
            ShowHelpCategory("Guide");
            return ShowTutorialSectionAsync(BlendDock.App.MainWindow.NavigationSection.Help);
        });

        // Progress is read and written through the runtime settings and the app settings. The
        // engine gets the catalog, the action and validation registries, and the save and restore
        // callbacks for the UI state.
        tutorialProgress = new TutorialProgressManager(runtime.Settings, appSettings);
        tutorialEngine = new BlendDock.App.Onboarding.TutorialEngine(
            RootGrid,
            OnboardingOverlay,
            BlendDock.Core.Tutorials.TutorialCatalog.LoadDefault(),
            tutorialProgress,
            tutorialActions,
            new BlendDock.App.Onboarding.TutorialValidationRegistry(),
            new BlendDock.App.Onboarding.UiTargetResolver(),
            CaptureTutorialUiState,
            RestoreTutorialUiStateAsync,
            !isCaptureMode);
        // Only callers that allow first-run can auto-start the first-run tour. Waiting until the
        // dispatcher is idle lets the window finish loading before the overlay appears.
        if (allowFirstRun && tutorialEngine.ShouldAutoStart(GettingStartedTutorialId))
        {
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            await tutorialEngine.StartAsync(GettingStartedTutorialId);
        }
    }

    /// <summary>
    /// Closes open menus, switches section, and returns a task that completes once Loaded-priority
    /// work has run, so the new section has been laid out.
    /// </summary>
    private Task ShowTutorialSectionAsync(NavigationSection section)
    {
        CloseTutorialMenus();
        ShowNavigationSection(section);
        return Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded).Task;
    }

    /// <summary>
    /// Swaps the real project list for preview projects, selects the first one, clears both
    /// searches and expands the sidebar. The flag lets the end action know there is something to
    /// undo.
    /// </summary>
    private Task BeginTutorialDemoWorkspaceAsync()
    {
        tutorialDemoWorkspaceActive = true;
        allProjects.Clear();
        allProjects.AddRange(CreatePreviewProjects());
        Replace(Projects, allProjects);
        selectedProject = allProjects.FirstOrDefault();

        ProjectSearch.Text = string.Empty;
        FileSearch.Text = string.Empty;
        SetSidebarCollapsed(false, animate: false);
        ShowNavigationSection(NavigationSection.Projects);
        ProjectList.ItemsSource = Projects;
        ProjectList.SelectedItem = selectedProject;
        if (selectedProject is not null)
        {
            DisplayProject(selectedProject);
        }

        return Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded).Task;
    }

    private Task EndTutorialDemoWorkspaceAsync()
    {
        // Does nothing unless a demo workspace was started. It reloads real projects only outside
        // capture mode.
        if (!tutorialDemoWorkspaceActive)
        {
            return Task.CompletedTask;
        }

        tutorialDemoWorkspaceActive = false;
        if (!isCaptureMode)
        {
            ReloadProjects(null, triggerMetadataRefresh: true);
        }
        return Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded).Task;
    }

    private async Task ShowInstallsForTutorialAsync(bool expanded)
    {
        if (expanded)
        {
            SetSidebarCollapsed(false, animate: false);
        }

        // In capture mode the installs panel is shown through the capture path. Otherwise it is
        // loaded only when switching into the section, not when already there.
        if (isCaptureMode && currentSection != NavigationSection.Installs)
        {
            ShowInstallsPanelForCapture();
        }
        else
        {
            if (currentSection != NavigationSection.Installs)
            {
                ShowNavigationSection(NavigationSection.Installs);
                await LoadInstallsPanelAsync();
            }
            else
            {
                ShowNavigationSection(NavigationSection.Installs);
            }
        }

        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private async Task ShowDownloadsForTutorialAsync(bool expanded)
    {
        if (expanded)
        {
            SetSidebarCollapsed(false, animate: false);
        }

        // Follows the installs logic: capture path, a full load when switching in, or just a
        // re-show when already on downloads.
        if (isCaptureMode && currentSection != NavigationSection.Downloads)
        {
            ShowDownloadsPanelForCapture();
        }
        else if (currentSection != NavigationSection.Downloads)
        {
            await ShowDownloadsAsync(null);
        }
        else
        {
            ShowNavigationSection(NavigationSection.Downloads);
        }

        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private async Task ShowFavoritesForTutorialAsync(bool expanded)
    {
        if (expanded)
        {
            SetSidebarCollapsed(false, animate: false);
        }

        ShowNavigationSection(NavigationSection.Favorites);
        // Re-applies the favourite filter each time the section is shown for a tour.
        ApplyFavoriteFilter();
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void CloseTutorialMenus()
    {
        ProjectAddMenu.Visibility = Visibility.Collapsed;
        MainAddMenu.Visibility = Visibility.Collapsed;
        CloseGlobalSearchFilters();
        InstallSettingsMenu.Visibility = Visibility.Collapsed;
        ActionMenu.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Snapshots the section, sidebar state, selection, searches, category choices and scroll
    /// offsets so the tour's navigation can be undone. The sidebar offset comes from the scroll
    /// viewer inside the project list, or 0 if there is none.
    /// </summary>
    private TutorialUiState CaptureTutorialUiState()
    {
        var sidebarScrollViewer = FindVisualChildren<ScrollViewer>(ProjectList).FirstOrDefault();
        return new TutorialUiState(
            currentSection,
            isSidebarCollapsed,
            selectedProject?.Id,
            ProjectSearch.Text,
            FileSearch.Text,
            ProjectFilesScrollViewer.VerticalOffset,
            sidebarScrollViewer?.VerticalOffset ?? 0,
            InstallsScrollViewer.VerticalOffset,
            FavoritesScrollViewer.VerticalOffset,
            SettingsScrollViewer.VerticalOffset,
            HelpScrollViewer.VerticalOffset,
            appSettings.SelectedInstallCategory,
            appSettings.SelectedDownloadCategory,
            appSettings.SelectedFavoriteCategory,
            appSettings.SelectedSettingsCategory,
            appSettings.SelectedHelpCategory);
    }

    private async Task RestoreTutorialUiStateAsync(object state)
    {
        // Ignores any state that isn't a snapshot from the capture method above.
        if (state is not TutorialUiState tutorialState)
        {
            return;
        }

        // Categories are restored before the section is shown, so each section opens on its saved
        // category.
        appSettings.SelectedInstallCategory = tutorialState.InstallCategory;
        appSettings.SelectedDownloadCategory = tutorialState.DownloadCategory;
        appSettings.SelectedFavoriteCategory = tutorialState.FavoriteCategory;
        appSettings.SelectedSettingsCategory = tutorialState.SettingsCategory;
        appSettings.SelectedHelpCategory = tutorialState.HelpCategory;
        SetSidebarCollapsed(tutorialState.SidebarCollapsed, animate: false);
        ShowNavigationSection(tutorialState.Section);

        if (tutorialState.Section == NavigationSection.Settings)
        {
            if (!settingsPanelInitialized) PopulateSettingsPanel();
            ShowSettingsCategory(tutorialState.SettingsCategory);
        }
        else if (tutorialState.Section == NavigationSection.Help)
        {
            if (!helpPanelInitialized) PopulateHelpPanel();
            ShowHelpCategory(tutorialState.HelpCategory);
        }
        else
        {
            RefreshSidebarCategories();
        }

        if (tutorialState.ProjectId is { } projectId)
        {
            // The project is reselected only if it is still in the current list. For example, an
            // id that is not in the reloaded list leaves the selection as it is.
            var project = allProjects.FirstOrDefault(project => project.Id == projectId);
            if (project is not null)
            {
                selectedProject = project;
                ProjectList.SelectedItem = project;
                DisplayProject(project);
            }
        }

        ProjectSearch.Text = tutorialState.SidebarSearch;
        FileSearch.Text = tutorialState.FileSearch;
        // Scroll offsets are applied at Loaded priority, after layout, so each viewer has its
        // content measured when it is scrolled.
        await Dispatcher.InvokeAsync(() =>
        {
            ProjectFilesScrollViewer.ScrollToVerticalOffset(tutorialState.FileScrollOffset);
            FindVisualChildren<ScrollViewer>(ProjectList).FirstOrDefault()?.ScrollToVerticalOffset(tutorialState.SidebarScrollOffset);
            InstallsScrollViewer.ScrollToVerticalOffset(tutorialState.InstallsScrollOffset);
            FavoritesScrollViewer.ScrollToVerticalOffset(tutorialState.FavoritesScrollOffset);
            SettingsScrollViewer.ScrollToVerticalOffset(tutorialState.SettingsScrollOffset);
            HelpScrollViewer.ScrollToVerticalOffset(tutorialState.HelpScrollOffset);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Manual starts pass false to initialization, so launching one tour never also auto-starts the
    /// first-run tour.
    /// </summary>
    private async void StartGettingStarted_Click(object sender, RoutedEventArgs e) =>
        await StartTutorialAsync(GettingStartedTutorialId);

    private async void StartProjectsTutorial_Click(object sender, RoutedEventArgs e) =>
        await StartTutorialAsync("projects-basics");

    private async void StartInstallsTutorial_Click(object sender, RoutedEventArgs e) =>
        await StartTutorialAsync("installs-basics");

    private async void StartDownloadsTutorial_Click(object sender, RoutedEventArgs e) =>
        await StartTutorialAsync("downloads-basics");

    private async void StartFavoritesTutorial_Click(object sender, RoutedEventArgs e) =>
        await StartTutorialAsync("favorites-basics");

    private async void StartSearchTutorial_Click(object sender, RoutedEventArgs e) =>
        await StartTutorialAsync("search-basics");

    private async void StartBlenderDetectionTutorial_Click(object sender, RoutedEventArgs e) =>
        await StartTutorialAsync("blender-detection");

    private async Task StartTutorialAsync(string tutorialId)
    {
        await InitializeOnboardingAsync(false);
        if (tutorialEngine is not null)
        {
            await tutorialEngine.StartAsync(tutorialId);
        }
    }

    /// <summary>
    /// Initialization is needed to get the progress manager. After the reset, the status tells the
    /// user the tour will return on the next launch.
    /// </summary>
    private async void ResetOnboarding_Click(object sender, RoutedEventArgs e)
    {
        await InitializeOnboardingAsync(false);
        if (tutorialProgress is null)
        {
            return;
        }

        await tutorialProgress.ResetAsync();
        SetSettingsStatus("Onboarding reset. It will open on the next launch.", "AccentBrush");
    }

    /// <summary>
    /// Starts a tour at a given step, without first-run auto-start.
    /// </summary>
    public async Task ShowTutorialForCaptureAsync(string tutorialId, int stepIndex)
    {
        await InitializeOnboardingAsync(false);
        if (tutorialEngine is not null)
        {
            await tutorialEngine.StartAsync(tutorialId, stepIndex);
        }
    }

    public async Task ShowTutorialTransitionForCaptureAsync(
        string tutorialId, int fromStepIndex)
    {
        // Opens the tour at the first step, then advances one step, so the move between two steps
        // can be shown.
        await ShowTutorialForCaptureAsync(tutorialId, fromStepIndex);
        if (tutorialEngine is not null)
        {
            await tutorialEngine.MoveNextForCaptureAsync();
        }
    }

    public void ShowSettingsOnboardingForCapture()
    {
        ShowSettingsPanelForCapture();
        // Layout is forced first so ScrollToEnd uses the panel's full height.
        SettingsScrollViewer.UpdateLayout();
        SettingsScrollViewer.ScrollToEnd();
    }

    private async void ProjectToolsMenu_Click(object sender, RoutedEventArgs e)
    {
        // The sidebar menu is always hidden, and tools open only when a project is selected.
        SidebarProjectMenu.Visibility = Visibility.Collapsed;
        if (selectedProject is null)
        {
            return;
        }

        await ShowProjectToolsAsync(selectedProject.Id);
    }
}
