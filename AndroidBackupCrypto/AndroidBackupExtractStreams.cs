/*
 * The pass-through layers of the extractor's decode chain. ProgressStream hands the raw backup
 * stream to the decryptor with its length and position, so the ciphertext can be measured.
 * BufferedProgressStream reads a stored (uncompressed) payload and charges every byte to the
 * decoded-archive budget, as the zlib inflater does for a compressed one.
 */
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace AndroidBackupCrypto;

internal class ProgressStream : Stream
{
    private readonly Stream inner;
    private readonly bool leaveOpen;

    internal ProgressStream(Stream inner, BudgetLedger budget, bool leaveOpen)
    {
        this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        Budget = budget ?? throw new ArgumentNullException(nameof(budget));
        this.leaveOpen = leaveOpen;
    }

    protected BudgetLedger Budget { get; }

    public override bool CanRead => inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => inner.Length;

    public override long Position
    {
        get => inner.Position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var read = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        OnRead(read);
        return read;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    protected virtual void OnRead(int count)
    {
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !leaveOpen)
        {
            inner.Dispose();
        }

        base.Dispose(disposing);
    }
}

internal sealed class BufferedProgressStream : ProgressStream
{
    private long consumed;

    internal BufferedProgressStream(Stream inner, BudgetLedger budget, bool leaveOpen)
        : base(inner, budget, leaveOpen)
    {
    }

    protected override void OnRead(int count)
    {
        consumed = checked(consumed + count);
        Budget.ChargeDecodedArchive(count, consumed, AndroidBackupStage.Tar, consumed, null);
    }
}
