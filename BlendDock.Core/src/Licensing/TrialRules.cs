namespace BlendDock.Core.Licensing;

public static class TrialRules
{
    public static readonly TimeSpan Length = TimeSpan.FromDays(14);

    public static DateTimeOffset EndsAt(DateTimeOffset startedAt) => startedAt + Length;

    /// <summary>
    /// The exact end instant already counts as expired.
    /// </summary>
    public static bool IsActive(DateTimeOffset startedAt, DateTimeOffset now) =>
        now < EndsAt(startedAt);

    public static int DaysLeft(DateTimeOffset startedAt, DateTimeOffset now)
    {
        var remaining = EndsAt(startedAt) - now;
        // Partial days round up: 2.1 days left reports 3, any time left reports at least 1.
        return remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalDays);
    }

    /// <summary>
    /// The ending reminder is due on the first refresh with 1–3 days left,
    /// and once more on the last day if it was shown earlier.
    /// </summary>
    public static bool EndingReminderDue(int daysLeft, int? lastReminderDaysLeft) =>
        daysLeft is >= 1 and <= 3 &&
        (lastReminderDaysLeft is null || (daysLeft == 1 && lastReminderDaysLeft > 1));
}
