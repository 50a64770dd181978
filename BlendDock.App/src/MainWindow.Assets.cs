/*
 * Runs the Assets workspace of the main window. It loads a saved asset index snapshot for the open
 * project, runs delayed, cancellable text and type searches over that snapshot on a background
 * thread, renders the ranked rows and footer status, and drives indexing passes with a progress
 * bar. Generation counters and cancellation sources are shared by the load and query paths, so
 * only the newest request may write results to the UI. LoadAssetsPanelAsync must store the
 * snapshot before the text and filter handlers will search. EnterAssetsWorkspace saves the sidebar
 * and inspector state, and LeaveAssetsWorkspace restores it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BlendDock.Core.Assets;
using BlendDock.Core.Licensing;
using BlendDock.Core.Search;
using BlendDock.Infrastructure.Assets;

namespace BlendDock.App;

/// <summary>Implements the Workbench-owned, indexed Asset Search workspace.</summary>
public partial class MainWindow
{
    /// <summary>Opens the Assets workspace and loads its cached project index.</summary>
    private async void AssetsNav_Click(object sender, RoutedEventArgs e)
    {
        // The section is switched before loading because the load drops its result if
        // currentSection is not Assets when the index build finishes.
        ShowNavigationSection(NavigationSection.Assets);
        await LoadAssetsPanelAsync();
    }

    /// <summary>Loads saved index entries currently registered in the open project.</summary>
    private async Task LoadAssetsPanelAsync()
    {
        // Incrementing the generation makes every earlier load stale. For example, if load 3 is
        // still awaiting BuildAsync when load 4 starts, load 3 later sees 3 != 4 and discards its
        // snapshot.
        int generation = ++assetIndexGeneration;
        // The previous load is cancelled before its source is replaced, so its await ends through
        // the OperationCanceledException handler below.
        assetIndexLoadCancellation?.Cancel();
        assetIndexLoadCancellation?.Dispose();
        assetIndexLoadCancellation = new CancellationTokenSource();
        CancellationToken cancellationToken = assetIndexLoadCancellation.Token;
        // Loading copy is shown at once, and the header and result list stay hidden until a
        // snapshot arrives.
        ShowAssetsLoading();

        try
        {
            IReadOnlyList<Core.Models.BlenderInstall> installs = await GetInstalledBlenderBuildsAsync();
            var snapshot = await runtime.ProjectAssetSearchIndex.BuildAsync(projectDocument, installs, cancellationToken);
            // This is rechecked after the await because a newer load may have started or the user
            // may have left Assets meanwhile. In either case the snapshot is dropped without
            // touching any control.
            if (generation != assetIndexGeneration || currentSection != NavigationSection.Assets)
            {
                return;
            }

            // The snapshot and its asset list are stored together. Queries read assetSearchIndex,
            // and the summary and empty-state text read the snapshot.
            assetIndexSnapshot = snapshot;
            assetSearchIndex = snapshot.Assets;
            UpdateAssetIndexSummary();
            // This reruns the current query against the new index, which also cancels any query
            // still running against the old one.
            ApplyAssetFilter();
        }
        catch (OperationCanceledException)
        {
            // A newer project or workspace load supersedes this older request.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The same staleness check stops an older failed load from overwriting the state of a
            // newer one.
            if (generation != assetIndexGeneration || currentSection != NavigationSection.Assets)
            {
                return;
            }
            // The list is emptied so a later query finds nothing instead of stale entries. A null
            // snapshot makes the text and filter handlers skip searching.
            assetSearchIndex = Array.Empty<BlendAssetIndexEntry>();
            assetIndexSnapshot = null;
            AssetsIndexSummary.Text = "Saved index unavailable";
            ShowAssetsState("Asset search unavailable", ex.Message, false);
            AssetsFooterStatus.Text = "No files were changed and Blender was not started.";
        }
    }

    /// <summary>Returns side panels and their lock state to the normal Workbench.</summary>
    private void LeaveAssetsWorkspace()
    {
        // Only the load and the query are cancelled here. An indexing pass keeps running, and its
        // completion code checks currentSection before reloading.
        assetIndexLoadCancellation?.Cancel();
        assetQueryCancellation?.Cancel();
        AssetsFilterPopup.IsOpen = false;
        // Restoring runs only when EnterAssetsWorkspace locked the rails, so a second call leaves
        // the current layout untouched.
        if (!assetWorkspaceRailsLocked)
        {
            return;
        }
        SetAssetsRailsBlank(false);
        SidebarToggleButton.IsEnabled = true;
        InspectorView.SetToggleEnabled(true);
        // The sidebar and inspector return to the states captured when the workspace was entered.
        SetSidebarCollapsed(assetWorkspaceSidebarWasCollapsed, true);
        SetInspectorOpen(assetWorkspaceInspectorWasOpen, false, false, true);
        assetWorkspaceRailsLocked = false;
    }

    /// <summary>Hides project chrome and adds an inspector for detailed search actions.</summary>
    private void EnterAssetsWorkspace()
    {
        // The early return keeps a repeated entry from overwriting the saved pre-workspace state
        // with the already collapsed state.
        if (assetWorkspaceRailsLocked)
        {
            return;
        }
        // The state is captured before the sidebar is collapsed and the inspector closed below,
        // because those calls change these fields.
        assetWorkspaceSidebarWasCollapsed = isSidebarCollapsed;
        assetWorkspaceInspectorWasOpen = isInspectorOpen;
        assetWorkspaceRailsLocked = true;
        SetSidebarCollapsed(true, animate: false);
        SetInspectorOpen(false, false, false, false);
        SidebarToggleButton.IsEnabled = false;
        InspectorView.SetToggleEnabled(false);
        // An indexing pass can outlive a leave and re-enter, so the controls are set from the flag
        // instead of being assumed idle.
        SetAssetIndexingUi(isAssetWorkspaceIndexing);
    }

    /// <summary>Updates rails and the same open/collapsed canvas as Home and Recent Work.</summary>
    private void SetAssetsRailsBlank(bool blank)
    {
        // When blank, every sidebar part is collapsed. Otherwise each returns to its normal
        // visibility.
        SidebarHeader.Visibility = blank ? Visibility.Collapsed : Visibility.Visible;
        // When blank, the button is collapsed. On Assets, Settings and Help it is Hidden, so it
        // keeps its layout space. Otherwise it is visible.
        NewProjectButton.Visibility = blank ? Visibility.Collapsed : currentSection == NavigationSection.Assets
            || currentSection is NavigationSection.Settings or NavigationSection.Help
            ? Visibility.Hidden
            : Visibility.Visible;
        SidebarSearch.Visibility = blank ? Visibility.Collapsed : Visibility.Visible;
        ProjectList.Visibility = blank ? Visibility.Collapsed : Visibility.Visible;
        SidebarFooter.Visibility = blank ? Visibility.Collapsed : Visibility.Visible;
        // The collapsed artwork shows both for the blank rail and for a collapsed sidebar.
        SidebarCollapsedArtworkImage.Visibility = blank || isSidebarCollapsed ? Visibility.Visible : Visibility.Collapsed;
        if (blank)
        {
            // Passing null to BeginAnimation removes any running opacity animation; otherwise the
            // animated value would override the fixed 0.78 set next.
            SidebarCollapsedArtworkImage.BeginAnimation(OpacityProperty, null);
            SidebarCollapsedArtworkImage.Opacity = 0.78;
        }
        // These markers are only hidden here. A call with blank false leaves them as they are.
        if (blank)
        {
            ActiveProjectDividerMask.Visibility = Visibility.Collapsed;
            ActiveProjectGlow.Visibility = Visibility.Collapsed;
            ActiveProjectConnector.Visibility = Visibility.Collapsed;
        }
        // The second argument tells the inspector whether it is currently closed.
        InspectorView.SetWorkspaceBlank(blank, !isInspectorOpen);
    }

    /// <summary>Shows loading copy while the background index refresh begins.</summary>
    private void ShowAssetsLoading()
    {
        AssetsIndexSummary.Text = "Reading saved indexes";
        AssetsFooterStatus.Text = "Checking registered files without starting Blender.";
        AssetsHeader.Visibility = Visibility.Collapsed;
        AssetsResultsList.Visibility = Visibility.Collapsed;
        AssetsBottomFade.Visibility = Visibility.Collapsed;
        ShowAssetsState("Loading asset index", "Reading saved asset data from this device.", true);
    }

    /// <summary>Summarizes cache coverage and files that still need indexing.</summary>
    private void UpdateAssetIndexSummary()
    {
        // A local copy lets the null check and the reads below see the same snapshot.
        ProjectAssetSearchIndexSnapshot? snapshot = assetIndexSnapshot;
        if (snapshot is null)
        {
            AssetsIndexSummary.Text = "No saved index";
            return;
        }

        // For example, 1234 assets with 3 current and 0 stale files reads "1,234 cached assets · 3
        // current". Counts of zero are left out, and N0 adds the culture's group separators.
        var parts = new List<string> { $"{snapshot.Assets.Count:N0} cached assets" };
        if (snapshot.CurrentFileCount > 0)
        {
            parts.Add($"{snapshot.CurrentFileCount:N0} current");
        }
        if (snapshot.StaleFileCount > 0)
        {
            parts.Add($"{snapshot.StaleFileCount:N0} need refresh");
        }
        AssetsIndexSummary.Text = string.Join(" · ", parts);
    }

    /// <summary>Runs Asset Search's bounded relevance ranking on cached metadata.</summary>
    private void ApplyAssetFilter()
    {
        // The task is discarded so synchronous callers and event handlers can start a search
        // without awaiting it.
        _ = ApplyAssetFilterAsync();
    }

    private async Task ApplyAssetFilterAsync()
    {
        // Searches started while another section is showing are ignored.
        if (currentSection != NavigationSection.Assets)
        {
            return;
        }

        // The generation is bumped and the prior query cancelled before the empty-text check, so
        // clearing the box also invalidates a search still running.
        int generation = ++assetQueryGeneration;
        assetQueryCancellation?.Cancel();
        assetQueryCancellation?.Dispose();
        assetQueryCancellation = new CancellationTokenSource();
        CancellationToken cancellationToken = assetQueryCancellation.Token;
        // Trimming makes whitespace-only input count as empty, which shows the prompt instead of
        // searching.
        string queryText = AssetsSearch.Text.Trim();
        if (queryText.Length == 0)
        {
            ShowAssetSearchPrompt();
            return;
        }

        var query = new BlendAssetSearchQuery
        {
            Text = queryText,
            Kinds = GetAssetFilterKinds(selectedAssetFilters)
        };
        // The footer shows the pending query until its results replace it.
        AssetsFooterStatus.Text = "Searching for “" + queryText + "”…";

        try
        {
            // The short delay collapses rapid typing into a single search.
            await Task.Delay(120, cancellationToken);
            // The current list reference is captured so a refresh that replaces assetSearchIndex
            // mid-search does not change the list being searched.
            IReadOnlyList<BlendAssetIndexEntry> source = assetSearchIndex;
            // Ranking runs on the thread pool to keep typing responsive. The token goes both to
            // Task.Run and to the evaluator so cancellation can stop it at either point.
            IReadOnlyList<BlendAssetSearchResult> results = await Task.Run(
                () => BlendAssetSearchEvaluator.Search(source, query, cancellationToken),
                cancellationToken);
            // After the await, a newer query or a section change makes this result stale, so it is
            // dropped.
            if (generation != assetQueryGeneration || currentSection != NavigationSection.Assets)
            {
                return;
            }
            // Only the index entries are kept from each result, in the evaluator's ranked order.
            RenderAssetResults(results.Select(result => result.Asset).ToArray(), queryText);
        }
        catch (OperationCanceledException)
        {
            // A newer text change or index refresh supersedes this query.
        }
    }

    /// <summary>Renders ranked cached results without grouping or preview queries.</summary>
    private void RenderAssetResults(IReadOnlyList<BlendAssetIndexEntry> assets, string queryText)
    {
        // The selection is carried across re-renders by key. If the previously selected asset is
        // not among the new rows, the selection becomes null.
        string? selectedKey = selectedAssetResult?.SelectionKey;
        AssetResultItem[] items = assets.Select(AssetResultItem.From).ToArray();
        AssetsResultsList.ItemsSource = items;
        selectedAssetResult = items.FirstOrDefault(item => item.SelectionKey == selectedKey);
        AssetsResultsList.SelectedItem = selectedAssetResult;

        bool hasResults = items.Length > 0;
        AssetsHeader.Visibility = hasResults ? Visibility.Visible : Visibility.Collapsed;
        AssetsResultsList.Visibility = hasResults ? Visibility.Visible : Visibility.Collapsed;
        AssetsBottomFade.Visibility = hasResults ? Visibility.Visible : Visibility.Collapsed;
        // The state panel and the result list are mutually exclusive.
        AssetsStatePanel.Visibility = hasResults ? Visibility.Collapsed : Visibility.Visible;
        if (!hasResults)
        {
            ShowAssetEmptyState(queryText);
        }

        // For example, one row with 2 unindexed files and 1 stale file reads "1 asset shown · 2
        // files are not indexed · 1 file needs refresh".
        var status = new List<string> { $"{items.Length:N0} {(items.Length == 1 ? "asset" : "assets")} shown" };
        // The property pattern also fails for a null snapshot, so no count is added then.
        if (assetIndexSnapshot is { NotIndexedFileCount: > 0 } notIndexed)
        {
            status.Add($"{notIndexed.NotIndexedFileCount:N0} {(notIndexed.NotIndexedFileCount == 1 ? "file is" : "files are")} not indexed");
        }
        if (assetIndexSnapshot is { StaleFileCount: > 0 } stale)
        {
            status.Add($"{stale.StaleFileCount:N0} {(stale.StaleFileCount == 1 ? "file needs" : "files need")} refresh");
        }
        AssetsFooterStatus.Text = string.Join(" · ", status);
        RefreshInspectorTarget();
    }

    /// <summary>Returns the right-side workbench to its ready-to-search state.</summary>
    private void ShowAssetSearchPrompt()
    {
        // Clearing the rows and the selection leaves the inspector with no asset target when it
        // refreshes below.
        AssetsResultsList.ItemsSource = null;
        selectedAssetResult = null;
        AssetsHeader.Visibility = Visibility.Collapsed;
        AssetsResultsList.Visibility = Visibility.Collapsed;
        AssetsBottomFade.Visibility = Visibility.Collapsed;
        // The state panel is hidden too, so the prompt appears only in the footer.
        AssetsStatePanel.Visibility = Visibility.Collapsed;
        AssetsFooterStatus.Text = "Search uses saved indexes and keeps Blender files closed.";
        RefreshInspectorTarget();
    }

    /// <summary>Explains why the selected project cannot show cached assets.</summary>
    private void ShowAssetEmptyState(string queryText)
    {
        // A non-empty query with no hits always gets the no-match message, whatever the index
        // state.
        if (queryText.Length > 0)
        {
            ShowAssetsState("No matching assets", "Try another name, type, project, group, file, or linked source.", false);
            return;
        }

        // The checks run from the most basic cause to the narrowest: no files registered, then no
        // compatible scanner, then simply nothing indexed yet.
        if (assetIndexSnapshot is null or { RegisteredFileCount: <= 0 })
        {
            ShowAssetsState("No Blender files", "Add .blend files to a project before searching their contents.", false);
            return;
        }
        if (assetIndexSnapshot.ScannerUnavailableFileCount > 0)
        {
            ShowAssetsState("No searchable index", "A compatible Blender installation is needed to create or refresh saved asset data.", false);
            return;
        }
        ShowAssetsState("No saved asset index", "Index project files to make their contents searchable. Asset Search never opens the files.", false);
    }

    /// <summary>Displays a shared state panel without implying indexed results exist.</summary>
    private void ShowAssetsState(string title, string description, bool busy)
    {
        // Only the panel is shown here. Callers decide whether the header and result list are
        // hidden.
        AssetsStatePanel.Visibility = Visibility.Visible;
        AssetsBusyIndicator.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        AssetsStateTitle.Text = title;
        AssetsStateDescription.Text = description;
    }

    /// <summary>Restarts the bounded query after each Assets search edit.</summary>
    private void AssetsSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // With no snapshot loaded, or after a failed load, typing does not search. A later
        // successful load runs the current text itself.
        if (currentSection == NavigationSection.Assets && assetIndexSnapshot is not null)
        {
            ApplyAssetFilter();
        }
    }

    /// <summary>Applies selected asset categories to the cached search.</summary>
    private void AssetsFilterList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The set is rebuilt from scratch on each change, so it mirrors exactly the list's
        // selected options.
        selectedAssetFilters.Clear();
        foreach (AssetFilterOption option in AssetsFilterList.SelectedItems.OfType<AssetFilterOption>())
        {
            selectedAssetFilters.Add(option.Key);
        }

        // The null check lets this handler run even when the filter button is not available yet.
        if (AssetsFilterButton is not null)
        {
            AssetsFilterButton.Tag = selectedAssetFilters.Count == 0 ? "Inactive" : "Active";
            // No selection gives the default hint, one selection names that option, and, for
            // example, three selections read "3 asset types selected".
            AssetsFilterButton.ToolTip = selectedAssetFilters.Count switch
            {
                0 => "Filter asset types",
                1 => "Asset type: " + AssetsFilterList.SelectedItems.OfType<AssetFilterOption>().Single().Name,
                _ => $"{selectedAssetFilters.Count} asset types selected"
            };
        }

        // Re-running the search applies the new kinds to the current text right away.
        if (currentSection == NavigationSection.Assets && assetIndexSnapshot is not null)
        {
            ApplyAssetFilter();
        }
    }

    /// <summary>Shows or closes the asset category menu.</summary>
    private void AssetsFilterButton_Click(object sender, RoutedEventArgs e)
    {
        AssetsFilterPopup.IsOpen = !AssetsFilterPopup.IsOpen;
    }

    /// <summary>Focuses the selected type or the first filter when the menu opens.</summary>
    private void AssetsFilterPopup_Opened(object sender, EventArgs e)
    {
        // Forcing a layout pass lets ContainerFromItem return a ListBoxItem right after the popup
        // opens.
        AssetsFilterList.UpdateLayout();
        // If no type is selected, focus falls back to the first available option.
        AssetFilterOption? option = AssetsFilterList.SelectedItems.OfType<AssetFilterOption>().FirstOrDefault()
            ?? AssetFilterOptions.FirstOrDefault();
        if (option is null)
        {
            return;
        }
        AssetsFilterList.ScrollIntoView(option);
        (AssetsFilterList.ItemContainerGenerator.ContainerFromItem(option) as ListBoxItem)?.Focus();
    }

    /// <summary>Supports selecting an asset type and dismissing the menu from the keyboard.</summary>
    private void AssetsFilterPopup_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter closes the menu only once a type is selected; otherwise the key passes on. Escape
        // always closes it. Both return focus to the button and mark the key handled so no other
        // handler acts on it.
        if (e.Key == Key.Enter && AssetsFilterList.SelectedItem is not null)
        {
            AssetsFilterPopup.IsOpen = false;
            AssetsFilterButton.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            AssetsFilterPopup.IsOpen = false;
            AssetsFilterButton.Focus();
            e.Handled = true;
        }
    }

    /// <summary>Indexes every registered file in the current project.</summary>
    private async void AssetsIndexProjectButton_Click(object sender, RoutedEventArgs e)
    {
        // The project button needs a selected project, and SetAssetIndexingUi keeps it disabled
        // when there is none.
        if (selectedProject is not null)
        {
            await StartAssetIndexingAsync(selectedProject.Id, selectedProject.Name);
        }
    }

    /// <summary>Indexes registered files across every local project.</summary>
    private async void AssetsIndexAllButton_Click(object sender, RoutedEventArgs e)
    {
        // A null project id asks the indexer to cover every project.
        await StartAssetIndexingAsync(null, "all projects");
    }

    /// <summary>Requests cancellation of the running indexing pass.</summary>
    private void AssetsIndexCancelButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled at once so the request isn't repeated. The full UI reset happens
        // in StartAssetIndexingAsync's finally block.
        AssetsIndexCancelButton.IsEnabled = false;
        AssetsFooterStatus.Text = "Cancelling asset indexing…";
        assetWorkspaceIndexingCancellation?.Cancel();
    }

    /// <summary>Coordinates one workspace-owned indexing pass and its progress area.</summary>
    private async Task StartAssetIndexingAsync(Guid? projectId, string scopeName)
    {
        // Only one indexing pass runs at a time, and indexing also requires the AssetSearch plan
        // feature.
        if (isAssetWorkspaceIndexing || !EnsurePlanIncludes(PremiumFeature.AssetSearch))
        {
            return;
        }

        // The local reference identifies this pass. The finally block compares it with the field
        // so only the pass that still owns the field resets the shared state.
        var cancellation = new CancellationTokenSource();
        assetWorkspaceIndexingCancellation = cancellation;
        // The flag is set before the first await, so a second click during it returns early.
        isAssetWorkspaceIndexing = true;
        AssetsFilterPopup.IsOpen = false;
        SetAssetIndexingUi(true);
        // A maximum of 1 with value 0 shows an empty bar until the first progress report arrives.
        AssetsIndexProgressBar.Maximum = 1;
        AssetsIndexProgressBar.Value = 0;
        AssetsFooterStatus.Text = "Preparing to index " + scopeName + "…";

        try
        {
            IReadOnlyList<Core.Models.BlenderInstall> installs = await GetInstalledBlenderBuildsAsync();
            // Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // UpdateAssetIndexingProgress can touch controls while IndexAsync runs on the thread
            // pool.
            var progress = new Progress<ProjectAssetIndexingProgress>(UpdateAssetIndexingProgress);
            ProjectAssetIndexingResult result = await Task.Run(
                () => runtime.ProjectAssetIndexing.IndexAsync(projectDocument, installs, projectId, progress, cancellation.Token),
                cancellation.Token);
            // Reloading makes newly indexed assets searchable, but only while the Assets section
            // is still showing.
            if (currentSection == NavigationSection.Assets)
            {
                await LoadAssetsPanelAsync();
            }
            // This is written after the reload so the pass summary replaces the loading text. A
            // query started by that reload can later replace it with its own row count.
            AssetsFooterStatus.Text = BuildAssetIndexingResultText(result);
        }
        catch (OperationCanceledException)
        {
            // After cancellation the index is still reloaded, so files finished before the cancel
            // appear in results.
            if (currentSection == NavigationSection.Assets)
            {
                await LoadAssetsPanelAsync();
                AssetsFooterStatus.Text = "Indexing cancelled. Completed files remain searchable.";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            AssetsFooterStatus.Text = "Asset indexing unavailable: " + ex.Message;
        }
        finally
        {
            // The ownership check keeps this pass from clearing the flag or disposing a source
            // that a different pass has since stored.
            if (ReferenceEquals(assetWorkspaceIndexingCancellation, cancellation))
            {
                assetWorkspaceIndexingCancellation.Dispose();
                assetWorkspaceIndexingCancellation = null;
                isAssetWorkspaceIndexing = false;
                SetAssetIndexingUi(false);
            }
        }
    }

    /// <summary>Renders one progress event in the progress bar and footer.</summary>
    private void UpdateAssetIndexingProgress(ProjectAssetIndexingProgress progress)
    {
        // Math.Max keeps the maximum positive when TotalFiles is 0. For example, 3 of 10 files
        // fills the bar to 30% and reads "3/10 · name · message".
        AssetsIndexProgressBar.Maximum = Math.Max(1, progress.TotalFiles);
        AssetsIndexProgressBar.Value = progress.CompletedFiles;
        // A Started event carries only the message, while other states also name the file.
        AssetsFooterStatus.Text = progress.State == ProjectAssetIndexingFileState.Started
            ? $"{progress.CompletedFiles:N0}/{progress.TotalFiles:N0} · {progress.Message}"
            : $"{progress.CompletedFiles:N0}/{progress.TotalFiles:N0} · {progress.FileName} · {progress.Message}";
    }

    /// <summary>Switches between indexing choices and progress cancellation controls.</summary>
    private void SetAssetIndexingUi(bool active)
    {
        AssetsIndexControls.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        AssetsIndexProgressPanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        AssetsIndexCancelButton.IsEnabled = active;
        // The project button also requires a selected project, even when no pass is running.
        AssetsIndexProjectButton.IsEnabled = !active && selectedProject is not null;
        AssetsIndexAllButton.IsEnabled = !active;
    }

    /// <summary>Summarizes freshly read, already-current, and unavailable files without overstating success.</summary>
    private static string BuildAssetIndexingResultText(ProjectAssetIndexingResult result)
    {
        // An empty scope returns this message before any counts are built.
        if (result.TotalFiles == 0)
        {
            return "No registered Blender files were found in this scope.";
        }

        var parts = new List<string>();
        // Each nonzero count adds one part. For example, 1 indexed, 4 current and 2 failed reads
        // "Indexed 1 file · 4 already current · 2 failed."
        if (result.IndexedFiles > 0)
        {
            parts.Add($"Indexed {result.IndexedFiles:N0} {(result.IndexedFiles == 1 ? "file" : "files")}");
        }
        if (result.AlreadyCurrentFiles > 0)
        {
            parts.Add($"{result.AlreadyCurrentFiles:N0} already current");
        }
        if (result.MissingFiles > 0)
        {
            parts.Add($"{result.MissingFiles:N0} missing");
        }
        if (result.ScannerUnavailableFiles > 0)
        {
            parts.Add($"{result.ScannerUnavailableFiles:N0} need a compatible Blender version");
        }
        if (result.FailedFiles > 0)
        {
            parts.Add($"{result.FailedFiles:N0} failed");
        }
        // When files exist but every count is zero, the neutral message is returned instead of an
        // empty string.
        return parts.Count == 0 ? "No files needed indexing." : string.Join(" · ", parts) + ".";
    }

    /// <summary>Cancels view-owned index and query work before the main window closes.</summary>
    private void DisposeAssetsWorkspace()
    {
        // Cancelling lets any pending awaits end through their OperationCanceledException
        // handlers.
        assetIndexLoadCancellation?.Cancel();
        assetQueryCancellation?.Cancel();
        assetWorkspaceIndexingCancellation?.Cancel();
    }

    /// <summary>Clears the query without launching Blender or changing indexed data.</summary>
    private void AssetsSearchClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting the text raises TextChanged, which reruns the search when a snapshot is loaded.
        // Empty text then shows the prompt.
        AssetsSearch.Text = string.Empty;
        AssetsSearch.Focus();
    }

    /// <summary>Lets Escape clear an active query before it can close the window.</summary>
    private void AssetsSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape clears a non-empty query and is marked handled so it doesn't reach the window.
        // With empty text it passes through.
        if (e.Key == Key.Escape && AssetsSearch.Text.Length > 0)
        {
            AssetsSearch.Text = string.Empty;
            e.Handled = true;
            return;
        }

        // Enter with at least one row selects the first result and moves focus into the list.
        if (e.Key != Key.Enter || AssetsResultsList.Items.Count == 0)
        {
            return;
        }
        AssetsResultsList.SelectedIndex = 0;
        AssetsResultsList.ScrollIntoView(AssetsResultsList.SelectedItem);
        AssetsResultsList.Focus();
        e.Handled = true;
    }

    /// <summary>Opens the selected asset's registered source on Enter.</summary>
    private async void AssetsResultsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape returns focus to the search box instead of leaving the list.
        if (e.Key == Key.Escape)
        {
            AssetsSearch.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && AssetsResultsList.SelectedItem is AssetResultItem item)
        {
            // The key is marked handled before the await, so the event sees it as handled before
            // the handler yields.
            e.Handled = true;
            await RevealAssetSourceAsync(item.Asset);
        }
    }

    /// <summary>Keeps the inspector synchronized with the selected asset row.</summary>
    private void AssetsResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The as-cast yields null when the selection is cleared, so the inspector loses its
        // target.
        selectedAssetResult = AssetsResultsList.SelectedItem as AssetResultItem;
        RefreshInspectorTarget();
    }

    /// <summary>Reveals the file containing the clicked asset index entry.</summary>
    private async void AssetShowFile_Click(object sender, RoutedEventArgs e)
    {
        // The row button's DataContext is the AssetResultItem bound to that row.
        if (sender is Button button && button.DataContext is AssetResultItem item)
        {
            await RevealAssetSourceAsync(item.Asset);
        }
    }

    /// <summary>Adapts a cached asset to the existing file target reveal pipeline.</summary>
    private async Task RevealAssetSourceAsync(BlendAssetIndexEntry asset)
    {
        // The cached entry becomes a File-kind search document so the global-search reveal path
        // can locate its file without Blender.
        await RevealGlobalSearchTargetAsync(new ProjectSearchDocument
        {
            Kind = ProjectSearchDocumentKind.File,
            ProjectId = asset.ProjectId,
            ProjectName = asset.ProjectName,
            GroupId = asset.GroupId,
            FileId = asset.FileId,
            Name = asset.FileName,
            FilePath = asset.FilePath,
            GroupName = asset.GroupName
        });
    }

    /// <summary>Converts popup selections to explicit cache kinds, omitting unknown values.</summary>
    private static IReadOnlyList<BlendAssetKind> GetAssetFilterKinds(IEnumerable<string> filters)
    {
        // Unparsed names become Unknown and are dropped. Distinct removes repeated kinds.
        return filters
            .Select(filter => Enum.TryParse(filter, out BlendAssetKind kind) ? kind : BlendAssetKind.Unknown)
            .Where(kind => kind != BlendAssetKind.Unknown)
            .Distinct()
            .ToArray();
    }
}
