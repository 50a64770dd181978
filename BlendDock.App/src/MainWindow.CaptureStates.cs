/*
 * Puts the main window into fixed, staged visual states for screenshots by filling its shared
 * state (Files, allInstallItems, allDownloadItems, projectDocument, appSettings) with sample rows,
 * switching the navigation section and setting status text. Many states build on a base state: the
 * refresh, progress, success, failure and requested-version captures first call the populated
 * Downloads state and then add busy or status changes. The Settings and Help variants do the same
 * with their General and Guide states. Row counts can be raised for stress captures through
 * CaptureListRowCount or environment variables, which repeats sample rows with numbered suffixes.
 * A few steps are queued on the dispatcher so they run after the window has processed layout or
 * input.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;

namespace BlendDock.App;

public partial class MainWindow
{
    /// <summary>Adds deterministic additional file rows for a one-off visual scroll capture.</summary>
    public void ShowScrollableFilesForCapture()
    {
        // A snapshot is taken because Files grows inside the loop, so padded rows only copy the
        // original rows.
        var baseFiles = Files.ToList();
        // With no rows there is nothing to copy, and the modulo below would divide by zero.
        if (baseFiles.Count == 0)
        {
            return;
        }

        // Pads the list up to 16 rows in total. For example, with 3 files, indexes 3 to 15 add 13
        // rows: index 3 copies baseFiles[0] as "preview_04_<name>". With 16 or more rows nothing
        // is added.
        for (var index = Files.Count; index < 16; index++)
        {
            var source = baseFiles[index % baseFiles.Count];
            Files.Add(source with { Name = $"preview_{index + 1:00}_{source.Name}" });
        }

        // The count label is rewritten here because rows were added directly to Files.
        ProjectFileCount.Text = $"{Files.Count} files";
    }

    public void ShowInstallsPanelForCapture()
    {
        // Three sample installs cover versions 5.0.1, 4.5.0 and 3.6.21 and both the Stable and Lts
        // channels. Only the 4.5.0 entry carries the extra command string.
        var previewInstalls = new[]
        {
            new BlenderInstall("preview-managed", new BlenderVersion(5, 0, 1), @"C:\Users\User\AppData\Local\BlendDock\Blender\blender-5.0.1\blender.exe", "a3db93c5b259", BuildChannel.Stable, CpuArchitecture.X64, true),
            new BlenderInstall("preview-system", new BlenderVersion(4, 5, 0), @"C:\Program Files\Blender Foundation\Blender 4.5\blender.exe", "8cb6b388974a", BuildChannel.Lts, CpuArchitecture.X64, false, "msiexec.exe /x {PREVIEW}"),
            new BlenderInstall("preview-portable", new BlenderVersion(3, 6, 21), @"D:\Tools\Blender 3.6.21\blender.exe", "e7f18247b228", BuildChannel.Lts, CpuArchitecture.X64, false)
        };

        allInstallItems.Clear();
        // The flag passed to InstallItem.From is true only for the 4.5.0 install, and 5.0.1 is
        // passed as the newest version.
        allInstallItems.AddRange(previewInstalls.Select(install => InstallItem.From(
            install,
            install.Version == new BlenderVersion(4, 5, 0),
            Infrastructure.Catalog.LtsSupportSnapshot.Fallback,
            new BlenderVersion(5, 0, 1))));

        var requestedRows = CaptureListRowCount(previewInstalls.Length);
        // The list is rebuilt only when the requested count is larger than the three samples.
        if (requestedRows > previewInstalls.Length)
        {
            // Only the LTS rows (4.5.0 and 3.6.21, in that order) are cycled. For example, with 5
            // rows, indexes 0, 2 and 4 copy 4.5.0 and indexes 1 and 3 copy 3.6.21, with Ids
            // preview-01 to preview-05.
            var ltsSamples = allInstallItems.Where(item => item.Channel == BuildChannel.Lts).ToArray();
            allInstallItems.Clear();
            for (var index = 0; index < requestedRows; index++)
            {
                var source = ltsSamples[index % ltsSamples.Length];
                // Each copy gets its own path and Id, so no two rows share an executable.
                var path = @$"D:\Tools\Blender preview {index + 1:00}\blender.exe";
                allInstallItems.Add(source with
                {
                    Install = source.Install with { Id = $"preview-{index + 1:00}", ExecutablePath = path },
                    Version = $"{source.Version}  #{index + 1:00}",
                    Location = path
                });
            }
        }

        // The saved category is set to LTS before the visible list is filtered, so both agree.
        // This filter also hides the Stable 5.0.1 sample in the normal three-row case.
        appSettings.SelectedInstallCategory = "LTS";
        Replace(InstallItems, allInstallItems.Where(item => MatchesChannel(item.Install.Channel, "LTS")));
        // The count comes from the filtered InstallItems, not from allInstallItems.
        InstallsPanelStatus.Text = $"{InstallItems.Count} Blender installations found";
        ShowNavigationSection(NavigationSection.Installs);
    }

    /// <summary>Captures the busy state shown while installations are scanned.</summary>
    public void ShowInstallsRefreshingForCapture()
    {
        ShowInstallsPanelForCapture();
        // The busy state is applied after the panel is populated, so the scan overlay covers real
        // rows.
        SetInstallsBusy(true, "Scanning Blender installations...");
    }

    /// <summary>Opens the Installs settings menu, showing the Installs panel first when needed.</summary>
    public void ShowInstallSettingsMenuForCapture()
    {
        // The panel is rebuilt only when another section is showing, so an Installs view that is
        // already open keeps its current rows.
        if (currentSection != NavigationSection.Installs)
        {
            ShowInstallsPanelForCapture();
        }

        ToggleInstallSettingsMenu();
    }

    /// <summary>Resizes column boundaries for a layout capture.</summary>
    public void ResizeColumnsForCapture()
    {
        // Each key joins two column names with '|'. The keys for the Installs and Downloads action
        // columns have an empty left name, and the signed values move boundaries both ways.
        ColumnLayout.Resize("ProjectModified|ProjectVersion", -12, 300);
        ColumnLayout.Resize("ProjectRemark|ProjectAction", -8, 300);
        ColumnLayout.Resize("InstallVersion|InstallReleaseStatus", 18, 300);
        ColumnLayout.Resize("|InstallAction", -16, 300);
        ColumnLayout.Resize("DownloadReleaseStatus|DownloadArchitecture", 20, 300);
        ColumnLayout.Resize("|DownloadAction", -10, 300);
        ColumnLayout.Resize("FavoriteDetails|FavoriteAction", 8, 300);
    }

    /// <summary>Captures the project files sorted by name.</summary>
    public void ShowProjectNameSortForCapture()
    {
        // An ordinal, case-insensitive sort makes "Alpha" and "alpha" sort together regardless of
        // culture. The header indicator is then set to match, because reordering the rows does not
        // update it.
        ReplaceProjectFiles(Files.OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase).ToList());
        UpdateProjectSortIndicators(ProjectSortField.Name, SortDirection.Ascending);
    }

    /// <summary>
    /// Populated Downloads state with the official LTS catalog. When the capture
    /// environment requests a stress count, the LTS rows are repeated up to that
    /// count in one batch.
    /// </summary>
    public void ShowDownloadsPanelForCapture()
    {
        // All seven samples are LTS, which matches the hard-coded "7" in the normal status text
        // below.
        var artifacts = new[]
        {
            PreviewArtifact(new BlenderVersion(5, 2, 0), BuildChannel.Lts),
            PreviewArtifact(new BlenderVersion(4, 5, 12), BuildChannel.Lts),
            PreviewArtifact(new BlenderVersion(4, 2, 23), BuildChannel.Lts),
            PreviewArtifact(new BlenderVersion(3, 6, 23), BuildChannel.Lts),
            PreviewArtifact(new BlenderVersion(3, 3, 21), BuildChannel.Lts),
            PreviewArtifact(new BlenderVersion(2, 93, 18), BuildChannel.Lts),
            PreviewArtifact(new BlenderVersion(2, 83, 20), BuildChannel.Lts)
        };
        allDownloadItems.Clear();
        // The flag passed to DownloadItem.From is true only for 4.5.12, and 5.2.0 is passed as the
        // newest version.
        allDownloadItems.AddRange(artifacts.Select(artifact => DownloadItem.From(
            artifact,
            false,
            false,
            artifact.Version == new BlenderVersion(4, 5, 12),
            Infrastructure.Catalog.LtsSupportSnapshot.Fallback,
            new BlenderVersion(5, 2, 0))));

        // A missing or non-numeric value keeps 7 rows, and a parsed value is clamped to between 7
        // and 5000. For example, "20" gives 20, "3" gives 7 and "99999" gives 5000.
        var rows = int.TryParse(
            Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_DOWNLOAD_ROWS"),
            out var requestedRows)
            ? Math.Clamp(requestedRows, artifacts.Length, 5_000)
            : artifacts.Length;
        if (rows > artifacts.Length)
        {
            // Every sample is LTS, so this takes all seven rows and cycles them in order. Each
            // copy gets a "?preview=n" query so its Uri is distinct. The four-digit "#0001" suffix
            // fits the 5000-row cap.
            var samples = allDownloadItems.Where(item => item.Artifact.Channel == BuildChannel.Lts).ToArray();
            allDownloadItems.Clear();
            for (var index = 0; index < rows; index++)
            {
                var item = samples[index % samples.Length];
                allDownloadItems.Add(item with
                {
                    Artifact = item.Artifact with
                    {
                        DownloadUri = new Uri($"{item.Artifact.DownloadUri}?preview={index + 1}")
                    },
                    Version = $"{item.Version}  #{index + 1:0000}",
                    RowBackground = "#191919"
                });
            }
        }

        // Clearing this means no row is marked as requested. ShowRequestedDownloadForCapture sets
        // it again after calling this method.
        requestedDownloadVersion = null;
        appSettings.SelectedDownloadCategory = "LTS";
        Replace(DownloadItems, allDownloadItems.Where(item => MatchesDownloadCategory(item.Artifact, "LTS")));
        // The stress text reports the filtered count. The normal text is fixed.
        DownloadsPanelStatus.Text = rows > artifacts.Length
            ? $"{DownloadItems.Count} stress-test Blender builds"
            : "7 official LTS Blender families available";
        ShowNavigationSection(NavigationSection.Downloads);

        // The archive and .sha256 URLs use the version's Family for the release folder and the
        // full version for the file name.
        static ReleaseArtifact PreviewArtifact(BlenderVersion version, BuildChannel channel) => new(
            version,
            channel,
            CpuArchitecture.X64,
            PackageKind.Zip,
            new Uri($"https://download.blender.org/release/Blender{version.Family}/blender-{version}-windows-x64.zip"),
            new Uri($"https://download.blender.org/release/Blender{version.Family}/blender-{version}.sha256"));
    }

    /// <summary>Captures a requested LTS row without pinning the whole list to one version.</summary>
    public void ShowRequestedDownloadForCapture()
    {
        // The base state resets the requested version first. Only then are rows matching 3.6.23
        // flagged; in stress mode every repeat of 3.6.23 is flagged.
        ShowDownloadsPanelForCapture();
        var requested = new BlenderVersion(3, 6, 23);
        for (var index = 0; index < allDownloadItems.Count; index++)
        {
            allDownloadItems[index] = allDownloadItems[index] with { IsRequested = allDownloadItems[index].Artifact.Version == requested, RowBackground = "#191919" };
        }
        // The requested version is set before DownloadItems is rebuilt, because the visible rows
        // were copied from the unflagged items.
        requestedDownloadVersion = requested;
        Replace(DownloadItems, allDownloadItems.Where(item => MatchesDownloadCategory(item.Artifact, "LTS")));
        DownloadsPanelStatus.Text = $"Blender {requested} requested by the selected project file";
    }

    public void ShowDownloadsRefreshingForCapture()
    {
        ShowDownloadsPanelForCapture();
        SetDownloadsBusy(true, "Refreshing official Blender catalog...");
    }

    public void ShowDownloadsProgressForCapture()
    {
        ShowDownloadsPanelForCapture();
        // The guard skips the row change when the filter left no rows. The first visible row then
        // shows 42% and cannot be installed.
        if (DownloadItems.Count > 0)
        {
            DownloadItems[0] = DownloadItems[0] with { ActionText = "42%", CanInstall = false };
        }
        SetDownloadsBusy(true, "Downloading Blender 5.2.0 - 42%", true);
        SetDownloadsStatus("Downloading Blender 5.2.0...", false, false);
    }

    public void ShowDownloadsSuccessForCapture()
    {
        ShowDownloadsPanelForCapture();
        SetDownloadsStatus("Blender 5.2.0 installed", false, true);
    }

    public void ShowDownloadsFailureForCapture()
    {
        ShowDownloadsPanelForCapture();
        SetDownloadsStatus("Download failed: official package could not be reached.", true, false);
    }

    public void ShowFavoritesPanelForCapture()
    {
        // The whole registry is replaced by one favorite project holding one favorite file. Fresh
        // Guids mean each call produces new Ids.
        projectDocument = new ProjectRegistryDocument
        {
            Projects = [new ProjectGroup
            {
                Id = Guid.NewGuid(),
                Name = "Solstice Cinematic",
                FolderPath = @"D:\Projects\Solstice Cinematic",
                IsFavorite = true,
                Files = [new ProjectFileEntry
                {
                    Id = Guid.NewGuid(),
                    FilePath = @"D:\Projects\Solstice Cinematic\lighting_v12.blend",
                    DisplayName = "lighting_v12.blend",
                    IsFavorite = true,
                    ResolvedCreatedVersion = new BlenderVersion(4, 5, 8)
                }]
            }]
        };

        // Up to 4 rows uses two fixed versions. Above that, versions 5.0.1 to 5.0.N are generated;
        // for example, 6 gives 5.0.1 to 5.0.6.
        var favoriteCount = CaptureListRowCount(4);
        appSettings.FavoriteBlenderVersions = favoriteCount <= 4
            ? ["5.0.1", "4.5.8"]
            : Enumerable.Range(1, favoriteCount).Select(index => $"5.0.{index}").ToList();
        appSettings.SelectedFavoriteCategory = "All";
        ShowNavigationSection(NavigationSection.Favorites);
        // The filter runs after the section switch. The status is overridden only for stress
        // counts, so the normal case keeps the text the filter produced.
        ApplyFavoriteFilter();
        if (favoriteCount > 4)
        {
            SetFavoritesStatus($"{FavoriteItems.Count} favorite items");
        }
    }

    /// <summary>Replaces most existing production rows with extreme-width samples for one-off measurement.</summary>
    public void ShowLongContentForCapture()
    {
        // Only the first row of the current section is replaced. Settings, Help and other sections
        // match no case and are left unchanged.
        switch (currentSection)
        {
            case NavigationSection.Projects:
                if (Files.Count > 0)
                {
                    Files[0] = Files[0] with
                    {
                        Name = "environment_master_final_review_with_extremely_long_descriptive_filename_v128.blend",
                        Folder = @"D:\Production\Long Form Animated Feature\Sequences\Sequence 140\Shots\Shot 140 089\Blender\Environment\Master Files\Approved Delivery",
                        Version = "5.2.0-release-candidate-long-qualifier",
                        VersionOptions = [new VersionOption("5.2.0-release-candidate-long-qualifier", true)],
                        Status = "Ready with a long validation status",
                        Remark = "Final environment lighting review with a deliberately long production remark that must wrap and remain fully readable."
                    };
                }
                break;

            case NavigationSection.Installs:
                if (InstallItems.Count > 0)
                {
                    InstallItems[0] = InstallItems[0] with
                    {
                        Version = "5.2.0-release-candidate-long-qualifier",
                        ReleaseStatus = "Maintained LTS official release status",
                        Source = "Managed portable installation",
                        Location = @"D:\Production Tools\Department Shared Applications\Blender Maintained LTS\Blender 5.2.0 Long Installation Folder\blender.exe"
                    };
                }
                break;

            case NavigationSection.Downloads:
                if (DownloadItems.Count > 0)
                {
                    DownloadItems[0] = DownloadItems[0] with
                    {
                        Version = "5.2.0-release-candidate-long-qualifier",
                        ReleaseStatus = "Maintained LTS official release status",
                        Architecture = "Windows x64 architecture",
                        Package = "Portable ZIP package",
                        Source = "download-mirror-with-a-deliberately-long-official-hostname.blender.org"
                    };
                }
                break;

            case NavigationSection.Favorites:
                if (FavoriteItems.Count > 0)
                {
                    FavoriteItems[0] = FavoriteItems[0] with
                    {
                        Type = "Blender project favorite",
                        Name = "Solstice Cinematic Environment Production Project With A Very Long Name",
                        Details = @"D:\Production\Long Form Animated Feature\Solstice Cinematic\Environment\Master Files\Approved Delivery"
                    };
                }
                break;
        }
        // UpdateLayout forces a synchronous measure and arrange, so the capture sees the wrapped
        // widths right away.
        UpdateLayout();
    }

    /// <summary>Captures the native toast shape used when an official update is detected.</summary>
    public void ShowUpdateNotificationForCapture()
    {
        ShowNotification("Blender update available", "Blender 5.2.1 is now available from the official catalog.", "View downloads", "Open official Blender downloads", NotificationAction.Downloads);
    }

    /// <summary>Captures the actionable toast shown after a non-manual save.</summary>
    public void ShowIncrementalNotificationForCapture()
    {
        // The header is the first incremental group header. The file is the first non-header row
        // that shares its ManualGroupId, and when no header exists it is compared against null.
        var header = Files.FirstOrDefault(candidate => candidate.IsIncrementalGroupHeader);
        var file = Files.FirstOrDefault(candidate => !candidate.IsManualGroupHeader
            && candidate.ManualGroupId == header?.ManualGroupId);
        // Without a selected project or a matching file, no toast is shown.
        if (selectedProject is null || file is null)
        {
            return;
        }

        pendingIncrementalNotice = new PendingIncrementalNotice(
            selectedProject.Id,
            file.Id,
            file.Name,
            1);
        ShowPendingIncrementalNotification();
    }

    /// <summary>Captures the actionable toast used when a `.blend` is unregistered.</summary>
    public void ShowUnregisteredFileNotificationForCapture()
    {
        if (selectedProject is null)
        {
            return;
        }

        // The registered project with the selected Id is reused; otherwise one is added with two
        // sample groups.
        var project = projectDocument.Projects.FirstOrDefault(project => project.Id == selectedProject.Id);
        if (project is null)
        {
            project = new ProjectGroup
            {
                Id = selectedProject.Id,
                Name = selectedProject.Name,
                FolderPath = selectedProject.Path,
                FileGroups =
                [
                    new ProjectFileGroup { Name = "Character review" },
                    new ProjectFileGroup { Name = "Client delivery" }
                ]
            };
            projectDocument.Projects.Add(project);
        }

        // A second project is added when only one exists, so the dialog's project choice has an
        // alternative.
        if (projectDocument.Projects.Count == 1)
        {
            projectDocument.Projects.Add(new ProjectGroup
            {
                Name = "Creature Lab",
                FolderPath = @"D:\Projects\Creature Lab",
                FileGroups = [new ProjectFileGroup { Name = "Look development" }]
            });
        }

        // The notice is stamped with the current process id and UTC time.
        var notice = new PendingUnregisteredFileNotice(
            selectedProject.Id,
            @"D:\Projects\Solstice Cinematic\Reference\lookdev_review.blend",
            Environment.ProcessId,
            DateTimeOffset.UtcNow);
        ShowAddUnregisteredFileDialog(notice, true);
    }

    /// <summary>Keeps the old visual-verification method as an explicit destination capture.</summary>
    public void ShowUnregisteredFileDestinationForCapture()
    {
        ShowUnregisteredFileNotificationForCapture();
    }

    /// <summary>Captures the destination choices with changed selections and the group choice focused.</summary>
    public void ShowUnregisteredFileDestinationSelectionForCapture()
    {
        ShowUnregisteredFileDestinationForCapture();
        // This is queued at Input priority so it runs after the dialog opens. It toggles the
        // project choice between indexes 0 and 1, selects the third group and focuses that choice.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            AddUnregisteredProjectChoice.SelectedIndex = AddUnregisteredProjectChoice.SelectedIndex == 0 ? 1 : 0;
            AddUnregisteredGroupChoice.SelectedIndex = 2;
            AddUnregisteredGroupChoice.Focus();
        });
    }

    /// <summary>Reloads the sidebar categories for a capture.</summary>
    public void ReloadSidebarForCapture()
    {
        RefreshSidebarCategories();
    }

    public void ShowSettingsPanelForCapture()
    {
        // These assignments overwrite the in-memory settings. The initialized flag is cleared
        // before PopulateSettingsPanel so the panel is filled again.
        appSettings.SelectedSettingsCategory = "General";
        appSettings.IncludeDailyBuilds = true;
        appSettings.IncludeExperimentalBuilds = true;
        appSettings.InstallRoot = @"D:\BlendDock\Blender";
        appSettings.DownloadRoot = @"D:\BlendDock\Downloads";
        appSettings.BlenderScanRoots = [@"C:\Program Files\Blender Foundation", @"D:\Tools\Blender"];
        settingsPanelInitialized = false;
        PopulateSettingsPanel();
        ShowNavigationSection(NavigationSection.Settings);
        ShowSettingsCategory("General");
        // An unparsable or missing offset leaves the scroll position unchanged. The scroll is
        // queued at ContextIdle and calls UpdateLayout first, so the offset applies to a measured
        // extent.
        if (double.TryParse(Environment.GetEnvironmentVariable("BLENDDOCK_CAPTURE_SETTINGS_OFFSET"), out var offset))
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
            {
                SettingsScrollViewer.UpdateLayout();
                SettingsScrollViewer.ScrollToVerticalOffset(offset);
            });
        }
    }

    public void ShowSettingsBlenderPanelForCapture()
    {
        ShowSettingsPanelForCapture();
        // This builds on the General state, then refreshes the sidebar so its selection follows
        // the new category.
        appSettings.SelectedSettingsCategory = "Blender";
        RefreshSidebarCategories();
        ShowSettingsCategory("Blender");
    }

    public void ShowSettingsDownloadsPanelForCapture()
    {
        ShowSettingsPanelForCapture();
        appSettings.SelectedSettingsCategory = "Downloads";
        RefreshSidebarCategories();
        ShowSettingsCategory("Downloads");
    }

    public void ShowSettingsTooltipForCapture()
    {
        ShowSettingsPanelForCapture();
        // The tooltip preview element is shown directly, with no hover needed.
        SettingsTooltipPreview.Visibility = Visibility.Visible;
    }

    public void ShowHelpPanelForCapture()
    {
        appSettings.SelectedHelpCategory = "Guide";
        // The initialized flag is cleared before PopulateHelpPanel, the same pattern the Settings
        // capture uses.
        helpPanelInitialized = false;
        PopulateHelpPanel();
        ShowNavigationSection(NavigationSection.Help);
        ShowHelpCategory("Guide");
    }

    public void ShowHelpDiagnosticsPanelForCapture()
    {
        ShowHelpPanelForCapture();
        appSettings.SelectedHelpCategory = "Diagnostics";
        RefreshSidebarCategories();
        ShowHelpCategory("Diagnostics");
        // The value is set after the category is shown, so the capture shows a fixed build count.
        HelpInstalledBuildsValue.Text = "4 Blender builds";
    }

    public void ShowHelpAboutPanelForCapture()
    {
        ShowHelpPanelForCapture();
        appSettings.SelectedHelpCategory = "About";
        RefreshSidebarCategories();
        ShowHelpCategory("About");
    }

    public void ShowRemovalConfirmationForCapture()
    {
        // The confirmation carries PendingConfirmation.RemoveFile as its pending action.
        ShowConfirmation(
            "Remove file?",
            "Remove 'lighting_v12.blend' from this project? The .blend file will remain on disk.",
            "Remove",
            PendingConfirmation.RemoveFile);
    }
}
