/*
 * The structural checks that InspectCore routes to for the formats whose length is not found by
 * the forward reader: TIFF-style raw images (TIFF, CR2, and the DNG, NEF and ARW variants found in
 * their first directory), ISO box files (HEIC, CR3), whose top-level boxes are walked to prove the
 * length, and the enhanced image container, whose fixed header is checked. TIFF-style and
 * enhanced containers carry no total length, so a valid one is Pending with LengthAnchorRequired.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace WeChatDecrypt.Recovery.Core.Media;

public static partial class MediaContainerInspector
{
    private const ushort MakeTag = 0x010F;
    private const ushort DngVersionTag = 0xC612;
    private const int MaxDirectoryEntries = 1024;
    private const int MaxBrandBoxBytes = 4096;

    private static async ValueTask<MediaInspectionResult> InspectByFormatAsync(
        IRandomAccessImageSource source,
        long offset,
        long length,
        MediaContainerFormat format,
        CancellationToken cancellationToken)
    {
        if (length < 14) return CreateRejectedResult(format, MediaInspectionIssueCode.TruncatedContainer);
        byte[] header = new byte[8];
        await ReadExactlyAsync(source, offset, header, cancellationToken).ConfigureAwait(false);
        bool bigEndian = header[0] == 0x4D;
        uint directoryOffset = ReadUInt32Ordered(header.AsSpan(4, 4), bigEndian);
        if (directoryOffset < 8) return CreateRejectedResult(format, MediaInspectionIssueCode.InvalidStructure);
        if ((ulong)directoryOffset + 2 > (ulong)length) return CreateRejectedResult(format, MediaInspectionIssueCode.TruncatedContainer);

        byte[] countBytes = new byte[2];
        await ReadExactlyAsync(source, checked(offset + directoryOffset), countBytes, cancellationToken).ConfigureAwait(false);
        int entryCount = ReadUInt16Ordered(countBytes, bigEndian);
        if (entryCount == 0 || entryCount > MaxDirectoryEntries) return CreateRejectedResult(format, MediaInspectionIssueCode.InvalidStructure);
        long directoryEnd = (long)directoryOffset + 2 + entryCount * 12L + 4;
        if (directoryEnd > length) return CreateRejectedResult(format, MediaInspectionIssueCode.TruncatedContainer);

        byte[] entries = new byte[entryCount * 12];
        await ReadExactlyAsync(source, checked(offset + directoryOffset + 2), entries, cancellationToken).ConfigureAwait(false);
        MediaContainerFormat detected = format;
        int previousTag = -1;
        for (int index = 0; index < entryCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ReadOnlyMemory<byte> entry = entries.AsMemory(index * 12, 12);
            ushort tag = ReadUInt16Ordered(entry.Span.Slice(0, 2), bigEndian);
            ushort type = ReadUInt16Ordered(entry.Span.Slice(2, 2), bigEndian);
            // Directory entries are sorted by tag and typed 1..12.
            if (tag <= previousTag || type is 0 or > 12) return CreateRejectedResult(format, MediaInspectionIssueCode.InvalidStructure);
            previousTag = tag;
            if (format != MediaContainerFormat.Tiff) continue;
            if (tag == DngVersionTag && IsValidImageHeaderBlock(entry.Span, bigEndian))
            {
                detected = MediaContainerFormat.Dng;
            }
            else if (tag == MakeTag && detected == MediaContainerFormat.Tiff)
            {
                string? make = await DetectExtensionAsync(source, offset, length, entry, bigEndian, cancellationToken).ConfigureAwait(false);
                detected = ClassifyPrefix(make ?? string.Empty) switch
                {
                    ContainerVariant.Extended => MediaContainerFormat.Nef,
                    ContainerVariant.Legacy => MediaContainerFormat.Arw,
                    _ => MediaContainerFormat.Tiff
                };
            }
        }

        return new MediaInspectionResult(MediaInspectionStatus.Pending, detected, null, MediaInspectionIssueCode.LengthAnchorRequired);
    }

    /// <summary>
    /// Walks the top-level boxes from ftyp on. The proven length ends at the last whole box, when
    /// the data runs out or the next box type is not printable; the boxes that carry the image
    /// (meta for HEIC, moov for CR3, and mdat for both) must have been seen.
    /// </summary>
    private static async ValueTask<MediaInspectionResult> InspectFormatSegmentAsync(
        IRandomAccessImageSource source,
        long offset,
        long length,
        MediaContainerFormat format,
        CancellationToken cancellationToken)
    {
        long position = 0;
        bool hasIndex = false;
        bool hasData = false;
        byte[] header = new byte[8];
        while (length - position >= 8)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await ReadExactlyAsync(source, checked(offset + position), header, cancellationToken).ConfigureAwait(false);
            ulong size = BinaryPrimitives.ReadUInt32BigEndian(header);
            uint type = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
            if (position == 0 && type != FtypBoxType) return CreateRejectedResult(format, MediaInspectionIssueCode.InvalidStructure);
            if (!IsPrintableFourCc(type)) break;
            if (size == 1)
            {
                if (length - position < 16) return CreateRejectedResult(format, MediaInspectionIssueCode.TruncatedContainer);
                await ReadExactlyAsync(source, checked(offset + position + 8), header, cancellationToken).ConfigureAwait(false);
                size = BinaryPrimitives.ReadUInt64BigEndian(header);
                if (size < 16) return CreateRejectedResult(format, MediaInspectionIssueCode.InvalidStructure);
            }
            else if (size == 0)
            {
                size = (ulong)(length - position);
            }
            else if (size < 8)
            {
                return CreateRejectedResult(format, MediaInspectionIssueCode.InvalidStructure);
            }

            if (size > (ulong)(length - position)) return CreateRejectedResult(format, MediaInspectionIssueCode.TruncatedContainer);
            if (type == FtypBoxType)
            {
                if (position != 0 || size > MaxBrandBoxBytes) return CreateRejectedResult(format, MediaInspectionIssueCode.InvalidStructure);
                MediaContainerFormat? brand = await ProbeFormatAsync(source, offset + 8, (long)size - 8, 0, cancellationToken).ConfigureAwait(false);
                if (brand != format) return CreateRejectedResult(format, MediaInspectionIssueCode.InvalidStructure);
            }
            else if (type == MetaBoxType && format == MediaContainerFormat.Heic || type == MovieBoxType && format == MediaContainerFormat.Cr3)
            {
                hasIndex = true;
            }
            else if (type == MediaDataBoxType)
            {
                hasData = true;
            }

            position = checked(position + (long)size);
            if (position > MaxInspectionBytes) return CreateRejectedResult(format, MediaInspectionIssueCode.InspectionBudgetExceeded);
        }

        if (!hasIndex || !hasData)
        {
            return CreateRejectedResult(format, position >= length ? MediaInspectionIssueCode.TruncatedContainer : MediaInspectionIssueCode.InvalidStructure);
        }

        return CreateSuccessResult(format, position);
    }

    /// <summary>
    /// Checks the enhanced container's fixed header: the info offset at byte 4 lies past the
    /// header, bytes 5–6 are zero, and the big-endian width and height at 7 and 9 are 1..4096.
    /// </summary>
    private static async ValueTask<MediaInspectionResult> InspectRangeAsync(
        IRandomAccessImageSource source,
        long offset,
        long length,
        CancellationToken cancellationToken)
    {
        if (length < 15) return CreateRejectedResult(MediaContainerFormat.Wxgf, MediaInspectionIssueCode.TruncatedContainer);
        byte[] header = new byte[15];
        await ReadExactlyAsync(source, offset, header, cancellationToken).ConfigureAwait(false);
        int infoOffset = header[4];
        int width = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(7, 2));
        int height = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(9, 2));
        if (infoOffset < 11 || infoOffset > length - 4 || BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(5, 2)) != 0 ||
            width is <= 0 or > 4096 || height is <= 0 or > 4096)
        {
            return CreateRejectedResult(MediaContainerFormat.Wxgf, MediaInspectionIssueCode.InvalidStructure);
        }

        return new MediaInspectionResult(MediaInspectionStatus.Pending, MediaContainerFormat.Wxgf, null, MediaInspectionIssueCode.LengthAnchorRequired);
    }
}

/// <summary>Texts of the media inspection's I/O errors.</summary>
internal static class DiskImageStrings
{
    internal const string MediaInspectionTruncated = "媒体检查读取到的字节数超出请求范围。";
}
