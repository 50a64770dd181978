using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace BlendDock.Tests.Infrastructure;

public enum BlendCompression { None, Gzip, Zstd }

/// <summary>
/// Header layouts: the legacy 12-byte header with 8-byte ("-") or 4-byte ("_") pointers, and the
/// current 17-byte header ("17-01v", 32-byte block headers).
/// </summary>
public enum BlendLayout { Legacy64, Legacy32, Current }

/// <summary>
/// Writes a small little-endian .blend file as Blender lays it out: header, REND, an optional TEST
/// preview two pixels wide (width, height, bottom-up RGBA rows), GLOB (sub-version at 4, build hash
/// at 64), ENDB.
/// </summary>
public static class BlendFileWriter
{
    public const string BuildHash = "a1b2c3d4e5f6";
    public const short SubVersion = 7;
    private const int PreviewWidth = 2;

    public static string Write(
        string path,
        int version = 405,
        BlendCompression compression = BlendCompression.None,
        BlendLayout layout = BlendLayout.Legacy64,
        byte[]? previewRgba = null)
    {
        var body = new MemoryStream();
        body.Write(Encoding.ASCII.GetBytes(layout switch
        {
            BlendLayout.Current => $"BLENDER17-01v{version:D4}",
            BlendLayout.Legacy32 => $"BLENDER_v{version:D3}",
            _ => $"BLENDER-v{version:D3}"
        }));
        Block(body, layout, "REND", new byte[72]);
        if (previewRgba is not null)
        {
            var preview = new byte[8 + previewRgba.Length];
            BinaryPrimitives.WriteInt32LittleEndian(preview, PreviewWidth);
            BinaryPrimitives.WriteInt32LittleEndian(preview.AsSpan(4), previewRgba.Length / 4 / PreviewWidth);
            previewRgba.CopyTo(preview, 8);
            Block(body, layout, "TEST", preview);
        }
        var glob = new byte[128];
        BinaryPrimitives.WriteInt16LittleEndian(glob.AsSpan(4), SubVersion);
        Encoding.ASCII.GetBytes(BuildHash).CopyTo(glob, 64);
        Block(body, layout, "GLOB", glob);
        Block(body, layout, "ENDB", []);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var file = File.Create(path);
        using Stream output = compression switch
        {
            BlendCompression.Gzip => new GZipStream(file, CompressionLevel.Fastest),
            BlendCompression.Zstd => new ZstdSharp.CompressionStream(file),
            _ => file
        };
        output.Write(body.ToArray());
        return path;
    }

    private static void Block(Stream stream, BlendLayout layout, string code, byte[] data)
    {
        // Legacy: code, int32 length, old pointer, SDNA index, count. Current: code, SDNA index,
        // 8-byte pointer, int64 length, int64 count.
        var header = new byte[layout switch { BlendLayout.Current => 32, BlendLayout.Legacy32 => 20, _ => 24 }];
        Encoding.ASCII.GetBytes(code).CopyTo(header, 0);
        if (layout == BlendLayout.Current)
            BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(16), data.Length);
        else
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), data.Length);
        stream.Write(header);
        stream.Write(data);
    }
}
