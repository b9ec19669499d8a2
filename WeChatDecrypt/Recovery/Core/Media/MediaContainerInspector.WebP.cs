/*
 * Validates a RIFF/WebP container by walking its chunks and checking their order and flag rules,
 * and holds helpers that measure GIF sub-block chains, locate JPEG markers, and read an exact byte
 * range from an image source for format probing. The WebP walk reads a 12-byte header, fixes the
 * RIFF end, then moves chunk by chunk through one MediaStreamReader, whose Position is the shared
 * cursor every check compares against. Running out of data partway returns EndOfDataResult
 * instead of a rejection. Structural conflicts return CreateRejectedResult with an issue code.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace WeChatDecrypt.Recovery.Core.Media;

public static partial class MediaContainerInspector
{
    private static async ValueTask<MediaInspectionResult> InspectWebPAsync(MediaStreamReader reader)
    {
        // The fixed header is "RIFF", a little-endian 32-bit size, then "WEBP".
        byte[] header = new byte[12];
        if (!await reader.ReadIntoAsync(header))
        {
            // A source too short for the header is reported through EndOfDataResult, not
            // rejected.
            return EndOfDataResult(reader, MediaContainerFormat.WebP);
        }

        if (!header.AsSpan(0, 4).SequenceEqual("RIFF"u8) ||
            !header.AsSpan(8, 4).SequenceEqual("WEBP"u8))
        {
            return CreateRejectedResult(
                MediaContainerFormat.WebP,
                MediaInspectionIssueCode.InvalidStructure);
        }

        // The RIFF size counts bytes after the first 8, so the end is size + 8. For example, a
        // size of 1000 gives riffEnd 1008. A uint plus 8 always fits in a long.
        long riffEnd = unchecked(BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4))) + 8L;
        // Twenty bytes is the 12-byte header plus one 8-byte chunk header, the smallest layout
        // that can hold a chunk.
        if (riffEnd < 20)
        {
            return CreateRejectedResult(
                MediaContainerFormat.WebP,
                MediaInspectionIssueCode.InvalidStructure);
        }

        if (riffEnd > reader.ContentLength)
        {
            return CreateRejectedResult(
                MediaContainerFormat.WebP,
                MediaInspectionIssueCode.TruncatedContainer);
        }

        if (riffEnd > reader.Limit)
        {
            return CreateRejectedResult(
                MediaContainerFormat.WebP,
                MediaInspectionIssueCode.InspectionBudgetExceeded);
        }

        // These flags record which chunks have been seen, for the ordering checks below and the
        // final conformance test. maximumByOneProvided becomes true once a VP8, VP8L or ANMF chunk
        // is accepted.
        bool maximumByOneProvided = false;
        bool sawVp8x = false;
        bool isAnimated = false;
        bool sawAnim = false;
        bool sawFrame = false;
        byte[] chunkHeader = new byte[8];

        while (reader.Position < riffEnd)
        {
            reader.Token.ThrowIfCancellationRequested();
            // A chunk header needs 8 bytes inside riffEnd. Otherwise the walk ends as a truncated
            // success only if the cursor is still short of riffEnd and the reader reports AtEnd.
            // In every other case it is rejected.
            if (riffEnd - reader.Position < 8 ||
                !await reader.ReadIntoAsync(chunkHeader))
            {
                return reader.Position < riffEnd && reader.AtEnd
                    ? EndOfDataResult(reader, MediaContainerFormat.WebP)
                    : CreateRejectedResult(
                        MediaContainerFormat.WebP,
                        MediaInspectionIssueCode.InvalidStructure);
            }

            ReadOnlyMemory<byte> chunkTag = chunkHeader.AsMemory(0, 4);
            uint chunkLength = BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader.AsSpan(4));
            long chunkDataStart;
            try
            {
                // The value is the offset just past this chunk's payload, measured from the cursor
                // after the 8-byte header. For example, a cursor at 20 and a length of 5 gives 25.
                chunkDataStart = checked(reader.Position + chunkLength);
            }
            catch (OverflowException)
            {
                return CreateRejectedResult(
                    MediaContainerFormat.WebP,
                    MediaInspectionIssueCode.ArithmeticOverflow);
            }

            // Odd-length payloads are followed by one pad byte, which must also fit. Continuing
            // the example, 25 + 1 = 26 must not exceed riffEnd.
            if (chunkDataStart + (chunkLength & 1u) > riffEnd)
            {
                return CreateRejectedResult(
                    MediaContainerFormat.WebP,
                    MediaInspectionIssueCode.InvalidStructure);
            }

            if (chunkTag.Span.SequenceEqual("VP8 "u8))
            {
                BoxDescriptor lossy = await ReadBoxAsync(reader, chunkLength);
                if (lossy == BoxDescriptor.Truncated)
                {
                    return EndOfDataResult(reader, MediaContainerFormat.WebP);
                }
                if (lossy != BoxDescriptor.Valid)
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.WebP,
                        MediaInspectionIssueCode.InvalidStructure);
                }
                maximumByOneProvided = true;
            }
            else if (chunkTag.Span.SequenceEqual("VP8L"u8))
            {
                BoxDescriptor lossless = await ReadBoxDataAsync(reader, chunkLength);
                if (lossless == BoxDescriptor.Truncated)
                {
                    return EndOfDataResult(reader, MediaContainerFormat.WebP);
                }
                if (lossless != BoxDescriptor.Valid)
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.WebP,
                        MediaInspectionIssueCode.InvalidStructure);
                }
                maximumByOneProvided = true;
            }
            else if (chunkTag.Span.SequenceEqual("VP8X"u8))
            {
                byte[] vp8X = new byte[10];
                // Only one VP8X is accepted, and its payload must be exactly 10 bytes.
                if (sawVp8x || chunkLength != 10)
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.WebP,
                        MediaInspectionIssueCode.InvalidStructure);
                }
                if (!await reader.ReadIntoAsync(vp8X))
                {
                    return EndOfDataResult(reader, MediaContainerFormat.WebP);
                }
                if (!IsPlausibleHeaderBlock(vp8X))
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.WebP,
                        MediaInspectionIssueCode.InvalidStructure);
                }
                sawVp8x = true;
                // In the WebP standard, bit 0x02 of the first VP8X byte is the animation flag. The
                // ANIM and ANMF rules depend on it.
                isAnimated = (vp8X[0] & 0x02) != 0;
            }
            else if (chunkTag.Span.SequenceEqual("ANIM"u8))
            {
                // The ANIM rules apply only when VP8X marked the file animated. ANIM must then
                // come once, before any frame, with a 6-byte payload. In a file not marked
                // animated, ANIM is skipped without being recorded.
                if (isAnimated && (sawAnim || sawFrame || chunkLength != 6))
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.WebP,
                        MediaInspectionIssueCode.InvalidStructure);
                }
                if (!await reader.SeekAsync(chunkLength))
                {
                    return EndOfDataResult(reader, MediaContainerFormat.WebP);
                }
                if (isAnimated)
                {
                    sawAnim = true;
                }
            }
            else if (chunkTag.Span.SequenceEqual("ANMF"u8))
            {
                // A frame is accepted only after a VP8X with the animation flag and an ANIM chunk.
                if (!sawVp8x || !isAnimated || !sawAnim)
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.WebP,
                        MediaInspectionIssueCode.InvalidStructure);
                }
                ChunkHeaderResult frame = await ReadSizedFieldAsync(
                    reader,
                    chunkLength);
                if (frame.Container != BoxDescriptor.Valid)
                {
                    return frame.Container == BoxDescriptor.Truncated
                        ? EndOfDataResult(reader, MediaContainerFormat.WebP)
                        : CreateRejectedResult(
                            MediaContainerFormat.WebP,
                            MediaInspectionIssueCode.InvalidStructure);
                }
                sawFrame = true;
                maximumByOneProvided = true;
            }
            else
            {
                if (!await reader.SeekAsync(chunkLength))
                {
                    return EndOfDataResult(reader, MediaContainerFormat.WebP);
                }
            }

            // Every branch must have consumed exactly the chunk's declared length. A handler that
            // reads more or less is treated as a structural error.
            if (reader.Position != chunkDataStart)
            {
                return CreateRejectedResult(
                    MediaContainerFormat.WebP,
                    MediaInspectionIssueCode.InvalidStructure);
            }

            // This skips the pad byte that follows an odd-length payload.
            if ((chunkLength & 1u) != 0u && !await reader.SeekAsync(1))
            {
                return EndOfDataResult(reader, MediaContainerFormat.WebP);
            }
        }

        // The walk must stop exactly at riffEnd and must have seen at least one VP8, VP8L or ANMF
        // chunk. Frames require an animated VP8X, and an animated file needs both ANIM and at
        // least one ANMF.
        bool exactlyConformant = reader.Position == riffEnd &&
            maximumByOneProvided &&
            (!sawFrame || (sawVp8x && isAnimated)) &&
            (!isAnimated || (sawAnim && sawFrame));
        return exactlyConformant
            ? CreateSuccessResult(MediaContainerFormat.WebP, riffEnd)
            : CreateRejectedResult(
                MediaContainerFormat.WebP,
                MediaInspectionIssueCode.InvalidStructure);
    }

    /// <summary>
    /// Walks a GIF-style chain of data sub-blocks, where each length byte is followed by that many
    /// bytes and a zero byte ends the chain. It returns whether the terminator was reached and the
    /// summed payload length. For example, 03 a b c 02 d e 00 gives (true, 5). End of data returns
    /// false with the total so far.
    /// </summary>
    private static async ValueTask<DataSubBlockChain> SkipDataSubBlocksAsync(MediaStreamReader reader)
    {
        long total = 0;
        while (true)
        {
            reader.Token.ThrowIfCancellationRequested();
            int blockLength = await reader.ReadByteAsync();
            if (blockLength < 0)
            {
                return new DataSubBlockChain(false, total);
            }
            if (blockLength == 0)
            {
                return new DataSubBlockChain(true, total);
            }
            // A checked sum throws OverflowException instead of wrapping.
            total = checked(total + blockLength);
            if (!await reader.SeekAsync(blockLength))
            {
                return new DataSubBlockChain(false, total);
            }
        }
    }

    /// <summary>
    /// Returns the next JPEG marker code, or -1 at end of data. Outside a scan, the next byte must
    /// be 0xFF or it returns -2. Repeated 0xFF fill bytes are skipped, so FF FF D9 yields 0xD9. A
    /// 0x00 after 0xFF also gives -2.
    /// </summary>
    private static async ValueTask<int> ReadJpegMarkerAsync(MediaStreamReader reader, bool isInScan)
    {
        if (!isInScan)
        {
            int first = await reader.ReadByteAsync();
            if (first < 0)
            {
                return -1;
            }
            if (first != 0xFF)
            {
                return -2;
            }
            while (true)
            {
                int marker = await reader.ReadByteAsync();
                if (marker < 0)
                {
                    return -1;
                }
                if (marker != 0xFF)
                {
                    return marker == 0 ? -2 : marker;
                }
            }
        }

        // Inside entropy-coded scan data, the loop searches the buffered bytes for 0xFF instead of
        // reading them one at a time.
        while (true)
        {
            reader.Token.ThrowIfCancellationRequested();
            if (!await reader.FillBufferAsync())
            {
                return -1;
            }
            ReadOnlyMemory<byte> buffer = reader.CurrentBuffer;
            int index = buffer.Span.IndexOf((byte)0xFF);
            if (index < 0)
            {
                // With no 0xFF in this buffer, all of it is scan data and is skipped.
                reader.Advance(buffer.Length);
                continue;
            }
            // This steps past the 0xFF so the marker byte is read next.
            reader.Advance(index + 1);

            int marker;
            do
            {
                marker = await reader.ReadByteAsync();
                if (marker < 0)
                {
                    return -1;
                }
            }
            while (marker == 0xFF);

            // FF00 is a stuffed data byte and FFD0 to FFD7 are restart markers. Both belong to the
            // scan, so the search continues.
            if (marker == 0 || (marker >= 0xD0 && marker <= 0xD7))
            {
                continue;
            }
            return marker;
        }
    }

    private static async ValueTask<MediaContainerFormat?> ProbeFormatAsync(
        IRandomAccessImageSource reader,
        long offset,
        long length,
        long prefixLength,
        CancellationToken cancellationToken)
    {
        // A checked cast throws OverflowException when length exceeds int.MaxValue, before any
        // buffer is allocated.
        int count = checked((int)length);
        byte[] data = new byte[count];
        try
        {
            await ReadExactlyAsync(reader, offset, data, cancellationToken)
                .ConfigureAwait(false);
            return DetectIsoBrandFormat(data, checked((int)prefixLength));
        }
        finally
        {
            // The copied bytes are zeroed on every exit, including when the read or the detection
            // throws.
            CryptographicOperations.ZeroMemory(data);
        }
    }

    /// <summary>
    /// Fills destination completely with bytes starting at offset, looping because ReadAtAsync may
    /// return fewer bytes than requested.
    /// </summary>
    private static async ValueTask ReadExactlyAsync(
        IRandomAccessImageSource reader,
        long offset,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < destination.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var memory = destination.Slice(read);
            var result = await reader.ReadAtAsync(checked(offset + read), memory, cancellationToken)
                .ConfigureAwait(false);
            // Cancellation is checked again after each read, so a cancelled read is never counted.
            cancellationToken.ThrowIfCancellationRequested();
            // A count below zero or above the requested slice throws IOException before it can
            // corrupt read.
            if (result < 0 || result > memory.Length)
            {
                throw new IOException(Resources.Messages.BMA());
            }
            // A zero-byte read before the range is full throws ImageSourceChangedException rather
            // than returning a short buffer.
            if (result == 0)
            {
                throw new ImageSourceChangedException(Resources.Messages.bHV());
            }
            read += result;
        }
    }
}
