using System.Runtime.InteropServices;

namespace BlendDock.App;

/// <summary>
/// The borderless window's own title bar, caption buttons, sidebar toggle, table header splitters
/// and the top navigation buttons.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The width the sidebar and the closed inspector shrink to; it matches the sidebar column's
    /// MinWidth.
    /// </summary>
    private const double InspectorCollapsedWidth = 44;
    /// <summary>
    /// A header column dragged narrower stops at this width, so its title stays reachable.
    /// </summary>
    private const double MinimumHeaderColumnWidth = 24;
    private const int WmGetMinMaxInfo = 0x0024;
    private const uint MonitorDefaultToNearest = 2;

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        // WindowStyle None maximizes over the taskbar, so the maximized bounds are clamped to the
        // work area of the monitor the window is on.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowMessageHook);
    }

    private static nint WindowMessageHook(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != WmGetMinMaxInfo)
        {
            return 0;
        }

        var monitor = MonitorFromWindow(window, MonitorDefaultToNearest);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info))
        {
            return 0;
        }

        // The maximized position is relative to the monitor, the size is the work area's.
        var limits = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        limits.MaxPosition = new NativePoint
        {
            X = info.WorkArea.Left - info.MonitorArea.Left,
            Y = info.WorkArea.Top - info.MonitorArea.Top
        };
        limits.MaxSize = new NativePoint
        {
            X = info.WorkArea.Right - info.WorkArea.Left,
            Y = info.WorkArea.Bottom - info.WorkArea.Top
        };
        Marshal.StructureToPtr(limits, lParam, false);
        return 0;
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // The caption button has one icon, so its tip names what the next click does.
        if (MaximizeIcon.Parent is Button maximizeButton)
        {
            maximizeButton.ToolTip = WindowState == WindowState.Maximized ? "Restore" : "Maximize";
        }
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A double click toggles maximize like a system title bar; a single press drags.
        if (e.ClickCount == 2)
        {
            ToggleMaximized();
            return;
        }

        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaximizeWindow_Click(object sender, RoutedEventArgs e) => ToggleMaximized();

    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

    private void ToggleMaximized() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void ToggleSidebar_Click(object sender, RoutedEventArgs e) => SetSidebarCollapsed(!isSidebarCollapsed);

    /// <summary>
    /// A splitter sits on the right edge of its header column. Dragging widens or narrows that
    /// column against the header's star column, which keeps its MinWidth. A splitter on the star
    /// column itself moves the next fixed column instead, so the row keeps its total width.
    /// </summary>
    private void ColumnSplitter_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not Thumb { Parent: Grid grid } splitter)
        {
            return;
        }

        var columns = grid.ColumnDefinitions;
        var index = Grid.GetColumn(splitter);
        var flexible = columns.FirstOrDefault(column => column.Width.IsStar);
        var spare = flexible is null ? 0 : Math.Max(0, flexible.ActualWidth - flexible.MinWidth);
        if (ReferenceEquals(columns[index], flexible))
        {
            // The 4-pixel spacer columns carry a MinWidth and are skipped.
            var next = columns.Skip(index + 1).FirstOrDefault(column => column.Width.IsAbsolute && column.MinWidth == 0);
            if (next is null)
            {
                return;
            }

            var growth = Math.Clamp(e.HorizontalChange, -spare, next.ActualWidth - MinimumHeaderColumnWidth);
            next.Width = new GridLength(next.ActualWidth - growth);
            return;
        }

        var dragged = columns[index];
        var change = Math.Clamp(e.HorizontalChange, MinimumHeaderColumnWidth - dragged.ActualWidth, spare);
        dragged.Width = new GridLength(dragged.ActualWidth + change);
    }

    private void ProjectsNav_Click(object sender, RoutedEventArgs e) => ShowNavigationSection(NavigationSection.Projects);

    private async void InstallsNav_Click(object sender, RoutedEventArgs e)
    {
        ShowNavigationSection(NavigationSection.Installs);
        await LoadInstallsPanelAsync();
    }

    private async void DownloadsNav_Click(object sender, RoutedEventArgs e)
    {
        ShowNavigationSection(NavigationSection.Downloads);
        // The cached catalog is shown; the sidebar refresh button fetches a new one.
        await LoadDownloadsPanelAsync(null, refresh: false);
    }

    private void FavoritesNav_Click(object sender, RoutedEventArgs e)
    {
        ShowNavigationSection(NavigationSection.Favorites);
        ApplyFavoriteFilter();
    }

    private Button GetActiveNavigationButton() => currentSection switch
    {
        NavigationSection.Assets => AssetsNavButton,
        NavigationSection.Installs => InstallsNavButton,
        NavigationSection.Downloads => DownloadsNavButton,
        NavigationSection.Favorites => FavoritesNavButton,
        NavigationSection.Settings => SettingsNavButton,
        NavigationSection.Help => HelpNavButton,
        _ => ProjectsNavButton
    };
}
