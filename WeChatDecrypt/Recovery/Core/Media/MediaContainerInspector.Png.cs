/*
 * Decides whether the bytes at an offset in a random-access image source begin a complete image.
 * InspectWindowAsync checks the arguments and reads up to twelve leading bytes to pick a format.
 * It then either returns early or opens one MediaStreamReader over the window and passes it to a
 * per-format inspector. InspectPngAsync walks PNG chunks through that shared reader, so the cursor
 * position after IEND becomes the reported length. Every result leaves through
 * FinalizeAfterVerification with the same source and token.
 */
namespace WeChatDecrypt.Recovery.Core.Media;

using System.Buffers.Binary;
using System.Security.Cryptography;
using global::App.NtfsStreams;
using WeChatDecrypt.Recovery.Core.DiskImages;

/// <summary>
/// Provides structural media container validation.
/// </summary>
public static partial class MediaContainerInspector
{
    /// <summary>
    /// Validates a PNG chunk sequence and checksums.
    /// </summary>
    /// <param name="reader">The bounded reader.</param>
    /// <returns>The validation result.</returns>
    private static async global::System.Threading.Tasks.ValueTask<MediaInspectionResult> InspectPngAsync(MediaStreamReader reader)
    {
        var signature = new byte[8];
        // A false return from ReadIntoAsync means the bounded window ran out first; this and every
        // later short read ends in EndOfDataResult rather than a rejection.
        if (!await reader.ReadIntoAsync(signature))
        {
            return EndOfDataResult(reader, MediaContainerFormat.Png);
        }

        if (!System.MemoryExtensions.SequenceEqual(signature.AsSpan(), new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            return CreateRejectedResult(MediaContainerFormat.Png, MediaInspectionIssueCode.InvalidStructure);
        }

        var chunkCount = 0;
        var hasHeader = false;
        var hasData = false;
        // Set once a non-IDAT, non-IEND chunk follows image data, so the IDAT chunks must form one
        // unbroken run.
        var dataEnded = false;
        var dataLength = 0L;
        // Collects the first two bytes of the combined IDAT data, which are checked at IEND by
        // IsValidZlibHeader.
        var zlibHeader = new byte[2];
        var zlibHeaderLength = 0;
        var chunkHeader = new byte[8];
        var crcBytes = new byte[4];
        var headerBytes = new byte[13];
        while (true)
        {
            reader.Token.ThrowIfCancellationRequested();
            // Caps the walk at 65,536 chunks, so a stream of tiny chunks cannot loop indefinitely;
            // the 65,537th header is never read.
            if (++chunkCount > 65_536)
            {
                return CreateRejectedResult(MediaContainerFormat.Png, MediaInspectionIssueCode.InspectionBudgetExceeded);
            }

            if (!await reader.ReadIntoAsync(chunkHeader))
            {
                return EndOfDataResult(reader, MediaContainerFormat.Png);
            }

            var chunkLength = BinaryPrimitives.ReadUInt32BigEndian(chunkHeader.AsSpan(0, 4));
            // Rejecting lengths above int.MaxValue keeps the later checked additions and the int
            // cast of the per-buffer count within range.
            if (chunkLength > int.MaxValue)
            {
                return CreateRejectedResult(MediaContainerFormat.Png, MediaInspectionIssueCode.ArithmeticOverflow);
            }

            System.ReadOnlyMemory<byte> chunkType = chunkHeader.AsMemory(4, 4);
            if (!IsAsciiLetterFourCc(chunkType.Span))
            {
                return CreateRejectedResult(MediaContainerFormat.Png, MediaInspectionIssueCode.InvalidStructure);
            }

            // The declared span includes the four trailing CRC bytes; an IHDR declaring 13 bytes
            // is checked as 17. A non-null result from ValidateDeclaredLength is returned
            // unchanged.
            var lengthResult = ValidateDeclaredLength(reader, MediaContainerFormat.Png, checked(chunkLength + 4L));
            if (lengthResult is not null)
            {
                return lengthResult;
            }

            var isHeader = System.MemoryExtensions.SequenceEqual(chunkType.Span, "IHDR"u8);
            var isData = System.MemoryExtensions.SequenceEqual(chunkType.Span, "IDAT"u8);
            var isEnd = System.MemoryExtensions.SequenceEqual(chunkType.Span, "IEND"u8);
            // The running CRC starts from the four type bytes and skips the length field, because
            // PNG checksums cover only the type and the data.
            var crcState = Crc32.Update(Crc32.GetInitialCrc(), chunkType.Span, reader.Token);
            if (isHeader)
            {
                // An IHDR of the wrong length is rejected before any data is read, while a correct
                // length cut off by the window counts as a short read.
                if (chunkLength != 13 || !await reader.ReadIntoAsync(headerBytes))
                {
                    return chunkLength != 13
                        ? CreateRejectedResult(MediaContainerFormat.Png, MediaInspectionIssueCode.InvalidStructure)
                        : EndOfDataResult(reader, MediaContainerFormat.Png);
                }

                crcState = Crc32.Update(crcState, headerBytes, reader.Token);
            }
            else
            {
                // Other chunk data is streamed through the reader's buffer rather than copied, so
                // chunks of any size cost no extra memory.
                long remaining = chunkLength;
                while (remaining > 0L)
                {
                    if (!await reader.FillBufferAsync())
                    {
                        return EndOfDataResult(reader, MediaContainerFormat.Png);
                    }

                    var chunk = reader.CurrentBuffer;
                    // Clamping to the remaining length leaves bytes past this chunk unconsumed for
                    // the CRC read that follows.
                    var count = (int)System.Math.Min(remaining, chunk.Length);
                    crcState = Crc32.Update(crcState, chunk.Span.Slice(0, count), reader.Token);
                    // The zlib bytes may span chunks: if the first IDAT holds one byte, the second
                    // byte comes from the next IDAT.
                    if (isData && zlibHeaderLength < 2)
                    {
                        var copyLength = System.Math.Min(2 - zlibHeaderLength, count);
                        chunk.Span.Slice(0, copyLength).CopyTo(zlibHeader.AsSpan(zlibHeaderLength));
                        zlibHeaderLength += copyLength;
                    }

                    reader.Advance(count);
                    remaining -= count;
                }
            }

            if (!await reader.ReadIntoAsync(crcBytes))
            {
                return EndOfDataResult(reader, MediaContainerFormat.Png);
            }

            var expectedCrc = BinaryPrimitives.ReadUInt32BigEndian(crcBytes);
            // A checksum mismatch rejects the chunk before any ordering or field rule is applied
            // to it.
            if (Crc32.Finish(crcState) != expectedCrc)
            {
                return CreateRejectedResult(MediaContainerFormat.Png, MediaInspectionIssueCode.ChecksumMismatch);
            }

            if (!hasHeader)
            {
                // The first chunk after the signature must be IHDR, and any later IHDR is rejected
                // in the branch below.
                if (!isHeader)
                {
                    return CreateRejectedResult(MediaContainerFormat.Png, MediaInspectionIssueCode.InvalidStructure);
                }

                // These are signed reads, so a width or height with its top bit set becomes
                // negative and fails the positivity test.
                var width = BinaryPrimitives.ReadInt32BigEndian(headerBytes.AsSpan(0, 4));
                var height = BinaryPrimitives.ReadInt32BigEndian(headerBytes.AsSpan(4, 4));
                var bitDepth = headerBytes[8];
                var colorType = headerBytes[9];
                // Bytes 10 and 11 are the compression and filter methods and must be zero; byte 12
                // is the interlace method and may be 0 or 1.
                if (width <= 0 || height <= 0 || !IsValidPngBitDepth(colorType, bitDepth) ||
                    headerBytes[10] != 0 || headerBytes[11] != 0 || headerBytes[12] > 1)
                {
                    return CreateRejectedResult(MediaContainerFormat.Png, MediaInspectionIssueCode.InvalidStructure);
                }

                hasHeader = true;
            }
            else if (isHeader)
            {
                return CreateRejectedResult(MediaContainerFormat.Png, MediaInspectionIssueCode.InvalidStructure);
            }

            if (isData)
            {
                // For example, IDAT, tEXt, IDAT is rejected at the second IDAT because tEXt set
                // dataEnded.
                if (dataEnded)
                {
                    return CreateRejectedResult(MediaContainerFormat.Png, MediaInspectionIssueCode.InvalidStructure);
                }

                dataLength = checked(dataLength + chunkLength);
                hasData = true;
            }
            else if (hasData && !isEnd)
            {
                dataEnded = true;
            }

            if (!isEnd)
            {
                continue;
            }

            // IEND must be empty and come after IHDR and at least one IDAT. The data must total at
            // least 6 bytes, which covers the two-byte zlib header and the four-byte Adler-32
            // trailer.
            if (chunkLength != 0 || !hasHeader || !hasData || dataLength < 6L || zlibHeaderLength != 2 ||
                !IsValidZlibHeader(zlibHeader))
            {
                return CreateRejectedResult(MediaContainerFormat.Png, MediaInspectionIssueCode.InvalidStructure);
            }

            // The reader now sits just past the IEND CRC, so its position is the image length
            // measured from the start of the window.
            return CreateSuccessResult(MediaContainerFormat.Png, reader.Position);
        }
    }

    /// <summary>
    /// Inspects a JPEG, PNG, GIF, BMP or WebP file using a validated byte range.
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="offset">The zero-based absolute offset.</param>
    /// <param name="maximumLength">The maximum number of bytes to inspect.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The validation result.</returns>
    internal static async global::System.Threading.Tasks.ValueTask<MediaInspectionResult> InspectWindowAsync(IRandomAccessImageSource source, global::System.Int64 offset, global::System.Int64 maximumLength, global::System.Threading.CancellationToken cancellationToken = default)
    {
        global::System.ArgumentNullException.ThrowIfNull(source, Resources.Messages.Km());
        cancellationToken.ThrowIfCancellationRequested();
        // An offset equal to Length is allowed; it leaves nothing available and ends in the
        // NotFound result below.
        if (offset < 0L || offset > source.Length)
        {
            throw new global::System.ArgumentOutOfRangeException(Resources.Messages.Be());
        }

        if (maximumLength <= 0L)
        {
            throw new global::System.ArgumentOutOfRangeException(Resources.Messages.beL());
        }

        source.VerifyUnchanged();
        // For example, Length 1000, offset 900 and maximumLength 4096 give available 100,
        // boundedLength 100 and hardMaximum 100.
        var available = source.Length - offset;
        var boundedLength = global::System.Math.Min(maximumLength, available);
        var hardMaximum = global::System.Math.Min(boundedLength, 268_435_456L);
        if (hardMaximum == 0)
        {
            return FinalizeAfterVerification(source, cancellationToken, new MediaInspectionResult(MediaInspectionStatus.NotFound, MediaContainerFormat.Unknown, default, MediaInspectionIssueCode.UnknownSignature, default));
        }

        // The probe is twelve bytes, or fewer when the window is smaller; a window of 5 bytes
        // gives a 5-byte probe.
        var buffer = new byte[(int)System.Math.Min(12L, hardMaximum)];
        var filled = 0;
        var reachedEnd = false;
        MediaContainerFormat format;
        try
        {
            while (filled < buffer.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunk = buffer.AsMemory(filled);
                var read = await source.ReadAtAsync(checked(offset + filled), chunk, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // A count outside the requested range is treated as an I/O failure rather than
                // trusted.
                if (read < 0 || read > chunk.Length)
                {
                    throw new global::System.IO.IOException(Resources.Messages.BMA());
                }

                // The probe never extends past Length, so a zero read means the source returned
                // fewer bytes than it reported.
                if (read == 0)
                {
                    // An unrecognized partial prefix is reported as a changed source, while a
                    // recognized one falls through to the truncation result.
                    if (DetectFormat(buffer.AsSpan(0, filled)) == MediaContainerFormat.Unknown)
                    {
                        throw new ImageSourceChangedException(Resources.Messages.bHu());
                    }

                    reachedEnd = true;
                    break;
                }

                filled += read;
            }

            format = DetectFormat(buffer.AsSpan(0, filled));
        }
        finally
        {
            // The probe bytes are zeroed on every path, including when an exception is thrown.
            CryptographicOperations.ZeroMemory(buffer);
        }

        if (format == MediaContainerFormat.Unknown)
        {
            return FinalizeAfterVerification(source, cancellationToken, new MediaInspectionResult(MediaInspectionStatus.NotFound, MediaContainerFormat.Unknown, default, MediaInspectionIssueCode.UnknownSignature, default));
        }

        if (reachedEnd)
        {
            // The prefix identified a format but the data ended before the full probe, so a
            // rejection is built with its flag set to true.
            return FinalizeAfterVerification(source, cancellationToken, FormatRejectionResult(format, true));
        }

        // The range test relies on the declaration order of MediaContainerFormat; TIFF and those
        // formats get a Pending result with LengthAnchorRequired instead of a structural walk.
        if (format == MediaContainerFormat.Tiff || (format >= MediaContainerFormat.Heic && format <= MediaContainerFormat.Mp4))
        {
            return FinalizeAfterVerification(source, cancellationToken, new MediaInspectionResult(MediaInspectionStatus.Pending, format, default, MediaInspectionIssueCode.LengthAnchorRequired, default));
        }

        // The reader receives both the available length and the hard cap. Because of await using,
        // it is disposed only after FinalizeAfterVerification has produced the result.
        await using (var cursor = new MediaStreamReader(source, offset, available, hardMaximum, cancellationToken))
        {
            // Formats with no inspector in this switch yield the same NotFound result as an
            // unknown signature.
            var result = format switch
            {
                MediaContainerFormat.Jpeg => await InspectJpegAsync(cursor),
                MediaContainerFormat.Png => await InspectPngAsync(cursor),
                MediaContainerFormat.Gif => await InspectGifAsync(cursor),
                MediaContainerFormat.Bmp => await InspectBmpAsync(cursor),
                MediaContainerFormat.WebP => await InspectWebPAsync(cursor),
                _ => new MediaInspectionResult(MediaInspectionStatus.NotFound, MediaContainerFormat.Unknown, default, MediaInspectionIssueCode.UnknownSignature, default)
            };
            return FinalizeAfterVerification(source, cancellationToken, result);
        }
    }
}
