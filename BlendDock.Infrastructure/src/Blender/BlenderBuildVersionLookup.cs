using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Catalog;

namespace BlendDock.Infrastructure.Blender;

/// <summary>
/// Finds the exact version of the build that saved a file. Official build file names carry the
/// build hash ("blender-4.2.1-stable+v42.396f546c9d82-windows.amd64-release.zip"), so the current
/// and archived build listings on the official builder are searched for a link with that hash.
/// </summary>
public sealed class BlenderBuildVersionLookup(HttpClient httpClient)
{
    private static readonly Uri[] ListingUris =
    [
        new("https://builder.blender.org/download/daily/"),
        new("https://builder.blender.org/download/daily/archive/"),
    ];

    private readonly ReleaseArtifactParser parser = new();

    /// <summary>
    /// Returns null when no official link in the file's family carries the hash, or when a listing
    /// can't be fetched. Links to any other host are ignored.
    /// </summary>
    public async Task<BlenderVersion?> ResolveAsync(
        BlenderVersion formatVersion,
        string buildHash,
        CancellationToken cancellationToken = default)
    {
        foreach (var listing in ListingUris)
        {
            string html;
            try
            {
                OfficialUriPolicy.EnsureAllowed(listing);
                html = await httpClient.GetStringAsync(listing, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                return null;
            }

            var match = ReleaseCatalogClient.ParseArtifactLinks(parser, listing, html).FirstOrDefault(artifact =>
                artifact.Version.Family == formatVersion.Family && VersionResolver.HashMatches(buildHash, artifact.BuildHash));
            if (match is not null)
            {
                return match.Version;
            }
        }

        return null;
    }
}
