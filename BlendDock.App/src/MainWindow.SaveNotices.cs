using System.Runtime.InteropServices;
using BlendDock.Core.Search;
using BlendDock.Infrastructure.Processes;

namespace BlendDock.App;

/// <summary>
/// File groups of the selected project, and the notices about saves made in Blender: an
/// incremental save that joined its project, and a file saved under a new name that belongs to
/// no project yet. A notice that arrives while the window is in the background flashes the
/// taskbar button and waits for the window to be activated.
/// </summary>
public partial class MainWindow
{
    private const uint FlashTray = 0x2;
    private const uint FlashUntilForeground = 0xC;
    private PendingUnregisteredFileNotice? shownUnregisteredFileNotice;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FlashWindowInfo info);

    private void FlashTaskbarButton()
    {
        var info = new FlashWindowInfo
        {
            Size = (uint)Marshal.SizeOf<FlashWindowInfo>(),
            Window = new WindowInteropHelper(this).Handle,
            Flags = FlashTray | FlashUntilForeground
        };
        FlashWindowEx(ref info);
    }

    private Task SetManualGroupRemarkAsync(Guid projectId, Guid groupId, string remark) =>
        runtime.Projects.UpdateFileGroupRemarkAsync(projectDocument, projectId, groupId, remark);

    /// <summary>
    /// Saves into one project add up in a single notice, which names the latest.
    /// </summary>
    private void QueueIncrementalNotification(Guid projectId, Guid fileId, string fileName)
    {
        pendingIncrementalNotice = new PendingIncrementalNotice(
            projectId,
            fileId,
            fileName,
            pendingIncrementalNotice is { } current && current.ProjectId == projectId ? current.Count + 1 : 1);
        if (IsActive)
        {
            ShowPendingIncrementalNotification();
        }
        else
        {
            FlashTaskbarButton();
        }
    }

    /// <summary>
    /// An update being installed keeps the notification; the save notice waits for it.
    /// </summary>
    private void ShowPendingIncrementalNotification()
    {
        if (pendingIncrementalNotice is not { } notice || appUpdateInProgress)
        {
            return;
        }

        var projectName = projectDocument.Projects.FirstOrDefault(project => project.Id == notice.ProjectId)?.Name
            ?? selectedProject?.Name
            ?? "its project";
        ShowNotification(
            "Incremental save added",
            notice.Count == 1
                ? $"{notice.FileName} was saved in Blender and added to {projectName}."
                : $"{notice.Count} new saves were added to {projectName}; the latest is {notice.FileName}.",
            "Show file",
            $"Show {notice.FileName} in {projectName}",
            NotificationAction.IncrementalFile);
    }

    /// <summary>
    /// Offers a file Blender saved under a name no project knows. A file already registered in
    /// any project is not offered.
    /// </summary>
    private void QueueUnregisteredFileNotification(BlenderFileSessionChange change, Guid? projectId)
    {
        var path = PathForCompare(change.CurrentFilePath);
        if (!path.EndsWith(".BLEND", StringComparison.Ordinal)
            || projectDocument.Projects.Any(project => project.Files.Any(file => PathForCompare(file.FilePath) == path)))
        {
            return;
        }

        ShowAddUnregisteredFileDialog(
            new PendingUnregisteredFileNotice(
                projectId ?? selectedProject?.Id ?? Guid.Empty,
                Path.GetFullPath(change.CurrentFilePath),
                change.Launch.ProcessId,
                change.Launch.ProcessStartUtc),
            restoring: false);
    }

    /// <summary>
    /// A notice that arrives while the window is in the background or another dialog is open
    /// waits; restoring shows a waiting notice now. The notice's project is chosen first, or the
    /// first project when it has gone.
    /// </summary>
    private void ShowAddUnregisteredFileDialog(PendingUnregisteredFileNotice notice, bool restoring)
    {
        if (!restoring && (!IsActive
            || AddUnregisteredFileOverlay.Visibility == Visibility.Visible
            || ProjectNameOverlay.Visibility == Visibility.Visible
            || ConfirmationOverlay.Visibility == Visibility.Visible))
        {
            pendingUnregisteredFileNotice = notice;
            if (!IsActive)
            {
                FlashTaskbarButton();
            }

            return;
        }

        CaptureModalFocus();
        shownUnregisteredFileNotice = notice;
        AddUnregisteredFileName.Text = Path.GetFileName(notice.FilePath);
        AddUnregisteredFilePath.Text = Path.GetDirectoryName(notice.FilePath) ?? string.Empty;
        var destinations = ProjectSorting.SortProjects(projectDocument)
            .Select(project => new UnregisteredProjectDestination(project.Id, project.Name))
            .ToList();
        AddUnregisteredProjectChoice.ItemsSource = destinations;
        AddUnregisteredProjectChoice.SelectedItem = destinations.FirstOrDefault(destination => destination.ProjectId == notice.ProjectId)
            ?? destinations.FirstOrDefault();
        // Filled here as well, because reselecting an equal destination raises no change.
        RefreshUnregisteredGroupChoices();
        SetLiveRegionText(AddUnregisteredFileError, destinations.Count == 0 ? "Create a project first, then add the file to it." : string.Empty);
        ConfirmAddUnregisteredFileButton.IsEnabled = destinations.Count > 0;
        CancelAddUnregisteredFileButton.IsEnabled = true;
        AddUnregisteredFileOverlay.Visibility = Visibility.Visible;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => AddUnregisteredProjectChoice.Focus());
    }

    /// <summary>
    /// The file can stay ungrouped, join one of the project's own groups, or start a group named
    /// after it. Automatic incremental groups are kept by their series and are not offered.
    /// </summary>
    private void RefreshUnregisteredGroupChoices()
    {
        var project = AddUnregisteredProjectChoice.SelectedItem is UnregisteredProjectDestination destination
            ? projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == destination.ProjectId)
            : null;
        var stem = Path.GetFileNameWithoutExtension(shownUnregisteredFileNotice?.FilePath ?? string.Empty);
        List<UnregisteredGroupDestination> choices = [new(null, "No group", true)];
        choices.AddRange((project?.FileGroups ?? [])
            .Where(group => !group.IsIncrementalGroup)
            .OrderBy(group => group.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => new UnregisteredGroupDestination(group.Id, group.Name, false)));
        choices.Add(new(null, $"New group \"{stem}\"", false));
        AddUnregisteredGroupChoice.ItemsSource = choices;
        AddUnregisteredGroupChoice.SelectedIndex = 0;
    }

    private void AddUnregisteredProjectChoice_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        RefreshUnregisteredGroupChoices();

    private void AddUnregisteredGroupChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AddUnregisteredGroupHelp.Text = AddUnregisteredGroupChoice.SelectedItem switch
        {
            UnregisteredGroupDestination { KeepUngrouped: true } => "The file is listed on its own in the project.",
            UnregisteredGroupDestination { GroupId: not null } choice => $"The file joins {choice.Name}.",
            UnregisteredGroupDestination => "A new group named after the file is created for it.",
            _ => string.Empty
        };
    }

    private void AddUnregisteredFileOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && CancelAddUnregisteredFileButton.IsEnabled)
        {
            CloseAddUnregisteredFileDialog();
            e.Handled = true;
        }
    }

    private void CancelAddUnregisteredFile_Click(object sender, RoutedEventArgs e) => CloseAddUnregisteredFileDialog();

    /// <summary>
    /// A notice that waited while this one was shown comes next.
    /// </summary>
    private void CloseAddUnregisteredFileDialog()
    {
        AddUnregisteredFileOverlay.Visibility = Visibility.Collapsed;
        shownUnregisteredFileNotice = null;
        SetLiveRegionText(AddUnregisteredFileError, string.Empty);
        RestoreModalFocus();
        if (pendingUnregisteredFileNotice is { } next)
        {
            pendingUnregisteredFileNotice = null;
            ShowAddUnregisteredFileDialog(next, restoring: true);
        }
    }

    /// <summary>
    /// The file joins the chosen project and group. When the Blender that saved it is still
    /// running, the file shows as open and its incremental saves are followed.
    /// </summary>
    private async void ConfirmAddUnregisteredFile_Click(object sender, RoutedEventArgs e)
    {
        if (shownUnregisteredFileNotice is not { } notice
            || AddUnregisteredProjectChoice.SelectedItem is not UnregisteredProjectDestination destination
            || AddUnregisteredGroupChoice.SelectedItem is not UnregisteredGroupDestination group)
        {
            return;
        }

        ConfirmAddUnregisteredFileButton.IsEnabled = false;
        CancelAddUnregisteredFileButton.IsEnabled = false;
        try
        {
            var installs = await GetInstalledBlenderBuildsAsync();
            cachedReleases ??= await runtime.Catalog.LoadCachedAsync();
            var entry = await runtime.Projects.AddFileAsync(projectDocument, destination.ProjectId, notice.FilePath, installs, cachedReleases);
            if (group.GroupId is { } groupId)
            {
                await runtime.Projects.MoveFilesToGroupAsync(projectDocument, destination.ProjectId, [entry.Id], groupId);
            }
            else if (!group.KeepUngrouped)
            {
                await runtime.Projects.CreateFileGroupAsync(projectDocument, destination.ProjectId,
                    Path.GetFileNameWithoutExtension(notice.FilePath), [entry.Id]);
            }

            if (IsSameProcessRunning(notice.ProcessId, notice.ProcessStartUtc))
            {
                projectLaunchStates[entry.Id] = ProjectLaunchState.Open;
                openFileStatusTimer.Start();
                if (appSettings.TrackIncrementalSaves)
                {
                    runtime.IncrementalSaves.Track(destination.ProjectId, entry.FilePath, new LaunchRecord
                    {
                        FilePath = entry.FilePath,
                        ProcessId = notice.ProcessId,
                        ProcessStartUtc = notice.ProcessStartUtc,
                        OriginProjectId = destination.ProjectId
                    });
                }
            }

            CancelAddUnregisteredFileButton.IsEnabled = true;
            CloseAddUnregisteredFileDialog();
            ReloadProjects(destination.ProjectId, preserveSelection: true);
            PingProjectFiles([entry.Id]);
            SetMainToolbarStatus($"Added {entry.Name} to {destination.Name}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
            or InvalidOperationException or ArgumentException or KeyNotFoundException)
        {
            SetLiveRegionText(AddUnregisteredFileError, exception.Message);
            ConfirmAddUnregisteredFileButton.IsEnabled = true;
            CancelAddUnregisteredFileButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A process id can be reused, so the start time must match too, within two seconds.
    /// </summary>
    private static bool IsSameProcessRunning(int processId, DateTimeOffset startedUtc)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited
                && Math.Abs((process.StartTime.ToUniversalTime() - startedUtc.UtcDateTime).TotalSeconds) < 2;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }
}
