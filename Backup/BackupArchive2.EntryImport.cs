/*
 * Moves one backup entry into the archive. StreamCopier or LengthVerifier pulls exactly the
 * entry's declared number of bytes from a raw stream or a tar reader. It pushes them chunk by
 * chunk into a sink such as HashingSink, which writes each chunk to the output file and feeds it
 * to an incremental hash. ImportAsync requires entries to arrive in strictly increasing offset
 * order and writes a record for each. FailAsync tears down the output stream, hash and workspace
 * after an error, without losing the error that triggered it.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AndroidBackupCrypto;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace Backup;

internal sealed partial class BackupArchive2 : IAsyncDisposable
{
    private readonly partial struct ChunkHeader : IEquatable<ChunkHeader>
    {
        public int Index
        {
            init => index = value;
        }

        public int Offset
        {
            get => fileCount;
            init => fileCount = value;
        }

        public int Size
        {
            get => blockCount;
            init => blockCount = value;
        }

        public int Checksum
        {
            get => checksum;
            init => checksum = value;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Resources.Messages.ChunkHeaderTypeName());
            builder.Append(Resources.Messages.RecordBodyOpen());
            // AppendFields always returns true, so a space is always written before the closing
            // brace.
            if (AppendFields(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendFields(StringBuilder builder)
        {
            builder.Append(Resources.Messages.HeaderSizeField());
            builder.Append(GetHeaderSize().ToString());
            builder.Append(Resources.Messages.FlagsField());
            builder.Append(GetVersionMajor().ToString());
            builder.Append(Resources.Messages.IndexField());
            builder.Append(GetVersionMinor().ToString());
            builder.Append(Resources.Messages.FileCountField());
            builder.Append(Offset.ToString());
            builder.Append(Resources.Messages.BlockCountField());
            builder.Append(Size.ToString());
            builder.Append(Resources.Messages.ChecksumField());
            builder.Append(Checksum.ToString());
            return true;
        }

        public static bool operator !=(ChunkHeader left, ChunkHeader right)
        {
            return !(left == right);
        }

        public static bool operator ==(ChunkHeader left, ChunkHeader right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Combines the same six fields that Equals compares, in the same order, so headers
            // that compare equal always hash equally.
            return ((((EqualityComparer<int>.Default.GetHashCode(headerSize) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(flags)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(index)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(fileCount)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(blockCount)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(checksum);
        }

        public override bool Equals(object obj)
        {
            return obj is ChunkHeader other && Equals(other);
        }

        public bool Equals(ChunkHeader other)
        {
            if (EqualityComparer<int>.Default.Equals(headerSize, other.headerSize) && EqualityComparer<int>.Default.Equals(flags, other.flags) && EqualityComparer<int>.Default.Equals(index, other.index) && EqualityComparer<int>.Default.Equals(fileCount, other.fileCount) && EqualityComparer<int>.Default.Equals(blockCount, other.blockCount))
            {
                return EqualityComparer<int>.Default.Equals(checksum, other.checksum);
            }
            return false;
        }

        /// <summary>
        /// Yields the values in the same order that ToString labels them, read through the same
        /// getters.
        /// </summary>
        public void Deconstruct(out int headerSizeValue, out int flagsValue, out int indexValue, out int fileCountValue, out int blockCountValue, out int checksumValue)
        {
            headerSizeValue = GetHeaderSize();
            flagsValue = GetVersionMajor();
            indexValue = GetVersionMinor();
            fileCountValue = Offset;
            blockCountValue = Size;
            checksumValue = Checksum;
        }
    }

    /// <summary>
    /// Character checks for validating text fields; Instance lets the instance methods be used
    /// without allocating a new object.
    /// </summary>
    [Serializable]
    private sealed class TextChecks
    {
        public static readonly TextChecks Instance = new TextChecks();

        public static Predicate<string> EmptyStringTest;

        public static Func<char, bool> ControlCharTest;

        public static Func<string, bool> TextTest;

        public static Func<char, bool> NonHexTest;

        internal bool IsEmpty(string text)
        {
            return text.Length == 0;
        }

        internal bool HasControlChar(string text)
        {
            return text.Any((char ch) => IsControlChar(ch));
        }

        internal bool IsControlChar(char ch)
        {
            bool result;
            // Only U+0000–U+001F and U+007F count as control characters here, so a tab or newline
            // is rejected but C1 controls such as U+0085 pass.
            if (ch < ' ' || ch == '\u007f')
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        internal bool IsNonHexDigit(char ch)
        {
            // ASCII hex digits only, in either case; fullwidth digits and other Unicode digits
            // count as non-hex.
            bool isHex = (ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'F') || (ch >= 'a' && ch <= 'f');
            return !isHex;
        }
    }

    private sealed class StreamCopier
    {
        public BackupFileEntry Source;

        public Stream Input;

        /// <summary>
        /// Pulls exactly the declared file size from Input into sink, then checks that the stream
        /// has ended. A size of 0 skips the loop and goes straight to the end check.
        /// </summary>
        internal async ValueTask CopyAsync(Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> sink, CancellationToken token)
        {
            byte[] buffer = ArrayPool<byte>.Shared.Rent(65536);
            try
            {
                long copied = 0L;
                while (copied < Source.GetFileSize())
                {
                    token.ThrowIfCancellationRequested();
                    // Never asks for more than remains. For a 150000-byte entry and a 65536-byte
                    // buffer, the requests are 65536, 65536 and then 18928, or smaller if a read
                    // comes back short.
                    int chunk = (int)Math.Min(buffer.Length, Source.GetFileSize() - copied);
                    int bytesRead = await Input.ReadAsync(buffer.AsMemory(0, chunk), token).ConfigureAwait(continueOnCapturedContext: false);
                    // A read of 0 before the declared size is reached means the stream is too
                    // short, so this throws instead of looping forever.
                    if (bytesRead <= 0 || bytesRead > chunk)
                    {
                        throw new IOException(Resources.Messages.UnexpectedReadLength());
                    }
                    await sink(buffer.AsMemory(0, bytesRead), token).ConfigureAwait(continueOnCapturedContext: false);
                    copied = checked(copied + bytesRead);
                }
                // A one-byte probe that still returns data means the source holds more than its
                // declared size.
                if (await Input.ReadAsync(buffer.AsMemory(0, 1), token).ConfigureAwait(continueOnCapturedContext: false) != 0)
                {
                    throw new IOException(Resources.Messages.EntryDataTooLong());
                }
            }
            finally
            {
                // The buffer held entry contents, so it is wiped before returning to the shared
                // pool, where other code could rent it.
                CryptographicOperations.ZeroMemory(buffer);
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }

    private sealed class LengthVerifier
    {
        public TarEntryReader Inner;

        public BackupFileEntry Source;

        /// <summary>
        /// RangeSink rejects any chunk that would go past the declared size. The equality check
        /// afterwards also rejects a reader that delivers too little, so only an exact length
        /// passes.
        /// </summary>
        internal async ValueTask WriteToAsync(Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> sink, CancellationToken token)
        {
            RangeSink range = new RangeSink
            {
                Owner = this,
                Sink = sink,
                Total = 0L
            };
            await Inner.CopyEntryDataAsync(range.WriteAsync, token).ConfigureAwait(continueOnCapturedContext: false);
            if (range.Total != Source.GetFileSize())
            {
                throw new IOException(Resources.Messages.EntryLengthMismatch());
            }
        }
    }

    private sealed class RangeSink
    {
        public long Total;

        public Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> Sink;

        public LengthVerifier Owner;

        /// <summary>
        /// Total advances only after Sink completes, so if Sink throws, Total still counts only the
        /// bytes that were delivered.
        /// </summary>
        internal async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken token)
        {
            long next;
            try
            {
                next = checked(Total + data.Length);
            }
            catch (OverflowException)
            {
                // Overflow of the running count is reported as the same IOException as an oversize
                // entry, so callers see one failure type.
                throw new IOException(Resources.Messages.EntryRangeOverflow());
            }
            if (next > Owner.Source.GetFileSize())
            {
                throw new IOException(Resources.Messages.EntryRangeOverflow());
            }
            await Sink(data, token).ConfigureAwait(continueOnCapturedContext: false);
            Total = next;
        }
    }

    private sealed class HashingSink
    {
        public BackupFileEntry Source;

        public BackupArchive2 Owner;

        public FileStream File;

        public DirectoryHandle Progress;

        public IncrementalHash Hash;

        public long Written;

        /// <summary>
        /// Enforces the declared size a second time at the write end, so every write path gets the
        /// check.
        /// </summary>
        internal async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken token)
        {
            // Empty chunks return before any space reservation, checkpoint or write.
            if (data.Length == 0)
            {
                return;
            }
            long next;
            try
            {
                next = checked(Written + data.Length);
            }
            catch (OverflowException)
            {
                throw new IOException(Resources.Messages.EntryDataTooLong());
            }
            if (next > Source.GetFileSize())
            {
                throw new IOException(Resources.Messages.EntryDataTooLong());
            }
            token.ThrowIfCancellationRequested();
            // Space is reserved and the progress handle checked before the write, so a failure
            // here leaves the file untouched for this chunk.
            Owner.source.ReserveSpace(data.Length, AndroidBackupStage.Materialization);
            Owner.source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot04);
            Progress.EnsureValid();
            await Owner.source.Hooks.Repository.WriteAsync(File, data, FileAccessMode.ReadShared, token).ConfigureAwait(continueOnCapturedContext: false);
            // The hash and Written are updated only after the write returns, so both always cover
            // exactly the bytes already written to File.
            Hash.AppendData(data.Span);
            Written = next;
        }
    }

    private sealed class SequencedHandler
    {
        public BackupWriter First;

        public long FirstCount;

        public BackupWriter Second;

        public long SecondCount;

        /// <summary>
        /// Rows received here are counted in FirstCount but written to Second. Every row after the
        /// first gets a separator before it, so the output is a separated list with no leading
        /// separator.
        /// </summary>
        internal ValueTask HandleFirst(ChunkWriter row)
        {
            long previous = FirstCount;
            FirstCount = previous + 1;
            if (previous != 0L)
            {
                Second.WriteAscii(Resources.Messages.RowSeparator());
            }
            WriteRow(Second, row);
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Mirror of HandleFirst: rows are counted in SecondCount and written to First.
        /// </summary>
        internal ValueTask HandleSecond(ChunkWriter row)
        {
            long previous = SecondCount;
            SecondCount = previous + 1;
            if (previous != 0L)
            {
                First.WriteAscii(Resources.Messages.RowSeparator());
            }
            WriteRow(First, row);
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Runs every cleanup step even if an earlier one fails, collecting their exceptions. If none
    /// fail, the original error is rethrown with its stack trace kept. Otherwise one IOException
    /// wraps the original error first, followed by the cleanup errors.
    /// </summary>
    private async ValueTask FailAsync(Exception error, bool releaseWorkspace)
    {
        ExceptionDispatchInfo capturedError = ExceptionDispatchInfo.Capture(error);
        List<Exception> errors = new List<Exception>();
        if (outputStream != null)
        {
            try
            {
                await CloseStreamAsync(outputStream).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception item)
            {
                errors.Add(item);
            }
            // The field is cleared even when closing threw, so a later call does not try to close
            // the same stream again.
            outputStream = null;
        }
        try
        {
            hash?.Dispose();
        }
        catch (Exception item2)
        {
            errors.Add(item2);
        }
        hash = null;
        try
        {
            // releaseWorkspace chooses between ReleaseAsync and DisposeCoreAsync on source; only
            // one of them runs.
            if (releaseWorkspace)
            {
                await source.ReleaseAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                await source.DisposeCoreAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        catch (Exception item3)
        {
            errors.Add(item3);
        }
        if (errors.Count != 0)
        {
            throw new IOException(Resources.Messages.CleanupFailed(), new AggregateException(new Exception[1] { error }.Concat(errors)));
        }
        capturedError.Throw();
    }

    private async ValueTask ImportAsync(BackupFileEntry entry, Snapshot snapshot, CancellationToken token)
    {
        // Offsets must strictly increase. With lastOffset at 512, an entry at 512 or below is
        // rejected and one at 1024 is accepted.
        if (entry.GetEntryOffset() <= lastOffset)
        {
            throw new IOException(Resources.Messages.EntryOffsetNotIncreasing());
        }
        ChunkHeader layout = BuildLayout(entry, snapshot);
        // Adds headerMagic.Length only while disposed is false, matching the flag passed to
        // BuildRecordBytes below. Checked arithmetic turns overflow into an OverflowException.
        int size = checked(layout.GetVersionMajor() + (disposed ? 0 : headerMagic.Length));
        ReportBudgetExceeded(size, entry.GetEntryOffset(), entry.GetDisplayPath());
        source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot12);
        byte[] record = BuildRecordBytes(entry, snapshot, layout, !disposed);
        await WriteAsync(record, token).ConfigureAwait(continueOnCapturedContext: false);
        // lastOffset moves only after the write succeeds, so a failed entry does not block a retry
        // at the same offset.
        lastOffset = entry.GetEntryOffset();
    }
}
