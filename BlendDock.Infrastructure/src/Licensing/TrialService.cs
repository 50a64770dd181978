using BlendDock.Core.Licensing;
using BlendDock.Infrastructure.Persistence;

namespace BlendDock.Infrastructure.Licensing;

/// <summary>
/// The one 14-day trial (<see cref="TrialRules"/>) and which of its notices were shown. The start
/// is kept both in trial.json and in the marker, and the earlier of the two wins, so neither a
/// deleted nor an edited trial.json starts the trial again.
/// </summary>
public sealed class TrialService(AtomicJsonStore<TrialDocument> store, ITrialMarker marker, Func<DateTimeOffset> clock)
{
    private TrialDocument document = new();

    /// <summary>
    /// Null until <see cref="EnsureStartedAsync"/> runs.
    /// </summary>
    public DateTimeOffset? StartedAt => document.StartedAt;

    public DateTimeOffset Now => clock();

    public int? EndingReminderDaysLeft => document.EndingReminderDaysLeft;

    public bool EndNoticeShown => document.EndNoticeShown;

    /// <summary>
    /// Starts the trial now on the first launch; later launches only bring the file and the marker
    /// back to the same start. A start later than now (an edited file, or a clock set back) starts
    /// the trial now, so no stored date lengthens it past 14 days.
    /// </summary>
    public async Task EnsureStartedAsync(CancellationToken cancellationToken = default)
    {
        var loaded = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        var marked = marker.Read();
        var startedAt = new[] { loaded.StartedAt, marked, Now }.Min()!.Value;
        if (marked != startedAt)
        {
            marker.Write(startedAt);
        }

        if (loaded.StartedAt != startedAt)
        {
            loaded.StartedAt = startedAt;
            await store.SaveAsync(loaded, cancellationToken).ConfigureAwait(false);
        }

        document = loaded;
    }

    public Task MarkEndingReminderShownAsync(int daysLeft)
    {
        document.EndingReminderDaysLeft = daysLeft;
        return store.SaveAsync(document);
    }

    public Task MarkEndNoticeShownAsync()
    {
        document.EndNoticeShown = true;
        return store.SaveAsync(document);
    }
}
