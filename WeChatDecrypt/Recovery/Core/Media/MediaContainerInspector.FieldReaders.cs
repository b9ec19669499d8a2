/*
 * Checks the structure of recovered image containers. Two helpers read one tagged directory entry.
 * They take its value inline when it fits in four bytes, or otherwise read it from the image
 * source at baseOffset plus the entry's stored offset. ReadSizedFieldAsync walks the sub-chunks of
 * an extended WebP body through one shared MediaStreamReader and hands lossy and lossless image
 * chunks to ReadBoxAsync and ReadBoxDataAsync. Those two must leave the reader at their chunk's
 * end so the outer walk stays aligned.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace WeChatDecrypt.Recovery.Core.Media;

public static partial class MediaContainerInspector
{
    private enum BoxDescriptor { Valid = 0, Invalid = 1, Truncated = 2 }
    private enum ContainerVariant { Standard = 0, Extended = 1, Legacy = 2 }

    private static async ValueTask<string?> DetectExtensionAsync(
        IRandomAccessImageSource source,
        long baseOffset,
        long sourceLength,
        ReadOnlyMemory<byte> entry,
        bool littleEndian,
        CancellationToken ct)
    {
        ushort type = ReadUInt16Ordered(entry.Span.Slice(2, 2), littleEndian);
        uint count = ReadUInt32Ordered(entry.Span.Slice(4, 4), littleEndian);
        // Only ASCII-typed entries (type 2) of 1 to 64 bytes are read, and anything else yields
        // null rather than an exception.
        if (type != 2 || count == 0u || count > 64u) return null;
        byte[] data = new byte[(int)count];
        try
        {
            // A value of four bytes or fewer sits inline in the entry's last field, so no source
            // read is needed.
            if (count <= 4u)
            {
                entry.Span.Slice(8, (int)count).CopyTo(data);
            }
            else
            {
                uint valueOffset = ReadUInt32Ordered(entry.Span.Slice(8, 4), littleEndian);
                // The ulong sum cannot wrap, and a value that would run past the source end
                // returns null.
                if ((ulong)valueOffset + count > (ulong)sourceLength) return null;
                await ReadExactlyAsync(source, checked(baseOffset + valueOffset), data, ct).ConfigureAwait(false);
            }
            // The text stops at the first NUL byte, so bytes 'p','n','g',0 give "png", and
            // surrounding whitespace is then trimmed.
            int length = 0;
            while (length < data.Length && data[length] != 0) length++;
            return Encoding.ASCII.GetString(data, 0, length).Trim();
        }
        finally
        {
            // The buffer is cleared whether the read succeeds or throws.
            CryptographicOperations.ZeroMemory(data);
        }
    }

    private static async ValueTask<uint?> FindBoxSizeAsync(
        IRandomAccessImageSource source,
        long baseOffset,
        long sourceLength,
        ReadOnlyMemory<byte> entry,
        bool littleEndian,
        CancellationToken ct)
    {
        ushort type = ReadUInt16Ordered(entry.Span.Slice(2, 2), littleEndian);
        uint count = ReadUInt32Ordered(entry.Span.Slice(4, 4), littleEndian);
        // Only SHORT (3) and LONG (4) entries are accepted, and only the first item is returned
        // even when count exceeds one.
        if (count == 0u || type is not (3 or 4)) return null;
        int itemSize = type == 3 ? 2 : 4;
        ulong total = (ulong)count * (uint)itemSize;
        // For example, two SHORTs total 4 bytes and sit inline, while two LONGs total 8 bytes and
        // are read from valueOffset.
        if (total <= 4ul)
        {
            return type == 3
                ? ReadUInt16Ordered(entry.Span.Slice(8, 2), littleEndian)
                : ReadUInt32Ordered(entry.Span.Slice(8, 4), littleEndian);
        }
        uint valueOffset = ReadUInt32Ordered(entry.Span.Slice(8, 4), littleEndian);
        if (valueOffset + total > (ulong)sourceLength) return null;
        byte[] data = new byte[itemSize];
        try
        {
            await ReadExactlyAsync(source, checked(baseOffset + valueOffset), data, ct).ConfigureAwait(false);
            return type == 3 ? ReadUInt16Ordered(data, littleEndian) : ReadUInt32Ordered(data, littleEndian);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }

    private static async ValueTask<ChunkHeaderResult> ReadSizedFieldAsync(
        MediaStreamReader reader,
        uint chunkSize)
    {
        // The minimum of 24 covers the 16-byte header read next plus one 8-byte sub-chunk header.
        if (chunkSize < 24UL) return new ChunkHeaderResult(BoxDescriptor.Invalid);
        byte[] header = new byte[16];
        if (!await reader.ReadIntoAsync(header))
            return new ChunkHeaderResult(BoxDescriptor.Truncated);
        if ((header[15] & 0b1111_1100) != 0)
            return new ChunkHeaderResult(BoxDescriptor.Invalid);

        // limit marks this chunk's end, because the header already consumed 16 of the chunkSize
        // bytes.
        long limit = checked(reader.Position + chunkSize - 16);
        bool video = false;
        byte[] chunkHeader = new byte[8];
        while (reader.Position < limit)
        {
            reader.Token.ThrowIfCancellationRequested();
            // A failed read at the end of the data is Truncated, while a sub-chunk header that
            // cannot fit before limit is Invalid.
            if (limit - reader.Position < 8 || !await reader.ReadIntoAsync(chunkHeader))
                return new ChunkHeaderResult(reader.AtEnd ? BoxDescriptor.Truncated : BoxDescriptor.Invalid);
            var type = chunkHeader.AsMemory(0, 4);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader.AsSpan(4, 4));
            // Sub-chunks are padded to even length, so a size of 5 needs 6 bytes before limit.
            if (checked(reader.Position + size + (size & 1u)) > limit)
                return new ChunkHeaderResult(BoxDescriptor.Invalid);

            if (type.Span.SequenceEqual("VP8 "u8))
            {
                var result = await ReadBoxAsync(reader, size);
                if (result != BoxDescriptor.Valid)
                    return new ChunkHeaderResult(result);
                video = true;
            }
            else if (type.Span.SequenceEqual("VP8L"u8))
            {
                var result = await ReadBoxDataAsync(reader, size);
                if (result != BoxDescriptor.Valid)
                    return new ChunkHeaderResult(result);
                video = true;
            }
            else if (!await reader.SeekAsync(size))
                return new ChunkHeaderResult(BoxDescriptor.Truncated);
            if ((size & 1u) != 0 && !await reader.SeekAsync(1))
                return new ChunkHeaderResult(BoxDescriptor.Truncated);
        }
        // The result is Valid only when the walk ends exactly at limit and at least one lossy or
        // lossless image chunk was seen.
        return new ChunkHeaderResult(reader.Position == limit && video ? BoxDescriptor.Valid : BoxDescriptor.Invalid);
    }

    private static async ValueTask<BoxDescriptor> ReadBoxAsync(
        MediaStreamReader reader, uint size)
    {
        if (size < 11) return BoxDescriptor.Invalid;
        byte[] data = new byte[11];
        if (!await reader.ReadIntoAsync(data)) return BoxDescriptor.Truncated;
        // The first three bytes form a little-endian tag, and shifting by 5 keeps the length
        // field. For example, 0x50,0x02,0x00 gives 592 >> 5 = 18, so size must be at least 28.
        uint bits = (uint)(data[0] | (data[1] << 8) | (data[2] << 16)) >> 5;
        int width = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6, 2)) & 0x3fff;
        int height = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8, 2)) & 0x3fff;
        // Bit 0 of the tag must be clear, the three signature bytes must match, and both 14-bit
        // dimensions must be nonzero.
        if (((data[0] & 1) != 0) || data.AsSpan(3, 3).SequenceEqual(new byte[] { 0x9d, 0x01, 0x2a }) == false ||
            width == 0 || height == 0 || bits == 0u || 10ul + bits > size)
            return BoxDescriptor.Invalid;
        // Skipping the rest of the chunk leaves the reader at the caller's padding and next
        // header.
        return await reader.SeekAsync(size - 11L)
            ? BoxDescriptor.Valid
            : BoxDescriptor.Truncated;
    }

    private static async ValueTask<BoxDescriptor> ReadBoxDataAsync(
        MediaStreamReader reader, uint size)
    {
        if (size < 6) return BoxDescriptor.Invalid;
        byte[] data = new byte[6];
        if (!await reader.ReadIntoAsync(data)) return BoxDescriptor.Truncated;
        uint bits = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(1, 4));
        // The first byte must equal 0x2f, and the top three bits of the next 32-bit word must be
        // zero, so 0x20000000 is rejected.
        if (data[0] != 0x2f || (bits >> 29) != 0) return BoxDescriptor.Invalid;
        return await reader.SeekAsync(size - 6L)
            ? BoxDescriptor.Valid
            : BoxDescriptor.Truncated;
    }
}
