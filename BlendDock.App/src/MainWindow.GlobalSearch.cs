/*
 * Runs the main window's search across every registered project. Entering the mode swaps the
 * project content for a search panel, shows a loading state and awaits an index rebuild. One state
 * setter shows results or the empty, loading and error states. Quick filters are a flag set and
 * advanced filters come from text boxes, and both feed the filter badge, tooltip and summary. The
 * result selection drives the inspector, and Enter on a selected result exits the mode and reveals
 * that item in its project. Exiting cancels pending work and clears the query, scope and index.
 * Capture entry points fill the same UI from preview or fixed data, with suppress flags raised
 * while values are set in code.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Threading.Tasks;
using System.Windows.Threading;
using BlendDock.Core.Models;
using BlendDock.Core.Search;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure;

namespace BlendDock.App;

public partial class MainWindow
{
    /// <summary>
    /// Limits the search to one project, or to one group in it, and makes Warnings the only quick
    /// filter. It then enters the search mode, or re-runs the query if the mode is already on. The
    /// scope fields are set before entering because EnterGlobalSearchAsync keeps a scope that is
    /// already set.
    /// </summary>
    private async Task ShowProjectIssuesAsync(Guid projectId, Guid? groupId = null)
    {
        globalSearchProjectScopeId = projectId;
        globalSearchGroupScopeId = groupId;
        // The suppress flag keeps the checkbox handler from reacting while the box is set in code.
        // The quick filter is then assigned directly, so Warnings becomes the only quick filter,
        // and the other quick-filter boxes are cleared to match.
        suppressGlobalSearchFilterChanged = true;
        // The Recent box is skipped because its state lives in the separate
        // globalSearchRecentFilter flag, which this method leaves as it is.
        foreach (var filter in GlobalSearchFilterCheckBoxes().Where(filter => filter != GlobalFilterRecent))
        {
            filter.IsChecked = filter == GlobalFilterWarnings;
        }
        suppressGlobalSearchFilterChanged = false;
        globalSearchQuickFilters = ProjectSearchQuickFilter.HealthWarnings;
        // Entering awaits the whole index rebuild, so the filter UI update and the status message
        // below appear only after indexing ends. When the mode is already active, only a debounced
        // re-evaluation with the new scope and filter is queued.
        if (!isGlobalSearchActive)
        {
            await EnterGlobalSearchAsync();
        }
        else
        {
            QueueGlobalSearchEvaluation(debounce: true);
        }
        UpdateGlobalSearchFilterUi();
        SetMainToolbarStatus(
            groupId is null ? "Showing project issues" : "Showing group issues");
    }

    /// <summary>
    /// The badge count is the number of set quick-filter bits, plus one for Recent, plus the
    /// advanced count. For example, Ready | HealthWarnings with Recent on and a Blender version
    /// typed gives 2 + 1 + 1 = 4. The summary then reads "Selected project · 4 filters active"
    /// under a project scope. The summary wording depends only on the project scope, not on the
    /// group scope.
    /// </summary>
    private void UpdateGlobalSearchFilterUi()
    {
        var activeCount = BitOperations.PopCount((uint)globalSearchQuickFilters) +
            (globalSearchRecentFilter ? 1 : 0) +
            GlobalSearchAdvancedFilterCount();
        GlobalSearchFilterButton.Tag = activeCount > 0 ? "Active" : "Inactive";
        GlobalSearchFilterCount.Text = activeCount.ToString();
        GlobalSearchFilterCountBadge.Visibility = activeCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        GlobalSearchSummary.Text = activeCount > 0
            ? $"{(globalSearchProjectScopeId is null ? "Every registered project" : "Selected project")} · {activeCount} {(activeCount == 1 ? "filter" : "filters")} active"
            : globalSearchProjectScopeId is null
                ? "Files and groups from every registered project"
                : "Issues in the selected project";
        // Tooltip names come from the checked boxes, using the TextBlock text when the content is
        // one and the content's string otherwise. The advanced names are appended, and blank
        // entries are dropped.
        var activeFilters = GlobalSearchFilterCheckBoxes()
            .Where(filter => filter.IsChecked == true)
            .Select(filter => filter.Content is TextBlock label ? label.Text : filter.Content?.ToString())
            .Concat(GlobalSearchAdvancedFilterNames())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToArray();
        GlobalSearchFilterButton.ToolTip = activeCount == 0
            ? "Smart filters"
            : $"Smart filters: {string.Join(", ", activeFilters)}";
        ProjectSearchQuery? query;
        string? advancedFilterError;
        // The query is built only to get the advanced-filter error text. The query itself is
        // discarded here.
        TryCreateGlobalSearchQuery(GlobalSearch.Text.Trim(), out query, out advancedFilterError);
        SetGlobalAdvancedFilterError(advancedFilterError);
    }

    /// <summary>
    /// Version, render engine and frame rate each count once when their trimmed text is not empty.
    /// Width and height together count as a single filter. For example, "2560" with an empty height
    /// gives 1, and both filled still gives 1. Text that is only whitespace counts as empty.
    /// </summary>
    private int GlobalSearchAdvancedFilterCount()
    {
        var count = (GlobalFilterBlenderVersion.Text.Trim().Length > 0 ? 1 : 0) +
            (GlobalFilterRenderEngine.Text.Trim().Length > 0 ? 1 : 0) +
            (GlobalFilterFramesPerSecond.Text.Trim().Length > 0 ? 1 : 0);
        return count + ((GlobalFilterResolutionWidth.Text.Trim().Length > 0 ||
            GlobalFilterResolutionHeight.Text.Trim().Length > 0)
            ? 1
            : 0);
    }

    /// <summary>
    /// Yields one name for each filter that GlobalSearchAdvancedFilterCount counts, in the same
    /// order, so the tooltip and the badge agree. For example, version "5.0" with match index 1
    /// gives "Blender 5.0 (family)", and any other index gives "exact". A missing resolution side
    /// shows as "any", as in "2560 x any".
    /// </summary>
    private IEnumerable<string> GlobalSearchAdvancedFilterNames()
    {
        var version = GlobalFilterBlenderVersion.Text.Trim();
        if (version.Length > 0)
        {
            yield return $"Blender {version} ({(GlobalFilterVersionMatch.SelectedIndex == 1 ? "family" : "exact")})";
        }
        var engine = GlobalFilterRenderEngine.Text.Trim();
        if (engine.Length > 0) yield return engine;
        var frameRate = GlobalFilterFramesPerSecond.Text.Trim();
        if (frameRate.Length > 0) yield return frameRate + " FPS";
        var width = GlobalFilterResolutionWidth.Text.Trim();
        var height = GlobalFilterResolutionHeight.Text.Trim();
        if (width.Length > 0 || height.Length > 0)
        {
            yield return (width.Length > 0 ? width : "any") + " x " + (height.Length > 0 ? height : "any");
        }
    }

    private void ShowGlobalSearchResults(IReadOnlyList<ProjectSearchDocument> matches)
    {
        // The selection is dropped before the list is refilled, so no result from the old list
        // stays selected for the inspector.
        selectedGlobalSearchResult = null;
        GlobalSearchResultsList.SelectedItem = null;
        Replace(GlobalSearchResults,
            matches.Select(document => new GlobalSearchResultItem(document)));
        // An empty result set gets a hint that depends on whether filters are active. Otherwise
        // the count becomes the live text: 1 gives "1 result" and 18 gives "18 results".
        if (matches.Count == 0)
        {
            SetGlobalSearchState(GlobalSearchDisplayState.Empty, "No matches",
                HasActiveGlobalSearchFilters
                    ? "Clear a filter or broaden the search terms."
                    : "Try a different name, project, group, path, remark, version, or cached production term.");
            return;
        }
        var resultText = $"{matches.Count} {(matches.Count == 1 ? "result" : "results")}";
        SetGlobalSearchState(GlobalSearchDisplayState.Results, string.Empty,
            string.Empty, resultText);
    }

    /// <summary>
    /// Only the Results state shows the header, list and fade, and every other state shows the
    /// message panel instead. The busy indicator shows only while Loading. The count text is taken
    /// from liveText only in Results and is "0 results" otherwise. The live region announces
    /// liveText when it is given and the title otherwise, so a results view announces its count
    /// while the other states announce their title.
    /// </summary>
    private void SetGlobalSearchState(GlobalSearchDisplayState state, string title,
        string description, string? liveText = null)
    {
        var showingResults = state == GlobalSearchDisplayState.Results;
        GlobalSearchHeader.Visibility = showingResults
            ? Visibility.Visible : Visibility.Collapsed;
        GlobalSearchResultsList.Visibility = showingResults
            ? Visibility.Visible : Visibility.Collapsed;
        GlobalSearchBottomFade.Visibility = showingResults
            ? Visibility.Visible : Visibility.Collapsed;
        GlobalSearchStatePanel.Visibility = showingResults
            ? Visibility.Collapsed : Visibility.Visible;
        GlobalSearchBusyIndicator.Visibility =
            state == GlobalSearchDisplayState.Loading
                ? Visibility.Visible : Visibility.Collapsed;
        GlobalSearchStateTitle.Text = title;
        GlobalSearchStateDescription.Text = description;
        GlobalSearchResultCount.Text = state == GlobalSearchDisplayState.Results
            ? liveText ?? string.Empty
            : "0 results";
        SetLiveRegionText(GlobalSearchLiveStatus, liveText ?? title);
    }

    private void GlobalSearchResultsList_SelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // An item that is not a GlobalSearchResultItem, or no item at all, leaves the selection
        // null before the inspector refresh.
        selectedGlobalSearchResult = GlobalSearchResultsList.SelectedItem
            as GlobalSearchResultItem;
        RefreshInspectorTarget();
    }

    private async void GlobalSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled must be set before the first await, because the routed event finishes when this
        // async void handler yields and a later assignment would have no effect.
        if (e.Key == Key.Enter && selectedGlobalSearchResult is not null)
        {
            e.Handled = true;
            await ExitGlobalSearchAsync(navigateToSelection: true);
            return;
        }
        // Keys other than Down, or Down on an empty list, are left for the search box.
        if (e.Key != Key.Down || GlobalSearchResults.Count == 0) return;

        // With no selection, SelectedIndex is -1 and Math.Max turns it into 0, so the first result
        // gets selected. An existing selection is kept.
        GlobalSearchResultsList.SelectedIndex = Math.Max(0,
            GlobalSearchResultsList.SelectedIndex);
        GlobalSearchResultsList.ScrollIntoView(GlobalSearchResultsList.SelectedItem);
        GlobalSearchResultsList.Focus();
        // The container can be missing if the list has not generated it yet. In that case focus
        // stays on the list itself.
        if (GlobalSearchResultsList.ItemContainerGenerator.ContainerFromIndex(
            GlobalSearchResultsList.SelectedIndex) is ListBoxItem container)
        {
            container.Focus();
        }
        e.Handled = true;
    }

    private async void GlobalSearchResultsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Lets other keys, or Enter with nothing selected, through to the list's normal handling.
        if (e.Key != Key.Enter || selectedGlobalSearchResult is null) return;
        e.Handled = true;
        await ExitGlobalSearchAsync(navigateToSelection: true);
    }

    /// <summary>
    /// Shows the search over every registered project and builds its index through
    /// ProjectSearchIndex. A project or group scope set before the call is kept; Exit clears it.
    /// </summary>
    private async Task EnterGlobalSearchAsync()
    {
        // The guard stops a second call from starting another rebuild while the mode is already
        // on.
        if (isGlobalSearchActive) return;
        // Search lives in the Projects panel, so another section is left first.
        if (currentSection != NavigationSection.Projects)
        {
            ShowNavigationSection(NavigationSection.Projects);
        }
        isGlobalSearchActive = true;
        // The index is marked not ready and the old results are cleared, so nothing from an
        // earlier session is shown during the rebuild.
        globalSearchIndexReady = false;
        selectedGlobalSearchResult = null;
        GlobalSearchResults.Clear();
        SetGlobalSearchUi(active: true);
        SetGlobalSearchState(GlobalSearchDisplayState.Loading, "Indexing projects",
            "Reading registered metadata and existing analysis cache.");
        RefreshInspectorTarget();
        GlobalSearch.Focus();
        // The rebuild queues the first evaluation once the index is ready, so text typed while it
        // runs is searched then.
        await RebuildGlobalSearchIndexAsync();
    }

    private async Task ExitGlobalSearchAsync(bool navigateToSelection)
    {
        if (!isGlobalSearchActive) return;
        // The target has to be read here because the selection is cleared further down.
        var target = navigateToSelection
            ? selectedGlobalSearchResult?.Document
            : null;
        isGlobalSearchActive = false;
        // Cancels both the index build and the query, and advances the generation counter, before
        // any state they could write is reset.
        CancelGlobalSearchWork();
        // The suppress flag keeps clearing the text from being handled as a new query.
        suppressGlobalSearchTextChanged = true;
        GlobalSearch.Text = string.Empty;
        suppressGlobalSearchTextChanged = false;
        // The index, scope and selection are all reset, so the next entry starts from an empty,
        // unscoped state.
        globalSearchIndex = [];
        globalSearchIndexReady = false;
        globalSearchProjectScopeId = null;
        globalSearchGroupScopeId = null;
        selectedGlobalSearchResult = null;
        GlobalSearchResults.Clear();
        CloseGlobalSearchFilters(restoreFocus: false);
        SetGlobalSearchUi(active: false);
        // When navigating, the reveal does its own filtering, inspector refresh and focus. If
        // Enter was pressed with no selection, target is null and the plain exit below runs.
        if (target is not null)
        {
            await RevealGlobalSearchTargetAsync(target);
            return;
        }
        ApplyFileFilter();
        RefreshInspectorTarget();
        GlobalSearchToggleButton.Focus();
    }

    /// <summary>
    /// Switches the toolbar and panels between the project view and the search view. Refresh and
    /// Add are enabled from selectedProject in both modes, and the create-file panel is closed
    /// either way.
    /// </summary>
    private void SetGlobalSearchUi(bool active)
    {
        GlobalSearchToggleButton.Tag = active ? "Active" : "Inactive";
        GlobalSearchToggleButton.ToolTip = active
            ? "Return to current project search"
            : "Search all projects";
        FileSearch.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        if (active)
        {
            FileSearchPlaceholder.Visibility = Visibility.Collapsed;
            FileSearchClearButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            // ClearValue removes the local Collapsed value instead of forcing Visible, so whatever
            // style or binding controls these elements takes effect again.
            FileSearchPlaceholder.ClearValue(VisibilityProperty);
            FileSearchClearButton.ClearValue(VisibilityProperty);
        }
        GlobalSearch.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        // The placeholder shows only while the mode is on and the search text is empty.
        GlobalSearchPlaceholder.Visibility = active && GlobalSearch.Text.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        GlobalSearchCloseButton.Visibility = active
            ? Visibility.Visible : Visibility.Collapsed;
        MainRefreshButton.Visibility = active
            ? Visibility.Collapsed : Visibility.Visible;
        MainAddButton.Visibility = active
            ? Visibility.Collapsed : Visibility.Visible;
        GlobalSearchFilterButton.Visibility = active
            ? Visibility.Visible : Visibility.Collapsed;
        if (active)
        {
            UpdateGlobalSearchFilterUi();
        }
        else
        {
            CloseGlobalSearchFilters(restoreFocus: false);
        }
        ProjectContentPanel.Visibility = active
            ? Visibility.Collapsed : Visibility.Visible;
        GlobalSearchPanel.Visibility = active
            ? Visibility.Visible : Visibility.Collapsed;
        CreateFilePanel.Visibility = Visibility.Collapsed;
        MainRefreshButton.IsEnabled = selectedProject is not null;
        MainAddButton.IsEnabled = selectedProject is not null;
    }

    private async Task RevealGlobalSearchTargetAsync(ProjectSearchDocument target)
    {
        // The result is resolved against the current registry, so a project removed since indexing
        // ends with an error status instead of a reveal.
        var project = projectDocument.Projects
            .FirstOrDefault(candidate => candidate.Id == target.ProjectId);
        if (project is null)
        {
            SetMainToolbarStatus("The selected search result is no longer registered.",
                isError: true);
            RefreshInspectorTarget();
            return;
        }

        // A file result also carries its group id, so the group holding a file is expanded, just
        // as the group of a group result is.
        var group = target.GroupId is { } groupId
            ? project.FileGroups.FirstOrDefault(candidate => candidate.Id == groupId)
            : null;
        if (group is not null && !group.IsExpanded)
        {
            // The expansion stays in memory even if saving fails. An I/O or access error is
            // reported in the status bar and the reveal goes on.
            group.IsExpanded = true;
            try
            {
                // In capture mode the registry file is never written.
                if (!isCaptureMode)
                    await runtime.Projects.UpdateFileAsync(projectDocument);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                SetMainToolbarStatus("Group expanded, but its state could not be saved: " + exception.Message,
                    isError: true);
            }
        }

        ShowNavigationSection(NavigationSection.Projects);
        // The selection and the inspector group are reset, so the revealed item becomes the only
        // target.
        selectedFileIds.Clear();
        selectionAnchorFileId = null;
        activeInspectorGroupId = null;
        // A file is selected only if it is still in the project. Otherwise nothing is selected,
        // though the reveal below still looks for its row.
        if (target.Kind == ProjectSearchDocumentKind.File &&
            target.FileId is { } fileId &&
            project.Files.Any(file => file.Id == fileId))
        {
            selectedFileIds.Add(fileId);
            selectionAnchorFileId = fileId;
        }
        else if (target.Kind == ProjectSearchDocumentKind.Group && group is not null)
        {
            activeInspectorGroupId = group.Id;
        }

        // Reloads with this project as the one to select, without falling back to the first
        // project when it is missing.
        ReloadProjects(project.Id, false);
        // The file search is cleared before filtering so that leftover text cannot hide the
        // revealed row.
        FileSearch.Text = string.Empty;
        ApplyFileFilter();
        ProjectList.SelectedItem = selectedProject;
        if (selectedProject is not null) ProjectList.ScrollIntoView(selectedProject);
        RefreshInspectorTarget();

        // Rows are later matched by PreviewFile.Id, against the file id for a file result or the
        // group id for a group result.
        var revealId = target.Kind == ProjectSearchDocumentKind.File
            ? target.FileId
            : target.GroupId;
        // Without an id there is nothing to scroll to, and the method returns before setting the
        // status message.
        if (revealId is not { } canonicalId) return;
        // At Loaded priority this runs after the pending layout from the reload. The smooth scroll
        // is stopped and the layout forced so the rows exist and the centering is not overridden
        // by a running animation.
        await Dispatcher.InvokeAsync(() =>
        {
            StopSmoothProjectScroll();
            ProjectFilesList.UpdateLayout();
            var row = GetProjectFileRows().FirstOrDefault(candidate =>
                candidate.DataContext is PreviewFile candidateFile &&
                candidateFile.Id == canonicalId);
            if (row is null) return;
            CenterRowInScrollViewer(row, ProjectFilesScrollViewer);
            // Group rows are centered only. File rows also get keyboard focus and a ping.
            if (target.Kind != ProjectSearchDocumentKind.File) return;
            row.Focus();
            Keyboard.Focus(row);
            PingProjectFiles([canonicalId]);
        }, DispatcherPriority.Loaded);
        // The status is set even when no matching row was found.
        SetMainToolbarStatus(target.Kind == ProjectSearchDocumentKind.File
            ? $"Showing {target.Name} in {project.Name}"
            : $"Showing group {target.Name} in {project.Name}");
    }

    /// <summary>
    /// Returns false only when the mode is off, so the caller shows its normal inspector. Otherwise
    /// it shows either an empty message or the resolved item and returns true. The result is
    /// resolved against the current registry, so an item deleted since indexing shows as
    /// unavailable.
    /// </summary>
    private bool RefreshGlobalSearchInspector()
    {
        if (!isGlobalSearchActive) return false;
        var document = selectedGlobalSearchResult?.Document;
        if (document is null)
        {
            ShowSecondaryInspectorEmpty("Global search",
                "Select a file or group result to inspect it.");
            return true;
        }
        var project = projectDocument.Projects
            .FirstOrDefault(candidate => candidate.Id == document.ProjectId);
        if (project is null)
        {
            ShowSecondaryInspectorEmpty("Result unavailable",
                "This search result no longer resolves to a registered project.");
            return true;
        }
        if (document.Kind == ProjectSearchDocumentKind.File &&
            document.FileId is { } fileId &&
            project.Files.FirstOrDefault(file => file.Id == fileId) is { } file)
        {
            ShowFileInspector(project, file, false);
            return true;
        }
        if (document.Kind == ProjectSearchDocumentKind.Group &&
            document.GroupId is { } groupId &&
            project.FileGroups.FirstOrDefault(group => group.Id == groupId) is { } group)
        {
            ShowGroupInspector(project, group);
            return true;
        }
        ShowSecondaryInspectorEmpty("Result unavailable",
            "This search result no longer resolves to a registered item.");
        return true;
    }

    /// <summary>
    /// Each token source is cancelled, then disposed, then set to null, so a repeated call finds
    /// nothing left to cancel. The generation counter goes up by one on every call, even when no
    /// work was running.
    /// </summary>
    private void CancelGlobalSearchWork()
    {
        globalSearchIndexCancellation?.Cancel();
        globalSearchIndexCancellation?.Dispose();
        globalSearchIndexCancellation = null;
        globalSearchQueryCancellation?.Cancel();
        globalSearchQueryCancellation?.Dispose();
        globalSearchQueryCancellation = null;
        globalSearchGeneration++;
    }

    private void DisposeGlobalSearch()
    {
        CancelGlobalSearchWork();
    }

    /// <summary>
    /// Shows a fixed search view for a screenshot, selected by a preset name, over preview
    /// documents marked as already indexed. Unknown names take the default branch: the text "male,
    /// lighting" is evaluated and the second result is selected.
    /// </summary>
    public void ShowGlobalSearchForCapture(string state)
    {
        // Any running build or query is cancelled first, so it cannot replace the preset view.
        CancelGlobalSearchWork();
        isGlobalSearchActive = true;
        globalSearchIndexReady = true;
        globalSearchIndex = CreateGlobalSearchCaptureDocuments();
        suppressGlobalSearchTextChanged = true;
        GlobalSearch.Text = state switch
        {
            "empty" => "no matching production file",
            "group" => "review",
            "filters" or "invalid" or "advanced" => string.Empty,
            "error" or "loading" => "lighting",
            _ => "male, lighting"
        };
        suppressGlobalSearchTextChanged = false;
        SetGlobalSearchUi(true);
        if (state is "filters" or "advanced" or "invalid")
        {
            // Both suppress flags stay raised while the boxes are filled, so the flags are
            // assigned by hand to match the boxes and the filter UI is updated once at the end.
            suppressGlobalSearchFilterChanged = true;
            suppressGlobalSearchAdvancedFilterChanged = true;
            if (state == "filters")
            {
                GlobalFilterReady.IsChecked = true;
                GlobalFilterWarnings.IsChecked = true;
                globalSearchQuickFilters = ProjectSearchQuickFilter.Ready | ProjectSearchQuickFilter.HealthWarnings;
            }
            else
            {
                GlobalFilterBlenderVersion.Text = state == "invalid" ? "four point five" : "5.0";
                GlobalFilterVersionMatch.SelectedIndex = 1;
                GlobalFilterRenderEngine.Text = "Cycles";
                GlobalFilterFramesPerSecond.Text = "24";
                GlobalFilterResolutionWidth.Text = "2560";
                GlobalFilterResolutionHeight.Text = "1440";
                GlobalFilterTimeline.IsChecked = true;
                globalSearchQuickFilters = ProjectSearchQuickFilter.HasTimeline;
                SetGlobalAdvancedFiltersExpanded(true, animate: false);
            }
            suppressGlobalSearchAdvancedFilterChanged = false;
            suppressGlobalSearchFilterChanged = false;
            UpdateGlobalSearchFilterUi();
        }
        switch (state)
        {
            case "loading":
                SetGlobalSearchState(GlobalSearchDisplayState.Loading, "Indexing projects",
                    "Reading registered metadata and existing analysis cache.");
                break;
            case "error":
                SetGlobalSearchState(GlobalSearchDisplayState.Error, "Search unavailable",
                    "The project index could not be read. Close search and try again.");
                break;
            case "invalid":
                string? invalidError;
                ProjectSearchQuery? invalidQuery;
                // Building from empty text means only the advanced boxes, filled above, can
                // produce the error that is shown.
                TryCreateGlobalSearchQuery(string.Empty, out invalidQuery, out invalidError);
                SetGlobalAdvancedFilterError(invalidError);
                SetGlobalSearchState(GlobalSearchDisplayState.Error, "Check advanced filter", invalidError!);
                GlobalSearchFilterMenu.Visibility = Visibility.Visible;
                break;
            case "large":
                // Repeats the whole preview set 18 times. For example, 10 preview documents give
                // 180 results.
                ShowGlobalSearchResults(Enumerable.Range(0, 18)
                    .SelectMany(_ => sampleGlobalSearchResults).ToArray());
                break;
            default:
                ShowGlobalSearchResults(ProjectSearchEvaluator.Filter(globalSearchIndex,
                    CreateGlobalSearchQuery(GlobalSearch.Text)));
                if (GlobalSearchResults.Count > 0)
                {
                    // "group" selects the first result. Other presets select index 1, capped at
                    // the last result, so a single result gives Math.Min(1, 0) = 0.
                    GlobalSearchResultsList.SelectedIndex = state == "group"
                        ? 0 : Math.Min(1, GlobalSearchResults.Count - 1);
                }
                break;
        }
        // The filter menu is opened after the state is set, for the two presets that show it over
        // the view.
        if (state is "filters" or "advanced") GlobalSearchFilterMenu.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The capture index, kept so the "large" preset can repeat it.
    /// </summary>
    private IReadOnlyList<ProjectSearchDocument> sampleGlobalSearchResults = [];

    /// <summary>
    /// Turns the preview projects into the documents an index build gives: one Group document per
    /// group header row and one File document per file row, with the header's name and remark as
    /// the file's group. The result is also kept in sampleGlobalSearchResults.
    /// </summary>
    private IReadOnlyList<ProjectSearchDocument> CreateGlobalSearchCaptureDocuments()
    {
        var documents = new List<ProjectSearchDocument>();
        foreach (var project in allProjects)
        {
            // ToDictionary throws on a repeated key, so each group is expected to have exactly one
            // header row.
            var headers = project.Files
                .Where(file => file.IsManualGroupHeader && file.ManualGroupId is not null)
                .ToDictionary(header => header.ManualGroupId!.Value);
            // Preview folders start with "..." for the folder above the project, as in
            // "...\Solstice Cinematic\Lighting".
            var parentFolder = Path.GetDirectoryName(project.Path) ?? project.Path;
            foreach (var file in project.Files)
            {
                var document = new ProjectSearchDocument
                {
                    Kind = file.IsManualGroupHeader ? ProjectSearchDocumentKind.Group : ProjectSearchDocumentKind.File,
                    ProjectId = project.Id,
                    ProjectName = project.Name,
                    GroupId = file.ManualGroupId,
                    Name = file.Name
                };
                // A header row becomes a Group document whose group name and remark are its own.
                if (file.IsManualGroupHeader)
                {
                    documents.Add(document with { GroupName = file.Name, GroupRemark = file.Remark });
                    continue;
                }
                // A file with no group id, or whose group has no header row, gets an empty group
                // name and remark.
                var header = file.ManualGroupId is { } groupId ? headers.GetValueOrDefault(groupId) : null;
                var folder = file.Folder.StartsWith("...", StringComparison.Ordinal)
                    ? parentFolder + file.Folder[3..]
                    : file.Folder;
                // "Open" sets IsCurrentlyOpen and still maps to Ready, like any status without a
                // listed mapping. A version that does not parse is left null.
                documents.Add(document with
                {
                    FileId = file.Id,
                    FilePath = Path.Combine(folder, file.Name),
                    Remark = file.Remark,
                    GroupName = header?.Name ?? string.Empty,
                    GroupRemark = header?.Remark ?? string.Empty,
                    IsCurrentlyOpen = file.Status == "Open",
                    FileStatus = file.Status switch
                    {
                        "Version missing" => ProjectFileStatus.ExactVersionMissing,
                        "File missing" => ProjectFileStatus.FileMissing,
                        _ => ProjectFileStatus.Ready
                    },
                    StatusText = file.Status,
                    BlenderVersion = BlenderVersion.TryParse(file.Version, out var version) ? version : null
                });
            }
        }
        sampleGlobalSearchResults = documents;
        return documents;
    }

    /// <summary>
    /// Builds a registry with one project, one collapsed group and one file in that group, and
    /// shows that file as the only, selected result. It then exits with navigation, which runs the
    /// reveal path and expands the collapsed group. The same fixed ids appear in the registry and
    /// the result document, so the result resolves to the registry entries.
    /// </summary>
    public async Task ShowGlobalSearchRestoredSelectionForCaptureAsync()
    {
        var projectId = Guid.Parse("10000000-0000-0000-0000-000000000001");
        var groupId = Guid.Parse("10000000-0000-0000-0000-000000000002");
        var fileId = Guid.Parse("10000000-0000-0000-0000-000000000003");
        // The whole registry is replaced, so only this test project can be resolved afterwards.
        projectDocument = new ProjectRegistryDocument
        {
            Projects =
            [
                new ProjectGroup
                {
                    Id = projectId,
                    Name = "Search Navigation Test",
                    FolderPath = @"D:\Projects\Search Navigation Test",
                    FileGroups =
                    [
                        new ProjectFileGroup
                        {
                            Id = groupId,
                            Name = "Lighting review",
                            Remark = "Collapsed source group",
                            IsExpanded = false
                        }
                    ],
                    Files =
                    [
                        new ProjectFileEntry
                        {
                            Id = fileId,
                            FilePath = @"D:\Projects\Search Navigation Test\lighting_final.blend",
                            DisplayName = "lighting_final.blend",
                            Remark = "Selected global result",
                            ManualGroupId = groupId,
                            ResolvedCreatedVersion = new(4, 5, 0, ""),
                            VersionConfidence = VersionMatchConfidence.ExactBuildHash,
                            Status = ProjectFileStatus.Ready,
                            LastActivityUtc = DateTimeOffset.Now
                        }
                    ]
                }
            ]
        };
        // Here a missing project id would fall back to the first project.
        ReloadProjects(projectId, selectFirstWhenMissing: true);
        // The mode is marked active and ready without building an index. The shown result is
        // passed in directly.
        isGlobalSearchActive = true;
        globalSearchIndexReady = true;
        suppressGlobalSearchTextChanged = true;
        GlobalSearch.Text = "lighting final";
        suppressGlobalSearchTextChanged = false;
        SetGlobalSearchUi(true);
        ShowGlobalSearchResults(
        [
            new ProjectSearchDocument
            {
                Kind = ProjectSearchDocumentKind.File,
                ProjectId = projectId,
                ProjectName = projectDocument.Projects[0].Name,
                GroupId = groupId,
                FileId = fileId,
                Name = "lighting_final.blend",
                FilePath = @"D:\Projects\Search Navigation Test\lighting_final.blend",
                Remark = "Selected global result",
                GroupName = "Lighting review",
                FileStatus = ProjectFileStatus.Ready,
                StatusText = "Ready",
                BlenderVersion = new(4, 5, 0, "")
            }
        ]);
        // Exit navigates only when selectedGlobalSearchResult is set, and
        // GlobalSearchResultsList_SelectionChanged sets it from this selection.
        GlobalSearchResultsList.SelectedIndex = 0;
        await ExitGlobalSearchAsync(navigateToSelection: true);
    }
}
