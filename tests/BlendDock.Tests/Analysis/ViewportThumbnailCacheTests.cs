/*
 * Stores a viewport preview for a blend path in the runtime's thumbnail cache. A second store,
 * from a file that now holds text, throws InvalidDataException and leaves the earlier copy in
 * place.
 */
namespace BlendDock.Tests.Analysis;

public sealed class ViewportThumbnailCacheTests
{
    [Fact]
    public async Task StoreKeepsThePreviewUnderTheBlendPathAndRefusesANonPng()
    {
        using var data = await TestServices.StartAsync();
        var (folder, cache) = (data.Folder, data.Runtime.ViewportThumbnails);
        var preview = folder.PathOf("session.viewport.png");
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        await File.WriteAllBytesAsync(preview, png);

        await cache.StoreAsync(folder.PathOf("Shot.blend"), preview);
        await File.WriteAllTextAsync(preview, "not an image");
        await Assert.ThrowsAsync<InvalidDataException>(() => cache.StoreAsync(folder.PathOf("Shot.blend"), preview));

        // The lookup uses a lowercase name and a trailing slash, yet must resolve to the same
        // cache file as the stored path.
        Assert.Equal(png, await File.ReadAllBytesAsync(cache.GetCacheFilePath(folder.PathOf("shot.blend") + "/")));
    }
}
