/*
 * Locates a visible element with nonzero size whose tutorial target id matches the given id,
 * ignoring case. ResolveAsync waits on the dispatcher, searches the visual tree, brings the match
 * into view, then waits again. It returns the element only if it still has size and visibility,
 * and returns null for a blank id.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace BlendDock.App.Onboarding;

public sealed class UiTargetResolver
{
    public async Task<FrameworkElement?> ResolveAsync(DependencyObject root, string targetId)
    {
        if (string.IsNullOrWhiteSpace(targetId))
        {
            return null;
        }

        // An empty callback at Loaded priority completes only after higher-priority work such as
        // layout has run, so the sizes checked are current.
        await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        var target = Find(root, targetId);
        target?.BringIntoView();
        await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        return target is not null && target.IsVisible && target.ActualWidth > 0 && target.ActualHeight > 0
            ? target
            : null;
    }

    private static FrameworkElement? Find(DependencyObject current, string targetId)
    {
        if (current is FrameworkElement element &&
            element.IsVisible &&
            element.ActualWidth > 0 &&
            element.ActualHeight > 0 &&
            string.Equals(TutorialTarget.GetId(element), targetId, StringComparison.OrdinalIgnoreCase))
        {
            return element;
        }

        // The search is depth-first and pre-order, so the first match found wins.
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(current); index++)
        {
            var found = Find(VisualTreeHelper.GetChild(current, index), targetId);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }
}
