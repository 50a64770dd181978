/*
 * Saves edits made in the inspector's row controls: a file's remark, its Blender version override,
 * and a manual group header's remark. Each handler maps the control's PreviewFile back to its
 * entry in the selected project, returns early when that entry is gone or the value is unchanged,
 * and writes the change through runtime.Projects. Remark edits then replace just that row in
 * Files, while a version change reloads the projects.
 */
using System.Windows;
using System.Windows.Controls;
using BlendDock.App.Inspector;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;

namespace BlendDock.App;

public partial class MainWindow
{
    private async void InspectorRemark_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox { DataContext: PreviewFile preview } textBox)
        {
            var group = FindSelectedProjectGroup();
            var file = group?.Files.FirstOrDefault(candidate => candidate.Id == preview.Id);
            if (group is null || file is null)
            {
                return;
            }

            // Trimming before the ordinal comparison means added surrounding whitespace saves
            // nothing, while a change of case does save.
            var remark = textBox.Text.Trim();
            if (remark.Equals(file.Remark, StringComparison.Ordinal))
            {
                return;
            }

            file.Remark = remark;
            await runtime.Projects.UpdateFileAsync(projectDocument);
            // The row is replaced with an updated copy; a preview no longer in Files is skipped,
            // but the remark stays saved.
            var updatedIndex = Files.IndexOf(preview);
            if (updatedIndex >= 0)
            {
                Files[updatedIndex] = preview with { Remark = remark };
            }

            SetMainToolbarStatus("Remark saved");
        }
    }

    private async void InspectorVersionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { DataContext: PreviewFile preview, SelectedItem: not null } combo)
        {
            return;
        }

        var selectedVersion = (combo.SelectedItem as VersionOption)?.Label;
        // Labels compare case-insensitively, so reselecting the version already shown writes
        // nothing.
        if (selectedVersion is null || selectedVersion.Equals(preview.Version, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var currentGroup = FindSelectedProjectGroup();
        var file = currentGroup?.Files.FirstOrDefault(candidate => candidate.Id == preview.Id);
        if (currentGroup is null || file is null)
        {
            return;
        }

        // Choosing the file's original version clears the override instead of storing it; a label
        // that does not parse leaves the file untouched.
        if (selectedVersion.Equals(preview.OriginalVersion, StringComparison.OrdinalIgnoreCase))
        {
            file.SelectedVersionOverride = null;
        }
        else if (BlenderVersion.TryParse(selectedVersion, out var parsedVersion))
        {
            file.SelectedVersionOverride = parsedVersion;
        }
        else
        {
            return;
        }

        await runtime.Projects.UpdateFileAsync(projectDocument);
        // Unlike remarks, a version change is shown by reloading the projects with the current
        // filters kept.
        ReloadProjects(currentGroup.Id, preserveFilters: true);
    }

    private async void GroupHeaderRemark_LostFocus(object sender, RoutedEventArgs e)
    {
        // Only manual group headers carry a group remark, and for them the preview's Id is the
        // group's Id.
        if (sender is TextBox { DataContext: PreviewFile { IsManualGroupHeader: true } preview } textBox)
        {
            var group = FindSelectedProjectGroup();
            var fileGroup = group?.FileGroups.FirstOrDefault(candidate => candidate.Id == preview.Id);
            if (group is null || fileGroup is null)
            {
                return;
            }

            var remark = textBox.Text.Trim();
            if (remark.Equals(fileGroup.Remark, StringComparison.Ordinal))
            {
                return;
            }

            await runtime.Projects.UpdateFileGroupRemarkAsync(projectDocument, group.Id, fileGroup.Id, remark);
            var updatedIndex = Files.IndexOf(preview);
            if (updatedIndex >= 0)
            {
                Files[updatedIndex] = preview with { Remark = remark };
            }

            SetMainToolbarStatus("Group remark saved");
        }
    }
}
