/*
 * Fetches official Blender listing pages, turns their links into release artifacts, and keeps a
 * JSON cache of every artifact seen. Every page request goes through GetStringAsync, which applies
 * OfficialUriPolicy before sending. ParseArtifactLinks turns links into artifacts, each archive
 * refresh sets their channels from the LTS families on the LTS page, and MergeAndSaveAsync merges
 * the result into the cache. The cache document is the shared state: refreshes load it, merge by
 * download URL and save it whole, while LoadCachedAsync and LoadLtsSupportAsync only read it.
 * Lists returned to callers are deduplicated by URL and sorted newest version first.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Persistence;

namespace BlendDock.Infrastructure.Catalog;

/// <summary>
/// Reads official Blender listing pages without launching a browser. Requested pages and listed
/// download links are checked with the same policy as downloads, so a manipulated page cannot point
/// the client at a third party site.
/// </summary>
public sealed partial class ReleaseCatalogClient
{
    private static readonly Uri DailyUri = new("https://builder.blender.org/download/daily/");
    /// <summary>
    /// The trailing slash matters: family pages are resolved against this base, so "Blender4.2/"
    /// yields .../release/Blender4.2/, whereas a base without the slash would replace the "release"
    /// segment.
    /// </summary>
    private static readonly Uri ArchiveRoot = new("https://download.blender.org/release/");
    private static readonly Uri LtsUri = new("https://www.blender.org/download/lts/");
    private readonly HttpClient _httpClient;
    private readonly ReleaseArtifactParser _parser;
    /// <summary>
    /// One cache document is shared by all refreshes; each merge loads the whole document, changes
    /// it and saves it back.
    /// </summary>
    private readonly AtomicJsonStore<CatalogCacheDocument> _cache;

    public ReleaseCatalogClient(HttpClient httpClient, ReleaseArtifactParser parser, AtomicJsonStore<CatalogCacheDocument> cache)
    {
        _httpClient = httpClient;
        _parser = parser;
        _cache = cache;
    }

    public async Task<IReadOnlyList<ReleaseArtifact>> LoadCachedAsync(CancellationToken cancellationToken = default)
    {
        // Channels are recomputed from the cached LTS family list on every load, so cached
        // artifacts follow the last saved LTS data rather than the channel stored with each entry.
        var document = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        var ltsFamilies = ParseFamilies(document.LtsFamilies);
        return Order(document.Artifacts.Select(artifact => ApplyOfficialArchiveChannel(artifact, ltsFamilies)));
    }

    public async Task<IReadOnlyList<ReleaseArtifact>> RefreshCurrentAsync(BlendDockSettings settings, CancellationToken cancellationToken = default)
    {
        var html = await GetStringAsync(DailyUri, cancellationToken).ConfigureAwait(false);
        // Stable and Lts are always kept. The other channels depend on the settings. Because
        // && binds tighter than ||, each setting only gates its own channels.
        var artifacts = ParseArtifactLinks(_parser, DailyUri, html)
            .Where(artifact =>
                artifact.Channel is BuildChannel.Stable or BuildChannel.Lts ||
                settings.IncludeDailyBuilds && artifact.Channel == BuildChannel.Daily ||
                settings.IncludeExperimentalBuilds && artifact.Channel is BuildChannel.Beta or BuildChannel.Experimental)
            .ToList();
        // The daily page gives no LTS family data, so the merge falls back to the cached families
        // and leaves the saved LTS lists unchanged.
        await MergeAndSaveAsync(artifacts, cancellationToken).ConfigureAwait(false);
        return Order(artifacts);
    }

    public async Task<IReadOnlyList<ReleaseArtifact>> LoadFamilyAsync(BlenderVersion version, CancellationToken cancellationToken = default)
    {
        var familyUri = new Uri(ArchiveRoot, $"Blender{version.Major}.{version.Minor}/");
        // Both pages are requested at once; if either request fails, WhenAll throws before
        // anything is merged, so the cache is left untouched.
        var familyHtmlTask = GetStringAsync(familyUri, cancellationToken);
        var ltsHtmlTask = GetStringAsync(LtsUri, cancellationToken);
        await Task.WhenAll(familyHtmlTask, ltsHtmlTask).ConfigureAwait(false);
        var support = ParseLtsSupport(await ltsHtmlTask.ConfigureAwait(false));
        var html = await familyHtmlTask.ConfigureAwait(false);
        // An archive page can list builds of other families, so only artifacts whose family equals
        // the requested one are kept.
        var artifacts = ParseArtifactLinks(_parser, familyUri, html)
            .Where(artifact => artifact.Version.Family == version.Family)
            .Select(artifact => ApplyOfficialArchiveChannel(artifact, support.AllFamilies))
            .ToList();
        await MergeAndSaveAsync(artifacts, cancellationToken, support).ConfigureAwait(false);
        return Order(artifacts);
    }

    public async Task<IReadOnlyList<ReleaseArtifact>> RefreshLtsAsync(CancellationToken cancellationToken = default)
    {
        var ltsHtml = await GetStringAsync(LtsUri, cancellationToken).ConfigureAwait(false);
        var support = ParseLtsSupport(ltsHtml);
        // One archive page is requested per LTS family, all concurrently; a single failed page
        // aborts the whole refresh before the cache is saved.
        var familyPages = await Task.WhenAll(
            support.AllFamilies.Select(async family =>
            {
                var familyUri = new Uri(ArchiveRoot, $"Blender{family.Major}.{family.Minor}/");
                return (family, familyUri, html: await GetStringAsync(familyUri, cancellationToken).ConfigureAwait(false));
            })).ConfigureAwait(false);
        var artifacts = familyPages
            .SelectMany(page => ParseArtifactLinks(_parser, page.familyUri, page.html)
                .Where(artifact => artifact.Version.Family == page.family.Family)
                .Select(artifact => ApplyOfficialArchiveChannel(artifact, support.AllFamilies)))
            .ToList();
        await MergeAndSaveAsync(artifacts, cancellationToken, support).ConfigureAwait(false);
        return Order(artifacts);
    }

    public async Task<LtsSupportSnapshot> LoadLtsSupportAsync(CancellationToken cancellationToken = default)
    {
        var document = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        var all = ParseFamilies(document.LtsFamilies);
        var maintained = ParseFamilies(document.MaintainedLtsFamilies);
        // Cached lists are used only when both are non-empty; otherwise the built-in fallback
        // snapshot is returned.
        return all.Count > 0 && maintained.Count > 0 ? new LtsSupportSnapshot(all, maintained) : LtsSupportSnapshot.Fallback;
    }

    public async Task<IReadOnlyList<BlenderVersion>> LoadAvailableFamiliesAsync(CancellationToken cancellationToken = default)
    {
        var html = await GetStringAsync(ArchiveRoot, cancellationToken).ConfigureAwait(false);
        // An archive link such as "Blender4.2/" matches FamilyPattern and yields version 4.2;
        // other links are ignored, and repeated families collapse through Distinct.
        return HrefPattern().Matches(html)
            .Select(match => WebUtility.HtmlDecode(match.Groups["href"].Value))
            .Select(href => FamilyPattern().Match(href))
            .Where(match => match.Success)
            .Select(match => BlenderVersion.Parse(match.Groups["version"].Value))
            .Distinct()
            .OrderByDescending(version => version)
            .ToList();
    }

    /// <summary>
    /// A compact switcher should contain one LTS row for each maintained family. Only the newest
    /// LTS release of each family is kept, plus the requested version when it is itself one of the
    /// LTS releases.
    /// </summary>
    public static IReadOnlySet<BlenderVersion> SelectLtsVersionsForDisplay(
        IEnumerable<ReleaseArtifact> artifacts,
        BlenderVersion? requestedVersion = null)
    {
        var ltsVersions = artifacts
            .Where(artifact => artifact.Channel == BuildChannel.Lts)
            .Select(artifact => artifact.Version)
            .Distinct()
            .ToList();

        // The newest version of each LTS family is kept. For example, LTS versions 4.2.3, 4.2.5
        // and 3.6.10 select {4.2.5, 3.6.10}, and a requested 4.2.3 is added afterwards.
        var selected = ltsVersions
            .GroupBy(version => version.Family)
            .Select(group => group.Max()!)
            .ToHashSet();

        if (requestedVersion is { } requested && ltsVersions.Contains(requested))
        {
            selected.Add(requested);
        }

        return selected;
    }

    internal static IEnumerable<ReleaseArtifact> ParseArtifactLinks(ReleaseArtifactParser parser, Uri pageUri, string html)
    {
        // Relative links are resolved against the page URI, and duplicates are dropped by absolute
        // URI, ignoring case, before the parser runs. The method is a lazy iterator, so nothing is
        // parsed until the caller enumerates it.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in HrefPattern().Matches(html))
        {
            var href = WebUtility.HtmlDecode(match.Groups["href"].Value);
            if (!Uri.TryCreate(pageUri, href, out var uri) || !seen.Add(uri.AbsoluteUri) || !parser.TryParse(uri, out var artifact) || artifact is null)
            {
                continue;
            }

            // A link rejected by the official URI policy is skipped rather than failing the whole listing.
            try
            {
                OfficialUriPolicy.EnsureAllowed(artifact.DownloadUri);
            }
            catch (InvalidOperationException)
            {
                continue;
            }

            yield return artifact;
        }
    }

    private async Task MergeAndSaveAsync(
        IReadOnlyCollection<ReleaseArtifact> incoming,
        CancellationToken cancellationToken,
        LtsSupportSnapshot? ltsSupport = null)
    {
        var document = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        // With no snapshot from this refresh, the LTS families saved by an earlier refresh are
        // used instead.
        var ltsFamilies = ltsSupport?.AllFamilies ?? ParseFamilies(document.LtsFamilies);

        // Keep the newest observation of a URL, and normalize LTS channels using the LTS families
        // that belong to the current refresh.
        var merged = document.Artifacts.Concat(incoming)
            .GroupBy(item => item.DownloadUri.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Select(artifact => ApplyOfficialArchiveChannel(artifact, ltsFamilies))
            .OrderByDescending(item => item.Version)
            .ThenBy(item => item.Channel)
            .ThenBy(item => item.Architecture)
            .ToList();
        document.Artifacts = merged;
        document.RefreshedUtc = DateTimeOffset.UtcNow;
        // The stored LTS lists are replaced only when this refresh read the LTS page.
        if (ltsSupport is not null)
        {
            document.LtsFamilies = ltsSupport.AllFamilies.Select(version => version.Family).ToList();
            document.MaintainedLtsFamilies = ltsSupport.MaintainedFamilies.Select(version => version.Family).ToList();
        }

        await _cache.SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    private static LtsSupportSnapshot ParseLtsSupport(string html)
    {
        // Use rendered text rather than raw HTML: that single source gives both the maintained rows
        // and the full supported-family set, while the "Previous LTS Releases" section alone
        // determines which rows are no longer maintained.
        var text = WebUtility.HtmlDecode(HtmlTagPattern().Replace(html, " "));
        text = WhitespacePattern().Replace(text, " ");
        var previousReleasesIndex = text.IndexOf("Previous LTS Releases", StringComparison.OrdinalIgnoreCase);
        var titleMatches = LtsTitlePattern().Matches(text);
        var all = titleMatches
            .Select(match => BlenderVersion.Parse(match.Groups["version"].Value))
            .Distinct()
            .OrderByDescending(version => version)
            .ToList();
        var maintained = titleMatches
            .Where(match => previousReleasesIndex < 0 || match.Index < previousReleasesIndex)
            .Select(match => BlenderVersion.Parse(match.Groups["version"].Value))
            .Distinct()
            .OrderByDescending(version => version)
            .ToList();
        // A page with no titles before the heading leaves maintained empty, and throwing here
        // prevents an empty snapshot from replacing the cached lists.
        if (all.Count == 0 || maintained.Count == 0)
        {
            throw new InvalidDataException("The official Blender LTS listing did not expose its supported families.");
        }

        return new LtsSupportSnapshot(all, maintained);
    }

    private static ReleaseArtifact ApplyOfficialArchiveChannel(
        ReleaseArtifact artifact,
        IReadOnlyCollection<BlenderVersion> ltsFamilies)
    {
        // Only official archive paths can prove LTS ownership; filenames alone cannot. Inside the
        // archive a family is either Lts or Stable, and any other host keeps its parsed channel.
        if (!artifact.DownloadUri.IdnHost.Equals("download.blender.org", StringComparison.OrdinalIgnoreCase) ||
            !artifact.DownloadUri.AbsolutePath.StartsWith("/release/", StringComparison.OrdinalIgnoreCase))
        {
            return artifact;
        }

        // Families are compared by Family, so patch versions such as 4.2.5 match a saved 4.2
        // family.
        var expected = ltsFamilies.Any(family => family.Family == artifact.Version.Family)
            ? BuildChannel.Lts
            : BuildChannel.Stable;
        // The artifact is copied with a new channel only when the channel changes; otherwise the
        // same instance is returned.
        return artifact.Channel == expected ? artifact : artifact with { Channel = expected };
    }

    private static IReadOnlyList<BlenderVersion> ParseFamilies(IEnumerable<string> values) => values
        .Select(value => BlenderVersion.TryParse(value, out var version)
            ? new BlenderVersion(version!.Major, version.Minor, 0, "") // A family is never a patch.
            : (BlenderVersion?)null)
        .Where(family => family is not null)
        .Select(family => family!.Value)
        .Distinct()
        .OrderByDescending(version => version)
        .ToList();

    private static IReadOnlyList<ReleaseArtifact> Order(IEnumerable<ReleaseArtifact> artifacts) => artifacts
        .GroupBy(item => item.DownloadUri.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
        .Select(group => group.First())
        .OrderByDescending(item => item.Version)
        .ThenBy(item => item.Channel)
        .ThenBy(item => item.Architecture)
        .ToList();

    private async Task<string> GetStringAsync(Uri uri, CancellationToken cancellationToken)
    {
        // The policy check runs before any network access, so a disallowed URI throws without
        // sending a request.
        OfficialUriPolicy.EnsureAllowed(uri);
        // The request completes once headers arrive, so a failing status code throws before the
        // body is read.
        using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches single- or double-quoted href values. An href containing '#' does not match at all,
    /// because the class stops at '#' and the closing quote is then missing.
    /// </summary>
    [GeneratedRegex("href\\s*=\\s*[\"'](?<href>[^\"'#]+)[\"']", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HrefPattern();

    /// <summary>
    /// Anchored to the whole decoded href, so only a bare family directory such as "Blender4.2" or
    /// "Blender4.2/" matches.
    /// </summary>
    [GeneratedRegex("^Blender(?<version>\\d+\\.\\d+)/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FamilyPattern();

    /// <summary>
    /// Captures only major.minor from titles such as "Blender 4.2 LTS"; the word boundaries stop it
    /// from matching inside longer words.
    /// </summary>
    [GeneratedRegex(@"\bBlender\s+(?<version>\d+\.\d+)\s+LTS\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LtsTitlePattern();

    /// <summary>
    /// A simple tag stripper: it removes anything between angle brackets and does not treat scripts
    /// or comments specially.
    /// </summary>
    [GeneratedRegex("<[^>]+>", RegexOptions.CultureInvariant)]
    private static partial Regex HtmlTagPattern();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex WhitespacePattern();
}
