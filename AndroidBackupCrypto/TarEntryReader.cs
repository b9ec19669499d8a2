/*
 * Parses a tar stream of 512-byte blocks into file and directory entries, checking every header
 * field and charging a shared budget ledger as it goes. The caller loops on ReadNextEntryAsync.
 * Each file entry it returns must be drained with CopyEntryDataAsync or SkipRemainingAsync before
 * the next header can be read; directory entries carry no payload. A PAX extended header is
 * consumed together with the ustar header after it, and yields one entry whose path and size come
 * from the PAX records. After ReadNextEntryAsync returns null at the two zero blocks,
 * ReadTerminatorAsync confirms that nothing follows, and the first failure in any operation is
 * stored and rethrown by every later call.
 */
using System.Runtime.ExceptionServices;
using System.Text;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace AndroidBackupCrypto;

/// <summary>
/// Bounded ustar and PAX reader for decrypted Android backup streams.
/// </summary>
internal sealed class TarEntryReader
{
    /// <summary>
    /// Used only to check PAX payloads; throwOnInvalidBytes makes malformed UTF-8 raise
    /// DecoderFallbackException instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private const int BlockSize = 512;
    /// <summary>
    /// A 32 KiB hard cap on a PAX payload, applied after the budget check, so the payload buffer
    /// stays small even when the budget would allow more.
    /// </summary>
    private const int MaxPaxPayloadBytes = 32 * 1_024;
    private readonly Stream _stream;
    private readonly BudgetLedger _budget;
    /// <summary>
    /// Shared scratch buffer for payload chunks, padding and the trailing-data probe; padding is at
    /// most 511 bytes, so it always fits.
    /// </summary>
    private readonly byte[] _readBuffer = new byte[8192];
    /// <summary>
    /// Holds the first exception raised inside any operation; once it is set, the reader stays
    /// faulted.
    /// </summary>
    private ExceptionDispatchInfo? _faultInfo;

    /// <summary>
    /// Counts headers parsed so far, not bytes; it is reported as the observed position in issues
    /// and as the entry's position.
    /// </summary>
    private long _readPosition;
    /// <summary>
    /// Together with _remainingPadding, this describes the pending file entry: payload bytes still
    /// unread and the zero bytes needed to reach the next 512-byte boundary.
    /// </summary>
    private long _remainingPayload;
    private int _remainingPadding;
    /// <summary>
    /// True from the moment a file entry is returned until its payload and padding are consumed;
    /// directory entries never set it.
    /// </summary>
    private bool _currentEntryValid;
    /// <summary>
    /// Set once two consecutive zero blocks have been read; later ReadNextEntryAsync calls then
    /// return null.
    /// </summary>
    private bool _terminatorValidated;
    private bool _trailingDataValidated;

    internal TarEntryReader(Stream stream, BudgetLedger budget)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(budget);
        if (!stream.CanRead) throw new ArgumentException("Tar stream must be readable.", nameof(stream));
        _stream = stream;
        _budget = budget;
    }

    /// <summary>
    /// Reads the next tar entry header without reading its payload.
    /// </summary>
    internal async ValueTask<PayloadRecord?> ReadNextEntryAsync(CancellationToken cancellationToken)
    {
        ThrowIfTerminalFault();
        // This check sits outside the try, so the usage error is not recorded as a fault and the
        // reader stays usable.
        if (_currentEntryValid) throw new InvalidOperationException("The current tar entry payload must be completely read or skipped before reading the next entry.");
        if (_terminatorValidated) return null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            byte[] header = new byte[BlockSize];
            BlockReadOutcome headerResult = await ReadBlockAsync(header, cancellationToken).ConfigureAwait(false);
            // A clean end of stream here also counts as truncation, because a valid archive must
            // end with the two-block terminator.
            if (headerResult != BlockReadOutcome.Complete) throw Corrupt(AndroidBackupIssueCode.ArchiveTruncated, AndroidBackupStage.Tar);

            // A zero block can only start the terminator, so the next block must be complete and
            // all zeros too.
            if (IsZeroBlock(header))
            {
                byte[] secondBlock = new byte[BlockSize];
                BlockReadOutcome secondResult = await ReadBlockAsync(secondBlock, cancellationToken).ConfigureAwait(false);
                if (secondResult == BlockReadOutcome.Truncated) throw Corrupt(AndroidBackupIssueCode.ArchiveTruncated, AndroidBackupStage.Tar);
                // A stream that ends right after one zero block, or a second block with any
                // nonzero byte, is reported as a bad terminator rather than as truncation.
                if (secondResult == BlockReadOutcome.EndOfArchive || !IsZeroBlock(secondBlock)) throw Corrupt(AndroidBackupIssueCode.InvalidTarTerminator, AndroidBackupStage.Tar);
                _terminatorValidated = true;
                return null;
            }

            // One ArchiveEntries unit is charged before parsing, so every header, valid or not, counts
            // against the limit.
            long sequenceIndex = NextSequenceIndex(AndroidBackupStage.Tar);
            TarHeader parsed = ParseHeader(header, HeaderKind.Standard, sequenceIndex, rejectSizedDirectory: true);
            // Typeflag 'x' (120) is a PAX extended header; the real entry is the ustar header that
            // follows it.
            if (parsed.TypeFlag == 120)
                return await ReadPaxEntryAsync(parsed, sequenceIndex, cancellationToken).ConfigureAwait(false);

            return CreateEntry(parsed, sequenceIndex, DecodeState.Ustar, parsed.Payload, parsed.Size, AndroidBackupStage.Tar);
        }
        catch (Exception exception)
        {
            // This always throws, and it also catches cancellation, so a cancelled read leaves the
            // reader faulted too.
            RecordFaultAndThrow(exception);
            // Never reached, because the previous call always throws.
            throw;
        }
    }

    /// <summary>
    /// Validates that the underlying stream ends exactly after the tar terminator.
    /// </summary>
    internal async ValueTask ReadTerminatorAsync(CancellationToken cancellationToken)
    {
        ThrowIfTerminalFault();
        if (_currentEntryValid) throw new InvalidOperationException("The current tar entry payload must be completely read or skipped before checking trailing data.");
        if (!_terminatorValidated) throw new InvalidOperationException("The tar archive terminator must be validated before checking trailing data.");
        if (_trailingDataValidated) return;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Probes for one byte; any byte at all, even the start of another zero block, means
            // data follows the terminator.
            int trailingRead = await _stream.ReadAsync(_readBuffer.AsMemory(0, 1), cancellationToken).ConfigureAwait(false);
            if (trailingRead != 0) throw Corrupt(AndroidBackupIssueCode.InvalidTarTerminator, AndroidBackupStage.Tar);
            _trailingDataValidated = true;
        }
        catch (Exception exception)
        {
            RecordFaultAndThrow(exception);
            throw;
        }
    }

    /// <summary>
    /// Streams the current entry payload one buffer at a time through the sink, then validates its padding.
    /// </summary>
    internal async ValueTask CopyEntryDataAsync(Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> sink, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ThrowIfTerminalFault();
        CheckPayloadReadable();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            while (_remainingPayload != 0)
            {
                // Taking the minimum with the 8192-byte buffer keeps the chunk within int range;
                // for example, 20000 remaining bytes are read as 8192, 8192, then 3616 when no
                // read returns short.
                int chunk = (int)Math.Min(_remainingPayload, _readBuffer.Length);
                int read = await _stream.ReadAsync(_readBuffer.AsMemory(0, chunk), cancellationToken).ConfigureAwait(false);
                // The stream ending before the declared size is reached is truncation.
                if (read == 0) throw Corrupt(AndroidBackupIssueCode.ArchiveTruncated, AndroidBackupStage.Tar, _readPosition);
                // The sink gets a slice of the shared buffer that the next read overwrites, so it
                // must use or copy the bytes before its ValueTask completes; an exception from the
                // sink faults the reader.
                _remainingPayload -= read;
                await sink(_readBuffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            // Padding is checked before the entry is cleared, so an entry only counts as finished
            // once the stream sits on the next header boundary.
            await ReadPaddingAsync(_remainingPadding, cancellationToken).ConfigureAwait(false);
            ClearCurrentEntry();
        }
        catch (Exception exception)
        {
            RecordFaultAndThrow(exception);
            throw;
        }
    }

    /// <summary>
    /// Skips and validates the current entry payload plus its 512-byte alignment padding.
    /// </summary>
    internal async ValueTask SkipRemainingAsync(CancellationToken cancellationToken)
    {
        ThrowIfTerminalFault();
        CheckPayloadReadable();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The same loop as CopyEntryDataAsync without the sink: bytes are read into the
            // scratch buffer and thrown away.
            while (_remainingPayload != 0)
            {
                int chunk = (int)Math.Min(_remainingPayload, _readBuffer.Length);
                int read = await _stream.ReadAsync(_readBuffer.AsMemory(0, chunk), cancellationToken).ConfigureAwait(false);
                if (read == 0) throw Corrupt(AndroidBackupIssueCode.ArchiveTruncated, AndroidBackupStage.Tar, _readPosition);
                _remainingPayload -= read;
            }

            await ReadPaddingAsync(_remainingPadding, cancellationToken).ConfigureAwait(false);
            ClearCurrentEntry();
        }
        catch (Exception exception)
        {
            RecordFaultAndThrow(exception);
            throw;
        }
    }

    /// <summary>
    /// Consumes a PAX header and the ustar header it applies to, and returns one entry for them.
    /// The payload is bounded twice, by the PaxHeaderBytes budget and by MaxPaxPayloadBytes, before
    /// any buffer is allocated. After the payload and its padding are read, ParsePax must find
    /// exactly one path and one size record.
    /// </summary>
    private async ValueTask<PayloadRecord> ReadPaxEntryAsync(TarHeader header, long position, CancellationToken cancellationToken)
    {
        _budget.RequireDimensionWithin(AndroidBackupBudgetDimension.PaxHeaderBytes, header.Size, AndroidBackupStage.Pax, null, position, null);
        if (header.Size > MaxPaxPayloadBytes)
            throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);

        // The 32 KiB cap checked above keeps this checked cast within int range.
        byte[] payload = new byte[checked((int)header.Size)];
        await ReadFullyAsync(payload, AndroidBackupStage.Pax, position, cancellationToken).ConfigureAwait(false);
        await ReadPaddingAsync(PaddingFor(header.Size), cancellationToken, AndroidBackupStage.Pax, position).ConfigureAwait(false);
        PaxRecord pax = ParsePax(payload, position);

        byte[] block = new byte[BlockSize];
        BlockReadOutcome blockResult = await ReadBlockAsync(block, cancellationToken).ConfigureAwait(false);
        if (blockResult != BlockReadOutcome.Complete)
            throw Corrupt(AndroidBackupIssueCode.ArchiveTruncated, AndroidBackupStage.Pax, position);
        // A PAX header must be followed by a real header; a zero block here means the archive ends
        // right after the extended metadata.
        if (IsZeroBlock(block))
            throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);

        long nextSequenceIndex = NextSequenceIndex(AndroidBackupStage.Pax);
        // HeaderKind.Global makes ParseHeader check but ignore the classic name and prefix,
        // because the PAX path replaces them; the PAX size, checked in CreateEntry, is used
        // instead of this header's size field.
        TarHeader nextHeader = ParseHeader(block, HeaderKind.Global, nextSequenceIndex, rejectSizedDirectory: false);
        // A second PAX header in a row is not supported.
        if (nextHeader.TypeFlag == 120)
            throw Corrupt(AndroidBackupIssueCode.UnsupportedPaxProfile, AndroidBackupStage.Pax, nextSequenceIndex);

        // The position is the follow-up header's index, one more than the PAX header's, because
        // both headers took a sequence index.
        return CreateEntry(nextHeader, nextSequenceIndex, DecodeState.Pax, pax.Path, pax.Size, AndroidBackupStage.Pax);
    }

    /// <summary>
    /// Builds the returned record and, for file entries, sets the pending-payload state that
    /// CopyEntryDataAsync or SkipRemainingAsync must drain; for example, a 1000-byte file sets
    /// _remainingPayload to 1000 and _remainingPadding to 24.
    /// </summary>
    private PayloadRecord CreateEntry(
        TarHeader header,
        long position,
        DecodeState state,
        byte[]? rawPath,
        long size,
        AndroidBackupStage stage)
    {
        // Directories (typeflag '5', 53) may not carry data; this catches a nonzero size that came
        // from either the header or a PAX record.
        if (header.TypeFlag == 53 && size != 0) throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, stage, position);

        _budget.RequireDimensionWithin(AndroidBackupBudgetDimension.EntryBytes, size, stage, null, position, null);
        PayloadKind kind = header.TypeFlag == 53 ? PayloadKind.Directory : PayloadKind.File;
        // Even a zero-byte file sets the pending state, so the caller must still call
        // CopyEntryDataAsync or SkipRemainingAsync, which then read nothing, before the next
        // header.
        if (kind == PayloadKind.File)
        {
            _currentEntryValid = true;
            _remainingPayload = size;
            _remainingPadding = PaddingFor(size);
        }

        return new PayloadRecord(position, rawPath, kind, state, size);
    }

    /// <summary>
    /// Checks a 512-byte ustar block at the standard field offsets and extracts the typeflag, the
    /// size and, for standard headers only, the path.
    /// </summary>
    private TarHeader ParseHeader(byte[] block, HeaderKind headerKind, long position, bool rejectSizedDirectory)
    {
        // The checksum field at offset 148 is octal and capped at 65535, so the checked cast to
        // ushort cannot overflow.
        ushort recorded = checked((ushort)ParseOctal(block.AsSpan(148, 8), 65535, position));
        // GNU tar treats the eight checksum bytes themselves as spaces while summing the raw header block.
        ushort calculated = 0;
        for (int index = 0; index < block.Length; index++)
        {
            byte value = index >= 148 && index < 156 ? (byte)32 : block[index];
            calculated += value;
        }

        // The magic "ustar\0" at offset 257 and the version "00" at offset 263 must match exactly,
        // so old-style headers and GNU-magic headers are rejected.
        if (calculated != recorded || !block.AsSpan(257, 6).SequenceEqual("ustar\0"u8) || !block.AsSpan(263, 2).SequenceEqual("00"u8))
            throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Tar, position);

        // Mode and modification time are parsed only so malformed octal is rejected; their values
        // are not used.
        _ = ParseOctal(block.AsSpan(100, 8), int.MaxValue, position);
        long size = ParseOctal(block.AsSpan(124, 12), long.MaxValue, position);
        _ = ParseOctal(block.AsSpan(136, 12), long.MaxValue, position);
        byte typeFlag = block[156];
        // A NUL typeflag counts as a malformed header; only '0' for a file, '5' for a directory
        // and 'x' for PAX are accepted.
        if (typeFlag == 0) throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Tar, position);
        if (typeFlag is not (48 or 53 or 120))
            throw Corrupt(AndroidBackupIssueCode.UnsupportedTarEntryType, AndroidBackupStage.Tar, position);

        // An 'x' header overrides the caller's kind, so its classic path fields are checked but
        // not used.
        HeaderKind kind = typeFlag == 120 ? HeaderKind.Extended : headerKind;
        byte[]? path = kind switch
        {
            HeaderKind.Standard => ParseClassicPath(block, position),
            HeaderKind.Extended or HeaderKind.Global => ValidateClassicPathFields(block, position),
            _ => throw new ArgumentOutOfRangeException(nameof(headerKind))
        };

        // Only a standard header read directly from the archive may be rejected here for a sized
        // directory; after a PAX header, CreateEntry checks the PAX size instead.
        if (typeFlag == 53 && rejectSizedDirectory && size != 0)
            throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Tar, position);

        return new TarHeader(typeFlag, size, path);
    }

    /// <summary>
    /// Joins the prefix and the name with '/'; for example, prefix "apps/x" and name "db/a.db" give
    /// "apps/x/db/a.db". If only one is set it is returned alone, and if both are empty the header
    /// is rejected.
    /// </summary>
    private static byte[] ParseClassicPath(byte[] block, long position)
    {
        byte[] name = FinalUstarField(block.AsSpan(0, 100), position);
        byte[] prefix = FinalUstarField(block.AsSpan(345, 155), position);
        if (name.Length == 0 && prefix.Length == 0)
            throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Tar, position);
        if (prefix.Length == 0) return name;
        if (name.Length == 0) return prefix;

        byte[] path = new byte[prefix.Length + 1 + name.Length];
        prefix.CopyTo(path, 0);
        path[prefix.Length] = (byte)'/';
        name.CopyTo(path, prefix.Length + 1);
        return path;
    }

    private static byte[]? ValidateClassicPathFields(byte[] block, long position)
    {
        _ = FinalUstarField(block.AsSpan(0, 100), position);
        _ = FinalUstarField(block.AsSpan(345, 155), position);
        return null;
    }

    /// <summary>
    /// Reads a NUL-terminated field: every byte after the first NUL must be zero, and a field with
    /// no NUL is used at full length; "abc\0\0" yields "abc", while "abc\0d" is rejected.
    /// </summary>
    private static byte[] FinalUstarField(ReadOnlySpan<byte> field, long position)
    {
        int terminator = field.IndexOf((byte)0);
        if (terminator < 0)
        {
            terminator = field.Length;
        }
        else
        {
            for (int index = terminator + 1; index < field.Length; index++)
                if (field[index] != 0) throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Tar, position);
        }

        return field[..terminator].ToArray();
    }

    private static long ParseOctal(ReadOnlySpan<byte> field, long maximum, long position)
    {
        // A set high bit marks base-256 numeric encoding, which is not accepted.
        if ((field[0] & 0x80) != 0)
            throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Tar, position);

        // Leading spaces are skipped and digits follow; the first NUL or space ends the number,
        // and everything after it must be NUL or space. For example, "  0001750\0" gives 1000.
        int cursor = 0;
        while (cursor < field.Length && field[cursor] == 32) cursor++;
        bool sawDigit = false;
        long value = 0;
        for (; cursor < field.Length; cursor++)
        {
            byte ch = field[cursor];
            if (ch is >= 48 and <= 55)
            {
                sawDigit = true;
                int digit = ch - 48;
                // Checks before multiplying that value*8+digit stays within maximum; with a
                // maximum of 65535, value 8191 with digit 7 gives 65535 and passes, while value
                // 8192 fails.
                if (value > (maximum - digit) / 8)
                    throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Tar, position);
                value = value * 8 + digit;
                continue;
            }

            if (ch is not (0 or 32)) throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Tar, position);
            for (int trailing = cursor + 1; trailing < field.Length; trailing++)
                if (field[trailing] is not 0 and not 32)
                    throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Tar, position);
            break;
        }

        // A field of only spaces or NULs has no digits and is rejected, so an empty size never
        // reads as zero.
        if (!sawDigit) throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Tar, position);
        return value;
    }

    /// <summary>
    /// Accepts only a restricted profile. The whole payload must be valid UTF-8, and every record
    /// has the form "LEN key=value\n", where LEN counts the whole record, including its own digits
    /// and the newline. Only path and size are allowed, each exactly once; for example, "16
    /// path=foo/bar\n" yields the path "foo/bar".
    /// </summary>
    private static PaxRecord ParsePax(byte[] payload, long position)
    {
        try
        {
            Utf8NoBom.GetCharCount(payload);
        }
        catch (DecoderFallbackException)
        {
            throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);
        }

        byte[]? path = null;
        long? size = null;
        int cursor = 0;
        while (cursor < payload.Length)
        {
            int recordStart = cursor;
            int lengthDigits = 0;
            int lengthValue = 0;
            while (cursor < payload.Length && payload[cursor] != (byte)' ')
            {
                byte digitByte = payload[cursor];
                // The record length must be plain decimal with no leading zero.
                if (!(digitByte >= 48 && digitByte <= 57) || (lengthDigits == 0 && digitByte == (byte)'0'))
                    throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);
                try
                {
                    lengthValue = checked(lengthValue * 10 + digitByte - (byte)'0');
                }
                catch (OverflowException)
                {
                    throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);
                }
                lengthDigits++;
                cursor++;
            }

            // Require a strictly positive decimal record length followed by a separator.
            if (lengthDigits == 0 || cursor >= payload.Length || lengthValue <= 0) throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);

            int recordEnd;
            try
            {
                recordEnd = checked(recordStart + lengthValue);
            }
            catch (OverflowException)
            {
                throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);
            }

            // The record must fit in the payload, leave at least one byte between the space and
            // the final newline, and end with '\n'.
            if (recordEnd > payload.Length || recordEnd <= cursor + 2 || payload[recordEnd - 1] != (byte)'\n')
                throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);

            int keyStart = cursor + 1;
            // Looks for '=' from the start of the key up to, but not including, the final newline;
            // '=' at keyStart would mean an empty key.
            int equals = Array.IndexOf(payload, (byte)'=', keyStart, recordEnd - keyStart - 1);
            if (equals <= keyStart) throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);

            ReadOnlySpan<byte> key = payload.AsSpan(keyStart, equals - keyStart);
            // The value runs from just after '=' to just before the newline; in "16
            // path=foo/bar\n", '=' is at index 7 and the value is the 7 bytes "foo/bar".
            ReadOnlySpan<byte> value = payload.AsSpan(equals + 1, recordEnd - equals - 2);
            if (key.SequenceEqual("path"u8))
            {
                // A repeated key, or any key other than path and size, is reported as an
                // unsupported PAX profile rather than as corruption.
                if (path is not null) throw PaxIssue(position);
                path = value.ToArray();
            }
            else if (key.SequenceEqual("size"u8))
            {
                if (size is not null) throw PaxIssue(position);
                size = ParseDecimal(value, position);
            }
            else
            {
                throw PaxIssue(position);
            }

            cursor = recordEnd;
        }

        // Both records are required, even when the ustar header carries its own name and size.
        if (path is null || size is null) throw PaxIssue(position);
        return new PaxRecord(path, size.Value);
    }

    /// <summary>
    /// Accepts "0" but rejects "007"; the check before each multiply stops the result at
    /// long.MaxValue.
    /// </summary>
    private static long ParseDecimal(ReadOnlySpan<byte> value, long position)
    {
        // PAX decimal fields are canonical unsigned decimal without leading zeros.
        if (value.Length == 0 || (value.Length > 1 && value[0] == (byte)'0'))
            throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);
        long result = 0;
        foreach (byte digitByte in value)
        {
            if (!(digitByte >= 48 && digitByte <= 57)) throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);
            int digit = digitByte - (byte)'0';
            if (result > (long.MaxValue - digit) / 10)
                throw Corrupt(AndroidBackupIssueCode.InvalidTarHeader, AndroidBackupStage.Pax, position);
            result = result * 10 + digit;
        }
        return result;
    }

    /// <summary>
    /// Loops because one ReadAsync may return fewer bytes than asked for; the stream ending before
    /// the buffer is full is truncation.
    /// </summary>
    private async ValueTask ReadFullyAsync(byte[] buffer, AndroidBackupStage stage, long observedPosition, CancellationToken cancellationToken)
    {
        int totalRead = 0;
        while (totalRead < buffer.Length)
        {
            int read = await _stream.ReadAsync(buffer.AsMemory(totalRead), cancellationToken).ConfigureAwait(false);
            if (read == 0) throw Corrupt(AndroidBackupIssueCode.ArchiveTruncated, stage, observedPosition);
            totalRead += read;
        }
    }

    /// <summary>
    /// Reads exactly length padding bytes into the scratch buffer and requires every one of them to
    /// be zero; a length of 0 reads nothing.
    /// </summary>
    private async ValueTask ReadPaddingAsync(int length, CancellationToken cancellationToken, AndroidBackupStage stage = AndroidBackupStage.Tar, long? observedPosition = null)
    {
        int totalRead = 0;
        while (totalRead < length)
        {
            int read = await _stream.ReadAsync(_readBuffer.AsMemory(totalRead, length - totalRead), cancellationToken).ConfigureAwait(false);
            // When no position is passed, the current header count is reported instead.
            if (read == 0) throw Corrupt(AndroidBackupIssueCode.ArchiveTruncated, stage, observedPosition ?? _readPosition);
            totalRead += read;
        }

        for (int index = 0; index < length; index++)
            if (_readBuffer[index] != 0) throw Corrupt(AndroidBackupIssueCode.InvalidTarPadding, stage, observedPosition ?? _readPosition);
    }

    /// <summary>
    /// EndOfArchive means the stream ended exactly on a block boundary and Truncated means a
    /// partial block; each caller decides which outcome it accepts.
    /// </summary>
    private async ValueTask<BlockReadOutcome> ReadBlockAsync(byte[] block, CancellationToken cancellationToken)
    {
        int totalRead = 0;
        while (totalRead < block.Length)
        {
            int read = await _stream.ReadAsync(block.AsMemory(totalRead), cancellationToken).ConfigureAwait(false);
            if (read == 0) return totalRead == 0 ? BlockReadOutcome.EndOfArchive : BlockReadOutcome.Truncated;
            totalRead += read;
        }

        return BlockReadOutcome.Complete;
    }

    /// <summary>
    /// The counter only moves once the budget accepts the charge; if ChargeDimension throws,
    /// _readPosition keeps its old value.
    /// </summary>
    private long NextSequenceIndex(AndroidBackupStage stage)
    {
        long next = checked(_readPosition + 1);
        _budget.ChargeDimension(AndroidBackupBudgetDimension.ArchiveEntries, 1, stage, null, next, null);
        _readPosition = next;
        return next;
    }

    private static bool IsZeroBlock(byte[] block)
    {
        foreach (byte value in block) if (value != 0) return false;
        return true;
    }

    /// <summary>
    /// Returns the bytes needed to reach the next 512-byte boundary: size 1000 gives 24, size 1024
    /// gives 0, and size 0 gives 0.
    /// </summary>
    private static int PaddingFor(long size) => (int)((BlockSize - size % BlockSize) % BlockSize);

    private void CheckPayloadReadable()
    {
        if (!_currentEntryValid) throw new InvalidOperationException("No tar entry is currently available for reading.");
    }

    private void ClearCurrentEntry()
    {
        _currentEntryValid = false;
        _remainingPayload = 0;
        _remainingPadding = 0;
    }

    private void ThrowIfTerminalFault()
    {
        _faultInfo?.Throw();
    }

    private void RecordFaultAndThrow(Exception exception)
    {
        // Only the first exception is kept; rethrowing it through ExceptionDispatchInfo keeps its
        // original stack trace, and ThrowIfTerminalFault replays it on every later call.
        _faultInfo ??= ExceptionDispatchInfo.Capture(exception);
        _faultInfo.Throw();
    }

    /// <summary>
    /// Marks well-formed PAX content that this reader does not support, as distinct from
    /// corruption.
    /// </summary>
    private static BudgetException PaxIssue(long position) =>
        Corrupt(AndroidBackupIssueCode.UnsupportedPaxProfile, AndroidBackupStage.Pax, position);

    /// <summary>
    /// Every format failure surfaces as a BudgetException carrying an AndroidBackupIssue with its
    /// code, stage and optional position.
    /// </summary>
    private static BudgetException Corrupt(AndroidBackupIssueCode code, AndroidBackupStage stage, long? observedPosition = null) =>
        new(new AndroidBackupIssue(code, stage, null, observedPosition, null, null, null, null));

    /// <summary>
    /// Payload holds the classic path bytes; it is null for extended and global headers.
    /// </summary>
    private sealed record TarHeader(byte TypeFlag, long Size, byte[]? Payload);

    private sealed record PaxRecord(byte[] Path, long Size);

    private enum BlockReadOutcome
    {
        Complete = 0,
        EndOfArchive = 1,
        Truncated = 2
    }

    /// <summary>
    /// Standard headers supply their own path, while Extended and Global headers only have their
    /// classic path fields checked.
    /// </summary>
    private enum HeaderKind
    {
        Standard = 0,
        Extended = 1,
        Global = 2
    }
}
