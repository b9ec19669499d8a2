/*
 * Checks whether a carved byte range holds a well-formed media container. The entry routine
 * validates the range, reads up to twelve leading bytes to detect the format, applies an optional
 * 256 MiB size limit and sends the range to a per-format checker. Every outcome, rejections
 * included, passes through FinalizeAfterVerification. The JPEG checker walks the markers in order,
 * tracking the frame, the tables, the scans and a pending line count. It accepts only when
 * end-of-image follows a complete, terminated scan, and a short read yields a cursor-length result
 * instead of a rejection.
 */
using System;
using System.Buffers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace WeChatDecrypt.Recovery.Core.Media;

public static partial class MediaContainerInspector
{
    private static async ValueTask<MediaInspectionResult> InspectJpegAsync(MediaStreamReader reader)
    {
        // The stream must open with the SOI pair FF D8; a negative byte means the read came up
        // short.
        int first = await reader.ReadByteAsync();
        int second = await reader.ReadByteAsync();
        if (first < 0 || second < 0)
        {
            return EndOfDataResult(reader, MediaContainerFormat.Jpeg);
        }

        if (first != 0xff || second != 0xd8)
        {
            return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
        }

        // A JPEG length field is at most 65535 and counts its own two bytes, so one buffer holds
        // any segment as two length bytes followed by up to 65533 payload bytes.
        byte[] segment = ArrayPool<byte>.Shared.Rent(65_535);
        try
        {
            int markerVisits = 0;
            int scanSegments = 0;
            int imageColorComponents = 0;
            bool sawFrame = false;
            bool sawScan = false;
            bool sawQuantization = false;
            bool sawHuffman = false;
            // Cleared only by a lossless frame, which needs no quantization tables.
            bool requiresQuantization = true;
            bool scanTerminated = false;
            bool expectDnl = false;
            bool inScan = false;

            while (true)
            {
                reader.Token.ThrowIfCancellationRequested();
                bool wasInScan = inScan;
                // inScan tells the reader it is inside entropy-coded data after a scan header. A
                // result of -1 ends with the cursor-length result, -2 is rejected, and anything
                // else is the marker code.
                int marker = await ReadJpegMarkerAsync(reader, inScan);
                if (marker == -1)
                {
                    return EndOfDataResult(reader, MediaContainerFormat.Jpeg);
                }

                // Because of short-circuiting, the visit counter advances only for real markers,
                // and it caps the walk at 65536 of them.
                if (marker == -2 || ++markerVisits > 65_536)
                {
                    return CreateRejectedResult(
                        MediaContainerFormat.Jpeg,
                        markerVisits > 65_536
                            ? MediaInspectionIssueCode.InspectionBudgetExceeded
                            : MediaInspectionIssueCode.InvalidStructure);
                }

                // Any marker other than TEM (01) or DNL (DC) that follows scan data closes the
                // scan, which EOI requires.
                if (wasInScan && marker != 0x01 && marker != 0xdc)
                {
                    scanTerminated = true;
                }

                if (marker == 0xd9)
                {
                    // EOI succeeds only after a frame and a closed scan, and only if a frame with
                    // zero height has since received its DNL.
                    return (sawFrame && sawScan && scanTerminated && !expectDnl)
                        ? CreateSuccessResult(MediaContainerFormat.Jpeg, reader.Position)
                        : CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                }

                // A second SOI, or a restart marker D0–D7 seen outside scan data, breaks the
                // structure.
                if (marker == 0xd8 || marker >= 0xd0 && marker <= 0xd7)
                {
                    return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                }

                // TEM has no length field and no payload.
                if (marker == 0x01)
                {
                    continue;
                }

                if (!IsStartOfFrameOrScanMarker((byte)marker))
                {
                    return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                }

                int length1 = await reader.ReadByteAsync();
                int length2 = await reader.ReadByteAsync();
                if (length1 < 0 || length2 < 0)
                {
                    return EndOfDataResult(reader, MediaContainerFormat.Jpeg);
                }

                int segmentLength = (length1 << 8) | length2;
                if (segmentLength < 2)
                {
                    return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                }

                var structuralResult = ValidateDeclaredLength(reader, MediaContainerFormat.Jpeg, segmentLength - 2L);
                if (structuralResult is not null)
                {
                    return structuralResult;
                }

                // The unsigned subtraction keeps DA, DB and DC and wraps lower codes past 2. For
                // example, C4 gives 0xC4−0xDA, which wraps to about four billion, so C4 is caught
                // by its own clause. Only these segments are buffered, and all others are skipped.
                bool visibleSegment = IsStartOfFrameMarker((byte)marker) ||
                    marker == 0xc4 || marker == 0xcc || (uint)(marker - 0xda) <= 2u;
                // Length bytes go at indexes 0 and 1, so payload offsets below match the standard
                // segment layout.
                segment[0] = (byte)length1;
                segment[1] = (byte)length2;
                if (visibleSegment)
                {
                    if (!await reader.ReadIntoAsync(segment.AsMemory(2, segmentLength - 2)))
                    {
                        return EndOfDataResult(reader, MediaContainerFormat.Jpeg);
                    }
                }
                else if (!await reader.SeekAsync(segmentLength - 2L))
                {
                    return EndOfDataResult(reader, MediaContainerFormat.Jpeg);
                }

                // Any parsed segment leaves scan data, and a DNL sets this again below.
                inScan = false;
                if (IsStartOfFrameMarker((byte)marker))
                {
                    if (sawFrame || segmentLength < 11)
                    {
                        return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                    }

                    // SOF layout: precision at index 2, height at 3–4, width at 5–6, component
                    // count at 7, then three bytes per component. For example, three components
                    // need length 8+3·3 = 17.
                    int componentCount = segment[7];
                    if (componentCount < 1 || componentCount > 4 || segmentLength != 8 + 3 * componentCount)
                    {
                        return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                    }

                    int height = (segment[3] << 8) | segment[4];
                    int width = (segment[5] << 8) | segment[6];
                    if (width == 0)
                    {
                        return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                    }

                    // A height of zero defers the line count to a DNL segment that must follow the
                    // first scan.
                    expectDnl = height == 0;
                    imageColorComponents = componentCount;
                    // C3, C7, CB and CF are the lossless frame types.
                    requiresQuantization = !(marker == 0xc3 || marker == 0xc7 || marker == 0xcb || marker == 0xcf);
                    sawFrame = true;
                    continue;
                }

                if (marker == 0xdb)
                {
                    if (!IsValidQuantizationTables(segment.AsSpan(0, segmentLength), 0, segmentLength)) return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                    sawQuantization = true;
                    continue;
                }

                if (marker == 0xc4)
                {
                    if (!IsValidHuffmanTables(segment.AsSpan(0, segmentLength), 0, segmentLength)) return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                    sawHuffman = true;
                    continue;
                }

                if (marker == 0xcc)
                {
                    // DAC carries two-byte entries, so its payload must be non-empty and even. It
                    // counts as entropy-coding tables in place of Huffman tables.
                    if (segmentLength < 4 || (segmentLength - 2 & 1) != 0) return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                    sawHuffman = true;
                    continue;
                }

                if (marker == 0xda)
                {
                    // A scan needs a frame, entropy tables and, unless the frame is lossless,
                    // quantization tables.
                    if (!sawFrame || segmentLength < 8 || (requiresQuantization && !sawQuantization || !sawHuffman))
                    {
                        return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                    }

                    // SOS layout: count at index 2, two bytes per component, then Ss, Se and Ah/Al
                    // as the last three bytes. For example, one component gives length 8 with Ss
                    // at 5, Se at 6 and Ah/Al at 7.
                    int scanComponents = segment[2];
                    if (scanComponents < 1 || scanComponents > imageColorComponents || segmentLength != 6 + 2 * scanComponents)
                    {
                        return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                    }

                    int spectralStart = segment[segmentLength - 3];
                    int spectralEnd = segment[segmentLength - 2];
                    int successiveApproximation = segment[segmentLength - 1];
                    // Spectral selection must lie in 0–63 and, unless the frame is lossless, be
                    // ordered, and each approximation nibble must be at most 13. More than 4096
                    // scans are rejected.
                    if ((requiresQuantization && spectralStart > spectralEnd) || spectralEnd > 63 || successiveApproximation >> 4 > 13 || (successiveApproximation & 0x0f) > 13 || ++scanSegments > 4096)
                    {
                        return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                    }

                    sawScan = true;
                    inScan = true;
                    continue;
                }

                // Other markers accepted by the frame-or-scan filter were already skipped past
                // their payload, so only the walk continues.
                if (marker != 0xdc)
                {
                    continue;
                }

                // DNL must come straight after scan data, answer a zero-height frame, have length
                // 4 and give a non-zero line count.
                if (!wasInScan || !sawFrame || !expectDnl || segmentLength != 4 || (segment[2] << 8 | segment[3]) == 0)
                {
                    return CreateRejectedResult(MediaContainerFormat.Jpeg, MediaInspectionIssueCode.InvalidStructure);
                }

                expectDnl = false;
                // Scan data may resume after DNL, so the next marker closes the scan.
                inScan = true;
            }
        }
        finally
        {
            // The carved bytes are wiped before the buffer goes back to the shared pool, which
            // also clears it.
            CryptographicOperations.ZeroMemory(segment);
            ArrayPool<byte>.Shared.Return(segment, true);
        }
    }

    private static async ValueTask<MediaInspectionResult> InspectCore(
        IRandomAccessImageSource source,
        long offset,
        long length,
        bool enforceBudget,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        if (offset < 0 || offset > source.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        // Comparing against source.Length − offset avoids overflowing offset + length. Because
        // offset ≤ source.Length, the subtraction is never negative.
        if (length <= 0 || length > source.Length - offset)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        // The source is checked for change before reading, and again through
        // FinalizeAfterVerification on every return.
        source.VerifyUnchanged();
        // At most twelve bytes are read, fewer for a short range; for example, a length of 5 gives
        // a 5-byte signature. The min with 12 keeps the checked cast in range.
        byte[] signature = new byte[checked((int)Math.Min(12L, length))];
        MediaContainerFormat format;
        try
        {
            await ReadExactlyAsync(source, offset, signature, cancellationToken).ConfigureAwait(false);
            format = DetectFormat(signature);
        }
        finally
        {
            // The signature bytes are cleared even when the read throws.
            CryptographicOperations.ZeroMemory(signature);
        }

        if (format == MediaContainerFormat.Unknown)
        {
            return FinalizeAfterVerification(source, cancellationToken, new MediaInspectionResult(
                MediaInspectionStatus.NotFound,
                format,
                null,
                MediaInspectionIssueCode.UnknownSignature,
                null));
        }

        // 268435456 bytes is 256 MiB. The limit applies only when the caller asks for it, and only
        // after the format is known.
        if (enforceBudget && length > 268_435_456L)
        {
            return FinalizeAfterVerification(source, cancellationToken, CreateRejectedResult(format, MediaInspectionIssueCode.InspectionBudgetExceeded));
        }

        MediaInspectionResult result;
        // TIFF and CR2 share one format-driven checker, HEIC and CR3 share a segment checker, and
        // WXGF uses the range inspector. Every other detected format goes to InspectWindowAsync.
        switch (format)
        {
            case MediaContainerFormat.Tiff:
                result = await InspectByFormatAsync(source, offset, length, MediaContainerFormat.Tiff, cancellationToken).ConfigureAwait(false);
                break;
            case MediaContainerFormat.Cr2:
                result = await InspectByFormatAsync(source, offset, length, MediaContainerFormat.Cr2, cancellationToken).ConfigureAwait(false);
                break;
            case MediaContainerFormat.Heic:
            case MediaContainerFormat.Cr3:
                result = await InspectFormatSegmentAsync(source, offset, length, format, cancellationToken).ConfigureAwait(false);
                break;
            case MediaContainerFormat.Wxgf:
                result = await InspectRangeAsync(source, offset, length, cancellationToken).ConfigureAwait(false);
                break;
            default:
                result = await InspectWindowAsync(source, offset, length, cancellationToken).ConfigureAwait(false);
                break;
        }

        return FinalizeAfterVerification(source, cancellationToken, result);
    }
}
