/*
 * Fills the Assets panel from a fixed in-memory asset list chosen by a state word, and runs the
 * global project search across all registered projects. Global search keeps its state in window
 * fields: isGlobalSearchActive, the index and its ready flag, the quick-filter flags and recent
 * flag, and suppress flags that mute handlers during bulk resets. Text edits, checkbox clicks and
 * advanced-field edits all go through QueueGlobalSearchEvaluation, which cancels the previous
 * pending run before it starts a new one. EvaluateGlobalSearchAsync then waits out an optional
 * debounce, shows a loading, error or prompt state when it cannot search, and filters on the
 * thread pool. RebuildGlobalSearchIndexAsync builds the index in the background and uses a
 * generation counter, so only the newest build is kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using BlendDock.Core.Assets;
using BlendDock.Core.Licensing;
using BlendDock.Core.Models;
using BlendDock.Core.Search;
using BlendDock.Core.Versioning;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using UserControl = System.Windows.Controls.UserControl;
using Size = System.Windows.Size;
using Regex = System.Text.RegularExpressions.Regex;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;
using BlendDock.Infrastructure;
using BlendDock.Infrastructure.Assets;
using BlendDock.Infrastructure.Runtime;

namespace BlendDock.App;

public partial class MainWindow : Window
    {
        /// <summary>
        /// Compares the state word case-insensitively. "empty" gives no assets, "stale" marks every
        /// asset stale, and "long" gives the first asset long names. "prompt", "filters" and
        /// "indexing" leave the search box empty. "selected" also builds a project document and
        /// selects the first result. Any other word shows the ten assets searched for "hat, city,
        /// hero".
        /// </summary>
        public void ShowAssetsPanelForCapture(string state)
        {
            // Every asset uses this project id and group id, and so does the project document
            // built for "selected", so the assets and the document refer to the same project and
            // group.
            var projectId = Guid.Parse("91111111-1111-1111-1111-111111111111");
            var groupId = Guid.Parse("92222222-2222-2222-2222-222222222222");
            // Each tuple pairs a file id with a file name. Entry 0 backs the first four assets,
            // entry 1 the next four, and entry 2 the last two.
            var files = new[]
            {
                (Guid.Parse("93333333-3333-3333-3333-333333333331"), "character_assets.blend"),
                (Guid.Parse("93333333-3333-3333-3333-333333333332"), "environment_library.blend"),
                (Guid.Parse("93333333-3333-3333-3333-333333333333"), "motion_collection.blend")
            };
            var stale = state.Equals("stale", StringComparison.OrdinalIgnoreCase);
            // The list holds ten assets unless the state is "empty". Only the "Gold Trim" material
            // is marked as an asset, and the stale flag applies to all of them alike.
            assetSearchIndex = state.Equals("empty", StringComparison.OrdinalIgnoreCase)
                ? []
                : [
                    CaptureAsset(BlendAssetKind.Object, "Red Hat", files[0], "Characters", projectId, groupId, stale),
                    CaptureAsset(BlendAssetKind.Mesh, "Red_Hat_Mesh", files[0], "Characters", projectId, groupId, stale),
                    CaptureAsset(BlendAssetKind.Material, "Gold Trim", files[0], "Characters", projectId, groupId, stale, marked: true),
                    CaptureAsset(BlendAssetKind.Image, "hat_fabric_basecolor", files[0], "Characters", projectId, groupId, stale),
                    CaptureAsset(BlendAssetKind.Collection, "City Props", files[1], "Environment", projectId, groupId, stale),
                    CaptureAsset(BlendAssetKind.Object, "Street Lamp", files[1], "Environment", projectId, groupId, stale),
                    CaptureAsset(BlendAssetKind.Material, "Wet Asphalt", files[1], "Environment", projectId, groupId, stale),
                    CaptureAsset(BlendAssetKind.Image, "neon_sign_emission", files[1], "Environment", projectId, groupId, stale),
                    CaptureAsset(BlendAssetKind.Action, "Hero_Run_Loop", files[2], "Animation", projectId, groupId, stale),
                    CaptureAsset(BlendAssetKind.Action, "Hero_Jump", files[2], "Animation", projectId, groupId, stale)
                ];
            if (state.Equals("long", StringComparison.OrdinalIgnoreCase) && assetSearchIndex.Count > 0)
            {
                // The with-expression copies the first entry and replaces only its name, file name
                // and project name, so its key, ids, kind and freshness stay as they were.
                var first = assetSearchIndex[0] with
                {
                    Name = "Hero Environment Architectural Collection With A Very Long Asset Name",
                    FileName = "environment_master_final_review_with_extremely_long_filename.blend",
                    ProjectName = "Solstice Cinematic Environment Production"
                };
                // Rebuilds the list with the altered entry in front and the other nine in their
                // original order.
                assetSearchIndex = [first, .. assetSearchIndex.Skip(1)];
            }
            // The counts follow the state. "empty" gives 4 registered, 0 current and 4 not
            // indexed. "stale" gives 3 registered, 0 current and 3 stale. Every other state gives
            // 3 registered and 3 current.
            assetIndexSnapshot = new ProjectAssetSearchIndexSnapshot
            {
                Assets = assetSearchIndex,
                RegisteredFileCount = state.Equals("empty", StringComparison.OrdinalIgnoreCase) ? 4 : 3,
                CurrentFileCount = stale || state.Equals("empty", StringComparison.OrdinalIgnoreCase) ? 0 : 3,
                StaleFileCount = stale ? 3 : 0,
                NotIndexedFileCount = state.Equals("empty", StringComparison.OrdinalIgnoreCase) ? 4 : 0
            };
            ShowNavigationSection(NavigationSection.Assets);
            UpdateAssetIndexSummary();
            // "long" searches "hero", so the long-named first entry can appear. The three states
            // that show an empty box get the prompt, and all other states get the comma-separated
            // query.
            var query = state.Equals("prompt", StringComparison.OrdinalIgnoreCase)
                || state.Equals("filters", StringComparison.OrdinalIgnoreCase)
                || state.Equals("indexing", StringComparison.OrdinalIgnoreCase)
                ? ""
                : state.Equals("long", StringComparison.OrdinalIgnoreCase) ? "hero" : "hat, city, hero";
            AssetsSearch.Text = query;
            if (query.Length == 0)
            {
                ShowAssetSearchPrompt();
            }
            else
            {
                // The request uses whatever asset filters are selected at this point. Results are
                // reduced to their assets before RenderAssetResults receives them along with the
                // query text.
                var request = new BlendAssetSearchQuery
                {
                    Text = query,
                    Kinds = GetAssetFilterKinds(selectedAssetFilters)
                };
                RenderAssetResults(
                    BlendAssetSearchEvaluator.Search(assetSearchIndex, request)
                        .Select(result => result.Asset)
                        .ToArray(),
                    query);
            }
            if (state.Equals("filters", StringComparison.OrdinalIgnoreCase))
            {
                // Selects the Action and Armature options by key and then opens the popup. This
                // happens after the results above have already been rendered.
                foreach (var option in AssetFilterOptions.Where(option =>
                             option.Key is nameof(BlendAssetKind.Action) or nameof(BlendAssetKind.Armature)))
                {
                    AssetsFilterList.SelectedItems.Add(option);
                }
                AssetsFilterPopup.IsOpen = true;
            }
            if (state.Equals("indexing", StringComparison.OrdinalIgnoreCase))
            {
                // Switches the indexing UI on and sets the progress bar to 3 of 8, matching the
                // "3/8" footer text.
                SetAssetIndexingUi(true);
                AssetsIndexProgressBar.Maximum = 8;
                AssetsIndexProgressBar.Value = 3;
                AssetsFooterStatus.Text = "3/8 · Indexing city_assets.blend";
            }
            // Only "selected" continues, and only while the asset list is non-empty.
            if (!state.Equals("selected", StringComparison.OrdinalIgnoreCase) || assetSearchIndex.Count == 0)
            {
                return;
            }

            // Replaces the whole project document with one project that has one file group. All
            // three files are assigned to that group, each with resolved created version 4.5.3 and
            // a path built the same way as in CaptureAsset.
            projectDocument = new ProjectRegistryDocument
            {
                Projects =
                [
                    new ProjectGroup
                    {
                        Id = projectId,
                        Name = "Solstice Cinematic",
                        FileGroups = [new ProjectFileGroup { Id = groupId, Name = "Characters" }],
                        Files = files.Select(file => new ProjectFileEntry
                        {
                            Id = file.Item1,
                            FilePath = $@"D:\Projects\Solstice\{file.Item2}",
                            ManualGroupId = groupId,
                            ResolvedCreatedVersion = new BlenderVersion(4, 5, 3)
                        }).ToList()
                    }
                ]
            };
            // Runs last, once projectDocument already holds the files the assets point at.
            AssetsResultsList.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds one index entry. AssetKey joins kind, name and "local" with '|', so Material
        /// "Gold Trim" gives "Material|Gold Trim|local". DataType is the kind's enum name, and
        /// freshness is Stale only when stale is true.
        /// </summary>
        private static BlendAssetIndexEntry CaptureAsset(
            BlendAssetKind kind,
            string name,
            (Guid Id, string Name) file,
            string groupName,
            Guid projectId,
            Guid groupId,
            bool stale,
            bool marked = false) =>
            new()
            {
                AssetKey = $"{kind}|{name}|local",
                ProjectId = projectId,
                FileId = file.Id,
                GroupId = groupId,
                ProjectName = "Solstice Cinematic",
                GroupName = groupName,
                FileName = file.Name,
                FilePath = $@"D:\Projects\Solstice\{file.Name}",
                Kind = kind,
                Name = name,
                DataType = kind.ToString(),
                IsAssetMarked = marked,
                IndexFreshness = stale ? BlendAssetIndexFreshness.Stale : BlendAssetIndexFreshness.Current
            };

        /// <summary>
        /// Works as a toggle on isGlobalSearchActive. The exit path passes navigateToSelection:
        /// false, the same as the close button below.
        /// </summary>
        private async void GlobalSearchToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (isGlobalSearchActive)
            {
                // Exit is always allowed; entry requires the GlobalSearch plan feature, and
                // nothing happens here when it is missing.
                await ExitGlobalSearchAsync(navigateToSelection: false);
            }
            else if (EnsurePlanIncludes(PremiumFeature.GlobalSearch))
            {
                await EnterGlobalSearchAsync();
            }
        }

        private async void GlobalSearchCloseButton_Click(object sender, RoutedEventArgs e) =>
            await ExitGlobalSearchAsync(navigateToSelection: false);

        private void CloseGlobalSearchFilters_Click(object sender, RoutedEventArgs e) =>
            CloseGlobalSearchFilters(restoreFocus: true);

        /// <summary>
        /// Collapses the filter menu. Focus returns to the filter button only when restoreFocus is
        /// set and the button is visible, because WPF will not focus an element that is not
        /// visible.
        /// </summary>
        private void CloseGlobalSearchFilters(bool restoreFocus = true)
        {
            GlobalSearchFilterMenu.Visibility = Visibility.Collapsed;
            if (restoreFocus && GlobalSearchFilterButton.IsVisible)
            {
                GlobalSearchFilterButton.Focus();
            }
        }

        /// <summary>
        /// Opens the filter menu, or closes it when it is already open. Focus goes to the first
        /// control of whichever filter page the menu shows.
        /// </summary>
        private void GlobalSearchFilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (GlobalSearchFilterMenu.Visibility == Visibility.Visible)
            {
                CloseGlobalSearchFilters(restoreFocus: true);
                return;
            }
            // Collapses the other three menus so only the filter menu is open.
            ProjectAddMenu.Visibility = Visibility.Collapsed;
            MainAddMenu.Visibility = Visibility.Collapsed;
            ActionMenu.Visibility = Visibility.Collapsed;
            // Refreshes the filter controls before the menu becomes visible, so it opens showing
            // the current filter state.
            UpdateGlobalSearchFilterUi();
            GlobalSearchFilterMenu.Visibility = Visibility.Visible;
            // Queued at Input priority so focus is set after the menu has become visible.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                (GlobalAdvancedFiltersPanel.Visibility == Visibility.Visible
                    ? (Control)GlobalFilterBlenderVersion
                    : GlobalFilterFavorites).Focus());
        }

        /// <summary>
        /// Switches the filter menu between the state checkboxes and the advanced fields. Hiding
        /// the advanced fields is refused while one of them holds invalid text, so its error stays
        /// in sight.
        /// </summary>
        private void SetGlobalAdvancedFiltersExpanded(bool expanded, bool animate = true)
        {
            if (!expanded && GlobalAdvancedFilterError.Visibility == Visibility.Visible)
            {
                return;
            }
            GlobalPrimaryFiltersPanel.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
            GlobalAdvancedFiltersPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            var shown = expanded ? GlobalAdvancedFiltersPanel : GlobalPrimaryFiltersPanel;
            if (animate && MotionPreferences.ClientAreaAnimation)
            {
                // The page fades in from transparent and rests opaque when the fade ends.
                shown.Opacity = 0;
                AnimateElementDoubleTo(shown, OpacityProperty, 1, TimeSpan.FromMilliseconds(160),
                    new CubicEase { EasingMode = EasingMode.EaseOut });
            }
            // The button that was clicked is on the page just hidden, so focus moves to the page
            // shown.
            if (GlobalSearchFilterMenu.IsVisible)
            {
                (expanded ? (Control)GlobalFilterBlenderVersion : GlobalAdvancedFiltersToggle).Focus();
            }
        }

        /// <summary>
        /// Each state checkbox carries its filter in Tag. "RecentlyOpened" sets a separate bool.
        /// Any other tag that parses as a ProjectSearchQuickFilter member sets or clears only that
        /// member's bits, leaving the other flags alone. A tag that matches neither changes no
        /// state but still refreshes the UI. Checkbox changes re-run the search immediately,
        /// without the debounce.
        /// </summary>
        private void GlobalSearchFilter_Changed(object sender, RoutedEventArgs e)
        {
            // The suppress flag is raised by ClearGlobalSearchFilters_Click, so resetting ten
            // boxes does not trigger ten updates and evaluations. Senders that are not checkboxes
            // with a string Tag are ignored.
            if (suppressGlobalSearchFilterChanged ||
                sender is not CheckBox { Tag: string token } checkBox)
            {
                return;
            }

            if (token == "RecentlyOpened")
            {
                globalSearchRecentFilter = checkBox.IsChecked == true;
            }
            else if (Enum.TryParse<ProjectSearchQuickFilter>(token, out var quickFilter))
            {
                if (checkBox.IsChecked == true)
                {
                    globalSearchQuickFilters |= quickFilter;
                }
                else
                {
                    globalSearchQuickFilters &= ~quickFilter;
                }
            }
            UpdateGlobalSearchFilterUi();
            if (isGlobalSearchActive)
            {
                QueueGlobalSearchEvaluation(debounce: false);
            }
        }

        private void GlobalAdvancedFiltersToggle_Click(object sender, RoutedEventArgs e) =>
            SetGlobalAdvancedFiltersExpanded(true);

        private void GlobalPrimaryFiltersButton_Click(object sender, RoutedEventArgs e) =>
            SetGlobalAdvancedFiltersExpanded(false);

        /// <summary>
        /// Advanced fields can raise change events while the window is still being built, before
        /// IsInitialized is true, so those events are ignored. Edits are debounced like typing in
        /// the search box.
        /// </summary>
        private void GlobalSearchAdvancedFilter_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsInitialized || suppressGlobalSearchAdvancedFilterChanged)
            {
                return;
            }
            UpdateGlobalSearchFilterUi();
            if (isGlobalSearchActive)
            {
                QueueGlobalSearchEvaluation(debounce: true);
            }
        }

        private void ClearGlobalSearchFilters_Click(object sender, RoutedEventArgs e)
        {
            // Both suppress flags stay raised while every control is reset, so none of the change
            // handlers above runs for these programmatic changes.
            suppressGlobalSearchFilterChanged = true;
            suppressGlobalSearchAdvancedFilterChanged = true;
            foreach (var checkBox in GlobalSearchFilterCheckBoxes())
            {
                checkBox.IsChecked = false;
            }
            GlobalFilterBlenderVersion.Text = "";
            // Index 0 maps to Exact; only index 1 maps to Family.
            GlobalFilterVersionMatch.SelectedIndex = 0;
            GlobalFilterRenderEngine.Text = "";
            GlobalFilterFramesPerSecond.Text = "";
            GlobalFilterResolutionWidth.Text = "";
            GlobalFilterResolutionHeight.Text = "";
            // The flags are lowered before the backing fields are reset. The fields are then set
            // directly, because the muted checkbox handler did not clear them.
            suppressGlobalSearchAdvancedFilterChanged = false;
            suppressGlobalSearchFilterChanged = false;
            globalSearchQuickFilters = ProjectSearchQuickFilter.None;
            globalSearchRecentFilter = false;
            UpdateGlobalSearchFilterUi();
            // Queued even when search is inactive. EvaluateGlobalSearchAsync returns early in that
            // case, so nothing is shown.
            QueueGlobalSearchEvaluation(debounce: false);
            // Focus goes to the first control of whichever filter page is showing, matching
            // GlobalSearchFilterButton_Click.
            if (GlobalAdvancedFiltersPanel.Visibility == Visibility.Visible)
            {
                GlobalFilterBlenderVersion.Focus();
            }
            else
            {
                GlobalFilterFavorites.Focus();
            }
        }

        /// <summary>
        /// Yields the ten state checkboxes in a fixed order. ClearGlobalSearchFilters_Click uses
        /// this to uncheck all of them.
        /// </summary>
        private IEnumerable<CheckBox> GlobalSearchFilterCheckBoxes()
        {
            yield return GlobalFilterFavorites;
            yield return GlobalFilterRecent;
            yield return GlobalFilterReady;
            yield return GlobalFilterOpen;
            yield return GlobalFilterMissingFile;
            yield return GlobalFilterMissingVersion;
            yield return GlobalFilterWarnings;
            yield return GlobalFilterMissingExternal;
            yield return GlobalFilterOutdated;
            yield return GlobalFilterTimeline;
        }

        private async Task RebuildGlobalSearchIndexAsync()
        {
            // Cancels and disposes any build still running before starting a new one. The
            // generation number taken here identifies this build when it finishes.
            globalSearchIndexCancellation?.Cancel();
            globalSearchIndexCancellation?.Dispose();
            var cancellation = globalSearchIndexCancellation = new CancellationTokenSource();
            var generation = ++globalSearchGeneration;
            try
            {
                // Reuses the cached Blender installs when present and otherwise awaits a fresh
                // lookup. The lookup result is not stored here.
                var blenderInstalls = installedBlenderBuilds ?? await GetInstalledBlenderBuildsAsync();
                // Collects paths of files whose launch state is Open. Files with no entry in
                // projectLaunchStates get the enum's default and are counted as open only if that
                // default is Open.
                var openFilePaths = projectDocument.Projects
                    .SelectMany(project => project.Files)
                    .Where(file => projectLaunchStates.GetValueOrDefault(file.Id) == ProjectLaunchState.Open)
                    .Select(file => file.FilePath)
                    .ToArray();
                var index = await runtime.ProjectSearchIndex.BuildAsync(
                    projectDocument,
                    blenderInstalls,
                    openFilePaths,
                    cancellation.Token);
                // Drops the result if search was closed, a newer build started, or this build was
                // cancelled. For example, if build 4 finishes after build 5 has started, 4 != 5
                // and build 4's index is discarded.
                if (!isGlobalSearchActive || generation != globalSearchGeneration || cancellation.IsCancellationRequested)
                {
                    return;
                }
                globalSearchIndex = index;
                globalSearchIndexReady = true;
                // Once the index is ready, the current text and filters are evaluated without
                // waiting for the debounce.
                QueueGlobalSearchEvaluation(debounce: false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // The error branch does not check cancellation. It still ignores failures from
                // builds that are no longer the newest, or that finish after search was closed.
                // Exception types other than these three propagate.
                if (!isGlobalSearchActive || generation != globalSearchGeneration)
                {
                    return;
                }
                globalSearchIndexReady = false;
                SetGlobalSearchState(
                    GlobalSearchDisplayState.Error,
                    "Search unavailable",
                    exception.Message);
            }
        }

        /// <summary>
        /// Ignores text changes while search is inactive or while the text is being set in code.
        /// The current selection is cleared and the inspector refreshed before the debounced
        /// search, so nothing stays selected from a result list that is about to change.
        /// </summary>
        private void GlobalSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!isGlobalSearchActive || suppressGlobalSearchTextChanged)
            {
                return;
            }
            GlobalSearchPlaceholder.Visibility = GlobalSearch.Text.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
            selectedGlobalSearchResult = null;
            GlobalSearchResultsList.SelectedItem = null;
            RefreshInspectorTarget();
            QueueGlobalSearchEvaluation(debounce: true);
        }

        /// <summary>
        /// Each call cancels the previous evaluation, so only the newest one can finish. The task
        /// is discarded because EvaluateGlobalSearchAsync catches its own cancellation.
        /// </summary>
        private void QueueGlobalSearchEvaluation(bool debounce)
        {
            globalSearchQueryCancellation?.Cancel();
            globalSearchQueryCancellation?.Dispose();
            var cancellation = globalSearchQueryCancellation = new CancellationTokenSource();
            _ = EvaluateGlobalSearchAsync(debounce, cancellation.Token);
        }

        private async Task EvaluateGlobalSearchAsync(bool debounce, CancellationToken cancellationToken)
        {
            try
            {
                if (debounce)
                {
                    // Each keystroke within 160 ms cancels this delay through
                    // QueueGlobalSearchEvaluation, so a burst of typing produces one search after
                    // the last key.
                    await Task.Delay(160, cancellationToken);
                }
                if (!isGlobalSearchActive)
                {
                    return;
                }

                var text = GlobalSearch.Text.Trim();
                // Until RebuildGlobalSearchIndexAsync marks the index ready, only the loading
                // state is shown. That method queues a new evaluation once the index is ready.
                if (!globalSearchIndexReady)
                {
                    SetGlobalSearchState(
                        GlobalSearchDisplayState.Loading,
                        "Indexing projects",
                        "Reading registered metadata and existing analysis cache.");
                    return;
                }

                // Invalid advanced fields clear the results and show the message both under the
                // fields and as the search state. The error label then blocks collapsing the
                // advanced page.
                if (!TryCreateGlobalSearchQuery(text, out var query, out var validationError))
                {
                    GlobalSearchResults.Clear();
                    SetGlobalAdvancedFilterError(validationError);
                    SetGlobalSearchState(
                        GlobalSearchDisplayState.Error,
                        "Check advanced filter",
                        validationError);
                    return;
                }
                SetGlobalAdvancedFilterError("");
                // A query with no text and no filters shows the prompt instead of listing every
                // project.
                if (!query.HasCriteria)
                {
                    GlobalSearchResults.Clear();
                    SetGlobalSearchState(
                        GlobalSearchDisplayState.Prompt,
                        "Search every project",
                        "Type a file, group, project, remark, Blender version, status, or cached production term.");
                    return;
                }

                // Filtering runs on the thread pool with the same token, so a newer evaluation can
                // stop it.
                var documents = await Task.Run(
                    () => ProjectSearchEvaluator.Filter(globalSearchIndex, query, cancellationToken),
                    cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // The trimmed text is compared again because the box can change during filtering.
                // Text set while suppressGlobalSearchTextChanged is raised queues no new
                // evaluation and so cancels nothing; this check catches it.
                if (!isGlobalSearchActive || text != GlobalSearch.Text.Trim())
                {
                    return;
                }
                ShowGlobalSearchResults(documents);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        }

        /// <summary>
        /// Throws InvalidOperationException carrying the same message that
        /// TryCreateGlobalSearchQuery would report.
        /// </summary>
        private ProjectSearchQuery CreateGlobalSearchQuery(string text)
        {
            if (TryCreateGlobalSearchQuery(text, out var query, out var error))
            {
                return query;
            }
            throw new InvalidOperationException(error);
        }

        /// <summary>
        /// Checks the version, then FPS, then resolution, and returns on the first failure. On
        /// failure, query is an empty new instance. An empty field means no filter for that value.
        /// The recent filter becomes 30 days before the current UTC time, taken each time a query
        /// is built, and RenderEngine may be empty.
        /// </summary>
        private bool TryCreateGlobalSearchQuery(
            string text,
            out ProjectSearchQuery query,
            out string validationError)
        {
            query = new ProjectSearchQuery();
            validationError = "";
            var versionText = GlobalFilterBlenderVersion.Text.Trim();
            BlenderVersion? blenderVersion = null;
            if (versionText.Length > 0)
            {
                if (!TryParseVersionFilter(versionText, out var parsedVersion))
                {
                    validationError = "Use a Blender version like 4.5 or 4.5.3.";
                    return false;
                }
                blenderVersion = parsedVersion;
            }

            var frameRateText = GlobalFilterFramesPerSecond.Text.Trim();
            double? frameRate = null;
            if (frameRateText.Length > 0)
            {
                // Invariant culture with Float style accepts "23.976" and "2.4e1" but rejects
                // "23,976". "NaN" and "Infinity" parse successfully, so they are rejected
                // explicitly, and so are 0 and negative values.
                if (!double.TryParse(
                        frameRateText,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var parsedFrameRate) ||
                    double.IsNaN(parsedFrameRate) ||
                    double.IsInfinity(parsedFrameRate) ||
                    parsedFrameRate <= 0)
                {
                    validationError = "FPS must be a positive number, for example 24.";
                    return false;
                }
                frameRate = parsedFrameRate;
            }

            // Width is checked before height, and a bad width skips parsing the height. Both
            // failures give the same message.
            if (!TryParsePositiveIntegerFilter(GlobalFilterResolutionWidth.Text, out var resolutionWidth) ||
                !TryParsePositiveIntegerFilter(GlobalFilterResolutionHeight.Text, out var resolutionHeight))
            {
                validationError = "Resolution must use positive whole pixels.";
                return false;
            }

            query = new ProjectSearchQuery
            {
                ProjectId = globalSearchProjectScopeId,
                GroupId = globalSearchGroupScopeId,
                Text = text,
                QuickFilters = globalSearchQuickFilters,
                OpenedSinceUtc = globalSearchRecentFilter
                    ? DateTimeOffset.UtcNow.AddDays(-30)
                    : null,
                BlenderVersion = blenderVersion,
                VersionMatch = GlobalFilterVersionMatch.SelectedIndex == 1
                    ? ProjectSearchVersionMatch.Family
                    : ProjectSearchVersionMatch.Exact,
                RenderEngine = GlobalFilterRenderEngine.Text.Trim(),
                FramesPerSecond = frameRate,
                ResolutionWidth = resolutionWidth,
                ResolutionHeight = resolutionHeight
            };
            return true;
        }

        /// <summary>
        /// Accepts text only when it matches the parsed version's own string form. The one
        /// exception is a version with patch 0 and no qualifier, which may also be written as its
        /// Family. Anything else that BlenderVersion.TryParse accepts is rejected.
        /// </summary>
        private static bool TryParseVersionFilter(string value, out BlenderVersion version)
        {
            version = default;
            var text = value.Trim();
            if (!BlenderVersion.TryParse(text, out version))
            {
                return false;
            }
            return text.Equals(version.ToString(), StringComparison.OrdinalIgnoreCase)
                || (version.Patch == 0
                    && version.Qualifier.Length == 0
                    && text.Equals(version.Family, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Blank text succeeds with a null result, meaning no filter. NumberStyles.None rejects
        /// signs and group separators, so "+1920", "1,920" and "-5" fail. "0" fails the positive
        /// check, and values above int.MaxValue fail to parse.
        /// </summary>
        private static bool TryParsePositiveIntegerFilter(string value, out int? result)
        {
            result = null;
            var text = value.Trim();
            if (text.Length == 0)
            {
                return true;
            }
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ||
                parsed <= 0)
            {
                return false;
            }
            result = parsed;
            return true;
        }

        /// <summary>
        /// The message is also set as the automation name so assistive tools can read it. Its
        /// visibility is what SetGlobalAdvancedFiltersExpanded checks before it will hide the
        /// advanced page.
        /// </summary>
        private void SetGlobalAdvancedFilterError(string error)
        {
            GlobalAdvancedFilterError.Text = error;
            GlobalAdvancedFilterError.Visibility = error.Length == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            AutomationProperties.SetName(GlobalAdvancedFilterError, error);
        }

        /// <summary>
        /// True when any quick-filter flag is set, the recent filter is on, or
        /// GlobalSearchAdvancedFilterCount reports at least one advanced field.
        /// </summary>
        private bool HasActiveGlobalSearchFilters =>
            globalSearchQuickFilters != ProjectSearchQuickFilter.None ||
            globalSearchRecentFilter ||
            GlobalSearchAdvancedFilterCount() > 0;
    }
