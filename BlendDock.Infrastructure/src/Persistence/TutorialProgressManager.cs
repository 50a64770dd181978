/*
 * Records first-run tutorial progress on a shared settings object and persists the whole settings
 * document through SettingsService after each change. Each method mutates the in-memory entry
 * first and then saves, so a failed save leaves the change in memory but not on disk.
 */
using BlendDock.Core.Models;
using BlendDock.Core.Tutorials;

namespace BlendDock.Infrastructure.Persistence;

public sealed class TutorialProgressManager(SettingsService settingsService, BlendDockSettings settings)
{
    /// <summary>
    /// Auto-starts only first-run tutorials that have no entry or one never shown, completed or
    /// skipped; RecordStartedAsync sets HasBeenShown, so a started tutorial never auto-starts
    /// again.
    /// </summary>
    public bool ShouldAutoStart(TutorialDefinition tutorial) =>
        tutorial.IsFirstRun &&
        (!settings.TutorialProgress.Tutorials.TryGetValue(tutorial.Id, out var entry) ||
         (!entry.HasBeenShown && !entry.Completed && !entry.Skipped));

    public async Task RecordStartedAsync(string tutorialId, int stepIndex = 0)
    {
        var entry = GetEntry(tutorialId);
        entry.HasBeenShown = true;
        // Negative indexes clamp to 0, so -3 is stored as 0.
        entry.LastStepIndex = Math.Max(0, stepIndex);
        await settingsService.SaveAsync(settings).ConfigureAwait(false);
    }

    public async Task RecordStepAsync(string tutorialId, int stepIndex)
    {
        var entry = GetEntry(tutorialId);
        entry.LastStepIndex = Math.Max(0, stepIndex);
        await settingsService.SaveAsync(settings).ConfigureAwait(false);
    }

    public async Task CompleteAsync(string tutorialId)
    {
        var entry = GetEntry(tutorialId);
        entry.Completed = true;
        // Completion overrides an earlier skip.
        entry.Skipped = false;
        entry.CompletedUtc = DateTimeOffset.UtcNow;
        settings.TutorialProgress.LastCompletedTutorialId = tutorialId;
        await settingsService.SaveAsync(settings).ConfigureAwait(false);
    }

    public async Task SkipAsync(string tutorialId, int stepIndex)
    {
        var entry = GetEntry(tutorialId);
        entry.Skipped = true;
        entry.LastStepIndex = Math.Max(0, stepIndex);
        await settingsService.SaveAsync(settings).ConfigureAwait(false);
    }

    public Task ResetAsync()
    {
        // Replaces all progress, including dismissed tips and the last completed id.
        settings.TutorialProgress = new TutorialProgressState();
        return settingsService.SaveAsync(settings);
    }

    public async Task DismissTipAsync(string tipId)
    {
        // Tips already dismissed, matched ignoring case, return without saving.
        if (settings.TutorialProgress.DismissedTips.Contains(tipId, StringComparer.OrdinalIgnoreCase)) return;
        settings.TutorialProgress.DismissedTips.Add(tipId);
        await settingsService.SaveAsync(settings).ConfigureAwait(false);
    }

    private TutorialProgressEntry GetEntry(string tutorialId)
    {
        // Creates and stores an entry on first use so callers can mutate it directly.
        if (!settings.TutorialProgress.Tutorials.TryGetValue(tutorialId, out var entry))
        {
            entry = new TutorialProgressEntry();
            settings.TutorialProgress.Tutorials[tutorialId] = entry;
        }

        return entry;
    }
}
