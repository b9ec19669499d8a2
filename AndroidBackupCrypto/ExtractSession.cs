/*
 * ExtractSession checks and copies the work root, scope key and budget, then seals the source
 * length and identity once through Bind; the length and identity getters throw until that seal is
 * set. BackupStream is a forward-only, read-only stream over a random-access source. Every read is
 * checked against and charged to the SourceBytes budget, verifies the source is unchanged and
 * reports progress. ReadLineCore builds on ReadCore, pulling one byte at a time and decoding
 * newline-ended lines as strict UTF-8. The session-based stream constructor reads the sealed
 * length, so Bind must run first.
 */
using System;
using System.Buffers;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace AndroidBackupCrypto;

internal sealed class ExtractSession
{
    /// <summary>
    /// Set together with promisedSourceBytes in Bind, before the seal flag is written.
    /// </summary>
    private ImageSourceIdentity? verifiedIdentity;
    private long promisedSourceBytes;
    /// <summary>
    /// Stays 0 until Bind succeeds, then becomes 1; it is written last with Volatile.Write, so a
    /// reader that sees 1 also sees the length and identity.
    /// </summary>
    private int immutabilityPromiseSealed;
    private readonly AndroidBackupExtractOptions options;
    private readonly BudgetLedger budget;

    private ExtractSession(
        AndroidBackupExtractOptions options,
        BudgetLedger budget)
    {
        this.options = options;
        this.budget = budget;
    }

    internal AndroidBackupExtractOptions Options => options;
    internal BudgetLedger Budget => budget;

    internal string GetWorkRoot() => Options.WorkRoot;

    internal string GetScopeKey() => Options.AcquisitionScopeKey;

    internal long GetSourceLength()
    {
        if (Volatile.Read(ref immutabilityPromiseSealed) == 0)
        {
            throw new InvalidOperationException(
                "android_backup_immutability_promise_unavailable");
        }

        return promisedSourceBytes;
    }

    internal ImageSourceIdentity GetSourceIdentity()
    {
        if (Volatile.Read(ref immutabilityPromiseSealed) == 0)
        {
            throw new InvalidOperationException(
                "android_backup_immutability_promise_unavailable");
        }

        return verifiedIdentity!;
    }

    /// <summary>
    /// Returns a session with normalized options. A passed-in budget must have limits equal to
    /// options.Budget; when options.Budget is null, the budget's own limits are used.
    /// </summary>
    internal static ExtractSession Open(
        AndroidBackupExtractOptions options,
        BudgetLedger? existingBudget = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.WorkRoot);
        if (!Path.IsPathFullyQualified(options.WorkRoot))
        {
            throw new ArgumentException(
                "android_backup_work_root_must_be_absolute",
                nameof(options));
        }

        // The root is already absolute, and GetFullPath normalizes segments such as '..'.
        var workRoot = Path.GetFullPath(options.WorkRoot);
        ValidateAcquisitionScopeKey(options.AcquisitionScopeKey);
        var budget = existingBudget ?? new BudgetLedger(options.Budget);
        if (options.Budget is not null && !options.Budget.Equals(budget.Limits))
        {
            throw new ArgumentException(
                "android_backup_existing_budget_mismatch",
                nameof(budget));
        }

        // Allocates a new string from the key, so the session keeps its own instance.
        var scope = new string(options.AcquisitionScopeKey.AsSpan());
        return new ExtractSession(
            new AndroidBackupExtractOptions(
                workRoot,
                scope,
                budget.Limits),
            budget);
    }

    /// <summary>
    /// Negative lengths are rejected before the length is checked against the SourceBytes limit at
    /// the Locator stage.
    /// </summary>
    internal void ChargeSourceBytes(long length)
    {
        if (length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        Budget.RequireDimensionWithin(
            AndroidBackupBudgetDimension.SourceBytes,
            length,
            AndroidBackupStage.Locator,
            0L,
            null,
            null);
    }

    internal void Bind(
        long length,
        ImageSourceIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // Bind succeeds only once; a second call throws even when it passes the same values.
        if (Volatile.Read(ref immutabilityPromiseSealed) != 0)
        {
            throw new InvalidOperationException(
                "android_backup_immutability_promise_already_sealed");
        }

        ChargeSourceBytes(length);
        // The identity must match the length, name a fully qualified path and carry a 64-character
        // lowercase hex SHA-256.
        if (identity.Length != length ||
            !Path.IsPathFullyQualified(identity.AbsolutePath) ||
            !IsSha256Hex(identity.Sha256, 64))
        {
            throw new ArgumentException(
                "android_backup_immutability_promise_invalid",
                nameof(identity));
        }

        // Stores new copies of the path and hash strings together with the checked length.
        var finalizedIdentity = new ImageSourceIdentity(
            new string(identity.AbsolutePath.AsSpan()),
            length,
            identity.LastWriteTimeUtc,
            new string(identity.Sha256.AsSpan()));
        promisedSourceBytes = length;
        verifiedIdentity = finalizedIdentity;
        // Written last, so the getters never see the flag set while the fields are still unset.
        Volatile.Write(ref immutabilityPromiseSealed, 1);
    }

    private static void ValidateAcquisitionScopeKey(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Keys are 1 to 64 characters long. The first must be a lowercase ASCII letter or digit,
        // and the rest may also be '_' or '-'. For example, "case-01" passes, while "-case" and
        // "Case" fail.
        if (key.Length > 64 || key[0] is not (>= 'a' and <= 'z' or >= '0' and <= '9'))
        {
            throw new ArgumentException(
                "android_backup_acquisition_scope_key_invalid",
                nameof(key));
        }

        for (var offset = 1; offset < key.Length; offset++)
        {
            if (key[offset] is not (
                >= 'a' and <= 'z' or
                >= '0' and <= '9' or
                '_' or
                '-'))
            {
                throw new ArgumentException(
                    "android_backup_acquisition_scope_key_invalid",
                    nameof(key));
            }
        }
    }

    /// <summary>
    /// The length must equal minimumLength exactly, and only lowercase hex digits pass, so
    /// uppercase hashes are rejected.
    /// </summary>
    private static bool IsSha256Hex(string? value, int minimumLength)
    {
        if (value is null || value.Length != minimumLength)
        {
            return false;
        }

        foreach (var character in value)
        {
            if (character is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
            {
                return false;
            }
        }

        return true;
    }
}

internal sealed class BackupStream : Stream
{
    /// <summary>
    /// throwOnInvalidBytes is true, so bad UTF-8 in a header line raises DecoderFallbackException
    /// instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    private readonly IRandomAccessImageSource source;
    private readonly BudgetLedger budget;
    private readonly IProgress<AndroidBackupProgress>? progress;
    private readonly long length;
    private long position;
    private long sourceBytesConsumed;
    private bool disposed;

    internal BackupStream(
        IRandomAccessImageSource source,
        BudgetLedger budget,
        IProgress<AndroidBackupProgress>? progress)
    {
        this.source = source ?? throw new ArgumentNullException(nameof(source));
        this.budget = budget ?? throw new ArgumentNullException(nameof(budget));
        this.progress = progress;
        length = source.Length;
        if (length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(source));
        }
    }

    /// <summary>
    /// Takes its length from the session's sealed promise rather than from the source, so
    /// construction throws if Bind has not run.
    /// </summary>
    internal BackupStream(
        IRandomAccessImageSource source,
        ExtractSession operation,
        IProgress<AndroidBackupProgress>? progress)
    {
        this.source = source ?? throw new ArgumentNullException(nameof(source));
        ArgumentNullException.ThrowIfNull(operation);
        budget = operation.Budget;
        this.progress = progress;
        length = operation.GetSourceLength();
    }

    internal long TotalBytesRead => sourceBytesConsumed;
    internal BudgetLedger Budget => budget;

    internal async ValueTask<int> ReadCore(
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        // An empty buffer or the end of the stream returns 0 without touching the budget.
        if (buffer.Length == 0 || position == length)
        {
            return 0;
        }

        // Clamps the request to the bytes remaining. For example, length 100, position 90 and a
        // 64-byte buffer give 10.
        var requested = (int)Math.Min(buffer.Length, length - position);
        // The whole request is checked against the SourceBytes limit before any I/O, using the
        // overflow-checked total after this read.
        budget.RequireDimensionWithin(
            AndroidBackupBudgetDimension.SourceBytes,
            checked(sourceBytesConsumed + requested),
            AndroidBackupStage.AndroidHeader,
            position,
            null,
            null);
        var totalRead = 0;
        // Loops until the clamped amount is filled, because the source may return fewer bytes per
        // call.
        while (totalRead < requested)
        {
            var currentRead = await source.ReadAtAsync(
                position,
                buffer.Slice(totalRead, requested - totalRead),
                cancellationToken).ConfigureAwait(false);
            // A count outside 0 to remaining is impossible and is reported as an I/O error.
            if (currentRead < 0 || currentRead > requested - totalRead)
            {
                throw new IOException(
                    "source_backed_readable_location_impossible_read_result");
            }

            // Zero bytes before the promised length means the source is shorter than promised,
            // which is treated as a change.
            if (currentRead == 0)
            {
                throw new ImageSourceChangedException(
                    "android_backup_source_changed_during_stream");
            }

            // Each chunk is verified and charged only after it is read; position and the consumed
            // counter then advance together.
            source.VerifyUnchanged();
            budget.ChargeDimension(
                AndroidBackupBudgetDimension.SourceBytes,
                currentRead,
                AndroidBackupStage.AndroidHeader,
                position,
                null,
                null);
            position = checked(position + currentRead);
            sourceBytesConsumed = checked(sourceBytesConsumed + currentRead);
            totalRead += currentRead;
            ReportProgress();
        }

        return totalRead;
    }

    /// <summary>
    /// Reads byte by byte, so no byte past the newline is taken from the stream. End of stream
    /// before a newline counts as corrupt.
    /// </summary>
    internal async ValueTask<string> ReadLineCore(
        AndroidBackupStage stage,
        CancellationToken cancellationToken)
    {
        var bytes = new ArrayBufferWriter<byte>();
        var one = new byte[1];
        var count = 0;
        while (true)
        {
            var read = await ReadCore(one, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw Corrupt(stage);
            }

            var value = one[0];
            // Every header byte, the newline included, is charged to HeaderBytes at its own
            // offset, TotalBytesRead - 1.
            budget.ChargeDimension(
                AndroidBackupBudgetDimension.HeaderBytes,
                1,
                stage,
                TotalBytesRead - 1,
                null,
                null);

            if (value == (byte)'\n')
            {
                try
                {
                    return Utf8.GetString(bytes.WrittenSpan);
                }
                catch (DecoderFallbackException)
                {
                    throw Corrupt(stage);
                }
            }

            // NUL and carriage return are rejected, so CRLF line endings are corrupt.
            if (value is (byte)'\0' or (byte)'\r')
            {
                throw Corrupt(stage);
            }

            // count excludes the newline. For example, with a limit of 4, a fifth content byte
            // throws HeaderLineTooLarge.
            count = checked(count + 1);
            if (count > budget.Limits.MaximumHeaderLineBytes)
            {
                throw new BudgetException(new AndroidBackupIssue(
                    AndroidBackupIssueCode.HeaderLineTooLarge,
                    stage,
                    TotalBytesRead - 1,
                    null,
                    AndroidBackupBudgetDimension.HeaderBytes,
                    count,
                    budget.Limits.MaximumHeaderLineBytes,
                    null));
            }

            bytes.GetSpan(1)[0] = value;
            bytes.Advance(1);
        }
    }

    public override bool CanRead => !disposed;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => length;
    /// <summary>
    /// Position can be read but not set; reads only move forward.
    /// </summary>
    public override long Position { get => position; set => throw new NotSupportedException(); }

    public override void Flush() => ThrowIfDisposed();
    public override Task FlushAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only async reads are supported; synchronous Read always throws.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) =>
        throw new NotSupportedException();

    public override ValueTask<int> ReadAsync(
        Memory<byte> buffer,
        CancellationToken cancellationToken = default) =>
        ReadCore(buffer, cancellationToken);

    public override long Seek(long offset, SeekOrigin origin) =>
        throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) =>
        throw new NotSupportedException();

    /// <summary>
    /// Only sets the flag; the wrapped source is left open here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        disposed = true;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Combines this stream's consumed count with the other counters from the shared budget
    /// metrics.
    /// </summary>
    private void ReportProgress()
    {
        var metrics = budget.Metrics;
        progress?.Report(new AndroidBackupProgress(
            sourceBytesConsumed,
            metrics.DecodedArchiveBytes,
            metrics.ArchiveEntries,
            metrics.TargetFiles,
            metrics.TargetPayloadBytes));
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(BackupStream));
        }
    }

    /// <summary>
    /// Problems in the MiuiEnvelope stage map to EnvelopeCorrupt and every other stage to
    /// HeaderCorrupt; no offset is attached.
    /// </summary>
    private static BudgetException Corrupt(AndroidBackupStage stage) =>
        new(new AndroidBackupIssue(
            stage == AndroidBackupStage.MiuiEnvelope
                ? AndroidBackupIssueCode.EnvelopeCorrupt
                : AndroidBackupIssueCode.HeaderCorrupt,
            stage,
            null,
            null,
            null,
            null,
            null,
            null));
}
