/*
 * Switches the main window between its top-level sections and keeps the sidebar category list, the
 * filtered Installs, Downloads and Favorites lists and their status lines in step with the saved
 * category choices in appSettings. ShowNavigationSection drives a switch: it shows one panel,
 * restyles the navigation buttons and calls ConfigureSidebar, which either binds the project list
 * or builds per-section category rows through BuildCategories. The Apply*Filter methods rebuild
 * the visible collections from the full item lists using the stored category plus the panel's
 * search text. LoadInstallsPanelAsync refreshes the install list, with a flag that stops
 * overlapping scans.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;

namespace BlendDock.App;

public partial class MainWindow
{
    private void ShowNavigationSection(NavigationSection section)
    {
        // EnterAssetsWorkspace runs before currentSection is updated, so while it runs
        // currentSection still holds the section being left.
        if (section == NavigationSection.Assets)
        {
            EnterAssetsWorkspace();
        }
        currentSection = section;
        if (section != NavigationSection.Assets)
        {
            // LeaveAssetsWorkspace runs after currentSection changes, for every target other than
            // Assets, including when the previous section was not Assets.
            LeaveAssetsWorkspace();
        }
        if (section != NavigationSection.Projects)
        {
            // The inspector group id only has meaning in Projects, so it is dropped on any other
            // section and not kept for a later return.
            activeInspectorGroupId = null;
        }
        MainPanel.Visibility = section == NavigationSection.Projects ? Visibility.Visible : Visibility.Collapsed;
        AssetsPanel.Visibility = section == NavigationSection.Assets ? Visibility.Visible : Visibility.Collapsed;
        InstallsPanel.Visibility = section == NavigationSection.Installs ? Visibility.Visible : Visibility.Collapsed;
        DownloadsPanel.Visibility = section == NavigationSection.Downloads ? Visibility.Visible : Visibility.Collapsed;
        FavoritesPanel.Visibility = section == NavigationSection.Favorites ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = section == NavigationSection.Settings ? Visibility.Visible : Visibility.Collapsed;
        HelpPanel.Visibility = section == NavigationSection.Help ? Visibility.Visible : Visibility.Collapsed;
        // Open popup menus and search filters are closed on every switch so none stays open over a
        // panel it does not belong to.
        ProjectAddMenu.Visibility = Visibility.Collapsed;
        SidebarProjectMenu.Visibility = Visibility.Collapsed;
        MainAddMenu.Visibility = Visibility.Collapsed;
        CloseGlobalSearchFilters(false);
        InstallSettingsMenu.Visibility = Visibility.Collapsed;
        ActionMenu.Visibility = Visibility.Collapsed;
        var activeStyle = (Style)FindResource("ActiveTopNavButton");
        var normalStyle = (Style)FindResource("TopNavButton");
        var activeIconColor = Brushes.White;
        var normalIconColor = (Brush)FindResource("MutedTextBrush");
        // Only these five sections share the main tab styling; Settings and Help use the utility
        // style below, and the Settings button has no icon recoloured here.
        foreach (var (button, icon, buttonSection) in new[]
        {
            (ProjectsNavButton, ProjectsNavIcon, NavigationSection.Projects),
            (AssetsNavButton, AssetsNavIcon, NavigationSection.Assets),
            (InstallsNavButton, InstallsNavIcon, NavigationSection.Installs),
            (DownloadsNavButton, DownloadsNavIcon, NavigationSection.Downloads),
            (FavoritesNavButton, FavoritesNavIcon, NavigationSection.Favorites)
        })
        {
            bool isActive = buttonSection == section;
            button.Style = isActive ? activeStyle : normalStyle;
            icon.Fill = isActive ? activeIconColor : normalIconColor;
        }
        SettingsNavButton.Style = section == NavigationSection.Settings ? activeStyle : (Style)FindResource("TopUtilityButton");
        HelpNavButton.Style = section == NavigationSection.Help ? activeStyle : (Style)FindResource("TopUtilityButton");
        HelpNavIcon.Fill = section == NavigationSection.Help ? activeIconColor : normalIconColor;
        // The sidebar is configured before the connectors and inspector refresh below, which run
        // against the list it binds.
        ConfigureSidebar(section);
        if (section == NavigationSection.Assets)
        {
            SetAssetsRailsBlank(true);
        }
        UpdateActiveTopNavConnector();
        RefreshInspectorTarget();
    }

    private void ConfigureSidebar(NavigationSection section)
    {
        // Settings gets an empty icon name because it shows its own settings icon element instead
        // of the shared image brush.
        var (title, icon, placeholder) = section switch
        {
            NavigationSection.Assets => ("Assets", "search.png", "Search categories"),
            NavigationSection.Installs => ("Installs", "nav_installs.png", "Search channels"),
            NavigationSection.Downloads => ("Downloads", "nav_downloads.png", "Search channels"),
            NavigationSection.Favorites => ("Favorites", "nav_favorites.png", "Search favorites"),
            NavigationSection.Settings => ("Settings", string.Empty, "Search settings"),
            NavigationSection.Help => ("Help", "nav_help.png", "Search help"),
            _ => ("Projects", "nav_projects.png", "Search projects"),
        };
        SidebarTitleLabel.Text = title;
        bool settingsSection = section == NavigationSection.Settings;
        SidebarSectionIcon.Visibility = settingsSection ? Visibility.Collapsed : Visibility.Visible;
        SidebarSectionSettingsIcon.Visibility = settingsSection ? Visibility.Visible : Visibility.Collapsed;
        if (!settingsSection)
        {
            // Skipped for Settings so no pack URI is built from the empty file name.
            SidebarSectionIconBrush.ImageSource = LoadAssetIcon(icon);
        }
        SidebarSearchPlaceholder.Text = placeholder;
        // Clearing the search text keeps a query typed in one section from filtering the category
        // list that RefreshSidebarCategories builds for the next.
        ProjectSearch.Text = string.Empty;
        // Hidden rather than Collapsed, so the sidebar header keeps the button's space and the
        // layout does not shift between sections.
        NewProjectButton.Visibility = section == NavigationSection.Assets || section is NavigationSection.Favorites or NavigationSection.Settings or NavigationSection.Help
            ? Visibility.Hidden
            : Visibility.Visible;
        // Only Projects, Installs and Downloads show this button, so in practice "Refresh" is the
        // Downloads tooltip.
        NewProjectButton.ToolTip = section switch
        {
            NavigationSection.Projects => "Add project",
            NavigationSection.Installs => "Install settings",
            _ => "Refresh",
        };
        NewProjectIcon.Visibility = section == NavigationSection.Projects ? Visibility.Visible : Visibility.Collapsed;
        SidebarActionIcon.Visibility = section is NavigationSection.Installs or NavigationSection.Downloads ? Visibility.Visible : Visibility.Collapsed;
        SidebarActionIconBrush.ImageSource = LoadAssetIcon(section == NavigationSection.Installs ? "nav_settings.png" : "refresh.png");
        if (section == NavigationSection.Projects)
        {
            ProjectList.ItemsSource = Projects;
            ProjectList.SelectedItem = selectedProject;
        }
        else if (section == NavigationSection.Assets)
        {
            // Assets shows no sidebar list, so the binding is cleared instead of keeping the
            // previous section's rows.
            ProjectList.ItemsSource = null;
        }
        else
        {
            RefreshSidebarCategories();
        }
        UpdateActiveProjectConnector();
    }

    private static BitmapImage LoadAssetIcon(string fileName)
    {
        return new BitmapImage(new Uri("pack://application:,,,/Assets/" + fileName, UriKind.Absolute));
    }

    /// <summary>
    /// Unlike LoadAssetIcon, the OnLoad cache option decodes the image during EndInit, and Freeze
    /// makes the bitmap read-only so it can be shared, including across threads.
    /// </summary>
    private static BitmapImage LoadAssetBitmap(string fileName)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri("pack://application:,,,/Assets/" + fileName, UriKind.Absolute);
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private void RefreshSidebarCategories()
    {
        // Projects binds the Projects collection directly in ConfigureSidebar and has no
        // categories.
        if (currentSection == NavigationSection.Projects)
        {
            return;
        }
        string selectedKey = GetSelectedCategoryKey(currentSection);
        string query = ProjectSearch.Text.Trim();
        var categories = BuildCategories(currentSection)
            .Where(category => query.Length == 0 || category.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        ProjectList.ItemsSource = categories;
        // Falls back to the first visible row when the stored key is filtered out. With no rows
        // left, FirstOrDefault returns null and nothing is selected.
        ProjectList.SelectedItem = categories.FirstOrDefault(category => category.Key == selectedKey) ?? categories.FirstOrDefault();
    }

    /// <summary>
    /// Key and name are the same text for every row, and those keys are what the appSettings
    /// Selected*Category values are compared against. Counts are taken from the full item lists,
    /// not the search-filtered ones.
    /// </summary>
    private IReadOnlyList<CategoryItem> BuildCategories(NavigationSection section)
    {
        return section switch
        {
            NavigationSection.Installs =>
            [
                Category("LTS", "LT", allInstallItems.Count(item => MatchesChannel(item.Channel, "LTS")), "installs"),
                Category("Stable", "ST", allInstallItems.Count(item => MatchesChannel(item.Channel, "Stable")), "installs"),
                Category("Experimental", "EX", allInstallItems.Count(item => MatchesChannel(item.Channel, "Experimental")), "installs"),
                Category("Daily", "DA", allInstallItems.Count(item => MatchesChannel(item.Channel, "Daily")), "installs")
            ],
            NavigationSection.Downloads =>
            [
                Category("LTS", "LT", allDownloadItems.Count(item => MatchesDownloadCategory(item.Artifact, "LTS")), "builds"),
                Category("Stable", "ST", allDownloadItems.Count(item => MatchesDownloadCategory(item.Artifact, "Stable")), "builds"),
                Category("Experimental", "EX", allDownloadItems.Count(item => MatchesDownloadCategory(item.Artifact, "Experimental")), "builds"),
                Category("Daily", "DA", allDownloadItems.Count(item => MatchesDownloadCategory(item.Artifact, "Daily")), "builds")
            ],
            NavigationSection.Favorites =>
            [
                Category("All", "AL", CountFavorites(null), "items"),
                Category("Projects", "PR", CountFavorites(FavoriteKind.Project), "items"),
                Category("Blend Files", "BF", CountFavorites(FavoriteKind.File), "items"),
                Category("Blender Versions", "BV", CountFavorites(FavoriteKind.Version), "items")
            ],
            NavigationSection.Settings =>
            [
                new CategoryItem("General", "General", "Application and catalog", "GE"),
                new CategoryItem("Blender", "Blender", "Install locations", "BL"),
                new CategoryItem("Downloads", "Downloads", "Download storage", "DL")
            ],
            NavigationSection.Help =>
            [
                new CategoryItem("Guide", "Guide", "Core workflow", "GU"),
                new CategoryItem("Diagnostics", "Diagnostics", "System information", "DI"),
                new CategoryItem("About", "About", "Version and links", "AB")
            ],
            _ => []
        };
    }

    /// <summary>
    /// Singular form for exactly one: a count of 1 with "installs" gives "1 install", while 0 or 3
    /// keep the plural, as in "3 installs". TrimEnd removes every trailing 's', which is harmless
    /// for the nouns used here.
    /// </summary>
    private static CategoryItem Category(string name, string initials, int count, string noun)
    {
        return new CategoryItem(name, name, $"{count} {(count == 1 ? noun.TrimEnd('s') : noun)}", initials);
    }

    private string GetSelectedCategoryKey(NavigationSection section)
    {
        return section switch
        {
            NavigationSection.Installs => appSettings.SelectedInstallCategory,
            NavigationSection.Downloads => appSettings.SelectedDownloadCategory,
            NavigationSection.Favorites => appSettings.SelectedFavoriteCategory,
            NavigationSection.Settings => appSettings.SelectedSettingsCategory,
            NavigationSection.Help => appSettings.SelectedHelpCategory,
            _ => string.Empty
        };
    }

/// <summary>
/// Beta and release-candidate builds count as Experimental, matching CategoryForChannel, whose
/// default arm maps them there. An unrecognised category string matches nothing, so a stored
/// category outside the four names gives an empty list.
/// </summary>
private static bool MatchesChannel(BuildChannel channel, string category)
    {
        return category switch
        {
            "LTS" => channel == BuildChannel.Lts,
            "Stable" => channel == BuildChannel.Stable,
            "Experimental" => channel is BuildChannel.Experimental or BuildChannel.Beta or BuildChannel.ReleaseCandidate,
            "Daily" => channel == BuildChannel.Daily,
            _ => false
        };
    }

    private static string CategoryForChannel(BuildChannel channel)
    {
        return channel switch
        {
            BuildChannel.Lts => "LTS",
            BuildChannel.Stable => "Stable",
            BuildChannel.Daily => "Daily",
            _ => "Experimental"
        };
    }

    private static bool MatchesDownloadCategory(ReleaseArtifact artifact, string category) => MatchesChannel(artifact.Channel, category);

    private void ApplyInstallFilter()
    {
        var category = appSettings.SelectedInstallCategory;
        InstallsPanelTitle.Text = category;
        string query = InstallsSearch.Text.Trim();
        // IsSelected is recomputed on every rebuild by comparing each item's SelectionKey with the
        // remembered key, so selection survives filtering by key rather than by object identity.
        Replace(InstallItems, allInstallItems
            .Where(item => MatchesChannel(item.Channel, category) && MatchesSearch(query, item.Version, item.ReleaseStatus, item.Source, item.Location))
            .Select(item => item with { IsSelected = item.SelectionKey == selectedInstallKey }));
        // The category is shown as stored, for example "1 LTS Blender installation" or "4 Stable
        // Blender installations".
        SetInstallsStatus($"{InstallItems.Count} {category} Blender {(InstallItems.Count == 1 ? "installation" : "installations")}", false);
    }

    private void ApplyDownloadFilter()
    {
        string category = appSettings.SelectedDownloadCategory;
        DownloadsPanelTitle.Text = category;
        string query = DownloadsSearch.Text.Trim();
        Replace(DownloadItems, allDownloadItems
            .Where(item => MatchesDownloadCategory(item.Artifact, category) &&
                           MatchesSearch(query, item.Version, item.ReleaseStatus, item.Architecture, item.Package, item.Source))
            .Select(item => item with { IsSelected = item.SelectionKey == selectedDownloadKey }));
        // Unlike the install status, the category is lowercased here, for example "2 daily Blender
        // builds".
        SetDownloadsStatus($"{DownloadItems.Count} {category.ToLowerInvariant()} Blender {(DownloadItems.Count == 1 ? "build" : "builds")}", false, false);
    }

    private void ApplyFavoriteFilter()
    {
        string category = appSettings.SelectedFavoriteCategory;
        FavoritesPanelTitle.Text = category;
        // "All" and any unknown category give null, which means no kind filter.
        FavoriteKind? kind = category switch
        {
            "Projects" => FavoriteKind.Project,
            "Blend Files" => FavoriteKind.File,
            "Blender Versions" => FavoriteKind.Version,
            _ => null
        };
        string query = FavoritesSearch.Text.Trim();
        // The search is applied before the kind filter, and both use the same freshly built
        // favourite list.
        var favorites = BuildFavoriteItems()
            .Where(item => MatchesSearch(query, item.Type, item.Name, item.Details));
        Replace(FavoriteItems, (kind is null ? favorites : favorites.Where(item => item.Kind == kind))
            .Select(item => item with { IsSelected = item.SelectionKey == selectedFavoriteKey }));
        SetFavoritesStatus(FavoriteItems.Count == 0
            ? "No favorites in this category"
            : $"{FavoriteItems.Count} favorite {(FavoriteItems.Count == 1 ? "item" : "items")}");
    }

    private static bool MatchesSearch(string query, params string?[] values)
    {
        // Fully qualified because ProjectSearch inside this window names the sidebar search box.
        return BlendDock.Core.Search.ProjectSearch.MatchesText(query, values);
    }

    private int CountFavorites(FavoriteKind? kind)
    {
        return BuildFavoriteItems().Count(item => kind is null || item.Kind == kind);
    }

private async Task SaveSettingsAsync()
    {
        // In capture mode nothing is written to disk.
        if (isCaptureMode)
        {
            return;
        }
        try
        {
            // An IO or access failure while writing is caught and dropped without a message, so
            // the in-memory settings stay as they are. Any other exception still reaches the
            // caller.
            await runtime.Settings.SaveAsync(appSettings);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private async Task LoadInstallsPanelAsync(bool force = false)
    {
        // A call made while a scan is running returns at once without waiting for that scan.
        if (isRefreshingInstalls)
        {
            return;
        }
        isRefreshingInstalls = true;
        SetInstallsBusy(true, "Scanning Blender installations...");
        SetInstallsStatus("Scanning this system for Blender installations...", false);
        try
        {
            if (force)
            {
                // Dropping the stored list before the lookup makes a forced load discover installs
                // again instead of reusing the previous result.
                installedBlenderBuilds = null;
            }
            var installs = await GetInstalledBlenderBuildsAsync();
            // The release catalog is read once and then reused. LTS support data is reloaded on
            // every call.
            cachedReleases ??= await runtime.Catalog.LoadCachedAsync();
            var support = await runtime.Catalog.LoadLtsSupportAsync();
            ltsSupport = support;
            // Casting to a nullable version makes Max return null when the catalog has no stable
            // artifacts, instead of throwing on an empty sequence.
            var latestStable = cachedReleases.Where(artifact => artifact.Channel == BuildChannel.Stable).Select(artifact => (BlenderVersion?)artifact.Version).Max();
            allInstallItems.Clear();
            allInstallItems.AddRange(installs.Select(install => InstallItem.From(install, IsVersionFavorite(install.Version), support, latestStable)));
            // Project files get their exact versions filled in from the discovered installs.
            // Projects are reloaded only when that step reports a change.
            if (await EnrichExactVersionsAsync(projectDocument.Projects.SelectMany(project => project.Files), installs))
            {
                ReloadProjects(refreshInstalls: true);
            }
            // The sidebar counts are refreshed before the filter so the category rows reflect the
            // new install list.
            RefreshSidebarCategories();
            ApplyInstallFilter();
            // A remembered selection whose install vanished is cleared. The filter above has
            // already run, so no row was marked selected for it.
            if (selectedInstallKey is not null && allInstallItems.All(item => item.SelectionKey != selectedInstallKey))
            {
                selectedInstallKey = null;
            }
            if (currentSection == NavigationSection.Installs)
            {
                RefreshInspectorTarget();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SetInstallsStatus(exception.Message, true);
        }
        finally
        {
            isRefreshingInstalls = false;
            SetInstallsBusy(false, string.Empty);
        }
    }

    /// <summary>
    /// Forgets the known builds and discovers them again through InstallDiscovery, rebuilding the
    /// Installs panel and project statuses from the new list, which is returned.
    /// </summary>
    private async Task<IReadOnlyList<BlenderInstall>> RefreshBlenderInstallsAsync()
    {
        installedBlenderBuilds = null;
        await LoadInstallsPanelAsync(force: true);
        // When a scan was already running the load returns at once, and the list is discovered
        // here instead.
        return await GetInstalledBlenderBuildsAsync();
    }

    private async Task ShowDownloadsAsync(BlenderVersion? requestedVersion)
    {
        // The section is switched first, so the Downloads panel and sidebar are showing before the
        // awaited load fills them.
        ShowNavigationSection(NavigationSection.Downloads);
        await LoadDownloadsPanelAsync(requestedVersion, refresh: true);
    }
}
