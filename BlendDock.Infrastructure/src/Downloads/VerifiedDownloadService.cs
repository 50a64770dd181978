/*
 * Downloads a release package only after reading its published SHA-256 value. The body is streamed
 * into a ".partial" file and hashed as it arrives, and the file is renamed to its final name only
 * when the digest matches. Both the package and checksum addresses must pass OfficialUriPolicy
 * before any request is sent, and a checksum address is required. The byte limit is checked
 * against the declared length before streaming and against the running count during it.
 */
using BlendDock.Core.Models;
using System.Security.Cryptography;
using BlendDock.Infrastructure.Catalog;

namespace BlendDock.Infrastructure.Downloads;

/// <summary>
/// Downloads only allow-listed official Blender release assets and refuses a package that does not match its official SHA-256 value.
/// </summary>
public sealed partial class VerifiedDownloadService
{
    private readonly HttpClient httpClient;
    /// <summary>
    /// 4 GiB, the largest package body accepted.
    /// </summary>
    private const long MaximumDownloadBytes = 4L * 1024 * 1024 * 1024;
    public VerifiedDownloadService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<string> DownloadAsync(ReleaseArtifact artifact, string downloadRoot, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        OfficialUriPolicy.EnsureAllowed(artifact.DownloadUri);
        if (artifact.ChecksumUri is null) throw new InvalidOperationException("This build has no official SHA-256 source.");
        OfficialUriPolicy.EnsureAllowed(artifact.ChecksumUri);
        Directory.CreateDirectory(downloadRoot);
        var destination = Path.Combine(downloadRoot, artifact.FileName);
        // The finally block below deletes this file after any failure or cancellation.
        var partial = destination + ".partial";
        try
        {
            // The expected hash is read first, so a bad or missing checksum stops the work before
            // a large transfer starts.
            var expectedHash = await ReadExpectedHashAsync(artifact, cancellationToken).ConfigureAwait(false);
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered in memory.
            using var response = await httpClient.GetAsync(artifact.DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            // When no length is declared, total is null and this comparison is false, so only the
            // streaming check below applies.
            if (total > MaximumDownloadBytes) throw new InvalidDataException("The Blender package is larger than the safety limit.");
            string actualHash;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 131_072, useAsync: true))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[131_072];
                long received = 0;
                while (true)
                {
                    var count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (count == 0) break;
                    received += count;
                    // The count is checked before the chunk is written, so the file never grows
                    // past the limit.
                    if (received > MaximumDownloadBytes) throw new InvalidDataException("The Blender package exceeded the safety limit.");
                    await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, count);
                    // Skipped when the length is unknown or zero; with 131,072 bytes declared and
                    // 65,536 received, 0.5 is reported.
                    if (total > 0) progress?.Report((double)received / total.Value);
                }
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);

                actualHash = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }
            if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded package failed SHA-256 verification.");
            // Overwrites any existing file of that name; after the move the partial path no longer
            // exists, so the finally block deletes nothing.
            File.Move(partial, destination, true);
            return destination;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    private async Task<string> ReadExpectedHashAsync(ReleaseArtifact artifact, CancellationToken cancellationToken)
    {
        using var response = await httpClient.GetAsync(artifact.ChecksumUri, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        EnsurePlainText(response.Content.Headers.ContentType);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Takes the first 64-hex-digit run on a line that names the package; if the file name
            // appears nowhere in the response, the first line holding any such run wins, as with a
            // response that is just the bare digest.
            var match = HashPattern().Match(line);
            if (match.Success && (!text.Contains(artifact.FileName, StringComparison.OrdinalIgnoreCase)
                || line.Contains(artifact.FileName, StringComparison.OrdinalIgnoreCase)))
                return match.Groups[1].Value.ToLowerInvariant();
        }
        throw new InvalidDataException("The official checksum response did not contain a SHA-256 value for this package.");
    }

    private static void EnsurePlainText(System.Net.Http.Headers.MediaTypeHeaderValue? contentType)
    {
        // Accepts a missing content type or media type, any text/ type, or
        // application/octet-stream, and rejects everything else.
        if (contentType is not null && contentType.MediaType?.StartsWith("text/", StringComparison.OrdinalIgnoreCase) == false
            && !contentType.MediaType.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The checksum response was not text.");
    }

    /// <summary>
    /// The lookarounds stop a match inside a longer hex run, so a 128-digit value yields no match
    /// at all.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<![0-9a-f])([0-9a-f]{64})(?![0-9a-f])", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex HashPattern();
}
