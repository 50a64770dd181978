/*
 * Runs one tutorial at a time over the UI and drives an overlay step by step. StartAsync saves the
 * keyboard focus and the captured app state, builds a navigator and runs the start action before
 * showing the first step. The overlay's Next, Previous, Skip and Close events then route into the
 * move and end methods. ShowCurrentAsync runs each step's action, resolves its target and hands
 * both to the overlay. EndAsync records completion or skip, runs the end action, then restores the
 * saved state and focus.
 */
using BlendDock.Core.Tutorials;
using BlendDock.Infrastructure.Persistence;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace BlendDock.App.Onboarding;

public sealed class TutorialEngine
{
    private readonly FrameworkElement root;
    private readonly TutorialOverlay overlay;
    private readonly IReadOnlyDictionary<string, TutorialDefinition> tutorials;
    private readonly TutorialProgressManager progress;
    private readonly TutorialActionRegistry actions;
    private readonly TutorialValidationRegistry validations;
    private readonly UiTargetResolver resolver;
    private readonly Func<object> captureState;
    private readonly Func<object, Task> restoreState;
    private readonly bool persistProgress;
    private TutorialNavigator? navigator;
    private object? savedState;
    private UIElement? focusReturn;
    private bool changingStep;

    public TutorialEngine(
        FrameworkElement root,
        TutorialOverlay overlay,
        IEnumerable<TutorialDefinition> definitions,
        TutorialProgressManager progress,
        TutorialActionRegistry actions,
        TutorialValidationRegistry validations,
        UiTargetResolver resolver,
        Func<object> captureState,
        Func<object, Task> restoreState,
        bool persistProgress = true)
    {
        this.root = root;
        this.overlay = overlay;
        // Ids match case-insensitively, so two definitions whose ids differ only in case make
        // ToDictionary throw.
        tutorials = definitions.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
        this.progress = progress;
        this.actions = actions;
        this.validations = validations;
        this.resolver = resolver;
        this.captureState = captureState;
        this.restoreState = restoreState;
        this.persistProgress = persistProgress;

        overlay.NextRequested += async (_, _) => await MoveNextAsync();
        overlay.PreviousRequested += async (_, _) => await MovePreviousAsync();
        overlay.SkipRequested += async (_, _) => await EndAsync(completed: false);
        overlay.CloseRequested += async (_, _) => await EndAsync(completed: false);
    }

    public bool IsRunning => navigator is not null;

    public IEnumerable<TutorialDefinition> Tutorials => tutorials.Values;

    public bool ShouldAutoStart(string tutorialId)
    {
        // An unknown id gives false rather than an error.
        return tutorials.TryGetValue(tutorialId, out var tutorial) && progress.ShouldAutoStart(tutorial);
    }

    /// <summary>
    /// Uses the same path as the overlay's Next, so the validation and mid-transition guards still
    /// apply.
    /// </summary>
    public Task MoveNextForCaptureAsync()
    {
        return MoveNextAsync();
    }

    public async Task StartAsync(string tutorialId, int initialStep = 0)
    {
        if (!tutorials.TryGetValue(tutorialId, out var tutorial))
            return;

        // The running tutorial is ended as skipped first, so its state is restored before the new
        // state is captured.
        if (IsRunning)
            await EndAsync(completed: false);

        focusReturn = Keyboard.FocusedElement as UIElement;
        savedState = captureState();
        // An out-of-range start is pulled into the step range; for example, step 7 of a five-step
        // tutorial becomes index 4.
        navigator = new TutorialNavigator(tutorial, Math.Clamp(initialStep, 0, tutorial.Steps.Count - 1));
        try
        {
            await actions.ExecuteAsync(tutorial.StartActionId);
            if (persistProgress)
                await progress.RecordStartedAsync(tutorial.Id, navigator.Index);
            await ShowCurrentAsync();
        }
        catch
        {
            // Rolls the engine back to not running, restores state and focus, and rethrows, so a
            // failed start leaves no half-shown tutorial.
            navigator = null;
            overlay.Hide();
            if (savedState is not null)
                await restoreState(savedState);
            savedState = null;
            RestoreFocus();
            throw;
        }
    }

    private async Task MoveNextAsync()
    {
        // Next is ignored while a step is still being shown, or while the current step's
        // validation fails.
        if (navigator is null || changingStep || !validations.IsValid(navigator.Current.ValidationId))
            return;

        // Next on the final step finishes the tutorial as completed.
        if (navigator.IsLast)
        {
            await EndAsync(completed: true);
            return;
        }

        navigator.MoveNext();
        await ShowCurrentAsync();
    }

    private async Task MovePreviousAsync()
    {
        if (navigator is null || changingStep || !navigator.MovePrevious())
            return;

        await ShowCurrentAsync();
    }

    private async Task ShowCurrentAsync()
    {
        if (navigator is null)
            return;

        // The navigator is remembered so that after each await the method can tell whether the
        // tutorial was ended or replaced, and then stop without showing a stale step.
        var current = navigator;
        changingStep = true;
        try
        {
            overlay.BeginTransition();
            await actions.ExecuteAsync(current.Current.ActionId);
            if (navigator != current)
                return;
            var target = await resolver.ResolveAsync(root, current.Current.TargetId);
            if (navigator != current)
                return;
            overlay.ShowStep(current.Current, current.Index, current.Count, target);
            if (persistProgress)
                await progress.RecordStepAsync(current.Tutorial.Id, current.Index);
        }
        finally
        {
            // Runs even when the action or resolver throws, so navigation is never left locked.
            changingStep = false;
        }
    }

    private async Task EndAsync(bool completed)
    {
        if (navigator is null)
            return;

        var completedTutorial = navigator;
        // Cleared before any await, so IsRunning turns false at once, an in-flight
        // ShowCurrentAsync bails out and repeated end requests return early.
        navigator = null;
        overlay.Hide();
        if (persistProgress)
        {
            if (completed)
                await progress.CompleteAsync(completedTutorial.Tutorial.Id);
            else
                await progress.SkipAsync(completedTutorial.Tutorial.Id, completedTutorial.Index);
        }

        try
        {
            await actions.ExecuteAsync(completedTutorial.Tutorial.EndActionId);
        }
        finally
        {
            // In the finally block, state and focus come back even if the end action throws.
            if (savedState is not null)
                await restoreState(savedState);
            savedState = null;
            RestoreFocus();
        }
    }

    private void RestoreFocus()
    {
        var target = focusReturn;
        focusReturn = null;
        // Focus is applied later through the dispatcher at Input priority. It falls back to the
        // root when the saved element is missing, hidden, disabled or not focusable.
        root.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (target is not null && target.IsVisible && target.IsEnabled && target.Focusable)
            {
                Keyboard.Focus(target);
                return;
            }

            root.Focus();
        });
    }
}
