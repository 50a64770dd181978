/*
 * Runs the main window's help and settings panels and a short highlight pulse on project-file
 * rows. The navigation handlers fill each panel only on its first visit, guarded by an initialized
 * flag, and then show the category stored in appSettings. Settings edits only mark the panel as
 * having unsaved changes until SaveSettingsPanelAsync checks the paths, copies the controls into
 * appSettings and saves through runtime.Settings. The isPopulatingSettings flag stops change
 * events raised while the panel is being filled from counting as edits. Panel status messages go
 * through SetLiveRegionText so screen readers announce them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BlendDock.Core;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Runtime;

namespace BlendDock.App;

public partial class MainWindow
{
    /// <summary>
    /// Flashes an overlay on each project-file row whose PreviewFile Id is in fileIds, and scrolls
    /// the first matching row into view.
    /// </summary>
    private void PingProjectFiles(IEnumerable<Guid> fileIds)
    {
        // The set removes duplicate ids and makes each row lookup cheap. An empty input returns
        // before any dispatcher work is queued.
        var ids = fileIds.ToHashSet();
        if (ids.Count == 0)
        {
            return;
        }

        // Queued at Loaded priority and preceded by UpdateLayout so that rows for a list that has
        // just changed exist before they are searched. Rows that GetProjectFileRows does not
        // return get no pulse.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            ProjectFilesList.UpdateLayout();
            var rows = GetProjectFileRows()
                .Where(row => row.DataContext is PreviewFile file && ids.Contains(file.Id))
                .ToList();
            // Only the first match is scrolled into view, in the order GetProjectFileRows yields
            // the rows.
            rows.FirstOrDefault()?.BringIntoView();
            foreach (var row in rows)
            {
                // A row whose visual tree has no Border named FilePingOverlay is skipped and gets
                // no pulse.
                var overlay = FindVisualChildren<System.Windows.Controls.Border>(row)
                    .FirstOrDefault(candidate => candidate.Name == "FilePingOverlay");
                if (overlay == null)
                {
                    continue;
                }

                // Read before the running animation is cleared, so a repeated ping starts from the
                // opacity shown at that moment rather than jumping.
                var originalOpacity = overlay.Opacity;
                // Clears any earlier animation and sets the base value to 0, so the overlay stays
                // hidden once this animation no longer drives it.
                overlay.BeginAnimation(OpacityProperty, null);
                overlay.SetValue(OpacityProperty, 0d);
                // Timeline over 1.7 s: it starts at the captured opacity, eases out to 0.34 within
                // 100 ms, eases to 0.16 by 34% of the duration (about 0.58 s), then fades to 0 at
                // 1.7 s. FromPercent takes a fraction, so 0.34 means 34%.
                var animation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromSeconds(1.7)
                };
                animation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(
                    originalOpacity,
                    System.Windows.Media.Animation.KeyTime.FromPercent(0)));
                animation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                    0.34,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100)))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                    }
                });
                animation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                    0.16,
                    System.Windows.Media.Animation.KeyTime.FromPercent(0.34))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                    }
                });
                animation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                    0,
                    System.Windows.Media.Animation.KeyTime.FromPercent(1))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                    }
                });
                // SnapshotAndReplace replaces whatever animation is on the property with this one.
                overlay.BeginAnimation(OpacityProperty, animation,
                    System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
            }
        });
    }

    /// <summary>
    /// The panel is filled only on the first visit. Later visits keep whatever is in the controls,
    /// including unsaved edits.
    /// </summary>
    private void SettingsNav_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!settingsPanelInitialized)
        {
            PopulateSettingsPanel();
        }

        ShowNavigationSection(NavigationSection.Settings);
        // Reopens the category stored in appSettings, which ShowSettingsCategory has already
        // mapped to a known name.
        ShowSettingsCategory(appSettings.SelectedSettingsCategory);
    }

    private void HelpNav_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!helpPanelInitialized)
        {
            PopulateHelpPanel();
        }

        ShowNavigationSection(NavigationSection.Help);
        ShowHelpCategory(appSettings.SelectedHelpCategory);
    }

    /// <summary>
    /// Fills the read-only help and diagnostics fields once. The installed-build count is refreshed
    /// later only by ScanHelpInstalls_Click.
    /// </summary>
    private void PopulateHelpPanel()
    {
        UpdatePlanDisplay();

        var version = ProductIdentity.InformationalVersion;
        HelpVersionValue.Text = version;
        HelpAboutVersion.Text = "Version " + version;
        HelpOperatingSystemValue.Text = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        HelpRuntimeValue.Text = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        // Portable mode is reported only when a file named portable.mode exists in the application
        // root.
        HelpDataModeValue.Text = File.Exists(Path.Combine(runtime.Paths.ApplicationRoot, "portable.mode"))
            ? "Portable"
            : "Local profile";
        HelpDataRoot.Text = runtime.Paths.DataRoot;
        // Null means no scan has been made. A scan that found nothing shows "0 Blender builds".
        HelpInstalledBuildsValue.Text = installedBlenderBuilds == null
            ? "Not scanned"
            : FormatInstalledBuildCount(installedBlenderBuilds.Count);
        SetHelpStatus("Help and diagnostics");
        helpPanelInitialized = true;
    }

    /// <summary>
    /// Any unknown or null category falls back to Guide. The mapped name is written back, so the
    /// stored setting always holds one of the three names.
    /// </summary>
    private void ShowHelpCategory(string category)
    {
        var selected = category switch
        {
            "Diagnostics" => "Diagnostics",
            "About" => "About",
            _ => "Guide"
        };
        appSettings.SelectedHelpCategory = selected;
        HelpPanelTitle.Text = selected;

        HelpGuideSection.Visibility = selected == "Guide" ? Visibility.Visible : Visibility.Collapsed;
        HelpDiagnosticsSection.Visibility = selected == "Diagnostics" ? Visibility.Visible : Visibility.Collapsed;
        HelpAboutSection.Visibility = selected == "About" ? Visibility.Visible : Visibility.Collapsed;
        // The help toolbar button appears only in the Diagnostics category.
        HelpToolbarButton.Visibility = selected == "Diagnostics" ? Visibility.Visible : Visibility.Collapsed;

        var status = selected switch
        {
            "Diagnostics" => "System information for troubleshooting",
            "About" => "BlenDock, RALRIREN, licence, and acknowledgements",
            _ => "BlenDock workflow guide"
        };
        SetHelpStatus(status);
    }

    /// <summary>
    /// Clipboard failures are shown in the help status line instead of being thrown out of the
    /// handler.
    /// </summary>
    private void CopyDiagnostics_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText(BuildDiagnosticsSummary());
            SetHelpStatus("Diagnostics copied to clipboard");
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or
            System.Runtime.InteropServices.ExternalException)
        {
            SetHelpStatus(exception.Message, isError: true);
        }
    }

    /// <summary>
    /// Takes most values from the help text blocks, so they match what PopulateHelpPanel displayed.
    /// The data folder is read from runtime each time.
    /// </summary>
    private string BuildDiagnosticsSummary()
    {
        // The installed-build value is cast to object so both branches of the conditional share a
        // type. It gives either "Not scanned" or a bare number such as 3.
        return string.Join(Environment.NewLine,
            $"BlenDock: {HelpVersionValue.Text}",
            $"Windows: {HelpOperatingSystemValue.Text}",
            $"Runtime: {HelpRuntimeValue.Text}",
            $"Data mode: {HelpDataModeValue.Text}",
            $"Data folder: {runtime.Paths.DataRoot}",
            $"Installed Blender builds: {(installedBlenderBuilds == null ? "Not scanned" : (object)installedBlenderBuilds.Count)}");
    }

    /// <summary>
    /// The folder is created first so that opening it in the shell works on a profile with no data
    /// yet.
    /// </summary>
    private void OpenHelpDataFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(runtime.Paths.DataRoot);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(runtime.Paths.DataRoot)
            {
                UseShellExecute = true
            });
            SetHelpStatus("Opened application data folder");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or
            System.UnauthorizedAccessException or InvalidOperationException)
        {
            SetHelpStatus(exception.Message, isError: true);
        }
    }

    /// <summary>
    /// The scan button stays disabled while the scan runs so scans cannot overlap. The finally
    /// block turns it back on whether the scan succeeds or fails.
    /// </summary>
    private async void ScanHelpInstalls_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        HelpScanButton.IsEnabled = false;
        SetHelpStatus("Scanning this system for Blender installations...");
        try
        {
            // The cached list is cleared before scanning. If the scan fails, the diagnostics
            // summary reports Not scanned instead of the old count.
            installedBlenderBuilds = null;
            var installed = await GetInstalledBlenderBuildsAsync();
            HelpInstalledBuildsValue.Text = FormatInstalledBuildCount(installed.Count);
            SetHelpStatus("Scan complete: " + FormatInstalledBuildCount(installed.Count));
        }
        catch (Exception exception) when (exception is IOException or System.UnauthorizedAccessException or
            InvalidDataException)
        {
            // The label shows Scan failed, while the exception message goes to the status line in
            // the error brush.
            HelpInstalledBuildsValue.Text = "Scan failed";
            SetHelpStatus(exception.Message, isError: true);
        }
        finally
        {
            HelpScanButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The target comes from the clicked button's Tag. A sender that is not a Button, or a Tag that
    /// is not a string, does nothing.
    /// </summary>
    private void OpenHelpLink_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: string link })
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link)
            {
                UseShellExecute = true
            });
            SetHelpStatus("Opened link");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or
            InvalidOperationException)
        {
            SetHelpStatus(exception.Message, isError: true);
        }
    }

    /// <summary>
    /// Picks the plural by count: 1 gives "1 Blender build", while 0 gives "0 Blender builds" and 3
    /// gives "3 Blender builds".
    /// </summary>
    private static string FormatInstalledBuildCount(int count) =>
        $"{count} Blender {(count == 1 ? "build" : "builds")}";

    /// <summary>
    /// Uses the DangerBrush resource for errors and QuietTextBrush otherwise.
    /// </summary>
    private void SetHelpStatus(string message, bool isError = false)
    {
        SetLiveRegionText(HelpPanelStatus, message);
        HelpPanelStatus.Foreground = FindResource(isError ? "DangerBrush" : "QuietTextBrush") as System.Windows.Media.Brush;
    }

    /// <summary>
    /// Any resource key can be passed in. The result is cast directly, so the key must name a
    /// Brush.
    /// </summary>
    private void SetSettingsStatus(string message, string brushKey = "QuietTextBrush")
    {
        SetLiveRegionText(SettingsPanelStatus, message);
        SettingsPanelStatus.Foreground = (System.Windows.Media.Brush)FindResource(brushKey);
    }

    private void SetFavoritesStatus(string message)
    {
        SetLiveRegionText(FavoritesPanelStatus, message);
    }

    /// <summary>
    /// The text is also set as the automation Name so assistive tools read the new message. Blank
    /// text updates both but announces nothing.
    /// </summary>
    private void SetLiveRegionText(System.Windows.Controls.TextBlock region, string text)
    {
        region.Text = text;
        System.Windows.Automation.AutomationProperties.SetName(region, text);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Queued at ContextIdle so the announcement follows layout. A region that is hidden by
        // then raises no event.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
        {
            if (!region.IsVisible)
            {
                return;
            }

            // Reuses the element's existing automation peer when it has one, and otherwise creates
            // a TextBlock peer to raise the live-region event.
            var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(region)
                ?? new System.Windows.Automation.Peers.TextBlockAutomationPeer(region);
            peer.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        });
    }

    /// <summary>
    /// isPopulatingSettings is held true while the controls are filled, so the change events they
    /// raise are ignored by MarkSettingsDirty and the checkbox handlers. The finally block clears
    /// it even if a step throws.
    /// </summary>
    private void PopulateSettingsPanel()
    {
        isPopulatingSettings = true;
        try
        {
            // A null path in appSettings falls back to the runtime's default folder.
            SettingsInstallRoot.Text = appSettings.InstallRoot ?? runtime.Paths.InstallRoot;
            SettingsDownloadRoot.Text = appSettings.DownloadRoot ?? runtime.Paths.DownloadRoot;
            SettingsDataRoot.Text = runtime.Paths.DataRoot;
            UpdatePlanDisplay();
            SettingsIncludeDaily.IsChecked = appSettings.IncludeDailyBuilds;
            SettingsIncludeExperimental.IsChecked = appSettings.IncludeExperimentalBuilds;
            SettingsEnableToolTips.IsChecked = appSettings.EnableHoverToolTips;
            SettingsTrackIncrementalSaves.IsChecked = appSettings.TrackIncrementalSaves;
            Replace(SettingsScanRoots, appSettings.BlenderScanRoots);
            UpdateSettingsScanRootsEmptyState();
            SetSettingsStatus("Settings are up to date", "QuietTextBrush");
            // Set last, so the change handlers ignore everything raised during the first fill.
            settingsPanelInitialized = true;
        }
        finally
        {
            isPopulatingSettings = false;
        }
    }

    /// <summary>
    /// Any unknown or null category falls back to General, and the mapped name is stored back in
    /// appSettings.
    /// </summary>
    private void ShowSettingsCategory(string category)
    {
        var selected = category switch
        {
            "Blender" => "Blender",
            "Downloads" => "Downloads",
            _ => "General"
        };
        appSettings.SelectedSettingsCategory = selected;
        SettingsPanelTitle.Text = selected;

        SettingsGeneralSection.Visibility = selected == "General" ? Visibility.Visible : Visibility.Collapsed;
        SettingsBlenderSection.Visibility = selected == "Blender" ? Visibility.Visible : Visibility.Collapsed;
        SettingsDownloadsSection.Visibility = selected == "Downloads" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SettingsControl_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        MarkSettingsDirty();
    }

    private void SettingsControl_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        MarkSettingsDirty();
    }

    /// <summary>
    /// Unlike the generic handlers, this writes the new value into appSettings at once. It is
    /// persisted only when the settings are saved.
    /// </summary>
    private void SettingsToolTips_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (isPopulatingSettings || !settingsPanelInitialized)
        {
            return;
        }

        appSettings.EnableHoverToolTips = SettingsEnableToolTips.IsChecked == true;
        MarkSettingsDirty();
    }

    private void SettingsIncrementalSaves_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (isPopulatingSettings || !settingsPanelInitialized)
        {
            return;
        }

        // Turning tracking off clears runtime.IncrementalSaves right away, before any save.
        // Turning it back on does not bring those entries back.
        appSettings.TrackIncrementalSaves = SettingsTrackIncrementalSaves.IsChecked == true;
        if (!appSettings.TrackIncrementalSaves)
        {
            runtime.IncrementalSaves.Clear();
        }
        MarkSettingsDirty();
    }

    /// <summary>
    /// Ignores events raised while the panel is being filled or before its first fill, so only real
    /// user edits show Unsaved changes.
    /// </summary>
    private void MarkSettingsDirty()
    {
        if (isPopulatingSettings || !settingsPanelInitialized)
        {
            return;
        }

        SetSettingsStatus("Unsaved changes", "AccentBrush");
    }

    private async void SaveSettings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await SaveSettingsPanelAsync();
    }

    /// <summary>
    /// Both paths are checked and their folders created before any appSettings field changes. If
    /// either step throws, those fields keep their old values. If SaveAsync throws, the in-memory
    /// settings have already been updated.
    /// </summary>
    private async System.Threading.Tasks.Task SaveSettingsPanelAsync()
    {
        SaveSettingsButton.IsEnabled = false;
        try
        {
            var installRoot = NormalizeSettingsPath(SettingsInstallRoot.Text, "Install folder");
            var downloadRoot = NormalizeSettingsPath(SettingsDownloadRoot.Text, "Download folder");
            Directory.CreateDirectory(installRoot);
            Directory.CreateDirectory(downloadRoot);

            appSettings.InstallRoot = installRoot;
            appSettings.DownloadRoot = downloadRoot;
            appSettings.IncludeDailyBuilds = SettingsIncludeDaily.IsChecked == true;
            appSettings.IncludeExperimentalBuilds = SettingsIncludeExperimental.IsChecked == true;
            appSettings.EnableHoverToolTips = SettingsEnableToolTips.IsChecked == true;
            appSettings.TrackIncrementalSaves = SettingsTrackIncrementalSaves.IsChecked == true;
            // Scan roots are turned into full paths and de-duplicated without regard to case. The
            // first spelling of each path is kept.
            appSettings.BlenderScanRoots = SettingsScanRoots.Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            await runtime.Settings.SaveAsync(appSettings);
            // The cached build list is dropped after a save, so diagnostics report Not scanned
            // until the next scan.
            installedBlenderBuilds = null;
            SetSettingsStatus("Settings saved", "QuietTextBrush");
        }
        catch (Exception exception) when (exception is IOException or System.UnauthorizedAccessException or
            InvalidOperationException or ArgumentException or System.NotSupportedException or
            InvalidDataException)
        {
            // Errors, including a blank folder field, are shown in the settings status line in
            // DangerBrush.
            SetSettingsStatus(exception.Message, "DangerBrush");
        }
        finally
        {
            SaveSettingsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A blank or whitespace value throws InvalidDataException with the field label, which
    /// SaveSettingsPanelAsync reports. Otherwise the value is trimmed and made absolute: "
    /// C:\Blender  " becomes "C:\Blender", and a relative path is resolved against the current
    /// directory.
    /// </summary>
    private static string NormalizeSettingsPath(string value, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException(label + " is required.");
        }

        return Path.GetFullPath(value.Trim());
    }

    private void BrowseSettingsInstallRoot_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var folder = ChooseSettingsFolder("Choose the managed Blender installation folder", SettingsInstallRoot.Text);
        if (folder != null)
        {
            SettingsInstallRoot.Text = folder;
        }
    }

    private void BrowseSettingsDownloadRoot_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var folder = ChooseSettingsFolder("Choose the Blender download folder", SettingsDownloadRoot.Text);
        if (folder != null)
        {
            SettingsDownloadRoot.Text = folder;
        }
    }

    /// <summary>
    /// The chosen folder is already a full path. It is compared with existing roots without regard
    /// to case, so a duplicate is silently ignored.
    /// </summary>
    private void AddSettingsScanRoot_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var folder = ChooseSettingsFolder("Add a Blender scan location", null);
        if (folder == null || SettingsScanRoots.Contains(folder, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        SettingsScanRoots.Add(folder);
        UpdateSettingsScanRootsEmptyState();
        MarkSettingsDirty();
    }

    /// <summary>
    /// The folder comes from the button's Tag. The stored entry that matches it, ignoring case, is
    /// removed under its own spelling.
    /// </summary>
    private void RemoveSettingsScanRoot_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: string folder })
        {
            return;
        }

        var match = SettingsScanRoots.FirstOrDefault(item =>
            item.Equals(folder, StringComparison.OrdinalIgnoreCase));
        if (match == null)
        {
            return;
        }

        SettingsScanRoots.Remove(match);
        UpdateSettingsScanRootsEmptyState();
        MarkSettingsDirty();
    }

    /// <summary>
    /// The initial directory is used only when it exists. Cancelling returns null, and a chosen
    /// folder is returned as a full path.
    /// </summary>
    private string? ChooseSettingsFolder(string title, string? initialDirectory)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = title,
            Multiselect = false
        };
        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        return dialog.ShowDialog(this) == true ? Path.GetFullPath(dialog.FolderName) : null;
    }

    private void OpenSettingsDataFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(runtime.Paths.DataRoot);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(runtime.Paths.DataRoot)
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or
            System.UnauthorizedAccessException or InvalidOperationException)
        {
            SetSettingsStatus(exception.Message, "DangerBrush");
        }
    }

    /// <summary>
    /// The default file name carries the current local date in yyyy-MM-dd form.
    /// </summary>
    private async void ExportUserDataBackup_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export BlenDock Workspace Backup",
            Filter = "BlenDock Workspace Backup (*.blendock-backup)|*.blendock-backup",
            DefaultExt = ".blendock-backup",
            AddExtension = true,
            FileName = $"BlenDock-workspace-backup-{DateTime.Now:yyyy-MM-dd}"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // All three recovery buttons stay disabled for the whole export and are turned back on in
        // finally.
        SetDataRecoveryButtonsEnabled(false);
        try
        {
            await runtime.DataBackups.ExportAsync(dialog.FileName);
            SetSettingsStatus("Backup exported to " + dialog.FileName, "QuietTextBrush");
        }
        catch (Exception exception) when (exception is IOException or System.UnauthorizedAccessException or
            InvalidOperationException or ArgumentException or System.NotSupportedException)
        {
            SetSettingsStatus(exception.Message, "DangerBrush");
        }
        finally
        {
            SetDataRecoveryButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Nothing is restored here. The chosen path is kept in pendingUserDataBackupPath, and
    /// ShowConfirmation is given the RestoreUserData kind for the confirmed action.
    /// </summary>
    private void RestoreUserDataBackup_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Restore BlenDock Workspace Backup",
            Filter = "BlenDock Workspace Backup (*.blendock-backup)|*.blendock-backup",
            Multiselect = false,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        pendingUserDataBackupPath = Path.GetFullPath(dialog.FileName);
        ShowConfirmation(
            "Restore BlenDock Workspace Backup?",
            "Projects and preferences will be replaced from " + Path.GetFileName(dialog.FileName) +
            ". BlenDock creates a safety backup, never changes .blend files or Blender installations, and closes " +
            "after restore.",
            "Restore",
            PendingConfirmation.RestoreUserData);
    }

    /// <summary>
    /// Only asks for confirmation, passing the ResetUserData kind. No data is changed in this
    /// handler.
    /// </summary>
    private void ResetUserData_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowConfirmation(
            "Reset BlenDock app state?",
            "This clears BlenDock projects, preferences, tutorial progress, launch tracking, and catalog cache. A " +
            "safety backup is created first. .blend files, Blender installations, downloads, crash logs, and exported " +
            "backups are never deleted. BlenDock closes after reset.",
            "Reset",
            PendingConfirmation.ResetUserData);
    }

    private void SetDataRecoveryButtonsEnabled(bool enabled)
    {
        ExportUserDataBackupButton.IsEnabled = enabled;
        RestoreUserDataBackupButton.IsEnabled = enabled;
        ResetUserDataButton.IsEnabled = enabled;
    }

    /// <summary>
    /// While user data is reset or restored, the dialog's buttons and the recovery buttons are held
    /// off, so neither can be started twice or cancelled half way.
    /// </summary>
    private void SetUserDataBusy(bool busy)
    {
        ConfirmActionButton.IsEnabled = !busy;
        CancelConfirmationButton.IsEnabled = !busy;
        SetDataRecoveryButtonsEnabled(!busy);
    }

    /// <summary>
    /// Maps the error flag to the same brush keys the other settings messages use.
    /// </summary>
    private void SetUserDataStatus(string message, bool isError) =>
        SetSettingsStatus(message, isError ? "DangerBrush" : "QuietTextBrush");

    /// <summary>
    /// The empty-state hint is visible only while the scan-root list has no entries.
    /// </summary>
    private void UpdateSettingsScanRootsEmptyState()
    {
        SettingsScanRootsEmpty.Visibility = SettingsScanRoots.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Enter with no modifier keys saves the settings panel. Enter with any modifier passes through
    /// to the control.
    /// </summary>
    private async void SettingsPanel_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter ||
            System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None)
        {
            return;
        }

        // Handled is set before awaiting so the Enter key does not also reach the focused control.
        e.Handled = true;
        await SaveSettingsPanelAsync();
    }

}
