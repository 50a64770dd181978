using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BlendDock.Core.Updates;

namespace BlendDock.Infrastructure.Updates;

/// <summary>
/// A newer release found by a version check.
/// </summary>
public sealed record AppUpdateInfo(
    string Version,
    Uri DownloadPage,
    string ReleasedOn,
    Uri? PackageUri = null,
    string? Sha256 = null)
{
    /// <summary>
    /// Installs only when the manifest supplied a verifiable package
    /// and its SHA-256.
    /// </summary>
    public bool CanInstall => PackageUri is not null && Sha256 is not null;
}

/// <summary>Checks the live release endpoint and compares it with the running version.</summary>
public sealed class AppUpdateService
{
    /// <summary>Public manifest URL of the live release channel.</summary>
    public const string LiveManifestUrl = "https://publisher.example/blendock/latest.json";
    public const string DefaultDownloadPage = "https://publisher.example/downloads";

    private readonly HttpClient _http;
    private readonly Uri _manifestUrl;
    private readonly string _currentVersion;

    public AppUpdateService(HttpClient http, Uri manifestUrl, string currentVersion)
    {
        _http = http;
        _manifestUrl = manifestUrl;
        _currentVersion = currentVersion;
    }

    /// <summary>The endpoint to query — overridable for offline testing via
    /// <c>BLENDOCK_UPDATE_MANIFEST</c>.</summary>
    public static Uri ResolveManifestUrl() =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("BLENDOCK_UPDATE_MANIFEST"), UriKind.Absolute, out var url)
            ? url
            : new(LiveManifestUrl);

    public string CurrentVersion => _currentVersion;

    public async Task<AppUpdateInfo?> CheckAsync(CancellationToken cancellationToken = default) =>
        (await CheckWithOutcomeAsync(cancellationToken).ConfigureAwait(false)).Update;

    /// <summary>
    /// Like <see cref="CheckAsync"/>, but reports up-to-date and "could not check" as
    /// different outcomes rather than both collapsing into <c>null</c>.
    /// </summary>
    public async Task<AppUpdateCheck> CheckWithOutcomeAsync(CancellationToken cancellationToken = default)
    {
        ReleaseManifest? manifest;
        try
        {
            using var response = await _http.GetAsync(_manifestUrl, cancellationToken).ConfigureAwait(false);
            // A non-success status counts as a failed check, not as up to date.
            if (!response.IsSuccessStatusCode)
                return new(AppUpdateCheckOutcome.Failed, null);
            manifest = await response.Content.ReadFromJsonAsync<ReleaseManifest>(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
        {
            // Network errors, timeouts, cancellation (arriving as TaskCanceledException) and
            // malformed JSON all become Failed instead of propagating.
            return new(AppUpdateCheckOutcome.Failed, null);
        }

        var latest = manifest?.Version;
        // A manifest without a version, or one not newer than the running build, reports UpToDate.
        if (latest is null || !AppVersion.IsNewer(latest, _currentVersion))
            return new(AppUpdateCheckOutcome.UpToDate, null);

        // The null-forgiving operator holds because a non-null version implies a non-null
        // manifest.
        var packageUri = SafePackageUri(manifest!.PackageUrl);
        var sha256 = manifest.Sha256?.Trim();
        // After trimming, the hash must be exactly 64 hex digits; anything else drops it, and a
        // kept hash is upper-cased.
        if (sha256?.Length != 64 || !sha256.All(Uri.IsHexDigit))
            sha256 = null;
        else
            sha256 = sha256.ToUpperInvariant();

        // Package URI and hash are kept only as a pair: a valid package URL with a 63-character
        // hash yields neither, so CanInstall is false.
        return new(AppUpdateCheckOutcome.Available, new AppUpdateInfo(
            latest.Trim(),
            SafeDownloadPage(manifest.DownloadUrl),
            manifest.ReleasedOn,
            sha256 is null ? null : packageUri,
            packageUri is null ? null : sha256));
    }

    /// <summary>
    /// The package updater receives an executable ZIP, so its URI must be HTTPS on the publisher's host.
    /// Other origins are permitted only when a non-live manifest came from the same origin.
    /// </summary>
    private Uri? SafePackageUri(string? candidate)
    {
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
            return null;
        if (uri.Scheme == Uri.UriSchemeHttps && IsRalrirenHost(uri))
            return uri;

        // Case-insensitive match on the full absolute URI; against the live manifest only the
        // publisher hosts above pass, otherwise scheme, host and port must match the manifest's.
        var liveManifest = _manifestUrl.AbsoluteUri.Equals(LiveManifestUrl, StringComparison.OrdinalIgnoreCase);
        if (liveManifest || !Uri.Compare(uri, _manifestUrl, UriComponents.SchemeAndServer,
            UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase).Equals(0))
        {
            return null;
        }
        return uri;
    }

    private static bool IsRalrirenHost(Uri uri) =>
        uri.Host.Equals("publisher.example", StringComparison.OrdinalIgnoreCase) ||
        uri.Host.Equals("www.publisher.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Never returns null: anything not HTTPS on the publisher hosts falls back to
    /// DefaultDownloadPage.
    /// </summary>
    private static Uri SafeDownloadPage(string? candidate) =>
        Uri.TryCreate(candidate, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        IsRalrirenHost(uri)
            ? uri
            : new(DefaultDownloadPage);

    /// <summary>Shape of the published release manifest.</summary>
    private sealed class ReleaseManifest
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string? DownloadUrl { get; set; }

        [JsonPropertyName("releasedOn")]
        public string ReleasedOn { get; set; }

        [JsonPropertyName("packageUrl")]
        public string? PackageUrl { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }
    }
}
