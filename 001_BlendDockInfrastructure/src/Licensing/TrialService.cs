// TODO-SKELETON
using BlendDock.Infrastructure.Persistence;
namespace BlendDock.Infrastructure.Licensing;
public sealed class TrialDocument { }
public sealed class RegistryTrialMarker : ITrialMarker { public DateTimeOffset? Read() => null; public void Write(DateTimeOffset startedAt) { } }
public sealed class TrialService
{
    public TrialService(AtomicJsonStore<TrialDocument> store, ITrialMarker marker, Func<DateTimeOffset> clock) { }
    public DateTimeOffset? StartedAt => throw new NotImplementedException();
    public DateTimeOffset Now => throw new NotImplementedException();
    public Task EnsureStartedAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
