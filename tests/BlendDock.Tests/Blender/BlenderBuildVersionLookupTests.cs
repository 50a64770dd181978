/*
 * Feeds BlenderBuildVersionLookup two canned build listings through a fake HTTP handler and checks
 * which patch version it gives for a build hash in the 4.2 family. A hash found only behind a link
 * to another host is ignored. An unknown hash or a failing status gives null. Every request must
 * go to the listings' own host.
 */
using System.Net;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Blender;

namespace BlendDock.Tests.Blender;

public sealed class BlenderBuildVersionLookupTests
{
    /// <summary>
    /// Build archive name pattern: slot 0 takes the version, slot 1 the build hash.
    /// </summary>
    private const string Build = "blender-{0}-stable+v42.{1}-windows.amd64-release.zip";

    [Theory]
    [InlineData("396f546c9d82", HttpStatusCode.OK, "4.2.1")]
    [InlineData("0123456789ab", HttpStatusCode.OK, null)]
    [InlineData("396f546c9d82", HttpStatusCode.ServiceUnavailable, null)]
    public async Task ResolvesBuildHashFromOfficialListingsOnly(string hash, HttpStatusCode status, string? expected)
    {
        // The current listing holds only a foreign-host decoy; the archive holds the official build.
        var pages = new Dictionary<string, string>
        {
            ["https://builder.blender.org/download/daily/"] =
                $"<a href=\"https://mirror.example/{string.Format(Build, "4.2.9", "396f546c9d82")}\">x</a>",
            ["https://builder.blender.org/download/daily/archive/"] =
                $"<a href=\"{string.Format(Build, "4.3.0", "aaaaaaaaaaaa")}\">x</a><a href=\"{string.Format(Build, "4.2.1", "396f546c9d82")}\">x</a>",
        };
        var requested = new List<Uri>();
        using var client = new HttpClient(new PageHandler(request =>
        {
            requested.Add(request.RequestUri!);
            // Every response carries the row's status code. An address outside the two pages has
            // no entry, so the indexer throws from inside the handler.
            return new HttpResponseMessage(status) { Content = new StringContent(pages[request.RequestUri!.AbsoluteUri]) };
        }));

        var version = await new BlenderBuildVersionLookup(client).ResolveAsync(new BlenderVersion(4, 2), hash);

        // For the known hash the answer is 4.2.1 from the archive, not 4.2.9 from the other-host
        // link in the current listing.
        Assert.Equal(expected, version?.ToString());
        Assert.All(requested, uri => Assert.Equal("builder.blender.org", uri.Host));
    }

    private sealed class PageHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(respond(request));
    }
}
