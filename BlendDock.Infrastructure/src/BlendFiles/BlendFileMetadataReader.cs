/*
 * Reads identifying metadata from a Blender file without loading its contents. ReadAsync detects
 * gzip or Zstandard compression from the first four bytes and, if found, wraps the file in a
 * decompressing stream. ReadStreamAsync then parses the file header and walks the block list
 * forward until it finds the GLOB block. The header gives pointer size, byte order and format
 * version, which fix the size and layout of every block header read after it. Other blocks are
 * skipped, and the scan stops at ENDB or at the block or byte limits, returning metadata without
 * sub-version or build hash.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BlendDock.Core.Models;
using ZstdSharp;

namespace BlendDock.Infrastructure.BlendFiles;

public sealed class BlenderInspectionException : InvalidOperationException
{
    public BlenderInspectionException(string message) : base(message) { }
    public BlenderInspectionException(string message, Exception innerException) : base(message, innerException) { }
}

public sealed class BlendFileMetadataReader
{
    /// <summary>
    /// Upper bound on blocks examined before giving up on finding GLOB.
    /// </summary>
    private const int MaxBlocksToScan = 16384;
    /// <summary>
    /// Upper bound, 128 MiB, on bytes counted by the scan; it also caps any single block length,
    /// which keeps the later casts of length to int in range.
    /// </summary>
    private const long MaxBytesToScan = 128L * 1024 * 1024;

    public async Task<BlendFileMetadata> ReadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var path = Path.GetFullPath(filePath);
        // The share flags let other processes keep writing or deleting the file while it is being
        // inspected.
        await using var stream = new FileStream(path, new FileStreamOptions
        {
            Access = FileAccess.Read, Mode = FileMode.Open,
            Share = FileShare.ReadWrite | FileShare.Delete, Options = FileOptions.Asynchronous,
            BufferSize = 65536
        });
        var prefix = new byte[4];
        // A file shorter than four bytes fails here with EndOfStreamException.
        await ReadExactlyAsync(stream, prefix, cancellationToken).ConfigureAwait(false);
        // Rewinds so that the decompressor, or the header parser for an uncompressed file, sees
        // the magic bytes again.
        stream.Position = 0;
        if (prefix[0] is 0x1f && prefix[1] is 0x8b)
        {
            await using var gzip = new GZipStream(stream, CompressionMode.Decompress);
            return await ReadStreamAsync(gzip, path, true, File.GetLastWriteTimeUtc(path), cancellationToken).ConfigureAwait(false);
        }
        if (prefix.AsSpan().SequenceEqual((ReadOnlySpan<byte>)[0x28,0xB5,0x2F,0xFD]))
        {
            await using var zstd = new DecompressionStream(stream);
            return await ReadStreamAsync(zstd, path, true, File.GetLastWriteTimeUtc(path), cancellationToken).ConfigureAwait(false);
        }
        return await ReadStreamAsync(stream, path, false, File.GetLastWriteTimeUtc(path), cancellationToken).ConfigureAwait(false);
    }

    private static async Task<BlendFileMetadata> ReadStreamAsync(Stream stream, string filePath, bool compressed,
        DateTime lastModifiedUtc, CancellationToken cancellationToken)
    {
        var header = await ReadHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
        // In the 17-byte header format a block header is a fixed 32 bytes; otherwise it is code,
        // length, a pointer and two ints, for example 8 + 8 + 4 + 4 = 24 bytes with 8-byte
        // pointers.
        int blockHeaderSize = header.FileFormatVersion == 1
            ? 32
            : 8 + header.PointerSize + 4 + 4;

        // The count starts after the file header and adds each block header and skipped body, but
        // not the GLOB body, since that case returns.
        long scanned = header.HeaderSize;
        for (int index = 0; index < MaxBlocksToScan && scanned < MaxBytesToScan; index++)
        {
            var blockHeader = new byte[blockHeaderSize];
            await ReadExactlyAsync(stream, blockHeader, cancellationToken).ConfigureAwait(false);
            scanned += blockHeaderSize;
            // Block codes are four bytes padded with NULs, so "DNA1" stays as is and a shorter
            // code loses its padding.
            string code = Encoding.ASCII.GetString(blockHeader, 0, 4).TrimEnd('\0');
            long length = header.FileFormatVersion == 1
                ? ReadInt64(blockHeader.AsSpan(16, 8), header.LittleEndian)
                : ReadInt32(blockHeader.AsSpan(4, 4), header.LittleEndian);
            if (length < 0 || length > MaxBytesToScan) throw new InvalidDataException("Invalid Blender block length.");

            if (code == "GLOB")
            {
                // Only the first 512 bytes of GLOB are read; the stream is left mid-block, which
                // is harmless because the method returns at once.
                var data = new byte[Math.Min((int)length, 512)];
                await ReadExactlyAsync(stream, data, cancellationToken).ConfigureAwait(false);
                int fileSubVersion = data.Length >= 6 ? ReadInt16(data.AsSpan(4, 2), header.LittleEndian) : 0;
                string? buildHash = FindBuildHash(data);
                return new BlendFileMetadata(filePath, header.BlenderVersion, fileSubVersion, buildHash,
                    compressed, new DateTimeOffset(lastModifiedUtc, TimeSpan.Zero));
            }
            if (code == "ENDB") break;
            await SkipAsync(stream, (int)length, cancellationToken).ConfigureAwait(false);
            scanned += length;
        }
        return new BlendFileMetadata(filePath, header.BlenderVersion, 0, null, compressed,
            new DateTimeOffset(lastModifiedUtc, TimeSpan.Zero));
    }

    private static string? FindBuildHash(ReadOnlySpan<byte> data)
    {
        // Searches bytes 20 to 159 for a run of 7 to 16 lowercase hex characters that ends in a
        // NUL or at the end of the data. For example, "abcdef12" at offset 20 followed by 0 yields
        // "abcdef12". A run that reaches 16 characters without a NUL is rejected, and the index
        // then jumps past the run.
        int limit = Math.Min(data.Length, 160);
        for (int i = 20; i < limit; i++)
        {
            int length = 0;
            while (i + length < limit && IsLowerHex(data[i + length]) && length < 16) length++;
            if (length >= 7 && (i + length == data.Length || data[i + length] == 0))
                return Encoding.ASCII.GetString(data.Slice(i, length));
            i += Math.Max(0, length - 1);
        }
        return null;
    }
    private static bool IsLowerHex(byte value) => value is >= (byte)'0' and <= (byte)'9' or >= (byte)'a' and <= (byte)'f';
    private static int ReadInt32(ReadOnlySpan<byte> value, bool littleEndian) => littleEndian ? BinaryPrimitives.ReadInt32LittleEndian(value) : BinaryPrimitives.ReadInt32BigEndian(value);
    private static long ReadInt64(ReadOnlySpan<byte> value, bool littleEndian) => littleEndian ? BinaryPrimitives.ReadInt64LittleEndian(value) : BinaryPrimitives.ReadInt64BigEndian(value);
    private static short ReadInt16(ReadOnlySpan<byte> value, bool littleEndian) => littleEndian ? BinaryPrimitives.ReadInt16LittleEndian(value) : BinaryPrimitives.ReadInt16BigEndian(value);

    private static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int count = await stream.ReadAsync(buffer[read..], cancellationToken).ConfigureAwait(false);
            if (count == 0) throw new EndOfStreamException("Unexpected end of Blender file.");
            read += count;
        }
    }

    private static async Task<HeaderInfo> ReadHeaderAsync(Stream stream, CancellationToken cancellationToken)
    {
        var prefix = new byte[9];
        await ReadExactlyAsync(stream, prefix, cancellationToken).ConfigureAwait(false);
        if (!prefix.AsSpan(0, 7).SequenceEqual("BLENDER"u8))
            throw new InvalidDataException("The file does not contain a Blender header.");

        // In the 12-byte header, byte 7 gives pointer size ('_' means 4, '-' means 8), byte 8
        // gives byte order, and three digits follow; "BLENDER-v402" means 8-byte pointers,
        // little-endian, version 402.
        char marker = (char)prefix[7];
        if (marker is '-' or '_')
        {
            var versionBytes = new byte[3];
            await ReadExactlyAsync(stream, versionBytes, cancellationToken).ConfigureAwait(false);
            if (!int.TryParse(Encoding.ASCII.GetString(versionBytes), out int buildVersion))
                throw new InvalidDataException("Invalid Blender file-format version.");
            char endianMarker = (char)prefix[8];
            bool littleEndian = endianMarker switch { 'v' => true, 'V' => false,
                _ => throw new InvalidDataException("Unknown Blender byte-order marker.") };
            return new HeaderInfo(12, 0, marker == '_' ? 4 : 8, littleEndian, buildVersion);
        }

        // Otherwise bytes 7 and 8 must read "17", followed by "-01v" and four version digits, as
        // in "BLENDER17-01v0500", which gives version 500 with fixed 8-byte pointers and
        // little-endian order.
        if (!int.TryParse(Encoding.ASCII.GetString(prefix, 7, 2), out int headerSize) || headerSize != 17)
            throw new InvalidDataException("Unknown Blender header size.");
        var remainder = new byte[8];
        await ReadExactlyAsync(stream, remainder, cancellationToken).ConfigureAwait(false);
        if (remainder[0] != '-' || remainder[1] != '0' || remainder[2] != '1' || remainder[3] != 'v')
            throw new InvalidDataException("Unsupported Blender header format.");
        if (!int.TryParse(Encoding.ASCII.GetString(remainder, 4, 4), out int version))
            throw new InvalidDataException("Invalid Blender file-format version.");
        return new HeaderInfo(17, 1, 8, true, version);
    }

    private static async Task SkipAsync(Stream stream, int count, CancellationToken cancellationToken)
    {
        if (count == 0) return;
        // A FileStream can seek past its end, so a truncated file is only reported when the next
        // block header read returns no data; decompressing streams cannot seek and take the
        // read-and-discard loop.
        if (stream.CanSeek) { stream.Seek(count, SeekOrigin.Current); return; }
        var buffer = new byte[Math.Min(count, 65536)];
        int remaining = count;
        while (remaining > 0)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining)), cancellationToken).ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException("Unexpected end of Blender file.");
            remaining -= read;
        }
    }

    /// <summary>
    /// FileFormatVersion is 0 for the 12-byte header and 1 for the 17-byte header, and it selects
    /// the block header layout in ReadStreamAsync.
    /// </summary>
    private readonly record struct HeaderInfo(int HeaderSize, int FileFormatVersion, int PointerSize,
        bool LittleEndian, int BlenderVersion);
}
