/*
 * Writes small .blend files with BlendFileWriter across compression kinds and header layouts. It
 * checks that the project register's metadata reader and the thumbnail reader both decode them,
 * and that a text file given a .blend name yields no thumbnail.
 */
namespace BlendDock.Tests.Infrastructure;

public sealed class BlendFileReaderTests
{
    /// <summary>
    /// The rows cover each compression over the legacy 64-bit layout, the legacy 32-bit layout
    /// uncompressed, and the current layout under Zstd.
    /// </summary>
    [Theory]
    [InlineData(BlendCompression.None, BlendLayout.Legacy64)]
    [InlineData(BlendCompression.Gzip, BlendLayout.Legacy64)]
    [InlineData(BlendCompression.Zstd, BlendLayout.Legacy64)]
    [InlineData(BlendCompression.None, BlendLayout.Legacy32)]
    [InlineData(BlendCompression.Zstd, BlendLayout.Current)]
    public async Task Readers_ReadVersionBuildHashAndPreview(BlendCompression compression, BlendLayout layout)
    {
        using var data = await TestServices.StartAsync();
        var (document, project) = await data.ProjectWithFilesAsync();
        // Two rows of two RGBA pixels, bottom row first as Blender stores them.
        byte[] rgba = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16];
        // Version 405 is expected back as the format text "4.5".
        var path = BlendFileWriter.Write(data.Folder.PathOf("scene.blend"), 405, compression, layout, rgba);

        var metadata = (await data.Projects.AddFileAsync(document, project.Id, path, [])).Metadata!;
        var thumbnail = await data.Runtime.FileThumbnails.ReadAsync(path);

        // IsCompressed is expected to be true for both Gzip and Zstd, and false only for None.
        Assert.Equal(
            ("4.5", (int)BlendFileWriter.SubVersion, BlendFileWriter.BuildHash, compression != BlendCompression.None),
            (metadata.FormatVersionText, metadata.FileSubversion, metadata.BuildHash, metadata.IsCompressed));
        Assert.NotNull(thumbnail);
        Assert.Equal((2, 2), (thumbnail.Width, thumbnail.Height));
        // Top row first, each pixel as BGRA.
        Assert.Equal([11, 10, 9, 12, 15, 14, 13, 16, 3, 2, 1, 4, 7, 6, 5, 8], thumbnail.BgraPixels);
    }

    [Fact]
    public async Task NotABlendFile_HasNoThumbnail()
    {
        using var data = await TestServices.StartAsync();
        var path = data.Folder.PathOf("notes.blend");
        File.WriteAllText(path, "These are notes, not a Blender file.");

        // The register marks its metadata unreadable: see AddFiles_AddsEachPathOnceAndMarksMissingAndUnreadableFiles.
        Assert.Null(await data.Runtime.FileThumbnails.ReadAsync(path));
    }
}
