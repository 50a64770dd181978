using BlendDock.Core.Licensing;
using BlendDock.Infrastructure.Licensing;
using BlendDock.Infrastructure.Persistence;
using BlendDock.Infrastructure.Runtime;

namespace BlendDock.Tests.Licensing;

public sealed class TrialServiceTests : IDisposable
{
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 9, 0, 0, TimeSpan.Zero);
    private readonly TestFolder folder = new();
    private readonly MemoryMarker marker = new();
    private DateTimeOffset now = Start;

    [Fact]
    public async Task TrialStartsOnceEvenWhenTrialJsonIsDeleted()
    {
        await StartedTrialAsync();
        now = Start.AddDays(2);
        Assert.Equal(Start, (await StartedTrialAsync()).StartedAt);

        foreach (var file in Directory.GetFiles(folder.Root))
            File.Delete(file);

        Assert.Equal(Start, (await StartedTrialAsync()).StartedAt);
    }

    [Fact]
    public async Task NoticeFlagsAreKept()
    {
        var trial = await StartedTrialAsync();
        await trial.MarkEndingReminderShownAsync(3);
        await trial.MarkEndNoticeShownAsync();

        var reloaded = await StartedTrialAsync();

        Assert.Equal(3, reloaded.EndingReminderDaysLeft);
        Assert.True(reloaded.EndNoticeShown);
    }

    [Theory]
    [InlineData(13.5, true, null)]
    [InlineData(14, false, EditionRules.BasicProjectLimit)]
    public async Task PlanFollowsTheTrialThenFallsBackToBasic(double daysElapsed, bool isTrial, int? projectLimit)
    {
        using var runtime = new BlendDockRuntime(AppPaths.Create(folder.PathOf("app"), forcePortable: true));
        await runtime.Licensing.LoadAsync();
        var trial = await StartedTrialAsync();
        now = Start.AddDays(daysElapsed);

        var access = PlanAccess.Resolve(runtime.Licensing.CurrentEdition, trial.StartedAt, trial.Now);

        Assert.Equal(isTrial, access.IsTrial);
        Assert.Equal(projectLimit, access.ProjectLimit);
    }

    private async Task<TrialService> StartedTrialAsync()
    {
        var trial = new TrialService(
            new AtomicJsonStore<TrialDocument>(folder.PathOf("trial.json"), static () => new TrialDocument()),
            marker,
            () => now);
        await trial.EnsureStartedAsync();
        return trial;
    }

    public void Dispose() => folder.Dispose();

    private sealed class MemoryMarker : ITrialMarker
    {
        private DateTimeOffset? startedAt;

        public DateTimeOffset? Read() => startedAt;

        public void Write(DateTimeOffset value) => startedAt = value;
    }
}
