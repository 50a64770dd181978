/*
 * Turns an InspectorViewState into the named XAML parts and turns the user's gestures back into
 * events for the host. ApplyState is the one entry for new state. It reads the previous State
 * before replacing it, and whether the target is unchanged decides if a typed remark and open
 * history editors survive the refresh. SetWorkspaceBlank and Panel_SizeChanged share isBlank and
 * isCollapsed, and both redraw the chrome through UpdateChrome. The ForCapture methods drive
 * sections and scrolling directly. They go through SetSectionExpanded, so their changes are not
 * reported as SectionStateChanged. InspectorToneBrushConverter supplies the shared brushes for the
 * health and analysis dots.
 */
using System.Windows.Automation;
using System.Windows.Data;

namespace BlendDock.App.Inspector;

/// <summary>
/// Shows one InspectorViewState: header, health, actions, remark, file history and analysis. The
/// panel acts on nothing itself; every request leaves through its events.
/// </summary>
public partial class InspectorPanel : UserControl
{
    /// <summary>
    /// Below this width the panel is the closed rail and shows only its toggle.
    /// </summary>
    private const double RailWidth = 120;
    /// <summary>
    /// Length of one smooth scroll. SmoothScrollTimer_Tick divides elapsed time by it to get a
    /// progress value from 0 to 1.
    /// </summary>
    private const double SmoothScrollMilliseconds = 420;

    /// <summary>
    /// Ticks at render priority about every 16 ms while a glide runs. StartSmoothScrollForCapture
    /// starts it, and the tick stops it once progress reaches 1.
    /// </summary>
    private readonly DispatcherTimer smoothScrollTimer = new(DispatcherPriority.Render)
    {
        Interval = TimeSpan.FromMilliseconds(16)
    };
    /// <summary>
    /// Position is worked out from real elapsed time rather than from a count of ticks, so late
    /// ticks do not stretch the glide.
    /// </summary>
    private readonly Stopwatch smoothScrollClock = new();
    /// <summary>
    /// Start and end offsets of the current glide, fixed when it begins and read on every tick.
    /// </summary>
    private double smoothScrollFrom;
    private double smoothScrollTo;
    /// <summary>
    /// FileId of the history save whose remark editor is open. It is null while that editor is
    /// closed or the link chooser is open, and SaveHistoryRemark raises nothing while it is null.
    /// </summary>
    private Guid? editingHistoryId;
    /// <summary>
    /// Written by SetWorkspaceBlank. isCollapsed is written there too, and also by
    /// Panel_SizeChanged whenever the width crosses RailWidth.
    /// </summary>
    private bool isBlank;
    private bool isCollapsed;
    /// <summary>
    /// True only while code sets an Expander, so that Section_ExpandedChanged does not report the
    /// change as the user's.
    /// </summary>
    private bool isSettingSections;

    public InspectorPanel()
    {
        InitializeComponent();
        smoothScrollTimer.Tick += SmoothScrollTimer_Tick;
        // Applying the default State fills every part once, so the panel shows "Nothing selected"
        // before any host state arrives.
        ApplyState(State);
    }

    /// <summary>
    /// A button was pressed. ItemId names the history save or link candidate the button belongs
    /// to; Value carries remark text.
    /// </summary>
    public event EventHandler<InspectorActionEventArgs>? ActionRequested;

    /// <summary>
    /// The left edge was dragged. Change is the width gained, so dragging left gives a positive
    /// change.
    /// </summary>
    public event EventHandler<InspectorResizeEventArgs>? ResizeRequested;

    /// <summary>
    /// The user expanded or collapsed a section: "fileHistory", "fileFacts" or "externalFiles".
    /// </summary>
    public event EventHandler<InspectorSectionStateChangedEventArgs>? SectionStateChanged;

    /// <summary>
    /// The toggle at the top was pressed, asking to open or close the inspector.
    /// </summary>
    public event EventHandler? ToggleRequested;

    /// <summary>
    /// Starts as an Empty target. Only ApplyState replaces it.
    /// </summary>
    public InspectorViewState State { get; private set; } = new()
    {
        Target = new InspectorTarget(InspectorTargetKind.Empty),
        Title = "Nothing selected"
    };

    public InspectorTarget Target => State.Target;

    /// <summary>
    /// Each Expander's Tag holds the section id that RestoreSectionStates looks up and that
    /// Section_ExpandedChanged reports.
    /// </summary>
    private IEnumerable<Expander> Sections => [FileHistorySection, FileFactsSection, ExternalFilesSection];

    public void ApplyState(InspectorViewState state)
    {
        // Both comparisons must run before State is replaced below, because they read the previous
        // state. keepRemark also needs focus in the box and text that differs from the old remark.
        var sameTarget = state.Target == State.Target;
        // A remark being typed survives a refresh of the same target.
        var keepRemark = sameTarget && RemarkBox.IsKeyboardFocusWithin && RemarkBox.Text != State.Remark;
        State = state;
        var isFile = state.Target.Kind == InspectorTargetKind.File;
        var isGroup = state.Target.Kind == InspectorTargetKind.Group;

        ThumbnailImage.Source = state.Thumbnail;
        // Show maps false to Collapsed, so a hidden part takes no layout space.
        ThumbnailFrame.Visibility = Show(state.Thumbnail is not null);
        TitleText.Text = state.Title;
        SetText(SubtitleText, state.Subtitle);
        SetText(DescriptionText, state.Description);

        // The block appears when there is a title or at least one check. A blank
        // ContextSectionTitle falls back to the heading "Health".
        HealthSection.Visibility = Show(state.HealthTitle.Length > 0 || state.HealthChecks.Count > 0);
        HealthSectionTitle.Text = state.ContextSectionTitle.Length > 0 ? state.ContextSectionTitle : "Health";
        HealthDot.Fill = InspectorToneBrushConverter.BrushFor(state.HealthTone);
        HealthTitleText.Text = state.HealthTitle;
        SetText(HealthDescriptionText, state.HealthDescription);
        HealthChecksList.ItemsSource = state.HealthChecks;
        SetButton(HealthActionButton, state.HealthAction);

        // A group's primary button expands or collapses it, which the group handler knows as
        // ToggleGroup.
        PrimaryButton.Tag = isGroup ? InspectorAction.ToggleGroup : InspectorAction.Primary;
        // SetButton hides a button whose label is empty or whitespace, so a state turns an action
        // off by leaving its label blank.
        SetButton(PrimaryButton, state.PrimaryAction);
        SetButton(SecondaryButton, state.SecondaryAction);
        SetButton(TertiaryButton, state.TertiaryAction);
        RelinkButton.Visibility = Show(state.CanRelink);
        RenameGroupButton.Visibility = Show(isGroup);
        SelectGroupFilesButton.Visibility = Show(state.CanSelectGroupFiles);

        RemarkSection.Visibility = Show(isFile || isGroup);
        // When keepRemark holds, the box keeps the user's typing while State.Remark already holds
        // the new remark. The save button below therefore compares against the new value.
        if (!keepRemark)
        {
            RemarkBox.Text = state.Remark;
        }

        // RemarkBox_TextChanged makes the same comparison as the user types.
        SaveRemarkButton.IsEnabled = RemarkBox.Text != state.Remark;

        DetailsSection.Visibility = Show(state.ContextFacts.Count > 0);
        DetailsList.ItemsSource = state.ContextFacts;
        // A file offers copy and reveal under default labels; other targets name what they offer.
        PathSection.Visibility = Show(state.FullPath.Length > 0);
        PathTitleText.Text = state.ContextPathTitle.Length > 0 ? state.ContextPathTitle : "Location";
        PathText.Text = state.FullPath;
        SetText(FileSizeText, state.FileSize);
        // Example: a file with a blank ContextCopyAction shows "Copy path", while a group with a
        // blank one gets a hidden button.
        SetButton(CopyPathButton, isFile && state.ContextCopyAction.Length == 0 ? "Copy path" : state.ContextCopyAction);
        SetButton(RevealButton, isFile && state.ContextRevealAction.Length == 0 ? "Show in folder" : state.ContextRevealAction);

        var history = state.FileHistory;
        FileHistorySection.Visibility = Show(history.IsVisible);
        SetText(HistorySummaryText, history.Summary);
        HistoryFactsList.ItemsSource = history.Facts;
        HistoryEntriesList.ItemsSource = history.Entries;
        LinkHistoryButton.Visibility = Show(history.CanLink);
        LinkCandidatesList.ItemsSource = history.LinkCandidates;
        NoLinkCandidatesText.Visibility = Show(history.LinkCandidates.Count == 0);
        // Open editors stay only while their target, and the save or link offer they edit, remain.
        if (!sameTarget ||
            editingHistoryId is { } editedId && history.Entries.All(entry => entry.FileId != editedId) ||
            HistoryLinkChooser.Visibility == Visibility.Visible && !history.CanLink)
        {
            // Example: with the remark editor open on save A, a refresh whose Entries lack A's
            // FileId closes it. A refresh that only changes A's details keeps it open, and the
            // text already typed stays in HistoryRemarkBox.
            CloseHistoryEditors();
        }

        var analysis = state.Analysis;
        AnalysisSection.Visibility = Show(isFile);
        AnalysisDot.Fill = InspectorToneBrushConverter.BrushFor(analysis.Tone);
        AnalysisTitleText.Text = analysis.Title;
        SetText(AnalysisDescriptionText, analysis.Description);
        SetText(AnalysisLastScannedText, analysis.LastScanned);
        // The progress bar shows only while the analysis is Queued or Running. AnalyzeButton needs
        // both CanAnalyze and a non-blank ActionLabel.
        AnalysisProgress.Visibility = Show(analysis.Stage is InspectorAnalysisStage.Queued or InspectorAnalysisStage.Running);
        SetButton(AnalyzeButton, analysis.CanAnalyze ? analysis.ActionLabel : string.Empty);
        CancelAnalysisButton.Visibility = Show(analysis.CanCancel);
        FileFactsSection.Visibility = Show(analysis.Facts.Count > 0);
        AnalysisFactsList.ItemsSource = analysis.Facts;
        // The section shows when either list has items. Each heading hides on its own, so an empty
        // list leaves no stray heading.
        ExternalFilesSection.Visibility = Show(analysis.Libraries.Count + analysis.Dependencies.Count > 0);
        LibrariesHeading.Visibility = Show(analysis.Libraries.Count > 0);
        LibrariesList.ItemsSource = analysis.Libraries;
        DependenciesHeading.Visibility = Show(analysis.Dependencies.Count > 0);
        DependenciesList.ItemsSource = analysis.Dependencies;
        CompatibilitySection.Visibility = Show(analysis.CompatibilitySignals.Count > 0);
        CompatibilityList.ItemsSource = analysis.CompatibilitySignals;
    }

    /// <summary>
    /// Sets the saved expanded state of each named section without reporting it back.
    /// </summary>
    public void RestoreSectionStates(IReadOnlyDictionary<string, bool> states)
    {
        foreach (var section in Sections)
        {
            // The cast needs every section's Tag to be a string. Ids absent from the dictionary
            // leave that section as it is.
            if (states.TryGetValue((string)section.Tag, out var expanded))
            {
                // Going through SetSectionExpanded keeps the restore from raising
                // SectionStateChanged.
                SetSectionExpanded(section, expanded);
            }
        }
    }

    /// <summary>
    /// Clears the edited save as well as hiding both editors. The text in HistoryRemarkBox stays
    /// until OpenHistoryRemark next replaces it.
    /// </summary>
    public void CloseHistoryEditors()
    {
        editingHistoryId = null;
        HistoryRemarkEditor.Visibility = Visibility.Collapsed;
        HistoryLinkChooser.Visibility = Visibility.Collapsed;
    }

    public void SetToggleEnabled(bool enabled)
    {
        InspectorToggle.IsEnabled = enabled;
    }

    /// <summary>
    /// A blank workspace shows no content; collapsed shows the closed rail.
    /// </summary>
    public void SetWorkspaceBlank(bool blank, bool collapsed)
    {
        isBlank = blank;
        isCollapsed = collapsed;
        UpdateChrome();
    }

    /// <summary>
    /// Drops an open history editor, or else an unsaved remark. Returns whether there was one.
    /// </summary>
    public bool CancelPendingEdit()
    {
        // An open history editor takes priority, and one call drops at most one pending edit. A
        // remark edited at the same time needs a second call to revert.
        if (HistoryRemarkEditor.IsVisible || HistoryLinkChooser.IsVisible)
        {
            CloseHistoryEditors();
            return true;
        }

        // Setting Text fires RemarkBox_TextChanged, which disables the save button again.
        if (RemarkBox.IsVisible && RemarkBox.Text != State.Remark)
        {
            RemarkBox.Text = State.Remark;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Collapses the expanded section holding keyboard focus and moves focus to its header.
    /// Returns whether a section was collapsed.
    /// </summary>
    public bool CollapseFocusedSection()
    {
        // Only the expanded section that holds keyboard focus qualifies. When none has focus,
        // nothing changes.
        var section = Sections.FirstOrDefault(candidate => candidate.IsExpanded && candidate.IsKeyboardFocusWithin);
        if (section is null)
        {
            return false;
        }

        (section.Template.FindName("HeaderSite", section) as UIElement)?.Focus();
        // Focus has already moved to the header, so it is not left on content about to be hidden.
        // A template without a HeaderSite element skips that move. IsExpanded is set directly here
        // rather than through SetSectionExpanded, so SectionStateChanged reports the collapse like
        // a click.
        section.IsExpanded = false;
        return true;
    }

    public void OpenFileHistoryRemarkForCapture()
    {
        SetSectionExpanded(FileHistorySection, true);
        // Opens the editor on the first save. An empty history only expands the section.
        if (State.FileHistory.Entries.FirstOrDefault() is { } entry)
        {
            OpenHistoryRemark(entry);
        }
    }

    public void OpenFileHistoryLinkChooserForCapture()
    {
        SetSectionExpanded(FileHistorySection, true);
        OpenLinkChooser();
    }

    public void SetFileFactsExpandedForCapture(bool expanded) => SetSectionExpanded(FileFactsSection, expanded);

    public void SetExternalFilesExpandedForCapture(bool expanded) => SetSectionExpanded(ExternalFilesSection, expanded);

    public void SetFileHistoryExpandedForCapture(bool expanded) => SetSectionExpanded(FileHistorySection, expanded);

    public void SetAnalysisSectionsExpandedForCapture(bool expanded)
    {
        SetSectionExpanded(FileFactsSection, expanded);
        SetSectionExpanded(ExternalFilesSection, expanded);
    }

    public void ScrollFileFactsIntoViewForCapture() => ScrollToSection(FileFactsSection);

    public void ScrollExternalFilesIntoViewForCapture() => ScrollToSection(ExternalFilesSection);

    public void ScrollFileHistoryIntoViewForCapture() => ScrollToSection(FileHistorySection);

    public void ScrollToBottomForCapture()
    {
        // Layout is brought up to date first, so ScrollableHeight counts sections that were just
        // expanded or filled.
        ContentScroller.UpdateLayout();
        ContentScroller.ScrollToBottom();
    }

    public void ScrollToMiddleForCapture()
    {
        ContentScroller.UpdateLayout();
        // Example: with ScrollableHeight 800, the offset becomes 400.
        ContentScroller.ScrollToVerticalOffset(ContentScroller.ScrollableHeight / 2);
    }

    /// <summary>
    /// Glides one viewport down with an ease-out, or one viewport up when already at the bottom.
    /// </summary>
    public void StartSmoothScrollForCapture()
    {
        ContentScroller.UpdateLayout();
        smoothScrollFrom = ContentScroller.VerticalOffset;
        // Example: with ViewportHeight 300 and ScrollableHeight 500, a glide from 0 goes to 300,
        // and one from 300 goes to min(500, 600) = 500. At 500 it heads back to max(0, 200) = 200.
        smoothScrollTo = smoothScrollFrom < ContentScroller.ScrollableHeight
            ? Math.Min(ContentScroller.ScrollableHeight, smoothScrollFrom + ContentScroller.ViewportHeight)
            : Math.Max(0, smoothScrollFrom - ContentScroller.ViewportHeight);
        // Starting again mid-glide begins a new glide from the current offset with a fresh clock.
        smoothScrollClock.Restart();
        smoothScrollTimer.Start();
    }

    private void SmoothScrollTimer_Tick(object? sender, EventArgs e)
    {
        // Cubic ease-out: at 210 ms, progress is 0.5 and eased is 1 − 0.5³ = 0.875, so seven
        // eighths of the distance is already covered.
        var progress = Math.Min(1, smoothScrollClock.Elapsed.TotalMilliseconds / SmoothScrollMilliseconds);
        var eased = 1 - Math.Pow(1 - progress, 3);
        ContentScroller.ScrollToVerticalOffset(smoothScrollFrom + (smoothScrollTo - smoothScrollFrom) * eased);
        // Because progress is capped at 1, eased is exactly 1 on the last tick, which lands on
        // smoothScrollTo.
        if (progress >= 1)
        {
            smoothScrollTimer.Stop();
        }
    }

    private void ScrollToSection(FrameworkElement section)
    {
        ContentScroller.UpdateLayout();
        // The section's top within ContentStack becomes the vertical offset.
        // ScrollToVerticalOffset clamps it to ScrollableHeight, so a section near the end may not
        // reach the top of the viewport.
        var top = section.TransformToAncestor(ContentStack).Transform(new Point(0, 0)).Y;
        ContentScroller.ScrollToVerticalOffset(top);
    }

    private void SetSectionExpanded(Expander section, bool expanded)
    {
        // Expander raises Expanded and Collapsed during the set, so the flag is still true when
        // Section_ExpandedChanged runs. The finally resets it even if the set throws, so later
        // user toggles are still reported.
        isSettingSections = true;
        try
        {
            section.IsExpanded = expanded;
        }
        finally
        {
            isSettingSections = false;
        }
    }

    private void UpdateChrome()
    {
        // Blank hides the content and heading but keeps the resize grip. Collapsed hides
        // everything except the toggle, whose glyph turns 180 degrees and whose tooltip and
        // automation name switch to "Open inspector".
        ContentScroller.Visibility = Show(!isBlank && !isCollapsed);
        ResizeGrip.Visibility = Show(!isCollapsed);
        PanelHeading.Visibility = Show(!isBlank && !isCollapsed);
        ToggleGlyphRotation.Angle = isCollapsed ? 180 : 0;
        var toggleName = isCollapsed ? "Open inspector" : "Close inspector";
        InspectorToggle.ToolTip = toggleName;
        AutomationProperties.SetName(InspectorToggle, toggleName);
    }

    private void RaiseAction(InspectorAction action, string value = "", Guid? itemId = null)
    {
        ActionRequested?.Invoke(this, new InspectorActionEventArgs(action, value, itemId));
    }

    /// <summary>
    /// Raises the action in the button's Tag, for the history save or link candidate the button
    /// shows, if any.
    /// </summary>
    private void Action_Click(object sender, RoutedEventArgs e)
    {
        // Only elements whose Tag is an InspectorAction raise anything. The DataContext picks the
        // item id, so one handler serves header buttons, which get a null id, as well as buttons
        // inside history and link-candidate items.
        if (sender is FrameworkElement { Tag: InspectorAction action } button)
        {
            RaiseAction(action, itemId: button.DataContext switch
            {
                InspectorHistoryEntryView entry => entry.FileId,
                InspectorHistoryLinkCandidateView candidate => candidate.FileId,
                _ => null
            });
        }
    }

    private void SaveRemark()
    {
        // Nothing is raised when the text equals the current remark.
        if (RemarkBox.Text != State.Remark)
        {
            RaiseAction(InspectorAction.SaveRemark, RemarkBox.Text);
        }
    }

    private void SaveRemark_Click(object sender, RoutedEventArgs e) => SaveRemark();

    private void RemarkBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Handled keeps the Enter key from reaching other handlers once the remark is saved.
        if (e.Key == Key.Enter)
        {
            SaveRemark();
            e.Handled = true;
        }
    }

    private void RemarkBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SaveRemarkButton.IsEnabled = RemarkBox.Text != State.Remark;
    }

    private void OpenHistoryRemark(InspectorHistoryEntryView entry)
    {
        // Opening one history editor closes the other, so at most one shows at a time.
        // OpenLinkChooser does the reverse.
        HistoryLinkChooser.Visibility = Visibility.Collapsed;
        editingHistoryId = entry.FileId;
        HistoryRemarkTitle.Text = $"Remark for {entry.Name}";
        HistoryRemarkBox.Text = entry.Remark;
        HistoryRemarkEditor.Visibility = Visibility.Visible;
        // Focusing and selecting all lets typing replace the old remark at once.
        HistoryRemarkBox.Focus();
        HistoryRemarkBox.SelectAll();
    }

    private void OpenLinkChooser()
    {
        editingHistoryId = null;
        HistoryRemarkEditor.Visibility = Visibility.Collapsed;
        HistoryLinkChooser.Visibility = Visibility.Visible;
    }

    private void HistoryRemark_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: InspectorHistoryEntryView entry })
        {
            OpenHistoryRemark(entry);
        }
    }

    private void SaveHistoryRemark()
    {
        // Unlike SaveRemark, this makes no comparison with the save's current remark before
        // raising.
        if (editingHistoryId is { } fileId)
        {
            RaiseAction(InspectorAction.HistorySaveRemark, HistoryRemarkBox.Text, fileId);
        }
    }

    private void SaveHistoryRemark_Click(object sender, RoutedEventArgs e) => SaveHistoryRemark();

    private void HistoryRemarkBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SaveHistoryRemark();
            e.Handled = true;
        }
    }

    private void LinkHistory_Click(object sender, RoutedEventArgs e) => OpenLinkChooser();

    private void CloseHistoryEditors_Click(object sender, RoutedEventArgs e) => CloseHistoryEditors();

    private void Section_ExpandedChanged(object sender, RoutedEventArgs e)
    {
        // IsExpanded already holds the new value when Expanded or Collapsed arrives here.
        if (!isSettingSections && sender is Expander { Tag: string sectionId } section)
        {
            SectionStateChanged?.Invoke(this, new InspectorSectionStateChangedEventArgs(sectionId, section.IsExpanded));
        }
    }

    private void ResizeGrip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // HorizontalChange is negative when dragging left, so a 30-pixel drag to the left reports
        // +30.
        ResizeRequested?.Invoke(this, new InspectorResizeEventArgs(-e.HorizontalChange));
    }

    private void InspectorToggle_Click(object sender, RoutedEventArgs e)
    {
        ToggleRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Panel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Example: a width of 119 counts as the rail and 120 does not. UpdateChrome runs only when
        // the state flips, and that flip also replaces the value SetWorkspaceBlank last gave.
        var collapsed = e.NewSize.Width < RailWidth;
        if (collapsed != isCollapsed)
        {
            isCollapsed = collapsed;
            UpdateChrome();
        }
    }

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private static void SetText(TextBlock block, string text)
    {
        block.Text = text;
        // The text is assigned even when it is blank, and whitespace counts as blank for
        // visibility.
        block.Visibility = Show(!string.IsNullOrWhiteSpace(text));
    }

    private static void SetButton(Button button, string label)
    {
        button.Content = label;
        button.Visibility = Show(!string.IsNullOrWhiteSpace(label));
    }
}

/// <summary>
/// Gives the brush the inspector draws a health tone in.
/// </summary>
public sealed class InspectorToneBrushConverter : IValueConverter
{
    /// <summary>
    /// Frozen brushes cannot change, so one instance can be shared by every element and read from
    /// any thread.
    /// </summary>
    private static readonly Brush Neutral = Frozen(0x8C, 0x8C, 0x8C);
    private static readonly Brush Healthy = Frozen(0x6D, 0xBE, 0x7B);
    private static readonly Brush Warning = Frozen(0xD8, 0xA2, 0x4A);
    private static readonly Brush Problem = Frozen(0xE0, 0x67, 0x5A);

    /// <summary>
    /// Neutral and any tone not listed map to the Neutral brush.
    /// </summary>
    public static Brush BrushFor(InspectorHealthTone tone) => tone switch
    {
        InspectorHealthTone.Healthy => Healthy,
        InspectorHealthTone.Warning => Warning,
        InspectorHealthTone.Problem => Problem,
        _ => Neutral
    };

    /// <summary>
    /// A value that is not a tone, null included, also gets the Neutral brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        BrushFor(value is InspectorHealthTone tone ? tone : InspectorHealthTone.Neutral);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    private static Brush Frozen(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}
