using System.Windows;
using BlendDock.App.Inspector;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;

namespace BlendDock.App;

public partial class MainWindow
{
    /// <summary>
    /// Handles group-level inspector actions; if the project or file group is gone, nothing
    /// happens.
    /// </summary>
    private async Task HandleInspectorActionAsync(Guid projectId, Guid groupId, InspectorActionEventArgs e)
    {
        var group = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
        var fileGroup = group?.FileGroups.FirstOrDefault(candidate => candidate.Id == groupId);
        if (group is null || fileGroup is null)
        {
            return;
        }

        if (e.Action == InspectorAction.SaveRemark)
        {
            // The value is compared as given, untrimmed, so whitespace changes still count.
            if (string.Equals(fileGroup.Remark, e.Value, StringComparison.Ordinal))
            {
                return;
            }

            await runtime.Projects.UpdateFileGroupRemarkAsync(projectDocument, group.Id, fileGroup.Id, e.Value);
            ReloadProjects(group.Id, preserveFilters: true);
            SetMainToolbarStatus("Group remark saved");
            return;
        }

        if (e.Action == InspectorAction.RenameGroup)
        {
            // The id is set first because the rename menu handler is reused to act on this group.
            activeFileGroupMenuId = groupId;
            RenameFileGroupMenu_Click(InspectorView, new RoutedEventArgs());
            return;
        }

        if (e.Action == InspectorAction.SelectGroupFiles)
        {
            await SelectFileGroupAsync(groupId);
            return;
        }

        if (e.Action == InspectorAction.ToggleGroup)
        {
            await ToggleManualGroupAsync(groupId);
            // Refreshed so the inspector shows the group's toggled state.
            RefreshInspectorTarget();
            return;
        }

        if (e.Action == InspectorAction.ShowIssues)
        {
            await ShowProjectIssuesAsync(projectId, groupId);
        }
    }

    private async Task HandleInspectorActionAsync(Guid projectId, InspectorTarget target, InspectorActionEventArgs e)
    {
        var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
        if (project is null)
        {
            return;
        }

        // A favorite target only supports Primary, which jumps to the project in the Projects
        // list; other actions are ignored.
        if (target.SelectionKey == "favorite")
        {
            if (e.Action == InspectorAction.Primary)
            {
                ShowNavigationSection(NavigationSection.Projects);
                ProjectList.SelectedItem = allProjects.FirstOrDefault(project => project.Id == projectId);
            }

            return;
        }

        switch (e.Action)
        {
            case InspectorAction.Primary:
                await RefreshProjectFilesAsync(project);
                break;
            // Rename only runs for the currently selected project; otherwise Secondary does
            // nothing.
            case InspectorAction.Secondary when selectedProject?.Id == projectId:
                RenameProjectMenu_Click(InspectorView, new RoutedEventArgs());
                break;
            case InspectorAction.Tertiary:
                OpenProjectFolder(project);
                break;
            case InspectorAction.ShowIssues:
                await ShowProjectIssuesAsync(projectId);
                break;
        }
    }
}
