using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BlendDock.Core.Models;
using Primitives = System.Windows.Controls.Primitives;

namespace BlendDock.App;

public partial class MainWindow
{
    /// <summary>
    /// Starts from the value currently on screen, even mid-animation, and leaves the target as the
    /// base value. With FillBehavior.Stop, the property then rests on that base value once the
    /// animation ends.
    /// </summary>
    private static void AnimateElementDoubleTo(UIElement element, DependencyProperty property, double target,
        System.TimeSpan duration, System.Windows.Media.Animation.IEasingFunction ease)
    {
        // GetValue returns the animated value while an animation runs, so a reversal starts from
        // where the element visibly is.
        var start = (double)element.GetValue(property);
        // The running animation is cleared first so the local value set next takes effect
        // immediately.
        element.BeginAnimation(property, null);
        element.SetValue(property, target);
        element.BeginAnimation(property, new System.Windows.Media.Animation.DoubleAnimation(start, target, duration)
        {
            EasingFunction = ease,
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
        }, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Same as AnimateElementDoubleTo, for Animatable objects such as ScaleTransform, which are not
    /// UIElements.
    /// </summary>
    private static void AnimateAnimatableDoubleTo(System.Windows.Media.Animation.Animatable element, DependencyProperty property, double target,
        System.TimeSpan duration, System.Windows.Media.Animation.IEasingFunction ease)
    {
        var start = (double)element.GetValue(property);
        element.BeginAnimation(property, null);
        element.SetValue(property, target);
        element.BeginAnimation(property, new System.Windows.Media.Animation.DoubleAnimation(start, target, duration)
        {
            EasingFunction = ease,
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
        }, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Grabs the rows whose file id is listed and resets every other row. An empty collection or
    /// active=false resets all rows.
    /// </summary>
    private void SetGrabbedFileRows(IReadOnlyCollection<Guid> fileIds, bool active)
    {
        IsFileDragActive = active;
        // Turned into a set because membership is checked once per row.
        var ids = fileIds.ToHashSet();
        foreach (var row in GetAnimatedProjectFileRows())
            SetFileGrabVisual(row, active && row.DataContext is PreviewFile file && ids.Contains(file.Id));
    }

    private static void SetFileGrabVisual(Border row, bool active)
    {
        var grip = FindVisualChildren<Border>(row).FirstOrDefault(candidate => candidate.Name == "FileGrabOverlay");
        row.RenderTransformOrigin = new Point(0.5, 0.5);
        // A frozen transform, such as a shared identity transform, cannot be animated, so it is
        // replaced with a fresh one.
        if (row.RenderTransform is not ScaleTransform scale || scale.IsFrozen)
        {
            scale = new ScaleTransform(1.0, 1.0);
            row.RenderTransform = scale;
        }
        // Animations are cleared before the values are reset, otherwise a running animation would
        // keep overriding the local values.
        if (!active)
        {
            grip?.BeginAnimation(UIElement.OpacityProperty, null);
            if (grip is not null) grip.Opacity = 0.0;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scale.ScaleX = 1.0;
            scale.ScaleY = 1.0;
            row.BeginAnimation(UIElement.OpacityProperty, null);
            row.Opacity = 1.0;
            return;
        }
        var duration = System.TimeSpan.FromMilliseconds(160);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        if (grip is not null) AnimateElementDoubleTo(grip, UIElement.OpacityProperty, 1.0, duration, ease);
        // A grabbed row shrinks to 98.5% and fades to 78% opacity over 160 ms.
        AnimateAnimatableDoubleTo(scale, ScaleTransform.ScaleXProperty, 0.985, duration, ease);
        AnimateAnimatableDoubleTo(scale, ScaleTransform.ScaleYProperty, 0.985, duration, ease);
        AnimateElementDoubleTo(row, UIElement.OpacityProperty, 0.78, duration, ease);
    }

    private void SetActiveProjectDropTarget(ListBoxItem? item)
    {
        // Called repeatedly while dragging, so an unchanged target must not restart its animation.
        if (ReferenceEquals(activeProjectDropTarget, item)) return;
        SetProjectDropTargetVisual(activeProjectDropTarget, false);
        activeProjectDropTarget = item;
        SetProjectDropTargetVisual(activeProjectDropTarget, true);
    }

    private static void SetProjectDropTargetVisual(ListBoxItem? item, bool active)
    {
        // A null item, or a template without that outline, is ignored.
        if (item?.Template.FindName("ProjectDropTargetOutline", item) is not Border outline) return;
        AnimateElementDoubleTo(outline, UIElement.OpacityProperty, active ? 1 : 0, System.TimeSpan.FromMilliseconds(active ? 150 : 110),
            new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut });
    }

    /// <summary>
    /// A row in a manual group highlights the whole group. An ungrouped row, or
    /// forceInsertionTarget, shows an insertion line on that row instead. A null row clears the
    /// target.
    /// </summary>
    private void SetActiveFileDropTarget(Border row, bool forceInsertionTarget = false)
    {
        var targetGroupId = forceInsertionTarget ? null : (row?.DataContext as PreviewFile)?.ManualGroupId;
        if (ReferenceEquals(activeFileDropTarget, row) && activeFileDropTargetGroupId == targetGroupId) return;
        // Moving between rows of the same group only updates the row, so the group highlight is
        // not re-animated.
        if (activeFileDropTargetGroupId == targetGroupId && targetGroupId is not null)
        {
            activeFileDropTarget = row;
            return;
        }
        // The previous visual is switched off according to the mode it was shown in.
        if (activeFileDropTargetGroupId is { } previousGroupId)
            SetFileGroupDropHighlight(previousGroupId, false);
        else
            SetFileDropInsertionLine(activeFileDropTarget, false);
        activeFileDropTarget = row;
        activeFileDropTargetGroupId = targetGroupId;
        if (targetGroupId is { } groupId)
            SetFileGroupDropHighlight(groupId, true);
        else
            SetFileDropInsertionLine(activeFileDropTarget, true);
    }

    private void SetFileGroupDropHighlight(Guid groupId, bool active)
    {
        var duration = System.TimeSpan.FromMilliseconds(active ? 150 : 110);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        foreach (var row in GetProjectFileRows().Where(candidate => candidate.DataContext is PreviewFile file && file.ManualGroupId == groupId))
            if (FindVisualChildren<Border>(row).FirstOrDefault(candidate => candidate.Name == "GroupDropTargetOverlay") is { } overlay)
                AnimateElementDoubleTo(overlay, UIElement.OpacityProperty, active ? 1 : 0, duration, ease);
    }

    /// <summary>
    /// Fades the line and widens it from 72% to full width. Deactivating reverses this.
    /// </summary>
    private static void SetFileDropInsertionLine(Border? row, bool active)
    {
        if (row is null) return;
        if (FindVisualChildren<Border>(row).FirstOrDefault(candidate => candidate.Name == "FileDropInsertionLine") is not { } line) return;
        var duration = System.TimeSpan.FromMilliseconds(active ? 150 : 110);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        AnimateElementDoubleTo(line, UIElement.OpacityProperty, active ? 1 : 0, duration, ease);
        var scale = line.RenderTransform as ScaleTransform;
        if (scale is null || scale.IsFrozen)
        {
            // Keeps the frozen transform's current width, or 0.72 when none exists, so the
            // animation starts from there.
            scale = new ScaleTransform(scale?.ScaleX ?? 0.72, 1);
            line.RenderTransform = scale;
        }
        AnimateAnimatableDoubleTo(scale, ScaleTransform.ScaleXProperty, active ? 1 : 0.72, duration, ease);
    }

    /// <summary>
    /// Includes the element itself. Each element on the path must be a Visual or Visual3D, because
    /// VisualTreeHelper.GetParent rejects other types.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject element) where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T match) return match;
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        }
        return null;
    }

    /// <summary>
    /// An element counts as within itself.
    /// </summary>
    private static bool IsWithin(DependencyObject element, DependencyObject ancestor)
    {
        while (element is not null)
        {
            if (ReferenceEquals(element, ancestor)) return true;
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    /// <summary>
    /// True when a button, text box, combo box or thumb sits between the pressed element and the
    /// row, with the row excluded. Such presses belong to that control.
    /// </summary>
    private static bool IsInteractiveRowTarget(DependencyObject element, DependencyObject row)
    {
        while (element is not null && !ReferenceEquals(element, row))
        {
            if (element is Primitives.ButtonBase or Primitives.TextBoxBase or ComboBox or Primitives.Thumb) return true;
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    private void ShowProjectNameDialog(PendingProjectAction action, string title, string description, string initialName,
        string confirmText, string? folderPath = null, string? initialCustomInitials = null)
    {
        // Focus is captured before the overlay appears so that closing can return it.
        CaptureModalFocus();
        pendingProjectAction = action;
        pendingFolderPath = folderPath;
        ProjectNameTitle.Text = title;
        ProjectNameDescription.Text = description;
        ProjectNameInput.Text = initialName;
        // None and OpenPlanSettings only show a message, with no name to enter.
        var requestsName = action is not (PendingProjectAction.None or PendingProjectAction.OpenPlanSettings);
        ProjectNameInput.IsEnabled = requestsName;
        ProjectNameField.Visibility = requestsName ? Visibility.Visible : Visibility.Collapsed;
        ProjectNameDialogCard.MinHeight = requestsName ? 292 : 0;
        PlanBuyButton.Visibility = action == PendingProjectAction.OpenPlanSettings ? Visibility.Visible : Visibility.Collapsed;
        CancelProjectNameButton.Visibility = action == PendingProjectAction.None ? Visibility.Collapsed : Visibility.Visible;
        CancelProjectNameButton.Content = action == PendingProjectAction.OpenPlanSettings ? "Not now" : "Cancel";
        var showsInitials = action is PendingProjectAction.CreateBlank or PendingProjectAction.RenameProject or PendingProjectAction.CreateFileGroup;
        ProjectInitialsPanel.Visibility = showsInitials ? Visibility.Visible : Visibility.Collapsed;
        if (showsInitials)
        {
            // Empty or whitespace custom initials mean automatic initials derived from the name.
            var autoInitials = string.IsNullOrWhiteSpace(initialCustomInitials);
            ProjectInitialsAutoToggle.IsChecked = autoInitials;
            ProjectInitialsInput.Text = autoInitials
                ? BuildProjectInitials(initialName)
                : BlendDock.Infrastructure.Projects.ProjectRegistryService.NormalizeCustomInitials(initialCustomInitials);
            ProjectInitialsInput.IsEnabled = !autoInitials;
        }
        SetLiveRegionText(ProjectNameError, string.Empty);
        ConfirmProjectNameButton.Content = confirmText;
        ProjectNameOverlay.Visibility = Visibility.Visible;
        // Deferred so the overlay made visible above can take focus, because a collapsed element
        // cannot.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (ProjectNameInput.IsEnabled)
            {
                ProjectNameInput.Focus();
                ProjectNameInput.SelectAll();
            }
            else
            {
                ConfirmProjectNameButton.Focus();
            }
        });
    }

    private async Task RenameFileAsync(ProjectGroup project, ProjectFileEntry file, string requestedName)
    {
        if (!System.IO.File.Exists(file.FilePath))
            throw new System.IO.FileNotFoundException("The file is missing and cannot be renamed.", file.FilePath);
        // GetFileName strips any directory part, so "a\b.blend" differs from its result and is
        // rejected.
        if (!requestedName.Equals(System.IO.Path.GetFileName(requestedName), StringComparison.Ordinal))
            throw new ArgumentException("Enter a file name, not a path.");
        // "shot" becomes "shot.blend", while "shot.v2" keeps ".v2" and is rejected below.
        var fileName = System.IO.Path.HasExtension(requestedName) ? requestedName : requestedName + ".blend";
        if (!System.IO.Path.GetExtension(fileName).Equals(".blend", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Blender files must use the .blend extension.");
        // Names are compared case-insensitively within the project, excluding the file being
        // renamed.
        if (project.Files.Any(candidate => candidate.Id != file.Id &&
            candidate.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
            throw new System.IO.IOException("A file with this name already exists in the project.");
        var destination = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file.FilePath)!, fileName);
        // A case-only change skips the move and only updates the stored name.
        if (!file.FilePath.Equals(destination, StringComparison.OrdinalIgnoreCase))
        {
            if (System.IO.File.Exists(destination))
                throw new System.IO.IOException("A file with this name already exists in that folder.");
            System.IO.File.Move(file.FilePath, destination);
        }
        // The entry changes only after the move succeeded. If saving then fails, the file on disk
        // already has the new name.
        file.FilePath = destination;
        file.DisplayName = fileName;
        if (file.Metadata is not null) file.Metadata = file.Metadata with { FilePath = destination };
        await runtime.Projects.UpdateFileAsync(projectDocument, default);
    }
}
