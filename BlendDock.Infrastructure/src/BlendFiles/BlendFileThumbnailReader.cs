/*
 * Reads the embedded preview image from a .blend file, which may be stored raw, gzip-compressed or
 * zstd-compressed. ReadAsync checks the first four bytes to pick a decompressing wrapper.
 * ReadStreamAsync then parses the file header and walks the leading blocks, skipping REND blocks
 * until it reaches a TEST block. ReadThumbnailAsync checks that block's dimensions against its
 * length and returns the pixels flipped to top-down row order, with the first and third byte of
 * each pixel swapped. Parse failures and the listed I/O and format errors return null instead of
 * throwing, and cancellation is rethrown.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace BlendDock.Infrastructure.BlendFiles;

public sealed class BlendFileThumbnailReader
{
    /// <summary>
    /// Upper bound on how many block headers are examined, so a long run of REND blocks still ends
    /// the scan.
    /// </summary>
    private const int MaxBlocks = 64;
    /// <summary>
    /// Pixel cap of 2048 × 2048; at 4 bytes per pixel, a thumbnail buffer is at most 16,777,216
    /// bytes.
    /// </summary>
    private const int MaxPixels = 4_194_304;

    public async Task<BlendFileThumbnail?> ReadAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // The I/O and format errors listed below become a null result, while cancellation is
        // rethrown so callers can still stop the read.
        try
        {
            var fullPath = Path.GetFullPath(filePath);
            // Sharing ReadWrite and Delete lets the file be read while another process holds it
            // open for writing or deletes it.
            await using var file = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 65_536,
                useAsync: true);

            var signature = new byte[4];
            if (!await TryReadExactlyAsync(file, signature, cancellationToken).ConfigureAwait(false))
                return null;
            // Rewinds so whichever stream is chosen below sees the file from its first byte,
            // because the signature read was only a peek.
            file.Position = 0;

            if (signature[0] == 0x1F && signature[1] == 0x8B)
            {
                await using var gzip = new GZipStream(file, CompressionMode.Decompress, leaveOpen: false);
                return await ReadStreamAsync(gzip, cancellationToken).ConfigureAwait(false);
            }

            if (signature.AsSpan().SequenceEqual(new byte[] { 0x28, 0xB5, 0x2F, 0xFD }))
            {
                await using var decompression = new ZstdSharp.DecompressionStream(file);
                return await ReadStreamAsync(decompression, cancellationToken).ConfigureAwait(false);
            }

            // No compression signature matched, so the bytes are parsed as an uncompressed .blend
            // file.
            return await ReadStreamAsync(file, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private static async Task<BlendFileThumbnail?> ReadStreamAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        var header = await ReadHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
        // Only little-endian files with a version of 250 or higher are parsed; a legacy header
        // ending "v279" passes, and "V279" (big-endian) does not.
        if (header is null || !header.Value.LittleEndian || header.Value.BlenderVersion < 250)
            return null;

        // Block headers are 32 bytes in the current layout and 8 + pointer size + 8 in the legacy
        // one, which is 20 bytes for 4-byte pointers and 24 for 8-byte ones.
        var blockHeaderSize = header.Value.CurrentFormat ? 32 : 8 + header.Value.PointerSize + 8;
        for (var block = 0; block < MaxBlocks; block++)
        {
            var blockHeader = new byte[blockHeaderSize];
            if (!await TryReadExactlyAsync(stream, blockHeader, cancellationToken).ConfigureAwait(false))
                return null;

            var id = Encoding.ASCII.GetString(blockHeader, 0, 4).TrimEnd('\0');
            // The payload length is a 64-bit value at offset 16 in the current layout and a 32-bit
            // value at offset 4 in the legacy one. After the header read, the stream sits at the
            // start of the payload.
            var length = header.Value.CurrentFormat
                ? BinaryPrimitives.ReadInt64LittleEndian(blockHeader.AsSpan(16, 8))
                : BinaryPrimitives.ReadInt32LittleEndian(blockHeader.AsSpan(4, 4));
            if (length < 0)
                return null;

            if (id == "TEST")
            {
                return await ReadThumbnailAsync(stream, length, cancellationToken).ConfigureAwait(false);
            }

            // Only REND blocks may come before the thumbnail; any other block id, or a payload
            // that cannot be fully skipped, ends the search with null.
            if (id != "REND" || !await SkipAsync(stream, length, cancellationToken).ConfigureAwait(false))
                return null;
        }

        // All 64 examined blocks were REND, so no thumbnail is returned.
        return null;
    }

    private static async Task<BlendFileThumbnail?> ReadThumbnailAsync(
        Stream stream,
        long blockLength,
        CancellationToken cancellationToken)
    {
        // Rejects lengths too short for the 8-byte width/height prefix or longer than the largest
        // allowed pixel payload, before anything is allocated.
        if (blockLength < 8 || blockLength > 8 + MaxPixels * 4L)
            return null;

        var shape = new byte[8];
        if (!await TryReadExactlyAsync(stream, shape, cancellationToken).ConfigureAwait(false))
            return null;

        var width = BinaryPrimitives.ReadInt32LittleEndian(shape.AsSpan(0, 4));
        var height = BinaryPrimitives.ReadInt32LittleEndian(shape.AsSpan(4, 4));
        // The long multiply keeps the area check from overflowing, which also keeps the checked
        // product below within int range.
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
            return null;

        var byteCount = checked(width * height * 4);
        // The block must hold exactly the prefix plus the pixels; for example, 128 × 128 needs
        // 65,536 + 8 = 65,544 bytes.
        if (blockLength != byteCount + 8L)
            return null;

        var rgba = new byte[byteCount];
        if (!await TryReadExactlyAsync(stream, rgba, cancellationToken).ConfigureAwait(false))
            return null;

        var topDown = new byte[byteCount];
        // Rows are written in reverse order: with height 3, source row 0 goes to output row 2 and
        // source row 2 goes to output row 0.
        for (var sourceRow = 0; sourceRow < height; sourceRow++)
        {
            var outputRow = height - 1 - sourceRow;
            var sourceOffset = sourceRow * width * 4;
            var outputOffset = outputRow * width * 4;
            for (var column = 0; column < width; column++)
            {
                var source = sourceOffset + column * 4;
                var output = outputOffset + column * 4;
                // Within each 4-byte pixel, bytes 0 and 2 trade places while bytes 1 and 3 stay
                // put, so source bytes (a, b, c, d) become (c, b, a, d).
                topDown[output] = rgba[source + 2];
                topDown[output + 1] = rgba[source + 1];
                topDown[output + 2] = rgba[source];
                topDown[output + 3] = rgba[source + 3];
            }
        }

        return new BlendFileThumbnail(width, height, topDown);
    }

    private readonly record struct Header(
        int PointerSize,
        bool LittleEndian,
        int BlenderVersion,
        bool CurrentFormat);

    private static async Task<Header?> ReadHeaderAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        // Nine bytes cover the "BLENDER" magic plus the two bytes that tell the legacy and current
        // header layouts apart.
        var prefix = new byte[9];
        if (!await TryReadExactlyAsync(stream, prefix, cancellationToken).ConfigureAwait(false) ||
            !prefix.AsSpan(0, 7).SequenceEqual("BLENDER"u8))
        {
            return null;
        }

        // A '-' or '_' after the magic selects the legacy layout. This local only picks the
        // branch; the real pointer size is set below, 4 for '_' and 8 for '-'.
        var pointerSize = prefix[7] is (byte)'-' or (byte)'_' ? 8 : 4;
        if (pointerSize == 8)
        {
            var versionBytes = new byte[3];
            if (!await TryReadExactlyAsync(stream, versionBytes, cancellationToken).ConfigureAwait(false) ||
                !int.TryParse(Encoding.ASCII.GetString(versionBytes), out var version))
            {
                return null;
            }

            // 'v' marks little-endian and 'V' big-endian; any other byte rejects the header.
            var endianness = prefix[8] switch
            {
                (byte)'V' => false,
                (byte)'v' => true,
                _ => (bool?)null,
            };
            return endianness is null
                ? null
                : new Header(
                    prefix[7] == (byte)'_' ? 4 : 8,
                    endianness.Value,
                    version,
                    false);
        }

        // In the current layout, bytes 7–8 must read as 17, followed by "-01v" and a four-digit
        // version, so 17 header bytes are consumed in all.
        if (!int.TryParse(Encoding.ASCII.GetString(prefix, 7, 2), out var rawFormat) || rawFormat != 17)
            return null;

        var remainder = new byte[8];
        if (!await TryReadExactlyAsync(stream, remainder, cancellationToken).ConfigureAwait(false) ||
            remainder[0] != (byte)'-' ||
            remainder[1] != (byte)'0' ||
            remainder[2] != (byte)'1' ||
            remainder[3] != (byte)'v' ||
            !int.TryParse(Encoding.ASCII.GetString(remainder, 4, 4), out var blenderVersion))
        {
            return null;
        }

        return new Header(
            PointerSize: 8,
            LittleEndian: true,
            blenderVersion,
            CurrentFormat: true);
    }

    private static async Task<bool> SkipAsync(Stream stream, long count, CancellationToken cancellationToken)
    {
        if (count == 0)
            return true;
        // A seekable stream is checked against its remaining length, so an oversized block length
        // fails instead of seeking past the end.
        if (stream.CanSeek)
        {
            if (count > stream.Length - stream.Position)
                return false;
            stream.Seek(count, SeekOrigin.Current);
            return true;
        }

        // Non-seekable streams, such as the gzip decompressor, are drained in chunks of up to 64
        // KiB, and an early end of stream reports failure.
        var buffer = new byte[65_536];
        var remaining = count;
        while (remaining > 0)
        {
            var read = await stream.ReadAsync(
                buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)),
                cancellationToken).ConfigureAwait(false);
            if (read == 0)
                return false;
            remaining -= read;
        }

        return true;
    }

    private static async Task<bool> TryReadExactlyAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        // ReadAsync may return fewer bytes than asked, so reading repeats until the buffer is
        // full. Reaching end of stream first returns false and leaves partial data in the buffer.
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer[read..], cancellationToken).ConfigureAwait(false);
            if (count == 0)
                return false;
            read += count;
        }

        return true;
    }
}
