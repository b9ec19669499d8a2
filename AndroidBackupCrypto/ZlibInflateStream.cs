/*
 * Decompresses a zlib stream read from an inner stream and exposes the decompressed bytes through
 * a forward-only, read-only Stream. ReadCoreAsync drives the loop: it refills the compressed
 * buffer when the inflater asks for input, inflates into a fixed output buffer and hands that
 * buffer out in pieces through ReadBufferedOutput. Before each new chunk is exposed,
 * RecordDecodedOutput checks the shared ledger against an absolute size limit and against an
 * expansion limit based on the compressed bytes consumed so far. The first failure is stored in a
 * field and thrown again by every later read, so a failed stream never resumes.
 */
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip.Compression;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace AndroidBackupCrypto;

/// <summary>
/// Read-only zlib decoder that exposes only inflated bytes and charges output against the shared budget ledger
/// as inflation progresses.
/// </summary>
internal sealed class ZlibInflateStream : Stream
{
    /// <summary>
    /// Size of both the compressed input buffer and the decompressed output buffer, so one Inflate
    /// call yields at most 8192 bytes.
    /// </summary>
    private const int BufferBytes = 8192;
    private readonly Stream inner;
    private readonly BudgetLedger ledger;
    /// <summary>
    /// With noHeader false, SharpZipLib expects a zlib header and checks the Adler-32 trailer, so a
    /// stream without that framing fails in Inflate.
    /// </summary>
    private readonly Inflater inflater = new Inflater(false);
    private readonly byte[] input = new byte[BufferBytes];
    private readonly byte[] output = new byte[BufferBytes];
    private readonly bool leaveOpen;
    /// <summary>
    /// outputOffset and outputCount describe the unread part of output; outputCount must reach 0
    /// before Inflate is called again, because Inflate overwrites output from index 0.
    /// </summary>
    private int outputOffset;
    private int outputCount;
    /// <summary>
    /// Set only after the stream has finished, no input is left over and the inner stream has
    /// reached its end; after that, reads return 0 once buffered output is drained.
    /// </summary>
    private bool trailerVerified;
    private bool disposed;
    /// <summary>
    /// The first failure is kept and rethrown; later errors do not replace it.
    /// </summary>
    private BudgetException? failure;
    /// <summary>
    /// Both totals are copied from the inflater after every Inflate call, including one that
    /// throws, so ConsumedInput matches what the inflater actually took in.
    /// </summary>
    private long compressedBytesRead;
    private long uncompressedBytesRead;

    internal ZlibInflateStream(Stream inner, BudgetLedger ledger, bool leaveOpen)
    {
        this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        this.ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        this.leaveOpen = leaveOpen;
    }

    internal long ConsumedInput => compressedBytesRead;

    internal long ProducedOutput => uncompressedBytesRead;

    /// <summary>
    /// Catches a stalled inflater: no output, not finished, and needing neither input nor a
    /// dictionary means the read loop would spin without progress.
    /// </summary>
    internal static void ThrowIfInvalidZlibState(
        int inflatedBytes,
        bool finished,
        bool inputNeeded,
        bool dictionaryNeeded)
    {
        if (inflatedBytes == 0 && !finished && !inputNeeded && !dictionaryNeeded)
        {
            throw new BudgetException(new AndroidBackupIssue(
                AndroidBackupIssueCode.InvalidZlibStream,
                AndroidBackupStage.Zlib));
        }
    }

    public override bool CanRead => !disposed;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // Written as a subtraction so that offset + count cannot overflow int; for example, offset
        // 10 with count 5 on an 12-byte buffer fails because 10 > 7.
        if (offset > buffer.Length - count)
        {
            throw new ArgumentException(AndroidBackupText.Invalid_read_range);
        }

        // Runs the async path synchronously with no cancellation, so both read entry points share
        // one implementation and one failure state.
        return ReadCoreAsync(buffer.AsMemory(offset, count), CancellationToken.None)
            .AsTask()
            .GetAwaiter()
            .GetResult();
    }

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        return ReadCoreAsync(buffer, cancellationToken);
    }

    private async ValueTask<int> ReadCoreAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        // Any earlier failure, including a limit breach, makes every later read throw the same
        // exception.
        if (failure is not null)
        {
            throw failure;
        }

        if (buffer.Length == 0)
        {
            return 0;
        }

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Leftover output from an earlier Inflate is always handed out before more input is
            // read or inflated.
            if (outputCount > 0)
            {
                return ReadBufferedOutput(buffer, cancellationToken);
            }

            if (trailerVerified)
            {
                return 0;
            }

            if (inflater.IsNeedingInput)
            {
                // Reads only when the inflater has used up its input; a 0-byte read here means the
                // inner stream ended before the zlib trailer.
                var read = await inner.ReadAsync(input.AsMemory(), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    // The inner call builds the exception and the outer call records it as the
                    // sticky failure before it is thrown.
                    throw ZlibFailure(ZlibFailure(AndroidBackupIssueCode.ArchiveTruncated));
                }

                inflater.SetInput(input, 0, read);
                cancellationToken.ThrowIfCancellationRequested();
            }

            int inflatedBytes;
            try
            {
                inflatedBytes = inflater.Inflate(output, 0, output.Length);
            }
            catch (SharpZipBaseException)
            {
                AddProcessedBytes();
                throw ZlibFailure(ZlibFailure(AndroidBackupIssueCode.InvalidZlibStream));
            }

            AddProcessedBytes();
            var finished = inflater.IsFinished;
            if (finished)
            {
                // Bytes left in the inflater after the stream end are trailing data in the same
                // chunk, which is rejected.
                if (inflater.RemainingInput != 0)
                {
                    throw ZlibFailure(ZlibFailure(AndroidBackupIssueCode.InvalidZlibStream));
                }

                // The current chunk may end exactly at the trailer, so one more byte is read from
                // the inner stream to prove nothing follows.
                await EnsureEndOfStreamAsync(CancellationToken.None).ConfigureAwait(false);
            }

            var dictionaryNeeded = inflater.IsNeedingDictionary;
            if (dictionaryNeeded)
            {
                throw ZlibFailure(ZlibFailure(AndroidBackupIssueCode.UnsupportedZlibDictionary));
            }

            var inputNeeded = inflater.IsNeedingInput;
            try
            {
                ThrowIfInvalidZlibState(inflatedBytes, finished, inputNeeded, dictionaryNeeded);
            }
            catch (BudgetException stateFailure)
            {
                // Goes through ZlibFailure so this error also becomes the stored failure.
                throw ZlibFailure(stateFailure);
            }

            if (inflatedBytes != 0)
            {
                // Limits are checked before outputCount is set, so bytes over a limit are never
                // given to the caller.
                RecordDecodedOutput(inflatedBytes);
                outputOffset = 0;
                outputCount = inflatedBytes;
            }

            if (finished)
            {
                if (inflatedBytes == 0)
                {
                    // A final call with no output still runs the checks and passes the final
                    // ConsumedInput to the ledger.
                    RecordDecodedOutput(0);
                }

                trailerVerified = true;
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (outputCount > 0)
            {
                return ReadBufferedOutput(buffer, cancellationToken);
            }

            if (trailerVerified)
            {
                return 0;
            }
        }
    }

    private async ValueTask EnsureEndOfStreamAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Uses the first byte of the input buffer; its contents are no longer needed once the
        // inflater has finished.
        var count = await inner.ReadAsync(input.AsMemory(0, 1), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (count != 0)
        {
            throw ZlibFailure(ZlibFailure(AndroidBackupIssueCode.InvalidZlibStream));
        }
    }

    private int ReadBufferedOutput(Memory<byte> destination, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Copies as much as both sides allow; any rest stays in output for the next read.
        var count = Math.Min(destination.Length, outputCount);
        output.AsSpan(outputOffset, count).CopyTo(destination.Span);
        outputOffset += count;
        outputCount -= count;
        return count;
    }

    /// <summary>
    /// Checks the running total and the expansion ratio before charging the ledger; if a check
    /// throws, the ledger is not charged.
    /// </summary>
    private void RecordDecodedOutput(int count)
    {
        var metrics = ledger.Metrics;
        var budget = ledger.Limits;
        long observed;
        try
        {
            // The total comes from the shared ledger, so output already charged through the same
            // ledger counts toward this limit.
            observed = checked(metrics.DecodedArchiveBytes + count);
        }
        catch (OverflowException)
        {
            throw ZlibFailure(DecodedOutputBudget(
                AndroidBackupBudgetDimension.DecodedArchiveBytes,
                long.MaxValue,
                budget.MaximumDecodedArchiveBytes));
        }

        if (observed > budget.MaximumDecodedArchiveBytes)
        {
            throw ZlibFailure(DecodedOutputBudget(
                AndroidBackupBudgetDimension.DecodedArchiveBytes,
                observed,
                budget.MaximumDecodedArchiveBytes));
        }

        long expansionLimit;
        try
        {
            // Limit grows with compressed bytes consumed; for example, slack 1024, ratio 100 and
            // 50 bytes consumed allow 1024 + 5000 = 6024 decoded bytes, so a total of 7000 fails.
            expansionLimit = checked(budget.ExpansionRatioSlackBytes + ConsumedInput * budget.MaximumExpansionRatio);
        }
        catch (OverflowException)
        {
            // When the limit itself overflows, both the observed value and the limit are reported
            // as long.MaxValue.
            throw ZlibFailure(DecodedOutputBudget(
                AndroidBackupBudgetDimension.ExpansionRatioBytes,
                long.MaxValue,
                long.MaxValue));
        }

        if (observed > expansionLimit)
        {
            throw ZlibFailure(DecodedOutputBudget(
                AndroidBackupBudgetDimension.ExpansionRatioBytes,
                observed,
                expansionLimit));
        }

        ledger.ChargeDecodedArchive(count, ConsumedInput, AndroidBackupStage.Zlib, ConsumedInput, null);
    }

    private void AddProcessedBytes()
    {
        compressedBytesRead = inflater.TotalIn;
        uncompressedBytesRead = inflater.TotalOut;
    }

    private BudgetException ZlibFailure(BudgetException exception)
    {
        // Keeps the first exception; if a failure already exists, that earlier one is returned and
        // thrown instead of the argument.
        failure ??= exception;
        return failure;
    }

    private static BudgetException ZlibFailure(AndroidBackupIssueCode code)
    {
        return new BudgetException(new AndroidBackupIssue(code, AndroidBackupStage.Zlib));
    }

    private static BudgetException DecodedOutputBudget(
        AndroidBackupBudgetDimension dimension,
        long observed,
        long limit)
    {
        const AndroidBackupIssueCode Code = AndroidBackupIssueCode.DecodedOutputBudgetExceeded;
        const AndroidBackupStage Zlib = AndroidBackupStage.Zlib;
        var dimensionValue = dimension;
        long? observedValue = observed;
        long? limitValue = limit;
        return new BudgetException(new AndroidBackupIssue(
            Code,
            Zlib,
            BudgetDimension: dimensionValue,
            Observed: observedValue,
            Limit: limitValue));
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
    }

    public override void Flush()
    {
        throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Marks the stream disposed only once, and disposes the inner stream only when the constructor
    /// was given leaveOpen false.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            if (!leaveOpen)
            {
                inner.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
