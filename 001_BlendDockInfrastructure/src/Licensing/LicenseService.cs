// TODO-SKELETON
using BlendDock.Core.Licensing;
using BlendDock.Infrastructure.Persistence;
namespace BlendDock.Infrastructure.Licensing;
public sealed class LicenseService
{
    public LicenseService(AtomicJsonStore<LicenseDocument> store, HttpClient httpClient, Uri serviceRoot) { }
    public static Uri ResolveServiceRoot() => throw new NotImplementedException();
    public Edition CurrentEdition => throw new NotImplementedException();
    public Task LoadAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
