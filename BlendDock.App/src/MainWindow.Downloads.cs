/*
 * Loads, filters and installs official Blender builds for the downloads panel, and adds public
 * methods that put the window into fixed UI states with sample data. LoadDownloadsPanelAsync can
 * refresh the catalog under a shared gate, merges any refreshed artifacts with the cached catalog,
 * filters them by settings and the requested version family, and rebuilds allDownloadItems before
 * reapplying sidebar, filter and inspector state. DownloadInstall_Click downloads and installs one
 * artifact, then reloads the panel from cache. CancelDownloadButton_Click signals the token source
 * that the download stored in downloadCancellation. The isRefreshingDownloads and
 * isDownloadingBuild flags stop a load and a download from starting while the other runs, except
 * for the post-install reload, which passes allowWhileDownloading.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Catalog;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    private async Task LoadDownloadsPanelAsync(BlenderVersion? requestedVersion, bool refresh, bool allowWhileDownloading = false)
    {
        // && binds tighter than ||, so a load already in progress always blocks, but an active
        // download blocks only when allowWhileDownloading is false. That exception is needed by
        // the reload DownloadInstall_Click performs while isDownloadingBuild is still true.
        if (isRefreshingDownloads || isDownloadingBuild && !allowWhileDownloading)
        {
            return;
        }

        isRefreshingDownloads = true;
        // Stored so the reload after an install targets the same version the user last asked for.
        requestedDownloadVersion = requestedVersion;
        var busyMessage = requestedVersion is { } targetVersion
            ? $"Finding official Blender {targetVersion} downloads..."
            : "Loading official Blender downloads...";
        SetDownloadsBusy(true, busyMessage);
        SetDownloadsStatus(busyMessage);
        try
        {
            var settings = await runtime.Settings.LoadAsync();
            var artifacts = new List<ReleaseArtifact>();
            var warnings = new List<string>();
            var refreshedCatalog = false;
            if (refresh)
            {
                // The gate serializes catalog refreshes. It is released in finally so a failed
                // refresh cannot leave it held.
                await catalogRefreshGate.WaitAsync();
                try
                {
                    // A requested version refreshes only its family. Otherwise the current and LTS
                    // refreshes are tried separately, so one failing still lets the other's
                    // artifacts through. The listed error kinds become warnings, and the panel
                    // then relies on the cache.
                    if (requestedVersion is { } version)
                    {
                        try
                        {
                            artifacts.AddRange(await runtime.Catalog.LoadFamilyAsync(version));
                            // refreshedCatalog is true if at least one refresh call succeeded.
                            refreshedCatalog = true;
                        }
                        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
                        {
                            warnings.Add(error.Message);
                        }
                    }
                    else
                    {
                        try
                        {
                            artifacts.AddRange(await runtime.Catalog.RefreshCurrentAsync(settings));
                            refreshedCatalog = true;
                        }
                        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
                        {
                            warnings.Add(error.Message);
                        }

                        try
                        {
                            artifacts.AddRange(await runtime.Catalog.RefreshLtsAsync());
                            refreshedCatalog = true;
                        }
                        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
                        {
                            warnings.Add(error.Message);
                        }
                    }
                }
                finally
                {
                    catalogRefreshGate.Release();
                }
            }

            // Cached releases are loaded and appended even after a successful refresh, so
            // duplicates are expected here. The GroupBy below removes them.
            cachedReleases = await runtime.Catalog.LoadCachedAsync();
            ltsSupport = await runtime.Catalog.LoadLtsSupportAsync();
            artifacts.AddRange(cachedReleases);
            // The notification snapshot is updated only after an unscoped refresh that at least
            // partly succeeded, so a single-family lookup never replaces it.
            if (refreshedCatalog && requestedVersion is null)
            {
                await UpdateCatalogNotificationSnapshotAsync(artifacts);
            }

            var installs = await GetInstalledBlenderBuildsAsync();
            // Casting to nullable makes Max return null when there are no Stable artifacts,
            // instead of throwing on an empty sequence.
            var latestStable = artifacts
                .Where(artifact => artifact.Channel is BuildChannel.Stable)
                .Select(artifact => (BlenderVersion?)artifact.Version)
                .Max();
            // Only x64 zip packages are kept. LTS and Stable always pass, while Daily,
            // Experimental and ReleaseCandidate pass only when the settings allow them. Grouping
            // on (Version, Channel) and taking First keeps the earliest-added artifact, so a
            // freshly refreshed one wins over its cached copy because refreshed artifacts were
            // added first.
            var all = artifacts
                .Where(artifact =>
                    artifact.Architecture is CpuArchitecture.X64 &&
                    artifact.PackageKind is PackageKind.Zip &&
                    (artifact.Channel is BuildChannel.Lts or BuildChannel.Stable ||
                        (settings.IncludeDailyBuilds && artifact.Channel is BuildChannel.Daily) ||
                        (settings.IncludeExperimentalBuilds && artifact.Channel is BuildChannel.Experimental or BuildChannel.ReleaseCandidate)) &&
                    (requestedVersion is null || artifact.Version.Family == requestedVersion.Value.Family))
                .GroupBy(artifact => (artifact.Version, artifact.Channel))
                .Select(group => group.First())
                .ToList();
            // LTS entries are narrowed to the versions this returns. Other channels pass through
            // unchanged.
            var displayedLtsVersions = ReleaseCatalogClient.SelectLtsVersionsForDisplay(
                all,
                requestedVersion);
            // Descending on a bool puts the requested version first, then newer versions, then
            // channels in enum order. For example, requesting 4.2.1 when 4.2.3 is present lists
            // 4.2.1 first. The installed flag matches on version only, so every channel of an
            // installed version shows as installed.
            var items = all
                .Where(artifact => artifact.Channel is not BuildChannel.Lts ||
                    displayedLtsVersions.Contains(artifact.Version))
                .OrderByDescending(artifact => requestedVersion is { } orderVersion && artifact.Version == orderVersion)
                .ThenByDescending(artifact => artifact.Version)
                .ThenBy(artifact => artifact.Channel)
                .Select(artifact => DownloadItem.From(artifact,
                    installs.Any(install => install.Version == artifact.Version),
                    requestedVersion is { } selected && artifact.Version == selected,
                    IsVersionFavorite(artifact.Version),
                    ltsSupport,
                    latestStable))
                .ToList();
            allDownloadItems.Clear();
            allDownloadItems.AddRange(items);

            // When the requested version is present, the sidebar category is switched to that
            // version's channel and saved, so the item is visible after ApplyDownloadFilter.
            if (requestedVersion is { } requested &&
                items.FirstOrDefault(item => item.Artifact.Version == requested) is { } requestedItem)
            {
                appSettings.SelectedDownloadCategory = CategoryForChannel(requestedItem.Artifact.Channel);
                await SaveSettingsAsync();
            }

            RefreshSidebarCategories();
            ApplyDownloadFilter();
            // A selection whose item disappeared in this reload is cleared before the inspector is
            // refreshed, so the inspector never targets a removed item.
            if (selectedDownloadKey is { } downloadSelectionKey &&
                allDownloadItems.All(item => item.SelectionKey != downloadSelectionKey))
            {
                selectedDownloadKey = null;
            }

            if (currentSection == NavigationSection.Downloads)
            {
                RefreshInspectorTarget();
            }

            if (warnings.Count > 0)
            {
                // Warnings are appended to whatever status text is current. The "cached:" prefix
                // marks that the failed parts were shown from cached data.
                SetDownloadsStatus($"{DownloadsPanelStatus.Text} | cached: {string.Join(" | ", warnings)}", warningOrError: true);
            }
        }
        catch (Exception error) when (error is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or TaskCanceledException)
        {
            // Failures outside the per-refresh handlers, such as loading settings, the cache or
            // installs, clear both lists instead of leaving partial data.
            allDownloadItems.Clear();
            DownloadItems.Clear();
            SetDownloadsStatus(error.Message, warningOrError: true);
        }
        finally
        {
            // Reset in finally so a failed load never blocks later loads.
            isRefreshingDownloads = false;
            SetDownloadsBusy(false, string.Empty);
        }
    }

    /// <summary>
    /// async void event handler. Every expected exception type is caught below, so those do not
    /// escape to the dispatcher. Clicks are ignored during a load or download, or when the item
    /// cannot be installed.
    /// </summary>
    private async void DownloadInstall_Click(object sender, RoutedEventArgs e)
    {
        if (isRefreshingDownloads || isDownloadingBuild ||
            sender is not Button button || button.DataContext is not DownloadItem item || !item.CanInstall)
        {
            return;
        }

        isDownloadingBuild = true;
        // Each download gets a new token source. It is published through downloadCancellation for
        // the cancel button, then cleared and disposed in finally.
        var cancellation = new CancellationTokenSource();
        downloadCancellation = cancellation;
        button.IsEnabled = false;
        SetDownloadsBusy(true, $"Downloading Blender {item.Version}...", canCancel: true);
        SetDownloadsStatus($"Downloading Blender {item.Version}...");
        try
        {
            var settings = await runtime.Settings.LoadAsync();
            // Progress<double> created on the UI thread posts its callbacks back there, so it can
            // update the button directly. P0 formats a fraction as a whole percent; for example,
            // 0.42 shows as "42%".
            var progress = new Progress<double>(value =>
            {
                button.Content = $"{value:P0}";
                SetDownloadsBusy(true, $"Downloading Blender {item.Version} - {value:P0}", canCancel: true);
            });
            var archive = await runtime.Downloads.DownloadAsync(item.Artifact, settings.DownloadRoot, progress, cancellation.Token);
            button.Content = "Installing...";
            // canCancel defaults to false, so the cancel button is hidden during install, and
            // InstallAsync receives no token.
            SetDownloadsBusy(true, $"Installing Blender {item.Version}...");
            await runtime.Installer.InstallAsync(item.Artifact, archive, settings.InstallRoot);
            // The stored install list is reset before it is fetched again, so the newly installed
            // build is included.
            installedBlenderBuilds = null;
            var installs = await GetInstalledBlenderBuildsAsync();
            // Project files have their exact versions re-resolved against the new install list.
            // Projects are reloaded only when something changed.
            if (await EnrichExactVersionsAsync(projectDocument.Projects.SelectMany(project => project.Files), installs))
            {
                ReloadProjects(refreshExactVersions: true);
            }
            // Reloads from cache without refreshing. allowWhileDownloading is required because
            // isDownloadingBuild stays true until finally. The success message is set afterwards
            // because the reload writes its own status.
            await LoadDownloadsPanelAsync(requestedDownloadVersion, false, allowWhileDownloading: true);
            SetDownloadsStatus($"Blender {item.Version} installed", success: true);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Treated as a user cancel only when this download's token was cancelled. Any other
            // TaskCanceledException, such as an HTTP timeout, falls through to the next clause and
            // is reported as an error.
            button.Content = item.ActionText;
            button.IsEnabled = true;
            SetDownloadsStatus($"Blender {item.Version} download cancelled");
        }
        catch (Exception error) when (error is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or NotSupportedException or TaskCanceledException)
        {
            // The button gets its action text back and is re-enabled so the install can be
            // retried.
            button.Content = item.ActionText;
            button.IsEnabled = true;
            SetDownloadsStatus(error.Message, warningOrError: true);
        }
        finally
        {
            // Runs on success, cancel and error alike, so a new download can start afterwards.
            isDownloadingBuild = false;
            downloadCancellation = null;
            cancellation.Dispose();
            SetDownloadsBusy(false, string.Empty);
        }
    }

    private void CancelDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no download is running or cancellation was already requested, so
        // repeated clicks have no effect.
        if (downloadCancellation is null || downloadCancellation.IsCancellationRequested)
        {
            return;
        }

        // The button and text change at once. The download itself stops only when it observes the
        // token.
        CancelDownloadButton.IsEnabled = false;
        DownloadsBusyText.Text = "Cancelling download...";
        SetDownloadsStatus("Cancelling Blender download...");
        downloadCancellation.Cancel();
    }

    private void SetInstallsBusy(bool busy, string message)
    {
        SetLiveRegionText(InstallsBusyText, message);
        InstallsBusyBanner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        InstallsSearch.IsEnabled = !busy;
    }

    private void SetDownloadsBusy(bool busy, string message, bool canCancel = false)
    {
        // The cancel button shows only when the banner is busy and cancellable. IsEnabled is reset
        // from canCancel on every call, which re-enables the button for the next download after a
        // cancel disabled it.
        SetLiveRegionText(DownloadsBusyText, message);
        DownloadsBusyBanner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        CancelDownloadButton.Visibility = busy && canCancel ? Visibility.Visible : Visibility.Collapsed;
        CancelDownloadButton.IsEnabled = canCancel;
        DownloadsSearch.IsEnabled = !busy;
    }

    private void SetInstallsStatus(string text, bool error = false)
    {
        SetLiveRegionText(InstallsPanelStatus, text);
        InstallsPanelStatus.Foreground = (Brush)FindResource(error ? "DangerBrush" : "QuietTextBrush");
    }

    private void SetDownloadsStatus(string text, bool warningOrError = false, bool success = false)
    {
        // warningOrError takes precedence over success. When neither is set, the quiet brush is
        // used.
        SetLiveRegionText(DownloadsPanelStatus, text);
        DownloadsPanelStatus.Foreground = (Brush)FindResource(
            warningOrError ? "DangerBrush" : success ? "SuccessBrush" : "QuietTextBrush");
    }

    public void ShowPreviewMenuForCapture()
    {
        ShowMainAddMenuForCapture();
    }

    public void ShowProjectActionToolTipForCapture(string actionText)
    {
        // Uses the first file whose action text matches. If none matches, nothing is shown.
        var file = Files.FirstOrDefault(candidate => candidate.ActionText == actionText);
        if (file is null)
        {
            return;
        }

        ProjectActionTooltipText.Text = file.ActionToolTip;
        ProjectActionTooltipPreview.Margin = new Thickness(0, actionText == "Install" ? 300 : 184, 112, 0);
        ProjectActionTooltipPreview.Visibility = Visibility.Visible;
        ProjectFilesList.UpdateLayout();
        // Deferred to Render priority so the list's item containers exist before its visual tree
        // is searched. The button must match both its DataContext action text and its displayed
        // content.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            var button = FindVisualChildren<Button>(ProjectFilesList).FirstOrDefault(candidate =>
                candidate.DataContext is PreviewFile { ActionText: var candidateAction } &&
                candidateAction == actionText && Equals(candidate.Content, actionText));
            if (button is null)
            {
                return;
            }

            // The opened tooltip is kept in captureToolTip.
            captureToolTip = new ToolTip
            {
                Content = button.ToolTip,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Right,
                PlacementTarget = button,
                HorizontalOffset = 8,
                VerticalOffset = 0,
                IsOpen = true
            };
        });
    }

    public void ShowChangedVersionForCapture()
    {
        if (Files.Count == 0)
        {
            return;
        }

        // Replaces the first file with a record copy whose version differs from its original. The
        // original version is the first option and the only one flagged true.
        var file = Files[0];
        Files[0] = file with
        {
            Version = "4.5.0",
            VersionBrush = "#B66A64",
            OriginalVersion = file.Version,
            VersionOptions =
            [
                new VersionOption(file.Version, true),
                new VersionOption("5.0.1", false),
                new VersionOption("4.5.0", false),
                new VersionOption("3.6.21", false)
            ]
        };
    }

    public void ShowVersionDropdownForCapture()
    {
        // Relies on ShowChangedVersionForCapture, then opens the first ComboBox found in the list,
        // if any.
        ShowChangedVersionForCapture();
        ProjectFilesList.UpdateLayout();
        var comboBox = FindVisualChildren<ComboBox>(ProjectFilesList).FirstOrDefault();
        if (comboBox is not null)
        {
            comboBox.IsDropDownOpen = true;
        }
    }

    public void ShowLaunchStatusesForCapture()
    {
        // Each index is checked separately, so a list with fewer files just skips the missing
        // rows.
        if (Files.Count > 0)
        {
            Files[0] = Files[0] with { Status = "Opening...", StatusBrush = "#C78A5C", IsActionEnabled = false };
        }

        if (Files.Count > 1)
        {
            Files[1] = Files[1] with { Status = "Open", StatusBrush = "#73A66B", IsActionEnabled = true };
        }
    }

    public void ShowAlreadyOpenForCapture()
    {
        ShowLaunchStatusesForCapture();
        // ShowConfirmation is given PendingConfirmation.None.
        ShowConfirmation("File already open",
            "'character_rig.blend' is already open in Blender.",
            "Close",
            PendingConfirmation.None);
    }

    public void ShowVersionConfirmationForCapture()
    {
        ShowConfirmation("Change Blender version?",
            "Are you sure to change the version?",
            "Open",
            PendingConfirmation.OpenWithChangedVersion);
    }

    public void ShowSafeOpenForCapture()
    {
        // The returned task is discarded, so the call runs without being awaited.
        _ = RequestFileActionAsync(new ProjectFileEntry
        {
            FilePath = @"D:\Projects\Solstice Cinematic\Lighting\lighting_v12.blend",
            ResolvedCreatedVersion = new BlenderVersion(3, 6, 2),
            SelectedVersionOverride = new BlenderVersion(5, 0, 1)
        }, "Open");
    }

    public void ShowSafeOpenRegistrationForCapture()
    {
        RegisterSafeOpenCopyCheckBox.IsChecked = true;
    }

    public void ShowProjectAddMenuForCapture()
    {
        NewProjectButton_Click(NewProjectButton, new RoutedEventArgs());
    }

    public void ShowSidebarProjectMenuForCapture()
    {
        // Layout is updated first so the container for row 0 exists. If there is no such container
        // or it is not a PreviewProject, nothing is shown.
        ProjectList.UpdateLayout();
        var row = ProjectList.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement;
        if (row?.DataContext is not PreviewProject project)
        {
            return;
        }

        // The menu anchor sits 18 units in from the row's right edge at its vertical middle,
        // converted into WindowLayout coordinates.
        var position = row.TransformToAncestor(WindowLayout).Transform(
            new Point(row.ActualWidth - 18, row.ActualHeight / 2));
        ShowSidebarProjectMenu(project, row, position);
    }

    public void ShowProjectNameDialogForCapture()
    {
        ShowProjectNameDialog(PendingProjectAction.CreateBlank, "Create new project",
            "Create an empty project group.", "Creature Study", "Create");
    }

    public void ShowCustomProjectInitialsDialogForCapture()
    {
        // Opens the name dialog first, then turns off automatic initials and types custom ones
        // into the input.
        ShowProjectNameDialogForCapture();
        ProjectInitialsAutoToggle.IsChecked = false;
        ProjectInitialsInput.Text = "F2";
        ProjectInitialsInput.Focus();
        ProjectInitialsInput.SelectAll();
    }

    public void ShowMainAddMenuForCapture()
    {
        MainAddButton_Click(MainAddButton, new RoutedEventArgs());
    }

    public void ShowCreateFilePanelForCapture()
    {
        ProjectContentPanel.Visibility = Visibility.Collapsed;
        CreateFilePanel.Visibility = Visibility.Visible;
        FileSearch.IsEnabled = false;
        MainAddButton.IsEnabled = false;
        MainRefreshButton.IsEnabled = false;
        CreateFileName.Text = "new_scene";
        CreateFileFolder.Text = @"D:\Projects\Solstice Cinematic\Scenes";
        // The version picker gets two hand-built installs instead of the real install list.
        CreateFileVersion.ItemsSource = new[]
        {
            new BlenderInstall("preview-5", new BlenderVersion(5, 0, 1), @"C:\Blender\5.0.1\blender.exe", string.Empty, BuildChannel.Stable, CpuArchitecture.X64, false),
            new BlenderInstall("preview-4", new BlenderVersion(4, 5, 0), @"C:\Blender\4.5.0\blender.exe", string.Empty, BuildChannel.Lts, CpuArchitecture.X64, false)
        };
        CreateFileVersion.SelectedIndex = 0;
        CreateFileError.Text = string.Empty;
        ConfirmCreateFileButton.IsEnabled = true;
    }

    private static int CaptureListRowCount(int minimum)
    {
        // A missing or non-numeric variable yields minimum. Parsed values are clamped to the range
        // from minimum to 500; for example, with a minimum of 20, "3" gives 20 and "900" gives
        // 500.
        return int.TryParse(Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_LIST_ROWS"), out var value)
            ? Math.Clamp(value, minimum, 500)
            : minimum;
    }

    public void ScrollMainListToBottomForCapture()
    {
        // Help scrolls its own viewer. Downloads scrolls its last item into view. The other
        // sections scroll the first ScrollViewer found inside their panel.
        if (currentSection == NavigationSection.Help)
        {
            HelpScrollViewer.ScrollToEnd();
            UpdateLayout();
            return;
        }

        // The count check avoids indexing Items[-1] on an empty list.
        if (currentSection == NavigationSection.Downloads && DownloadsList.Items.Count > 0)
        {
            DownloadsList.ScrollIntoView(DownloadsList.Items[DownloadsList.Items.Count - 1]);
            UpdateLayout();
            return;
        }

        (currentSection switch
        {
            NavigationSection.Projects => ProjectContentPanel as DependencyObject,
            NavigationSection.Assets => AssetsPanel,
            NavigationSection.Installs => InstallsPanel,
            NavigationSection.Favorites => FavoritesPanel,
            _ => null
        } is { } panel ? FindVisualChildren<ScrollViewer>(panel).FirstOrDefault() : null)?.ScrollToEnd();
        // Layout is updated even when no panel or ScrollViewer was found.
        UpdateLayout();
    }
}
