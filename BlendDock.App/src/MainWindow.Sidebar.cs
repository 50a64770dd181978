/*
 * Keeps the main window's sidebar and top navigation in step with the app's state: a throttled
 * background refresh of the official Blender catalog that raises a notification when tracked
 * versions change, routing of sidebar list selections to the active navigation section with the
 * choice saved to settings, a right-click project menu kept inside the window, and drawn outlines
 * around the selected sidebar item and top-nav button. Scroll, resize, container-generation and
 * selection events all lead to UpdateActiveProjectConnector, which merges repeated requests into
 * one Render-priority dispatcher callback through a pending flag. The catalog refresh shares
 * catalogRefreshGate, cachedReleases, ltsSupport and appSettings with the rest of the window.
 * ltsSupport must be reloaded before the notification snapshot is built, because the snapshot
 * walks its maintained families.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure;
using BlendDock.Infrastructure.Catalog;
using BlendDock.Infrastructure.Projects;

namespace BlendDock.App;

public partial class MainWindow
{
    /// <summary>
    /// Refreshes the catalog at most once per 24 hours and, if at least one fetch succeeded,
    /// reloads the cached releases and LTS data and rebuilds the notification snapshot. A null
    /// LastCatalogRefreshUtc means no completed refresh yet, so the check is skipped; e.g. a last
    /// refresh 23 hours ago returns at once, 25 hours ago proceeds.
    /// </summary>
    private async Task CheckForBlenderUpdatesAsync()
    {
        if (appSettings.LastCatalogRefreshUtc is { } lastCheck
            && DateTimeOffset.UtcNow - lastCheck < TimeSpan.FromHours(24))
        {
            return;
        }

        // Serializes refreshes so overlapping calls do not interleave their writes to
        // cachedReleases, ltsSupport and settings; the finally block releases the gate on every
        // path, including early returns and swallowed exceptions.
        await catalogRefreshGate.WaitAsync();

        // The outer catch swallows IO, access and data errors from loading the cache or saving
        // settings, so a failed reload leaves the window running with whatever values were already
        // assigned.
        try
        {
            var refreshed = false;

            // The current and LTS fetches are tried independently: a network, IO, bad-data or
            // timeout error in one is swallowed so the other still runs, and refreshed records
            // whether at least one of them succeeded.
            try
            {
                await runtime.Catalog.RefreshCurrentAsync(appSettings);
                refreshed = true;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                or InvalidDataException or TaskCanceledException)
            {
            }

            try
            {
                await runtime.Catalog.RefreshLtsAsync();
                refreshed = true;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                or InvalidDataException or TaskCanceledException)
            {
            }

            // When both fetches failed nothing is reloaded and LastCatalogRefreshUtc is not
            // written, so the next call tries again instead of waiting out the 24-hour window.
            if (!refreshed)
            {
                return;
            }

            // ltsSupport is assigned before the snapshot call because
            // UpdateCatalogNotificationSnapshotAsync reads its MaintainedFamilies.
            cachedReleases = await runtime.Catalog.LoadCachedAsync();
            ltsSupport = await runtime.Catalog.LoadLtsSupportAsync();
            await UpdateCatalogNotificationSnapshotAsync(cachedReleases);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException)
        {
        }
        finally
        {
            catalogRefreshGate.Release();
        }
    }

    /// <summary>
    /// Builds a map from tracked keys to the newest installable version, "Stable" plus one "LTS:"
    /// key per maintained family, compares it with the map saved by the previous run, stores the
    /// new map, and notifies about keys that are new or whose version changed. On the first run the
    /// saved map is empty, so the baseline is recorded without any notification.
    /// </summary>
    private async Task UpdateCatalogNotificationSnapshotAsync(
        IEnumerable<ReleaseArtifact> artifacts)
    {
        // The managed installer takes the official x64 ZIP packages, the ones Downloads lists.
        var installable = artifacts.Where(static artifact =>
            artifact.Architecture == CpuArchitecture.X64 && artifact.PackageKind == PackageKind.Zip).ToList();
        // Keys compare case-insensitively; values are version strings that are compared ordinally
        // further down.
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The cast to a nullable version makes Max return null on an empty sequence instead of
        // throwing, so the "Stable" key is left out when no stable x64 ZIP exists.
        if (installable.Where(static artifact => artifact.Channel == BuildChannel.Stable)
            .Select(static artifact => (BlenderVersion?)artifact.Version)
            .Max() is { } stableVersion)
        {
            current["Stable"] = stableVersion.ToString();
        }

        // An LTS key counts any installable artifact whose version family matches, whatever its
        // channel; a family with no matching artifact gets no key.
        foreach (var family in ltsSupport.MaintainedFamilies)
        {
            if (installable.Where(artifact => artifact.Version.Family == family.Family)
                .Select(static artifact => (BlenderVersion?)artifact.Version)
                .Max() is { } ltsVersion)
            {
                current["LTS:" + family.Family] = ltsVersion.ToString();
            }
        }

        // A missing saved map is treated as empty, which suppresses notifications exactly as on a
        // first run.
        var previous = appSettings.CatalogNotificationVersions
            ?? new Dictionary<string, string>();
        // An entry is an update if its key was absent before or its version string differs.
        // Example: previous {Stable: 4.1.0, LTS:3.6: 3.6.8}, current {Stable: 4.1.1, LTS:3.6:
        // 3.6.8, LTS:4.2: 4.2.0} gives 4.1.1 and 4.2.0, sorted descending. Distinct merges a
        // version reported under two keys, and a key that disappeared is not reported.
        var updates = previous.Count == 0
            ? []
            : current.Where(item => !previous.TryGetValue(item.Key, out var oldVersion)
                    || !string.Equals(oldVersion, item.Value, StringComparison.Ordinal))
                .Select(static item => BlenderVersion.Parse(item.Value))
                .Distinct()
                .OrderByDescending(static version => version)
                .ToList();

        // The new snapshot and timestamp are saved before notifying, so the same change is not
        // announced again and the 24-hour window starts from now.
        appSettings.CatalogNotificationVersions = current;
        appSettings.LastCatalogRefreshUtc = DateTimeOffset.UtcNow;
        await SaveSettingsAsync();

        if (updates.Count == 0)
        {
            return;
        }

        // At most three versions are named. One update gives the singular sentence; five give the
        // first three followed by ", and more.".
        var versions = string.Join(", ", updates.Take(3));
        var message = updates.Count == 1
            ? $"Blender {versions} is now available from the official catalog."
            : $"New official Blender versions are available: {versions}"
                + (updates.Count > 3 ? ", and more" : string.Empty) + ".";
        ShowNotification("Blender update available", message, "View downloads",
            "Open official Blender downloads", NotificationAction.Downloads);
    }

    /// <summary>
    /// Routes a sidebar selection according to currentSection. Projects expects a PreviewProject;
    /// every other section expects a CategoryItem whose Key is stored in that section's settings
    /// field before the view is refreshed and settings are saved. A null SelectedItem returns
    /// early, and an item of the wrong type only skips the section branch.
    /// </summary>
    private async void ProjectList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.ListBox { SelectedItem: not null } listBox)
        {
            return;
        }

        switch (currentSection)
        {
            case NavigationSection.Projects:
                if (listBox.SelectedItem is not PreviewProject project)
                {
                    break;
                }

                if (isGlobalSearchActive)
                {
                    // navigateToSelection is false so leaving the search does not overwrite the
                    // project that was just picked.
                    await ExitGlobalSearchAsync(navigateToSelection: false);
                }

                // Per-file selection and the inspector group are cleared only when the project
                // actually changes, so reselecting the same project keeps the current file
                // selection.
                if (selectedProject?.Id != project.Id)
                {
                    selectedFileIds.Clear();
                    selectionAnchorFileId = null;
                    activeInspectorGroupId = null;
                }
                selectedProject = project;
                ShowProjectContentPanel();
                DisplayProject(project);
                break;
            case NavigationSection.Installs when listBox.SelectedItem is CategoryItem installCategory:
                appSettings.SelectedInstallCategory = installCategory.Key;
                ApplyInstallFilter();
                await SaveSettingsAsync();
                break;
            case NavigationSection.Downloads when listBox.SelectedItem is CategoryItem downloadCategory:
                appSettings.SelectedDownloadCategory = downloadCategory.Key;
                ApplyDownloadFilter();
                await SaveSettingsAsync();
                break;
            case NavigationSection.Favorites when listBox.SelectedItem is CategoryItem favoriteCategory:
                appSettings.SelectedFavoriteCategory = favoriteCategory.Key;
                ApplyFavoriteFilter();
                await SaveSettingsAsync();
                break;
            case NavigationSection.Settings when listBox.SelectedItem is CategoryItem settingsCategory:
                appSettings.SelectedSettingsCategory = settingsCategory.Key;
                ShowSettingsCategory(settingsCategory.Key);
                await SaveSettingsAsync();
                break;
            case NavigationSection.Help when listBox.SelectedItem is CategoryItem helpCategory:
                appSettings.SelectedHelpCategory = helpCategory.Key;
                ShowHelpCategory(helpCategory.Key);
                await SaveSettingsAsync();
                break;
        }

        // Runs after every non-null selection, even when no branch matched, so the outline and
        // inspector follow the list's current selection.
        UpdateActiveProjectConnector();
        RefreshInspectorTarget();
    }

    /// <summary>
    /// Acts only in the Projects section and only on elements bound to a PreviewProject; the cursor
    /// position is taken relative to WindowLayout because the menu is placed there by margin.
    /// </summary>
    private void ProjectSidebarItem_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (currentSection != NavigationSection.Projects
            || sender is not System.Windows.FrameworkElement item
            || item.DataContext is not PreviewProject project)
        {
            return;
        }

        // Marks the event handled so it stops routing once the menu has been opened.
        e.Handled = true;
        ShowSidebarProjectMenu(project, item, System.Windows.Input.Mouse.GetPosition(WindowLayout));
    }

    /// <summary>
    /// Selects the project first, which also raises ProjectList_SelectionChanged, hides the other
    /// popup menus so only this one is open, then places the menu just below and right of the
    /// cursor while keeping an 8-pixel border inside WindowLayout.
    /// </summary>
    private void ShowSidebarProjectMenu(PreviewProject project, System.Windows.FrameworkElement anchor, System.Windows.Point cursor)
    {
        ProjectList.SelectedItem = project;
        selectedProject = project;
        ProjectAddMenu.Visibility = System.Windows.Visibility.Collapsed;
        MainAddMenu.Visibility = System.Windows.Visibility.Collapsed;
        InstallSettingsMenu.Visibility = System.Windows.Visibility.Collapsed;
        ActionMenu.Visibility = System.Windows.Visibility.Collapsed;
        // Measuring with unbounded height fills in DesiredSize, which the clamping below needs
        // before the menu has been laid out.
        SidebarProjectMenu.Measure(new System.Windows.Size(SidebarProjectMenu.Width, double.PositiveInfinity));
        // Example: layout width 1000, menu width 200, cursor X 950 gives 952, clamped to 1000 -
        // 200 - 8 = 792. The inner Max keeps the upper bound at least 8 when the window is
        // narrower than the menu, since Math.Clamp throws if min exceeds max.
        var left = System.Math.Clamp(
            cursor.X + 2,
            8,
            System.Math.Max(
                8,
                WindowLayout.ActualWidth - SidebarProjectMenu.DesiredSize.Width - 8));
        var top = System.Math.Clamp(
            cursor.Y + 2,
            8,
            System.Math.Max(
                8,
                WindowLayout.ActualHeight - SidebarProjectMenu.DesiredSize.Height - 8));
        SidebarProjectMenu.Margin = new System.Windows.Thickness(left, top, 0, 0);
        SidebarProjectMenu.Visibility = System.Windows.Visibility.Visible;
        SidebarProjectMenu.BeginAnimation(System.Windows.UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100)));
        FocusFirstMenuItem(SidebarProjectMenu, anchor);
    }

    /// <summary>
    /// Horizontal-only scrolling leaves the vertical position of the selected item unchanged, so it
    /// is ignored.
    /// </summary>
    private void ProjectList_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        if (e.VerticalChange != 0)
        {
            UpdateActiveProjectConnector();
        }
    }

    /// <summary>
    /// Enter is marked handled so the project list does not act on it.
    /// </summary>
    private void ProjectList_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            e.Handled = true;
        }
    }

    private void SidebarPanel_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (e.WidthChanged || e.HeightChanged)
        {
            UpdateActiveProjectConnector();
        }
    }

    /// <summary>
    /// Copies a positive double property value onto the sidebar column as a pixel GridLength; zero
    /// or negative values are ignored, so the column keeps its last positive width. The inspector
    /// handler below does the same for the inspector column.
    /// </summary>
    private static void AnimatedSidebarWidthChanged(
        System.Windows.DependencyObject sender,
        System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (sender is MainWindow window
            && e.NewValue is double width
            && width > 0)
        {
            window.SidebarColumn.Width = new System.Windows.GridLength(width);
        }
    }

    private static void AnimatedInspectorWidthChanged(
        System.Windows.DependencyObject sender,
        System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (sender is MainWindow window
            && e.NewValue is double width
            && width > 0)
        {
            window.InspectorColumn.Width = new System.Windows.GridLength(width);
        }
    }

    /// <summary>
    /// ContainerFromItem returns nothing until containers exist, so the outline is redrawn once
    /// generation reports ContainersGenerated.
    /// </summary>
    private void ProjectList_ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
    {
        if (ProjectList.ItemContainerGenerator.Status
            == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
        {
            UpdateActiveProjectConnector();
        }
    }

    private void TopNavigationPanel_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (e.WidthChanged || e.HeightChanged)
        {
            UpdateActiveTopNavConnector();
        }
    }

    /// <summary>
    /// Deferred to Render priority so ActualWidth and transforms reflect the finished layout.
    /// Unlike the project outline, calls here are not merged, so each call queues its own redraw.
    /// The outline is hidden when the active button is invisible or not yet measured.
    /// </summary>
    private void UpdateActiveTopNavConnector()
    {
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            var selectedButton = GetActiveNavigationButton();

            if (!selectedButton.IsVisible || selectedButton.ActualWidth <= 0
                || TopNavigationPanel.ActualWidth <= 0)
            {
                ActiveTopNavDividerMask.Visibility = System.Windows.Visibility.Collapsed;
                ActiveTopNavGlow.Visibility = System.Windows.Visibility.Collapsed;
                ActiveTopNavConnector.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // Coordinates are relative to TopNavigationPanel and inset by one pixel, with bottom
            // kept inside the panel. Example: a 60 by 30 button at (100, 4) in a tall panel gives
            // left 101, right 159, top 5, bottom 33, corner radius min(8, 29, 14) = 8 and
            // fadeStart 19.
            var buttonOrigin = selectedButton
                .TransformToAncestor(TopNavigationPanel)
                .Transform(new System.Windows.Point(0, 0));
            var left = buttonOrigin.X + 1;
            var right = buttonOrigin.X + selectedButton.ActualWidth - 1;
            var top = buttonOrigin.Y + 1;
            var bottom = System.Math.Min(
                TopNavigationPanel.ActualHeight - 1,
                buttonOrigin.Y + selectedButton.ActualHeight - 1);
            // The radius is capped at half the width and half the height so the two corners never
            // overlap on a small button.
            var cornerRadius = System.Math.Min(8, System.Math.Min((right - left) / 2, (bottom - top) / 2));
            var fadeStart = top + ((bottom - top) / 2);

            System.Windows.Controls.Canvas.SetLeft(ActiveTopNavDividerMask, left);
            System.Windows.Controls.Canvas.SetTop(ActiveTopNavDividerMask, bottom - 1);
            ActiveTopNavDividerMask.Width = right - left;
            ActiveTopNavDividerMask.Visibility = System.Windows.Visibility.Collapsed;

            // Open path running from fadeStart up the left side, around a rounded top-left corner,
            // across the top, around the top-right corner and down the right side to fadeStart,
            // with no bottom edge.
            var highlightFigure = new System.Windows.Media.PathFigure
            {
                StartPoint = new System.Windows.Point(left, fadeStart),
                IsClosed = false,
                IsFilled = false
            };
            highlightFigure.Segments.Add(new System.Windows.Media.LineSegment(
                new System.Windows.Point(left, top + cornerRadius), isStroked: true));
            highlightFigure.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(
                new System.Windows.Point(left, top), new System.Windows.Point(left + cornerRadius, top), isStroked: true));
            highlightFigure.Segments.Add(new System.Windows.Media.LineSegment(
                new System.Windows.Point(right - cornerRadius, top), isStroked: true));
            highlightFigure.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(
                new System.Windows.Point(right, top), new System.Windows.Point(right, top + cornerRadius), isStroked: true));
            highlightFigure.Segments.Add(new System.Windows.Media.LineSegment(
                new System.Windows.Point(right, fadeStart), isStroked: true));
            var connectorColor = System.Windows.Media.Color.FromRgb(90, 134, 181);
            var connectorStartColor = System.Windows.Media.Color.FromArgb(
                0, connectorColor.R, connectorColor.G, connectorColor.B);
            var connectorMiddleColor = System.Windows.Media.Color.FromArgb(
                160, connectorColor.R, connectorColor.G, connectorColor.B);
            var connectorEndColor = System.Windows.Media.Color.FromArgb(
                96, connectorColor.R, connectorColor.G, connectorColor.B);

            // Absolute vertical gradients from top to fadeStart fade both strokes to transparent
            // halfway down the button, so the sides dissolve instead of ending abruptly.
            var highlightStroke = new System.Windows.Media.LinearGradientBrush
            {
                MappingMode = System.Windows.Media.BrushMappingMode.Absolute,
                StartPoint = new System.Windows.Point(0, top),
                EndPoint = new System.Windows.Point(0, fadeStart)
            };
            highlightStroke.GradientStops.Add(new System.Windows.Media.GradientStop(connectorMiddleColor, 0));
            highlightStroke.GradientStops.Add(new System.Windows.Media.GradientStop(connectorEndColor, 0.5));
            highlightStroke.GradientStops.Add(new System.Windows.Media.GradientStop(connectorStartColor, 1));

            var shadowStroke = new System.Windows.Media.LinearGradientBrush
            {
                MappingMode = System.Windows.Media.BrushMappingMode.Absolute,
                StartPoint = new System.Windows.Point(0, top),
                EndPoint = new System.Windows.Point(0, fadeStart)
            };
            shadowStroke.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(128, 0, 0, 0), 0.00));
            shadowStroke.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(64, 0, 0, 0), 0.50));
            shadowStroke.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 1.00));

            // Frozen objects are read-only, so one geometry can be shared by the glow and the
            // connector paths.
            var highlightGeometry = new System.Windows.Media.PathGeometry(new[] { highlightFigure });
            highlightGeometry.Freeze();
            highlightStroke.Freeze();
            shadowStroke.Freeze();

            // The glow and the connector draw the same geometry, the glow with the dark shadow
            // stroke and the connector with the blue stroke.
            ActiveTopNavGlow.Data = highlightGeometry;
            ActiveTopNavGlow.Stroke = shadowStroke;
            ActiveTopNavGlow.Visibility = System.Windows.Visibility.Visible;
            ActiveTopNavConnector.Data = highlightGeometry;
            ActiveTopNavConnector.Stroke = highlightStroke;
            ActiveTopNavConnector.Visibility = System.Windows.Visibility.Visible;
        }));
    }

    /// <summary>
    /// Merges bursts of scroll, resize and selection events into one redraw: later calls return
    /// while a callback is queued.
    /// </summary>
    private void UpdateActiveProjectConnector()
    {
        if (activeProjectConnectorUpdatePending)
        {
            return;
        }

        // The flag is cleared before drawing, so a request raised during the redraw queues a fresh
        // one.
        activeProjectConnectorUpdatePending = true;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            activeProjectConnectorUpdatePending = false;
            UpdateActiveProjectConnectorNow();
        }));
    }

    /// <summary>
    /// Draws the outline around the selected project's container, relative to SidebarPanel. It
    /// hides everything when nothing is selected, when the item has no generated container (for
    /// example, virtualized out of view) or when the container is not visible.
    /// </summary>
    private void UpdateActiveProjectConnectorNow()
    {
        if (ProjectList.SelectedItem is not { } selectedItem
            || ProjectList.ItemContainerGenerator.ContainerFromItem(selectedItem)
                is not System.Windows.FrameworkElement
            {
                IsVisible: true
            } selectedContainer)
        {
            ActiveProjectDividerMask.Visibility = System.Windows.Visibility.Collapsed;
            ActiveProjectGlow.Visibility = System.Windows.Visibility.Collapsed;
            ActiveProjectConnector.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        // The outline runs from the container's left edge to the panel's right edge rather than
        // the container's own width.
        var origin = selectedContainer.TransformToAncestor(SidebarPanel)
            .Transform(new System.Windows.Point(0, 0));
        const double padding = 1;
        var left = origin.X + padding;
        var rightEdge = SidebarPanel.ActualWidth - padding;
        var top = origin.Y + padding;
        var bottom = origin.Y + selectedContainer.ActualHeight - padding;

        // An item scrolled entirely above or below the panel still has a container, so it is
        // hidden by position here.
        if (bottom <= 0 || top >= SidebarPanel.ActualHeight)
        {
            ActiveProjectDividerMask.Visibility = System.Windows.Visibility.Collapsed;
            ActiveProjectGlow.Visibility = System.Windows.Visibility.Collapsed;
            ActiveProjectConnector.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        // Example: panel width 240 with the container at x 0 gives left 1, rightEdge 239, joinX
        // 120 and radius 8 for any item at least 16 pixels tall.
        var cornerRadius = System.Math.Min(
            8,
            System.Math.Min((rightEdge - left) / 2, (bottom - top) / 2));
        var joinX = left + ((rightEdge - left) / 2);

        // Inset by one pixel so anti-aliasing cannot blur the divider immediately around the joint.
        System.Windows.Controls.Canvas.SetLeft(ActiveProjectDividerMask, rightEdge - 1);
        System.Windows.Controls.Canvas.SetTop(ActiveProjectDividerMask, top);
        ActiveProjectDividerMask.Height = bottom - top;
        ActiveProjectDividerMask.Visibility = System.Windows.Visibility.Collapsed;

        // Open path from joinX along the top to the left, arcing counterclockwise down the left
        // side and back along the bottom to joinX, leaving the right half open.
        var connector = new System.Windows.Media.PathFigure
        {
            StartPoint = new System.Windows.Point(joinX, top),
            IsClosed = false,
            IsFilled = false
        };
        connector.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(left + cornerRadius, top), true));
        connector.Segments.Add(new System.Windows.Media.ArcSegment(
            new System.Windows.Point(left, top + cornerRadius), new System.Windows.Size(cornerRadius, cornerRadius),
            0, false, System.Windows.Media.SweepDirection.Counterclockwise, true));
        connector.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(left, bottom - cornerRadius), true));
        connector.Segments.Add(new System.Windows.Media.ArcSegment(
            new System.Windows.Point(left + cornerRadius, bottom), new System.Windows.Size(cornerRadius, cornerRadius),
            0, false, System.Windows.Media.SweepDirection.Counterclockwise, true));
        connector.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(joinX, bottom), true));

        var connectorGeometry = new System.Windows.Media.PathGeometry(new[] { connector });
        var connectorColor = System.Windows.Media.Color.FromRgb(90, 134, 181);
        var connectorStartColor = System.Windows.Media.Color.FromArgb(
            0, connectorColor.R, connectorColor.G, connectorColor.B);
        var connectorMiddleColor = System.Windows.Media.Color.FromArgb(
            160, connectorColor.R, connectorColor.G, connectorColor.B);
        var connectorEndColor = System.Windows.Media.Color.FromArgb(
            96, connectorColor.R, connectorColor.G, connectorColor.B);

        // A horizontal gradient from left to joinX fades the stroke to transparent at joinX, so
        // the open ends blend away.
        var connectorStroke = new System.Windows.Media.LinearGradientBrush
        {
            MappingMode = System.Windows.Media.BrushMappingMode.Absolute,
            StartPoint = new System.Windows.Point(left, 0),
            EndPoint = new System.Windows.Point(joinX, 0)
        };
        connectorStroke.GradientStops.Add(new System.Windows.Media.GradientStop(connectorMiddleColor, 0.00));
        connectorStroke.GradientStops.Add(new System.Windows.Media.GradientStop(connectorEndColor, 0.50));
        connectorStroke.GradientStops.Add(new System.Windows.Media.GradientStop(connectorStartColor, 1.00));

        var shadowStroke = new System.Windows.Media.LinearGradientBrush
        {
            MappingMode = System.Windows.Media.BrushMappingMode.Absolute,
            StartPoint = new System.Windows.Point(left, 0),
            EndPoint = new System.Windows.Point(joinX, 0)
        };
        shadowStroke.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(128, 0, 0, 0), 0.00));
        shadowStroke.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(64, 0, 0, 0), 0.50));
        shadowStroke.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 1.00));

        // Frozen so the shared geometry and brushes are read-only once assigned to both paths.
        connectorGeometry.Freeze();
        connectorStroke.Freeze();
        shadowStroke.Freeze();

        ActiveProjectGlow.Data = connectorGeometry;
        ActiveProjectGlow.Stroke = shadowStroke;
        ActiveProjectGlow.Visibility = System.Windows.Visibility.Visible;

        ActiveProjectConnector.Data = connectorGeometry;
        ActiveProjectConnector.Stroke = connectorStroke;
        ActiveProjectConnector.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Fills the project header, colours the favourite icon by the group from
    /// FindSelectedProjectGroup (grey when there is none or it is not a favourite), enables the add
    /// and refresh buttons now that a project is shown, then refreshes the sort indicators and file
    /// list.
    /// </summary>
    private void DisplayProject(PreviewProject project)
    {
        SelectedProjectName.Text = project.Name;
        SelectedProjectPath.Text = project.Path;
        // Only a count of exactly 1 takes the singular: 1 gives "1 file", while 0 gives "0 files".
        ProjectFileCount.Text = $"{project.FileCount} {(project.FileCount == 1 ? "file" : "files")}";
        SelectedProjectFavoriteIcon.Fill = new System.Windows.Media.SolidColorBrush(
            FindSelectedProjectGroup()?.IsFavorite == true
                ? System.Windows.Media.Color.FromRgb(168, 95, 42)
                : System.Windows.Media.Color.FromRgb(133, 133, 133));
        MainAddButton.IsEnabled = true;
        MainRefreshButton.IsEnabled = true;
        UpdateProjectSortIndicators();
        ApplyFileFilter();
    }
}
