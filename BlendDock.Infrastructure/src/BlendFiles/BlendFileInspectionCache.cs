/*
 * Keeps one JSON inspection snapshot per source file under a cache root, naming each cache file by
 * a SHA-256 hash of the source file's normalized full path. LoadAsync finds that file,
 * deserializes it and grades it NotScanned, Stale or Current by comparing its stored fingerprint
 * with the caller's. SaveAsync writes to a uniquely named staging file beside the target and then
 * moves it over the cache file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BlendDock.Core.Inspection;

namespace BlendDock.Infrastructure.BlendFiles;

/// <summary>
/// Atomically stores immutable inspection snapshots keyed by normalized file path.
/// </summary>
public sealed class BlendFileInspectionCache : IBlendFileInspectionCache
{
    /// <summary>
    /// Cache files larger than 16 MiB (16,777,216 bytes) are reported as NotScanned without being
    /// opened.
    /// </summary>
    private const long MaximumCacheBytes = 16L * 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
    private readonly string _cacheRoot;

    public BlendFileInspectionCache(string cacheRoot)
    {
        _cacheRoot = cacheRoot;
    }

    public async Task<BlendFileInspectionCacheResult> LoadAsync(
        string filePath,
        BlendFileInspectionFingerprint? expectedFingerprint = null,
        CancellationToken cancellationToken = default)
    {
        var cacheFile = GetCacheFilePath(filePath);

        if (!File.Exists(cacheFile))
        {
            return new BlendFileInspectionCacheResult(BlendFileInspectionFreshness.NotScanned, null);
        }

        var cacheFileInfo = new FileInfo(cacheFile);
        if (cacheFileInfo.Length > MaximumCacheBytes)
        {
            return new BlendFileInspectionCacheResult(BlendFileInspectionFreshness.NotScanned, null);
        }

        try
        {
            await using var stream = new FileStream(
                cacheFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            var snapshot = await JsonSerializer.DeserializeAsync<BlendFileInspectionSnapshot>(
                              stream,
                              JsonOptions,
                              cancellationToken)
                          .ConfigureAwait(false);

            // A JSON literal null, or a snapshot without a fingerprint, counts as never scanned
            // rather than stale.
            if (snapshot?.Fingerprint is null)
            {
                return new BlendFileInspectionCacheResult(BlendFileInspectionFreshness.NotScanned, null);
            }

            // With no expected fingerprint, a readable snapshot is always returned as Stale, never
            // Current.
            var freshness = expectedFingerprint is not null && Matches(snapshot.Fingerprint, expectedFingerprint)
                ? BlendFileInspectionFreshness.Current
                : BlendFileInspectionFreshness.Stale;

            return new BlendFileInspectionCacheResult(freshness, snapshot);
        }
        catch (JsonException)
        {
            // Only malformed JSON is absorbed here; I/O errors and cancellation still propagate to
            // the caller.
            return new BlendFileInspectionCacheResult(BlendFileInspectionFreshness.NotScanned, null);
        }
    }

    public async Task SaveAsync(BlendFileInspectionSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        // This runs first because the staging file is created in the same directory as the target.
        Directory.CreateDirectory(_cacheRoot);
        var cacheFile = GetCacheFilePath(snapshot.Fingerprint.FilePath);
        // A fresh GUID per call keeps concurrent saves of one path from sharing a staging file,
        // and CreateNew fails rather than overwrite an existing one.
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
                // The stream is flushed before it is closed, so the whole content is written
                // before the move.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Any existing cache file for this path is replaced by the staged one.
            File.Move(stagingFile, cacheFile, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the staging file is gone, and File.Delete on a missing
                // file does nothing. After a failure, this removes the partial file. Delete errors
                // are swallowed so they never hide the original exception.
                File.Delete(stagingFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    public string GetCacheFilePath(string filePath)
    {
        // On Windows, "C:\Scenes\A.blend\" and "c:/scenes/a.blend" both normalize to
        // "C:\SCENES\A.BLEND" and so share one cache file.
        var normalizedPath = Path.GetFullPath(filePath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        // The 32-byte digest becomes 64 lowercase hex characters, which gives a fixed-length file
        // name.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedPath))).ToLowerInvariant();
        return Path.Combine(_cacheRoot, hash + ".json");
    }

    private static bool Matches(BlendFileInspectionFingerprint left, BlendFileInspectionFingerprint right)
    {
        // Sizes, ticks and schema version must match exactly, while paths, version and build hash
        // ignore case.
        return left.SchemaVersion == right.SchemaVersion &&
               left.FileSize == right.FileSize &&
               left.FileLastWriteUtcTicks == right.FileLastWriteUtcTicks &&
               left.ScannerFileSize == right.ScannerFileSize &&
               left.ScannerLastWriteUtcTicks == right.ScannerLastWriteUtcTicks &&
               string.Equals(left.FilePath, right.FilePath, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(left.ScannerExecutablePath, right.ScannerExecutablePath, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(left.ScannerVersion, right.ScannerVersion, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(left.ScannerBuildHash, right.ScannerBuildHash, StringComparison.OrdinalIgnoreCase);
    }
}
