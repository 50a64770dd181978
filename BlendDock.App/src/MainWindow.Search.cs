/*
 * Clears the project file search while keeping the chosen file reachable: it first expands that
 * file's collapsed manual group, either in the saved project document or, in capture mode, only in
 * the preview list, then scrolls the rebuilt list to the file and refocuses the search box.
 */
using System.Windows;
using System.Windows.Controls;
using BlendDock.Core.Models;

namespace BlendDock.App;

public partial class MainWindow
{
    private async Task ClearFileSearchAndRestoreSelectionAsync()
    {
        // With no filter there is nothing to restore, so the scroll and focus steps are skipped
        // too.
        if (FileSearch.Text.Length == 0)
        {
            return;
        }

        // The anchor is used only while it is still selected; otherwise the first selected id is
        // used, or the default value when nothing is selected.
        var selectedId = selectionAnchorFileId is { } anchor && selectedFileIds.Contains(anchor)
            ? anchor
            : selectedFileIds.FirstOrDefault();
        var projectGroup = FindSelectedProjectGroup();
        var selectedEntry = projectGroup?.Files.FirstOrDefault(file => file.Id == selectedId);
        var selectedGroup = projectGroup?.FileGroups.FirstOrDefault(group => group.Id == selectedEntry?.ManualGroupId);
        // Expanding before the filter is cleared keeps the file out of a collapsed group in the
        // rebuilt list, and the new expanded state is then persisted.
        if (selectedGroup is not null && !selectedGroup.IsExpanded)
        {
            selectedGroup.IsExpanded = true;
            ReloadProjects(projectGroup!.Id, true);
            await runtime.Projects.UpdateFileAsync(projectDocument);
        }
        else if (isCaptureMode)
        {
            var selectedFile = selectedProject?.Files.FirstOrDefault(file => file.Id == selectedId);
            if (selectedFile?.ManualGroupId is { } groupId)
            {
                var selectedGroupHeader = selectedProject!.Files.FirstOrDefault(file =>
                    file.IsManualGroupHeader && file.ManualGroupId == groupId);
                if (selectedGroupHeader is not null && !selectedGroupHeader.IsManualGroupExpanded)
                {
                    // Every file of the group, header included, is copied as expanded and visible,
                    // and the header's status becomes Expanded.
                    UpdatePreviewProjectFiles(selectedProject.Files.Select(file => file.ManualGroupId == groupId
                        ? file with
                        {
                            IsManualGroupExpanded = true,
                            IsManualGroupVisible = true,
                            Status = file.IsManualGroupHeader ? "Expanded" : file.Status,
                        }
                        : file).ToList());
                }
            }
        }
        // Clearing the filter rebuilds the item list, so the scroll waits until Loaded priority
        // when the containers exist. A selected file that is not listed falls back to the first
        // item.
        FileSearch.Text = string.Empty;
        await Dispatcher.InvokeAsync(() =>
        {
            var selectedIndex = Files.ToList().FindIndex(file => file.Id == selectedId);
            var element = ProjectFilesList.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, selectedIndex)) as FrameworkElement;
            element?.BringIntoView();
            FileSearch.Focus();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

}
