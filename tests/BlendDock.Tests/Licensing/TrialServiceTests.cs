/*
 * Checks TrialService. The start time is recorded once and kept across restarts, even when
 * trial.json is deleted, because an ITrialMarker also holds it. The reminder and end-notice flags
 * persist. The runtime's CurrentAccess follows the trial until 14 days have passed and then falls
 * back to the Basic project limit. MemoryMarker is the in-memory marker used here.
 */
using BlendDock.Core.Licensing;
using BlendDock.Infrastructure.Licensing;
using BlendDock.Infrastructure.Persistence;

namespace BlendDock.Tests.Licensing;

public sealed class TrialServiceTests
{
    [Fact]
    public async Task TrialStartsOnceEvenWhenTrialJsonIsDeleted()
    {
        // The runtime's registry marker does nothing off Windows, so this trial keeps its marker in memory.
        using var folder = new TestFolder();
        var marker = new MemoryMarker();
        var start = new DateTimeOffset(2025, 3, 1, 9, 0, 0, TimeSpan.Zero);
        // The local functions capture this variable, so reassigning it moves the clock for every
        // service created afterwards.
        var now = start;
        // Each call builds a new service over the same file and marker, as a program restart
        // would.
        async Task<DateTimeOffset?> StartedAtAsync()
        {
            var trial = new TrialService(
                new AtomicJsonStore<TrialDocument>(folder.PathOf("trial.json"), static () => new TrialDocument()), marker, () => now);
            await trial.EnsureStartedAsync();
            return trial.StartedAt;
        }

        await StartedAtAsync();
        // Two days later the start time stays at the first value.
        now = start.AddDays(2);
        Assert.Equal(start, await StartedAtAsync());

        // With trial.json gone, the start time can only come back from the marker.
        foreach (var file in Directory.GetFiles(folder.Root))
            File.Delete(file);

        Assert.Equal(start, await StartedAtAsync());
    }

    [Fact]
    public async Task NoticeFlagsAreKept()
    {
        using var data = await TestServices.StartAsync();
        await data.Runtime.Trial.MarkEndingReminderShownAsync(3);
        await data.Runtime.Trial.MarkEndNoticeShownAsync();

        var reloaded = (await data.ReopenAsync()).Trial;

        Assert.Equal(3, reloaded.EndingReminderDaysLeft);
        Assert.True(reloaded.EndNoticeShown);
    }

    /// <summary>
    /// With 13.5 days elapsed, 0.5 days remain, shown as 1. At 14 days the trial is over and the
    /// Basic limit applies. A start 30 days in the future reports 14 days left, not 44.
    /// </summary>
    [Theory]
    [InlineData(13.5, true, null, 1)]
    [InlineData(14, false, EditionRules.BasicProjectLimit, 0)]
    [InlineData(-30, true, null, 14)]
    public async Task PlanFollowsTheTrialThenFallsBackToBasic(double daysElapsed, bool isTrial, int? projectLimit, int daysLeft)
    {
        using var data = await TestServices.StartAsync(trialStartedDaysAgo: daysElapsed);

        var access = data.Runtime.CurrentAccess;

        Assert.Equal(isTrial, access.IsTrial);
        Assert.Equal(projectLimit, access.ProjectLimit);
        Assert.Equal(daysLeft, access.TrialDaysLeft);
    }

    private sealed class MemoryMarker : ITrialMarker
    {
        /// <summary>
        /// Stays null until the first Write.
        /// </summary>
        private DateTimeOffset? startedAt;

        public DateTimeOffset? Read() => startedAt;

        public void Write(DateTimeOffset value) => startedAt = value;
    }
}
