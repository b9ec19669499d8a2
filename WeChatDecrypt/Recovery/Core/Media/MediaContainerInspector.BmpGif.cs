/*
 * Validates bitmap and GIF byte streams read through a shared MediaStreamReader cursor and
 * measures the length each file declares. The bitmap path reads the fixed file header plus the DIB
 * header, cross-checks offsets and pixel sizes against the declared length, then seeks to that
 * length. The GIF path reads the screen header and walks the block sequence until the trailer
 * byte. Both paths only move the cursor forward, so every length taken from cursor.Position
 * depends on the reads happening in order. A read or seek that cannot finish yields
 * EndOfDataResult, while a structural contradiction yields a rejected result with an issue
 * code.
 */
using System.Buffers.Binary;

namespace WeChatDecrypt.Recovery.Core.Media;

/// <summary>
/// Read-only structural validation and declared-byte measurement for common
/// media container formats. It inspects a cancellation-checked
/// bounded byte window.
/// </summary>
public static partial class MediaContainerInspector
{
    private static async ValueTask<MediaInspectionResult> InspectBmpAsync(
        MediaStreamReader cursor)
    {
        // The buffer is sized for the 14-byte file header plus a 40-byte info header, but only the
        // first 18 bytes are read at first: the file header and the DIB size field, which decides
        // how much more to read.
        byte[] header = new byte[54];
        if (!await cursor.ReadIntoAsync(header.AsMemory(0, 18)))
        {
            return EndOfDataResult(cursor, MediaContainerFormat.Bmp);
        }

        if (!header.AsSpan(0, 2).SequenceEqual("BM"u8))
        {
            return CreateRejectedResult(
                MediaContainerFormat.Bmp,
                MediaInspectionIssueCode.InvalidStructure);
        }

        uint declaredLength = BinaryPrimitives.ReadUInt32LittleEndian(
            header.AsSpan(2, 4));
        // 26 is the smallest possible file: the 14-byte file header plus the 12-byte core header.
        if (declaredLength < 26)
        {
            return CreateRejectedResult(
                MediaContainerFormat.Bmp,
                MediaInspectionIssueCode.InvalidStructure);
        }
        // A declared length beyond the available content is reported as truncation before the
        // budget check, so a short stream is never reported as over budget.
        if (declaredLength > cursor.ContentLength)
        {
            return CreateRejectedResult(
                MediaContainerFormat.Bmp,
                MediaInspectionIssueCode.TruncatedContainer);
        }
        if (declaredLength > cursor.Limit)
        {
            return CreateRejectedResult(
                MediaContainerFormat.Bmp,
                MediaInspectionIssueCode.InspectionBudgetExceeded);
        }

        uint dibSize = BinaryPrimitives.ReadUInt32LittleEndian(
            header.AsSpan(14, 4));
        // A 12-byte core header ends at offset 26; every other header is read only up to offset
        // 54, which covers the 40-byte info fields used below.
        int headerReadCount = dibSize == 12
            ? 26
            : 54;
        if (declaredLength < headerReadCount)
        {
            return CreateRejectedResult(
                MediaContainerFormat.Bmp,
                MediaInspectionIssueCode.InvalidStructure);
        }
        if (!await cursor.ReadIntoAsync(header.AsMemory(
                18,
                headerReadCount - 18)))
        {
            return declaredLength < headerReadCount
                ? CreateRejectedResult(MediaContainerFormat.Bmp, MediaInspectionIssueCode.InvalidStructure)
                : EndOfDataResult(cursor, MediaContainerFormat.Bmp);
        }

        uint dataOffset = BinaryPrimitives.ReadUInt32LittleEndian(
            header.AsSpan(10, 4));
        uint reserved = BinaryPrimitives.ReadUInt32LittleEndian(
            header.AsSpan(6, 4));
        // Because declaredLength is at least 26 here, declaredLength - 14 cannot wrap. The 14UL
        // operand makes the header-end sum 64-bit. The pixel data must start after both headers
        // and inside the declared file.
        if (reserved != 0 ||
            dibSize < 12 ||
            dibSize > declaredLength - 14 ||
            dataOffset >= declaredLength ||
            dataOffset < 14UL + dibSize)
        {
            return CreateRejectedResult(
                MediaContainerFormat.Bmp,
                MediaInspectionIssueCode.InvalidStructure);
        }

        try
        {
            if (dibSize == 12)
            {
                // Core headers store width and height as unsigned 16-bit values, so both are
                // always positive and only zero needs rejecting.
                uint width = BinaryPrimitives.ReadUInt16LittleEndian(
                    header.AsSpan(18, 2));
                uint height = BinaryPrimitives.ReadUInt16LittleEndian(
                    header.AsSpan(20, 2));
                ushort planes = BinaryPrimitives.ReadUInt16LittleEndian(
                    header.AsSpan(22, 2));
                ushort bits = BinaryPrimitives.ReadUInt16LittleEndian(
                    header.AsSpan(24, 2));
                if (width == 0 || height == 0 || planes != 1 ||
                    bits is not (1 or 4 or 8 or 24))
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.Bmp,
                        MediaInspectionIssueCode.InvalidStructure);
                }
                // Each row is padded to a 4-byte boundary. For example, width 10 at 24 bits gives
                // (240 + 31) / 32 = 8 words, or 32 bytes per row, and height 5 gives 160 bytes,
                // which must fit between dataOffset and declaredLength.
                long requiredPixelBytes = checked(
                    ((long)width * bits + 31) / 32 * 4 * height);
                if (requiredPixelBytes > declaredLength - dataOffset)
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.Bmp,
                        MediaInspectionIssueCode.InvalidStructure);
                }
            }
            else
            {
                if (dibSize < 40)
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.Bmp,
                        MediaInspectionIssueCode.InvalidStructure);
                }
                int width = BinaryPrimitives.ReadInt32LittleEndian(
                    header.AsSpan(18, 4));
                int height = BinaryPrimitives.ReadInt32LittleEndian(
                    header.AsSpan(22, 4));
                ushort planes = BinaryPrimitives.ReadUInt16LittleEndian(
                    header.AsSpan(26, 2));
                ushort bits = BinaryPrimitives.ReadUInt16LittleEndian(
                    header.AsSpan(28, 2));
                uint compression = BinaryPrimitives.ReadUInt32LittleEndian(
                    header.AsSpan(30, 4));
                uint imageSize = BinaryPrimitives.ReadUInt32LittleEndian(
                    header.AsSpan(34, 4));
                // Info-header height is signed and may be negative for top-down rows, so only zero
                // and int.MinValue are rejected and the magnitude is used below; width must be
                // positive.
                if (width <= 0 || height == 0 || height == int.MinValue ||
                    planes != 1 ||
                    bits is not (1 or 4 or 8 or 16 or 24 or 32))
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.Bmp,
                        MediaInspectionIssueCode.InvalidStructure);
                }
                // The codes follow the bitmap standard: 0 is uncompressed, 1 and 2 are run-length
                // encodings that need 8 and 4 bits respectively, and 3 and 6 are bit-field layouts
                // valid only at 16 or 32 bits.
                bool compressionMatchesBits = compression switch
                {
                    0 => true,
                    1 => bits == 8,
                    2 => bits == 4,
                    3 or
                        6 =>
                        bits is 16 or 32,
                    _ => false
                };
                if (!compressionMatchesBits)
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.Bmp,
                        MediaInspectionIssueCode.InvalidStructure);
                }
                // The earlier check dataOffset < declaredLength keeps this difference positive.
                long remaining = declaredLength - dataOffset;
                if (compression is
                    1 or
                    2)
                {
                    // Run-length data has no fixed size that can be derived from the dimensions,
                    // so the declared imageSize must be non-zero and must fit in the bytes after
                    // dataOffset.
                    if (imageSize == 0 || imageSize > remaining)
                    {
                        return CreateRejectedResult(
                            MediaContainerFormat.Bmp,
                            MediaInspectionIssueCode.InvalidStructure);
                    }
                }
                else
                {
                    // The stride formula is the same as the core-header branch, using the absolute
                    // height. Width is cast to long before multiplying, so the checked arithmetic
                    // only throws for truly extreme values.
                    long requiredPixelBytes = checked(
                        (width * (long)bits + 31L) / 32 * 4 * Math.Abs((long)height));
                    if (requiredPixelBytes <= 0 || requiredPixelBytes > remaining)
                    {
                        return CreateRejectedResult(
                            MediaContainerFormat.Bmp,
                            MediaInspectionIssueCode.InvalidStructure);
                    }
                }
            }
        }
        catch (OverflowException)
        {
            // An overflow in either pixel-size calculation becomes its own issue code rather than
            // an exception for the caller.
            return CreateRejectedResult(
                MediaContainerFormat.Bmp,
                MediaInspectionIssueCode.ArithmeticOverflow);
        }

        // The headers have already been consumed, so the remaining distance is the declared length
        // minus the current position. For example, a 1000-byte file read through offset 54 seeks
        // 946 bytes.
        if (!await cursor.SeekAsync(declaredLength - cursor.Position))
        {
            return EndOfDataResult(cursor, MediaContainerFormat.Bmp);
        }
        return CreateSuccessResult(MediaContainerFormat.Bmp, declaredLength);
    }

    private static async ValueTask<MediaInspectionResult> InspectGifAsync(
        MediaStreamReader cursor)
    {
        // The 13 bytes hold the 6-byte signature, logical screen width and height, a packed flags
        // byte at index 10, the background index and the aspect byte.
        byte[] header = new byte[13];
        if (!await cursor.ReadIntoAsync(header))
        {
            return EndOfDataResult(cursor, MediaContainerFormat.Gif);
        }
        bool validVersion = header.AsSpan(0, 6).SequenceEqual("GIF87a"u8) ||
            header.AsSpan(0, 6).SequenceEqual("GIF89a"u8);
        if (!validVersion ||
            BinaryPrimitives.ReadUInt16LittleEndian(
                header.AsSpan(6, 2)) == 0 ||
            BinaryPrimitives.ReadUInt16LittleEndian(
                header.AsSpan(8, 2)) == 0)
        {
            return CreateRejectedResult(
                MediaContainerFormat.Gif,
                MediaInspectionIssueCode.InvalidStructure);
        }
        bool hasGlobalColorTable = (header[10] & 0x80) != 0;
        if (hasGlobalColorTable)
        {
            // The low three flag bits n give 2^(n+1) entries of 3 bytes each. For example, n = 2
            // gives 24 bytes and n = 7 gives 768.
            int globalTableSize =
                3 * (1 << ((header[10] & 7) + 1));
            if (!await cursor.SeekAsync(globalTableSize))
            {
                return EndOfDataResult(cursor, MediaContainerFormat.Gif);
            }
        }

        bool imageFound = false;
        while (true)
        {
            // The loop has no other bound on the number of blocks, so cancellation is checked once
            // per block.
            cursor.Token.ThrowIfCancellationRequested();
            int blockType = await cursor.ReadByteAsync();
            if (blockType < 0)
            {
                return EndOfDataResult(cursor, MediaContainerFormat.Gif);
            }
            if (blockType == 0x3B)
            {
                // The length reported is the position just after the trailer byte, and a file that
                // contains no image descriptor is rejected even when it is otherwise well formed.
                return imageFound
                    ? CreateSuccessResult(
                        MediaContainerFormat.Gif,
                        cursor.Position)
                    : CreateRejectedResult(
                        MediaContainerFormat.Gif,
                        MediaInspectionIssueCode.InvalidStructure);
            }
            if (blockType == 0x21)
            {
                // For an extension introducer, the label byte is consumed and then
                // SkipDataSubBlocksAsync must reach the chain's terminator. If either step fails,
                // the outcome comes from EndOfDataResult.
                if (await cursor.ReadByteAsync() < 0 ||
                    !(await SkipDataSubBlocksAsync(cursor)).IsTerminated)
                {
                    return EndOfDataResult(cursor, MediaContainerFormat.Gif);
                }
                continue;
            }
            // Any byte other than a trailer, extension or image descriptor is a structural error.
            if (blockType != 0x2C)
            {
                return CreateRejectedResult(
                    MediaContainerFormat.Gif,
                    MediaInspectionIssueCode.InvalidStructure);
            }

            byte[] descriptor = new byte[9];
            if (!await cursor.ReadIntoAsync(descriptor))
            {
                return EndOfDataResult(cursor, MediaContainerFormat.Gif);
            }
            ushort imageLeft = BinaryPrimitives.ReadUInt16LittleEndian(
                descriptor.AsSpan(0, 2));
            ushort imageTop = BinaryPrimitives.ReadUInt16LittleEndian(
                descriptor.AsSpan(2, 2));
            ushort imageWidth = BinaryPrimitives.ReadUInt16LittleEndian(
                descriptor.AsSpan(4, 2));
            ushort imageHeight = BinaryPrimitives.ReadUInt16LittleEndian(
                descriptor.AsSpan(6, 2));
            bool hasLocalColorTable = (descriptor[8] & 0x80) != 0;
            ushort screenWidth = BinaryPrimitives.ReadUInt16LittleEndian(
                header.AsSpan(6, 2));
            ushort screenHeight = BinaryPrimitives.ReadUInt16LittleEndian(
                header.AsSpan(8, 2));
            // The ushort additions are promoted to int, so 65535 + 1 compares as 65536 instead of
            // wrapping. Each frame must lie within the logical screen, and some color table,
            // global or local, must exist.
            if (imageWidth == 0 ||
                imageHeight == 0 ||
                imageLeft + imageWidth > screenWidth ||
                imageTop + imageHeight > screenHeight ||
                !hasGlobalColorTable && !hasLocalColorTable)
            {
                return CreateRejectedResult(
                    MediaContainerFormat.Gif,
                    MediaInspectionIssueCode.InvalidStructure);
            }
            // The table size is computed from the descriptor flags even without a local table, but
            // it is only skipped when the flag bit is set.
            int localTableSize =
                3 * (1 << ((descriptor[8] & 7) + 1));
            if (hasLocalColorTable &&
                !await cursor.SeekAsync(localTableSize))
            {
                return EndOfDataResult(cursor, MediaContainerFormat.Gif);
            }
            int minimumCodeSize = await cursor.ReadByteAsync();
            // A negative value means no byte could be read, which is handled like other incomplete
            // reads; a real code size outside 2 to 8 is rejected.
            if (minimumCodeSize is < 2 or > 8)
            {
                return minimumCodeSize < 0
                    ? EndOfDataResult(
                        cursor,
                        MediaContainerFormat.Gif)
                    : CreateRejectedResult(
                        MediaContainerFormat.Gif,
                        MediaInspectionIssueCode.InvalidStructure);
            }
            DataSubBlockChain imageData = await SkipDataSubBlocksAsync(cursor);
            if (!imageData.IsTerminated)
            {
                return EndOfDataResult(cursor, MediaContainerFormat.Gif);
            }
            // An image whose data sub-blocks hold no bytes is treated as having no image data.
            if (imageData.PayloadLength == 0)
            {
                return CreateRejectedResult(
                    MediaContainerFormat.Gif,
                    MediaInspectionIssueCode.InvalidStructure);
            }
            // After a valid frame the loop looks for further blocks, so the trailer can only
            // succeed once this flag has been set.
            imageFound = true;
        }
    }
}
