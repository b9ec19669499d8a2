/*
 * Tries every configured column count and every cell-prefix length from two to four bytes against
 * one freeblock, and rebuilds the record header bytes that the freeblock header overwrote. Each
 * attempt reads the surviving serial types from the page and checks them against the template's
 * column kinds. It infers at most one lost serial type from the bytes left over, writes the header
 * into a fresh buffer and copies the content in behind it. A record too large for the page is
 * completed by following its overflow chain through the caller's page callback, or is kept
 * truncated. A result comes back only when every attempt that passes yields the same payload.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// Rebuilds deleted table-leaf cells whose first four bytes were overwritten
/// by the freeblock header (next-freeblock pointer and block size) when the
/// cell was freed.
///
/// The bytes of the cell prefix and of the record header that fall inside
/// those four bytes are inferred from a column-kind template; everything after
/// them is read from the page as it stands.
/// </summary>
public static class FreeblockHeaderReconstructor
{
    /// <summary>
    /// A two-byte next-freeblock offset and a two-byte block size, both written over the start of
    /// the freed cell.
    /// </summary>
    public const int FreeblockHeaderBytes = 4;

    // Shortest cell prefix (payload length and rowid varints) that is tried.
    private const int MinSurvivingSerialTypeBytes = 2;

    // Longest cell prefix that is tried; it equals the freeblock header length.
    private const int MaxSerialTypeVarintLength = 4;

    /// <summary>
    /// Serial type 0 stores NULL and takes no content bytes.
    /// </summary>
    private const long SerialTypeNull = 0;

    /// <summary>
    /// The big-endian first overflow page number, which sits right after the resident part of an
    /// overflowing cell.
    /// </summary>
    private const int OverflowPointerBytes = 4;

    /// <summary>
    /// Caps any payload or content total computed from page bytes at 64 MiB; a larger total rejects
    /// the candidate.
    /// </summary>
    private const long MaxPayloadBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Given a freeblock and a column-kind template,
    /// try to rebuild the cell that used to occupy it.
    /// </summary>
    /// <param name="page">Single database page.</param>
    /// <param name="block">Freeblock reported by SqlitePageReader.</param>
    /// <param name="usableSize">Usable size of the page.</param>
    /// <param name="template">Column-kind template derived from a schema.</param>
    /// <param name="overflowPageProvider">Reads a full database page by 1-based page number, and can be null if the original cell fits on its page.</param>
    /// <param name="claimedRanges">Content ranges of cells already carved, if any.</param>
    public static FreeblockReconstruction? Reconstruct(
        ReadOnlySpan<byte> page,
        in SqliteFreeblock block,
        int usableSize,
        FreeblockRecordTemplate template,
        Func<long, byte[]?>? overflowPageProvider,
        IReadOnlyList<(int Offset, int Size)>? claimedRanges = null)
    {
        // Without at least one column count there is nothing to try, so no candidate can exist.
        if (template == null || template.ColumnCounts.Count == 0) return null;

        int recordStart = block.Offset;
        int freeblockSize = block.Size;

        // The first four bytes hold the freeblock's next pointer and size, so nothing is left beyond them otherwise.
        if (recordStart < 0 || freeblockSize <= FreeblockHeaderBytes)
        {
            return null;
        }

        // Must be strictly inside the usable area.
        int end = recordStart + freeblockSize;
        // Checking page.Length as well keeps every later slice inside the span when the span is
        // shorter than the usable size.
        if (end > usableSize || end > page.Length)
        {
            return null;
        }

        int contentOffset = recordStart + FreeblockHeaderBytes;

        // A zeroed block holds nothing to recover.
        if (IsZeroFilled(page, contentOffset, end))
        {
            return null;
        }

        // Every attempt that passes is kept, so disagreement between them can be detected
        // afterwards.
        var candidates = new List<FreeblockReconstruction>();

        foreach (int columns in template.ColumnCounts)
        {
            // A count of zero or less leaves no serial types to read.
            if (columns <= 0)
            {
                continue;
            }

            // Try each possible length of the cell prefix that the freeblock header overwrote.
            for (int dropped = MinSurvivingSerialTypeBytes;
                 dropped <= MaxSerialTypeVarintLength;
                 dropped++)
            {
                if (dropped >= freeblockSize)
                {
                    continue;
                }

                // With 15 columns, prefix 2 means the header-size byte and column 0's one-byte
                // serial type were overwritten. Prefix 3 means only the header-size byte was
                // overwritten, and prefix 4 means the whole record header survives.
                FreeblockReconstruction? candidate = ReconstructCandidate(page, recordStart, end, usableSize,
                    template, columns, dropped, overflowPageProvider, claimedRanges);
                if (candidate != null)
                {
                    candidates.Add(candidate);
                }
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Different column counts or prefix lengths can each parse; if their payloads differ the
        // block is ambiguous and nothing is returned, while identical payloads count as one
        // answer.
        foreach (FreeblockReconstruction candidate in candidates)
        {
            if (!BytesEqual(candidates[0].Payload, candidate.Payload))
            {
                return null;
            }
        }

        return candidates[0];
    }

    /// <summary>
    /// Builds one candidate for a fixed column count and cell-prefix length, and returns null at
    /// the first check that fails.
    /// </summary>
    private static FreeblockReconstruction? ReconstructCandidate(
        ReadOnlySpan<byte> page,
        int freeblockOffset,
        int regionEnd,
        int usableSize,
        FreeblockRecordTemplate template,
        int columns,
        int droppedSerialTypeBytes,
        Func<long, byte[]?>? overflowPageProvider,
        IReadOnlyList<(int Offset, int Size)>? claimedRanges)
    {
        // The record loses 4 minus the prefix length bytes: the one-byte header-size varint, and
        // then the rest of column 0's serial type. Prefix 2 gives 1, prefix 3 gives 0, and prefix
        // 4 clamps from -1 to 0.
        int serialTypeLostOffset = System.Math.Max(0, MaxSerialTypeVarintLength - droppedSerialTypeBytes - 1);
        int leading;

        if (serialTypeLostOffset == 0)
        {
            leading = 0;
        }
        // Exactly one serial type byte was overwritten.
        else if (serialTypeLostOffset == 1 && columns >= 2)
        {
            leading = 1;
        }
        else
        {
            // A one-column record whose only serial type was lost leaves nothing on the page to
            // validate.
            return null;
        }

        // The record header starts right after the assumed prefix; with prefix 2 and a freeblock
        // at offset 1000 it starts at 1002.
        int cellHeaderOffset = freeblockOffset + droppedSerialTypeBytes;

        // The record's header-size byte survives only when it lies past the freeblock header.
        bool haveHeaderBytes = cellHeaderOffset >= freeblockOffset + MaxSerialTypeVarintLength;

        int intactHeaderSize = -1;
        int localPosition;

        if (haveHeaderBytes)
        {
            // Only a one-byte header size from 1 to 127 is accepted, which matches the one-byte
            // header size assumed when it has to be rebuilt.
            if (!SqlitePageReader.ReadVarint(page, cellHeaderOffset, out long recorded, out int recordedLength)
                    || recordedLength != 1
                    || recorded < 1
                    || recorded >= 128)
            {
                return null;
            }

            intactHeaderSize = (int)recorded;
            localPosition = cellHeaderOffset + recordedLength;
        }
        else
        {
            // The header-size byte was overwritten, so reading starts at the first byte after the
            // freeblock header.
            localPosition = freeblockOffset + MaxSerialTypeVarintLength;
        }

        // Serial types that follow the overwritten bytes are read as they stand.
        int trueCount = columns - leading;
        var recorded2 = new long[trueCount];
        int bytesConsumed = localPosition;
        for (int index = 0; index < trueCount; index++)
        {
            // Every surviving serial type must lie inside the freeblock; running into its end
            // means the column count is too large.
            if (bytesConsumed >= regionEnd)
            {
                return null;
            }

            if (!SqlitePageReader.ReadVarint(page, bytesConsumed, out long value, out int valueLength))
            {
                return null;
            }

            if (valueLength <= 0 || bytesConsumed + valueLength > regionEnd)
            {
                return null;
            }

            if (value < 0 || value == 10 || value == 11)
            {
                // Negative or unsupported reserved serial types.
                return null;
            }

            // Serial types above int.MaxValue are rejected before any content length is derived
            // from them.
            if (value > int.MaxValue)
            {
                return null;
            }

            // The kind is looked up at the column's position in the full record, shifted past the
            // lost leading serial type.
            if (!template.TryGetKind(leading + index, out FreeblockColumnKind kind)
                    || !IsCompatible(kind, value))
            {
                return null;
            }

            recorded2[index] = value;
            bytesConsumed += valueLength;
        }

        int serialTypeBytes = bytesConsumed - localPosition;
        // Counts the header-size byte, the lost serial-type bytes and the surviving ones; with 15
        // columns, prefix 2 and fourteen one-byte serial types this is 1 + 1 + 14 = 16.
        int headerSize = 1 + serialTypeLostOffset + serialTypeBytes;

        // When the header-size byte survived, the recount must match it, which ties the guessed
        // column count to the page.
        if (haveHeaderBytes && headerSize != intactHeaderSize)
        {
            return null;
        }

        // The rebuilt header-size varint is written as one byte, so a size of 128 or more would
        // not round-trip.
        if (headerSize >= 128)
        {
            return null;
        }

        long contentStart = (long)cellHeaderOffset + headerSize;
        if (contentStart > regionEnd)
        {
            // The recovered content region does not fit.
            return null;
        }

        // Every column's kind is needed for the final compatibility pass; a column count larger
        // than the template's column list fails here.
        var kinds = new FreeblockColumnKind[columns];
        for (int index = 0; index < columns; index++)
        {
            if (!template.TryGetKind(index, out kinds[index]))
            {
                return null;
            }
        }

        var serials = new long[columns];
        // Adds up the content lengths of the surviving serial types; serial 25 adds 6 bytes of
        // text and serial 4 adds 4.
        long fixedContent = 0;
        for (int index = 0; index < trueCount; index++)
        {
            long contentLength = FreeblockHeaderReconstructor.ContentLengthOf(recorded2[index]);
            if (contentLength < 0)
            {
                return null;
            }

            serials[leading + index] = recorded2[index];
            fixedContent += contentLength;

            if (fixedContent > MaxPayloadBytes)
            {
                return null;
            }
        }

        bool haveTrailing = false;
        // For a lost serial type, a Null-kind column needs no inference, while an Any-kind column
        // gives nothing to infer from.
        if (leading == 1)
        {
            FreeblockColumnKind leadingKind = kinds[0];
            if (leadingKind == FreeblockColumnKind.Null)
            {
                serials[0] = SerialTypeNull;
            }
            else if (leadingKind == FreeblockColumnKind.Any)
            {
                return null;
            }
            else
            {
                haveTrailing = true;
            }
        }

        long fullPayload;
        if (haveTrailing)
        {
            // The lost serial type's content takes whatever the other columns leave up to the block end.
            long trailingContent = (long)regionEnd - cellHeaderOffset - headerSize - fixedContent;
            if (trailingContent < 0 || trailingContent > MaxPayloadBytes)
            {
                return null;
            }

            if (!TryInferTrailingSerialType(kinds[0], trailingContent,
                    template.GetPreferredSerialType(0), out long trailing))
            {
                return null;
            }

            // The inferred serial type must fit in the one overwritten byte, so 60 bytes of text
            // (serial 133, two bytes) is rejected.
            if (VarintSize(trailing) != serialTypeLostOffset)
            {
                return null;
            }

            serials[0] = trailing;

            fullPayload = headerSize + fixedContent + trailingContent;
            // An inferred record must fit on the page without overflow, because the leftover
            // length cannot account for bytes on other pages.
            if (fullPayload > usableSize - 35)
            {
                return null;
            }

            // The record has to end exactly where the freeblock ends.
            if (cellHeaderOffset + fullPayload != regionEnd)
            {
                return null;
            }
        }
        else
        {
            // Without an inferred column the payload length follows from the serial types alone,
            // and it may exceed the block when content spills to overflow pages.
            fullPayload = headerSize + fixedContent;
            if (fullPayload > MaxPayloadBytes)
            {
                return null;
            }
        }

        // Repeats the kind check over all columns, so the NULL or inferred leading serial type is
        // checked too.
        for (int index = 0; index < columns; index++)
        {
            if (!IsCompatible(kinds[index], serials[index]))
            {
                return null;
            }
        }

        // What remains of the cell prefix after the payload length must hold the rowid varint.
        int encodedBytes = VarintSize(fullPayload);
        // With prefix 3 and a 200-byte payload, the length varint takes 2 bytes and leaves 1 for
        // the rowid; a result outside 1 to 9 rules that prefix length out.
        int rowIdVarintBytes = droppedSerialTypeBytes - encodedBytes;
        if (rowIdVarintBytes < 1 || rowIdVarintBytes > 9)
        {
            return null;
        }

        // A table-leaf payload larger than usable size minus 35 keeps only part of itself on the
        // page and continues on overflow pages.
        int localLimit = usableSize - 35;
        bool hasOverflow = fullPayload > localLimit;
        bool overflowTruncated = false;
        byte[] payload;
        int cellBytesInPage;

        if (!hasOverflow)
        {
            if (cellHeaderOffset + fullPayload > regionEnd
                || contentStart + (fullPayload - headerSize) > regionEnd)
            {
                return null;
            }

            // The rebuilt header goes at the start of a new buffer and the on-page content is
            // copied after it, so the page span itself is only read.
            payload = new byte[(int)fullPayload];
            if (!(FreeblockHeaderReconstructor.WriteHeader(payload, headerSize, serials)))
            {
                return null;
            }

            page.Slice((int)contentStart, (int)(fullPayload - headerSize))
                .CopyTo(payload.AsSpan(headerSize));

            // This is measured from the record start, so the cell prefix is not included.
            cellBytesInPage = (int)fullPayload;
        }
        else
        {
            // The local part is sized the same way as for a live cell, and the four-byte first
            // overflow page number follows it on the page.
            int localPayload = SqlitePageReader.ComputeTableLeafLocalPayloadSize(fullPayload, usableSize);
            if (localPayload < headerSize)
            {
                return null;
            }

            long contentRecorded = (long)cellHeaderOffset + localPayload;
            if (contentRecorded + OverflowPointerBytes > regionEnd)
            {
                return null;
            }

            uint firstOverflowPage = BinaryPrimitives.ReadUInt32BigEndian(
                page.Slice((int)contentRecorded, OverflowPointerBytes));
            // Page numbers start at 1, so a zero pointer cannot begin an overflow chain.
            if (firstOverflowPage == 0)
            {
                return null;
            }

            int residentContent = localPayload - headerSize;
            if (contentStart + residentContent > regionEnd)
            {
                return null;
            }

            // Only the resident bytes are rebuilt here: the header plus as much content as the
            // local size allows.
            var bodyBuffer = new byte[localPayload];
            if (!(FreeblockHeaderReconstructor.WriteHeader(bodyBuffer, headerSize, serials)))
            {
                return null;
            }

            page.Slice((int)contentStart, residentContent)
                .CopyTo(bodyBuffer.AsSpan(headerSize));

            // Covers the resident record bytes plus the overflow pointer, but not the cell prefix.
            cellBytesInPage = localPayload + OverflowPointerBytes;

            // The callback is optional, so degrade to the resident portion if it is absent.
            if (overflowPageProvider == null)
            {
                payload = bodyBuffer;
                overflowTruncated = true;
            }
            else
            {
                // The rebuilt resident bytes, the full payload length and the first overflow page
                // number are handed to the chain assembler.
                var originalCell = SqliteCell.Success(
                    cellHeaderOffset,
                    0L,
                    fullPayload,
                    bodyBuffer,
                    true,
                    firstOverflowPage,
                    0u);

                byte[]? assembled;
                string? chainError;

                if (SqlitePageReader.TryAssembleOverflowPayload(
                        in originalCell,
                        usableSize,
                        overflowPageProvider,
                        out assembled,
                        out chainError)
                    && assembled != null)
                {
                    payload = assembled;
                }
                else
                {
                    // When the chain can't be assembled, the resident bytes are kept and the
                    // record is marked truncated rather than dropped.
                    payload = bodyBuffer;
                    overflowTruncated = true;
                }
            }
        }

        // A cell that overlaps one already carved is not a separate deleted record.
        if (claimedRanges != null)
        {
            // The overlap test starts at the record header, so the cell prefix is not part of the
            // tested range.
            int cellEnd = cellHeaderOffset + cellBytesInPage;
            foreach ((int claimedStart, int claimedSize) in claimedRanges)
            {
                if (claimedStart < cellEnd && cellHeaderOffset < claimedStart + claimedSize)
                {
                    return null;
                }
            }
        }

        // A truncated payload lacks content its header promises, so the full parse runs only on
        // complete payloads; that parse must yield exactly the column count and consume every
        // byte.
        if (!overflowTruncated)
        {
            SqliteRecordParseResult parsed = SqlitePageReader.ParseRecord(payload);
            if (!parsed.IsValid
                || parsed.Values == null
                || parsed.Values.Length != columns
                || parsed.BytesConsumed != payload.Length)
            {
                return null;
            }
        }

        // The offsets and sizes here exclude the cell prefix, whose length is reported separately
        // as CellHeaderBytes.
        return new FreeblockReconstruction
        {
            RecordStartOffsetInPage = cellHeaderOffset,
            CellHeaderBytes = droppedSerialTypeBytes,
            CellBytesInPage = cellBytesInPage,
            ColumnCount = columns,
            LostLeadingSerialTypes = leading,
            PayloadLength = fullPayload,
            Payload = payload,
            HasOverflow = hasOverflow,
            OverflowTruncated = overflowTruncated,
            Confidence = leading <= 1
                ? ConfidenceLevel.DeterministicParse
                : ConfidenceLevel.LooseValidation,
        };
    }

    /// <summary>
    /// Writes the header-size varint and then each serial type from offset 0, and succeeds only
    /// when they fill exactly headerSize bytes.
    /// </summary>
    private static bool WriteHeader(byte[] buffer, int headerSize, long[] serialTypes)
    {
        int writePosition = 0;

        WriteVarint(buffer, ref writePosition, headerSize);

        foreach (long serial in serialTypes)
        {
            WriteVarint(buffer, ref writePosition, serial);

            if (writePosition > headerSize)
            {
                return false;
            }
        }

        return writePosition == headerSize;
    }

    /// <summary>
    /// Content length in bytes of a value stored with the given serial type.
    /// </summary>
    /// <param name="typeNum">The serial type.</param>
    /// <returns>The content length, or -1 if the serial type is invalid or reserved.</returns>
    internal static long ContentLengthOf(long typeNum)
    {
        // Types 0, 8 and 9 store NULL or the constants 0 and 1 with no content, 5 is a 6-byte
        // integer, and 6 and 7 take 8 bytes; 10, 11 and negatives fall to -1.
        if (typeNum < 12)
        {
            switch (typeNum)
            {
                case 0:
                case 8:
                case 9:
                    return 0;
                case 1:
                    return 1;
                case 2:
                    return 2;
                case 3:
                    return 3;
                case 4:
                    return 4;
                case 5:
                    return 6;
                case 6:
                case 7:
                    return 8;
                default:
                    return -1;
            }
        }

        // Remaining even numbers mean BLOB, and odd numbers mean text.
        return (typeNum - 12) / 2;
    }

    /// <summary>
    /// Check if both sides can be compatible.
    /// </summary>
    private static bool IsCompatible(FreeblockColumnKind kind, long serial)
    {
        // NULL is allowed in every column, since SQLite does not enforce a static type.
        if (serial == SerialTypeNull)
        {
            return true;
        }

        // A Null-kind column accepts only NULL, and an integer column also accepts the
        // content-free constant types 8 and 9.
        switch (kind)
        {
            case FreeblockColumnKind.Any:
                return true;

            case FreeblockColumnKind.Null:
                return false;

            case FreeblockColumnKind.Integer:
                return (serial >= 1 && serial <= 6) || serial == 8 || serial == 9;

            case FreeblockColumnKind.Real:
                return serial == 7;

            case FreeblockColumnKind.Text:
                // Odd numbers greater than or equal to 13.
                return serial >= 13 && (serial & 1) == 1;

            case FreeblockColumnKind.Blob:
                // Even numbers greater than or equal to 12.
                return serial >= 12 && (serial & 1) == 0;
        }

        return false;
    }

    /// <summary>
    /// Infer the serial type of the leading column from its kind and content length, because its serial type was overwritten.
    /// </summary>
    private static bool TryInferTrailingSerialType(
        FreeblockColumnKind kind,
        long contentLength,
        long? preferredSerial,
        out long serial)
    {
        serial = 0;

        switch (kind)
        {
            case FreeblockColumnKind.Null:
                if (contentLength != 0)
                {
                    return false;
                }

                serial = SerialTypeNull;
                return true;

            case FreeblockColumnKind.Integer:
                switch (contentLength)
                {
                    case 0:
                        // The constants 0 and 1 take no content bytes; only the preferred serial type tells them apart.
                        if (preferredSerial is 8 or 9)
                        {
                            serial = preferredSerial.Value;
                            return true;
                        }

                        return false;
                    case 1:
                        serial = 1;
                        return true;
                    case 2:
                        serial = 2;
                        return true;
                    case 3:
                        serial = 3;
                        return true;
                    case 4:
                        serial = 4;
                        return true;
                    case 6:
                        serial = 5;
                        return true;
                    case 8:
                        serial = 6;
                        return true;
                    // Lengths 5, 7 and anything above 8 have no integer serial type.
                    default:
                        return false;
                }

            case FreeblockColumnKind.Real:
                if (contentLength != 8)
                {
                    return false;
                }

                serial = 7;
                return true;

            case FreeblockColumnKind.Text:
                if (contentLength > long.MaxValue / 2 - 6)
                {
                    // Cannot fit result.
                    return false;
                }

                // A 20-byte string gives 13 + 40 = 53.
                serial = 13 + 2 * contentLength;
                return true;

            case FreeblockColumnKind.Blob:
                if (contentLength > long.MaxValue / 2 - 6)
                {
                    // Cannot fit result.
                    return false;
                }

                serial = 12 + 2 * contentLength;
                return true;
        }

        return false;
    }

    /// <summary>
    /// Number of bytes the SQLite varint encoding needs for a 64-bit value.
    /// </summary>
    /// <param name="value">the Integer we want to encode</param>
    /// <returns>the encoded length in bytes, from 1 to 9.</returns>
    internal static int VarintSize(long value)
    {
        // A negative value casts to a large unsigned number, so it always takes nine bytes.
        var unsignedValue = (ulong)value;

        // Values of 57 bits or more need the nine-byte form.
        if (unsignedValue >= 1UL << 56)
        {
            return 9;
        }

        // Shorter forms carry 7 bits per byte.
        int bytes = 1;
        // Each extra byte adds 7 bits: 127 needs 1 byte, 128 and 300 need 2, and 16384 needs 3.
        while (bytes < 8 && unsignedValue >= 1UL << (7 * bytes))
        {
            bytes++;
        }

        return bytes;
    }

    /// <summary>
    /// Write the 64-bit integer as a SQLite varint to the buffer.
    /// </summary>
    /// <param name="buffer">Buffer we are going to write to</param>
    /// <param name="writePosition">Current offset we are preparing to write</param>
    /// <param name="value">Current value</param>
    internal static void WriteVarint(byte[] buffer, ref int writePosition, long value)
    {
        var unsignedValue = (ulong)value;

        // Nine-byte form: the last byte carries all eight of its bits.
        if (unsignedValue >= 1UL << 56)
        {
            buffer[writePosition + 8] = (byte)(unsignedValue & 0xFF);
            unsignedValue >>= 8;

            // The eight leading bytes each carry 7 bits with the continuation bit set.
            for (int index = 7; index >= 0; index--)
            {
                buffer[writePosition + index] = (byte)((unsignedValue & 0x7F) | 0x80);
                unsignedValue >>= 7;
            }

            writePosition += 9;
            return;
        }

        // Shorter forms carry 7 bits per byte, most significant first.
        for (int index = VarintSize(value) - 1; index >= 0; index--)
        {
            // 300 is written as 0x82 then 0x2C: the high group 2 with the continuation bit, then
            // the low group 44.
            byte octet = (byte)((unsignedValue >> (7 * index)) & 0x7F);

            if (index != 0)
            {
                octet |= 0x80;
            }

            buffer[writePosition++] = octet;
        }
    }

    /// <summary>
    /// Compares byte by byte; arrays of different length are unequal.
    /// </summary>
    private static bool BytesEqual(byte[] left, byte[] right)
    {
        return left.AsSpan().SequenceEqual(right);
    }

    /// <summary>
    /// Scans the half-open range from start to end; an empty range counts as zero-filled.
    /// </summary>
    private static bool IsZeroFilled(ReadOnlySpan<byte> page, int start, int end)
    {
        for (int index = start; index < end; index++)
        {
            if (page[index] != 0)
            {
                return false;
            }
        }

        return true;
    }
}
