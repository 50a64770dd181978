/*
 * Keeps one JSON cache file per source file under a root directory, named by a lowercase hex
 * SHA-256 of the source file's normalized full path. Loading checks that the file exists and fits
 * the size cap, then parses it. A snapshot missing its fingerprint or asset list, or over the
 * asset cap, counts as NotIndexed; any other is graded Current or Stale by comparing each
 * fingerprint field with the expected one. Saving enforces the same caps, writes to a uniquely
 * named staging file, then moves it over the target. Both directions share one set of JSON
 * options, and both locate the file through GetCacheFilePath, so a save finds the same file a
 * later load uses for that path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BlendDock.Infrastructure.Assets;

/// <summary>
/// The collections default to empty arrays, but a JSON null still overwrites them during
/// deserialization, which is why LoadAsync checks Assets for null.
/// </summary>
public sealed record BlendAssetIndexSnapshot
{
    public required BlendAssetIndexFingerprint Fingerprint { get; init; }
    public DateTimeOffset IndexedUtc { get; init; }
    public int TotalAssetCount { get; init; }
    public int SkippedAssetCount { get; init; }
    public bool IsTruncated { get; init; }
    public IReadOnlyList<BlendDock.Core.Assets.BlendAssetKind> IndexedKinds { get; init; } = Array.Empty<BlendDock.Core.Assets.BlendAssetKind>();
    public IReadOnlyList<BlendDock.Core.Assets.BlendAssetRecord> Assets { get; init; } = Array.Empty<BlendDock.Core.Assets.BlendAssetRecord>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Snapshot is null exactly when Freshness is NotIndexed; Current and Stale always carry the loaded
/// snapshot.
/// </summary>
public sealed record BlendAssetIndexCacheResult(
    BlendDock.Core.Assets.BlendAssetIndexFreshness Freshness,
    BlendAssetIndexSnapshot? Snapshot);

public sealed class BlendAssetIndexCache : IBlendAssetIndexCache
{
    /// <summary>
    /// Enums are written as names rather than numbers, property names match case-insensitively when
    /// reading, and output is compact.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    private readonly string cacheRoot;
    /// <summary>
    /// Both directions enforce this limit: SaveAsync throws when it is exceeded, and LoadAsync
    /// treats an over-limit file as NotIndexed.
    /// </summary>
    internal const int MaximumAssetCount = 25_000;
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    private const long MaximumCacheBytes = 64L * 1024 * 1024;

    public BlendAssetIndexCache(string cacheRoot)
    {
        this.cacheRoot = cacheRoot;
    }

    public async Task<BlendAssetIndexCacheResult> LoadAsync(
        string filePath,
        BlendAssetIndexFingerprint? expectedFingerprint,
        CancellationToken cancellationToken = default)
    {
        var cacheFile = GetCacheFilePath(filePath);
        // An oversized file is reported as NotIndexed before any read, so the same limit the save
        // enforces also caps what is parsed.
        if (!File.Exists(cacheFile) || new FileInfo(cacheFile).Length > MaximumCacheBytes)
        {
            return new(BlendDock.Core.Assets.BlendAssetIndexFreshness.NotIndexed, null);
        }

        // Only malformed JSON is reported as NotIndexed; I/O errors and cancellation reach the
        // caller.
        try
        {
            await using var stream = new FileStream(
                cacheFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            var snapshot = await JsonSerializer.DeserializeAsync<BlendAssetIndexSnapshot>(
                stream,
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            // A file that parses but lacks a fingerprint or asset list, or holds more than 25,000
            // assets, counts as NotIndexed rather than Stale.
            if (snapshot?.Fingerprint is null || snapshot.Assets is null || snapshot.Assets.Count > MaximumAssetCount)
            {
                return new(BlendDock.Core.Assets.BlendAssetIndexFreshness.NotIndexed, null);
            }

            // Without an expected fingerprint a valid snapshot is always Stale, never Current.
            var freshness = expectedFingerprint is not null && Matches(snapshot.Fingerprint, expectedFingerprint)
                ? BlendDock.Core.Assets.BlendAssetIndexFreshness.Current
                : BlendDock.Core.Assets.BlendAssetIndexFreshness.Stale;
            return new(freshness, snapshot);
        }
        catch (JsonException)
        {
            return new(BlendDock.Core.Assets.BlendAssetIndexFreshness.NotIndexed, null);
        }
    }

    public async Task SaveAsync(BlendAssetIndexSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.Assets.Count > MaximumAssetCount)
        {
            throw new BlendAssetIndexException($"Asset index exceeds the {MaximumAssetCount:N0}-item cache limit.");
        }

        // The directory has to exist before the staging file can be created with CreateNew.
        Directory.CreateDirectory(cacheRoot);
        var cacheFile = GetCacheFilePath(snapshot.Fingerprint.FilePath);
        // The 32-hex-digit GUID suffix keeps concurrent saves for the same path from sharing a
        // staging file, and CreateNew throws rather than reuse an existing one.
        var stagingFile = $"{cacheFile}.writing-{Guid.NewGuid():N}";
        try
        {
            await using (var stream = new FileStream(
                stagingFile,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, snapshot, JsonOptions, cancellationToken).ConfigureAwait(false);
                // The size is checked only after the whole snapshot has been serialized. The throw
                // skips the Move, and the finally block removes the oversized staging file.
                if (stream.Position > MaximumCacheBytes)
                {
                    throw new BlendAssetIndexException("Asset index exceeds the cache size limit.");
                }

                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Runs only after the stream has been flushed and disposed, and replaces any previous
            // cache file for this path.
            File.Move(stagingFile, cacheFile, overwrite: true);
        }
        finally
        {
            // After a successful Move the staging file is gone and the delete does nothing.
            // Swallowing cleanup errors keeps them from hiding the original exception or failing a
            // save that succeeded.
            try { File.Delete(stagingFile); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Relative paths resolve against the current directory. Trailing separators are trimmed and
    /// case is folded, so "C:\Proj\Scene.blend\" and "c:\proj\scene.blend" both become
    /// "C:\PROJ\SCENE.BLEND". They therefore hash to the same 64-character name plus ".json".
    /// </summary>
    public string GetCacheFilePath(string filePath)
    {
        var normalizedPath = Path.GetFullPath(filePath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        var pathHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedPath))).ToLowerInvariant();
        return Path.Combine(cacheRoot, pathHash + ".json");
    }

    /// <summary>
    /// All nine fields must agree: numbers exactly, strings ordinally ignoring case. Any change in
    /// the file's size or write time, or in the scanner's path, size, write time, version or build
    /// hash, makes the cache Stale.
    /// </summary>
    private static bool Matches(BlendAssetIndexFingerprint left, BlendAssetIndexFingerprint right)
    {
        return left.SchemaVersion == right.SchemaVersion
            && left.FileSize == right.FileSize
            && left.FileLastWriteUtcTicks == right.FileLastWriteUtcTicks
            && left.ScannerFileSize == right.ScannerFileSize
            && left.ScannerLastWriteUtcTicks == right.ScannerLastWriteUtcTicks
            && string.Equals(left.FilePath, right.FilePath, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ScannerExecutablePath, right.ScannerExecutablePath, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ScannerVersion, right.ScannerVersion, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ScannerBuildHash, right.ScannerBuildHash, StringComparison.OrdinalIgnoreCase);
    }
}
