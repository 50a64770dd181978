namespace BlendDock.Infrastructure.Licensing;

/// <summary>
/// The persisted trial record.
/// </summary>
public sealed class TrialDocument
{
    /// <summary>
    /// Null until the first launch starts the trial.
    /// </summary>
    public DateTimeOffset? StartedAt { get; set; }

    /// <summary>
    /// The days left when the ending reminder was last shown; null when it never was.
    /// </summary>
    public int? EndingReminderDaysLeft { get; set; }

    public bool EndNoticeShown { get; set; }
}
