using System.Net;
using System.Text.RegularExpressions;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Catalog;

namespace BlendDock.Infrastructure.Blender;

/// <summary>
/// Finds the exact version of the build that saved a file. Official build file names carry the
/// build hash ("blender-4.2.1-stable+v42.396f546c9d82-windows.amd64-release.zip"), so the current
/// and archived build listings on the official builder are searched for a link with that hash.
/// </summary>
public sealed partial class BlenderBuildVersionLookup(HttpClient httpClient)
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

            foreach (Match match in HrefPattern().Matches(html))
            {
                if (Uri.TryCreate(listing, WebUtility.HtmlDecode(match.Groups["href"].Value), out var uri)
                    && parser.TryParse(uri, out var artifact)
                    && artifact!.Version.Family == formatVersion.Family
                    && VersionResolver.HashMatches(buildHash, artifact.BuildHash)
                    && IsOfficial(uri))
                {
                    return artifact.Version;
                }
            }
        }

        return null;
    }

    private static bool IsOfficial(Uri uri)
    {
        try
        {
            OfficialUriPolicy.EnsureAllowed(uri);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    [GeneratedRegex("href\\s*=\\s*[\"'](?<href>[^\"'#]+)[\"']", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HrefPattern();
}
