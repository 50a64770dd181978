using System.Security.Cryptography;
using System.Text;

namespace BlendDock.Infrastructure.BlendFiles;

/// <summary>
/// Keeps the viewport preview that Blender wrote at a save, one PNG per .blend, keyed by the
/// normalized .blend path like the inspection and asset-index caches.
/// </summary>
public sealed class ViewportThumbnailCache
{
    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private readonly string cacheRoot;

    public ViewportThumbnailCache(string cacheRoot)
    {
        this.cacheRoot = cacheRoot;
    }

    /// <summary>
    /// Copies the preview over any earlier one for the same .blend. The preview is read once, so a
    /// bridge rewriting it meanwhile cannot tear the copy; a file that is not a PNG throws
    /// InvalidDataException and leaves the earlier thumbnail in place.
    /// </summary>
    public async Task StoreAsync(string blendPath, string viewportPreviewPath, CancellationToken cancellationToken = default)
    {
        var image = await File.ReadAllBytesAsync(viewportPreviewPath, cancellationToken).ConfigureAwait(false);
        if (!image.AsSpan().StartsWith(PngSignature))
        {
            throw new InvalidDataException("The viewport preview is not a PNG image.");
        }

        Directory.CreateDirectory(cacheRoot);
        var cacheFile = GetCacheFilePath(blendPath);
        var stagingFile = $"{cacheFile}.writing-{Guid.NewGuid():N}";
        try
        {
            await File.WriteAllBytesAsync(stagingFile, image, cancellationToken).ConfigureAwait(false);
            File.Move(stagingFile, cacheFile, overwrite: true);
        }
        finally
        {
            try { File.Delete(stagingFile); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Where the thumbnail of a .blend is kept, whether or not one has been stored.
    /// </summary>
    public string GetCacheFilePath(string blendPath)
    {
        var normalizedPath = Path.GetFullPath(blendPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedPath))).ToLowerInvariant();
        return Path.Combine(cacheRoot, hash + ".png");
    }
}
