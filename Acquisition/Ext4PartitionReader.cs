/*
 * Reads from a disk image only inside one partition's byte range and throws on any offset or
 * length that would leave it. ReadAsync reads synchronously for as long as the source completes
 * reads at once. It hands the first pending read to ResumeReadAsync, which awaits it and then
 * returns to the synchronous loop. Each step checks the stored cancellation token and calls the
 * source's VerifyUnchanged around every read. Observe applies the same checks to a value passed
 * through it.
 */
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

internal readonly struct Ext4PartitionReader
{
    private readonly IRandomAccessImageSource source;
    private readonly CancellationToken cancellationToken;
    private readonly long partitionEndOffset;

    internal Ext4PartitionReader(
        IRandomAccessImageSource source,
        Ext4VolumeDescriptor volume,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(volume);
        // Offsets are absolute positions in the image. The partition must start at zero or later,
        // be non-empty and end within the source, and the end sum is checked for overflow.
        if (volume.PartitionOffset < 0 || volume.PartitionLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(volume));
        }

        var endOffset = checked(volume.PartitionOffset + volume.PartitionLength);
        if (endOffset > source.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(volume));
        }

        this.source = source;
        Volume = volume;
        this.cancellationToken = cancellationToken;
        partitionEndOffset = endOffset;
    }

    internal Ext4VolumeDescriptor Volume { get; }

    /// <summary>
    /// The block number times the block size is computed with checked unsigned arithmetic, so an
    /// overflow throws instead of wrapping before the range check.
    /// </summary>
    internal long BlockToOffset(ulong blockNumber, ulong blockOffset)
    {
        var relativeOffset = checked(blockNumber * (ulong)Volume.BlockSize);
        return ToAbsoluteOffset(relativeOffset, blockOffset);
    }

    internal long ToAbsoluteOffset(ulong partitionRelativeOffset, ulong length)
    {
        // Example: a partition at 1,048,576 that is 8,192 bytes long accepts relative 4,096 with
        // length 4,096, giving 1,052,672, whose end meets the partition end exactly. Relative
        // 4,097 with the same length throws.
        var partitionLength = checked((ulong)Volume.PartitionLength);
        if (checked(partitionRelativeOffset + length) > partitionLength)
        {
            throw new ArgumentOutOfRangeException(nameof(partitionRelativeOffset));
        }

        var absoluteOffset = checked((ulong)Volume.PartitionOffset + partitionRelativeOffset);
        var absoluteEnd = checked(absoluteOffset + length);
        if (absoluteOffset > long.MaxValue || absoluteEnd > (ulong)partitionEndOffset)
        {
            throw new ArgumentOutOfRangeException(nameof(partitionRelativeOffset));
        }

        return (long)absoluteOffset;
    }

    /// <summary>
    /// Returns true only when the whole buffer was filled. A zero-byte read from the source ends
    /// the read early and gives false, while an empty buffer gives true.
    /// </summary>
    internal async ValueTask<bool> ReadExactlyAsync(long offset, Memory<byte> buffer)
    {
        return await ReadAsync(offset, buffer).ConfigureAwait(false) == buffer.Length;
    }

    internal ValueTask<int> ReadAsync(long offset, Memory<byte> buffer)
    {
        ValidateByteRange(offset, buffer.Length);
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();

        ValueTask<int>? pendingRead = null;
        var totalBytesRead = ReadAvailableBytes(offset, buffer, 0, ref pendingRead);
        if (!pendingRead.HasValue)
        {
            return ValueTask.FromResult(totalBytesRead);
        }

        return ResumeReadAsync(offset, buffer, totalBytesRead, pendingRead.Value);
    }

    /// <summary>
    /// Issues reads until the buffer is full or a read returns zero. The first read that has not
    /// already completed is handed back through pendingRead, uncounted and unawaited, so the caller
    /// awaits it exactly once.
    /// </summary>
    private int ReadAvailableBytes(
        long offset,
        Memory<byte> buffer,
        int totalBytesRead,
        ref ValueTask<int>? pendingRead)
    {
        while (totalBytesRead < buffer.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var requestedLength = buffer.Length - totalBytesRead;
            var readTask = source.ReadAtAsync(
                checked(offset + totalBytesRead),
                buffer.Slice(totalBytesRead, requestedLength),
                cancellationToken);
            if (!readTask.IsCompletedSuccessfully)
            {
                pendingRead = readTask;
                return totalBytesRead;
            }

            var bytesRead = readTask.Result;
            totalBytesRead = AddBytesRead(totalBytesRead, bytesRead, requestedLength);
            if (bytesRead == 0)
            {
                return totalBytesRead;
            }
        }

        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
        return totalBytesRead;
    }

    private async ValueTask<int> ResumeReadAsync(
        long offset,
        Memory<byte> buffer,
        int totalBytesRead,
        ValueTask<int> pendingRead)
    {
        while (true)
        {
            // Taken before the await so it equals the length the pending read was issued with,
            // because totalBytesRead has not changed since that read was started.
            var requestedLength = buffer.Length - totalBytesRead;
            var bytesRead = await pendingRead.ConfigureAwait(false);
            totalBytesRead = AddBytesRead(totalBytesRead, bytesRead, requestedLength);
            if (bytesRead == 0)
            {
                return totalBytesRead;
            }

            ValueTask<int>? nextRead = null;
            totalBytesRead = ReadAvailableBytes(offset, buffer, totalBytesRead, ref nextRead);
            if (!nextRead.HasValue)
            {
                return totalBytesRead;
            }

            pendingRead = nextRead.Value;
        }
    }

    private int AddBytesRead(int currentTotal, int bytesRead, int requestedLength)
    {
        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
        // A negative count, or more bytes than were asked for, would corrupt the running total and
        // the next offset, so it is treated as an I/O failure.
        if (bytesRead < 0 || bytesRead > requestedLength)
        {
            throw new IOException("Source image reader reported an invalid read length.");
        }

        return checked(currentTotal + bytesRead);
    }

    internal T Observe<T>(T value)
    {
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
        return value;
    }

    private void ValidateByteRange(long offset, int length)
    {
        // Offsets here are absolute image positions, so a start before the partition or a range
        // ending past the partition end is rejected before any read.
        if (offset < Volume.PartitionOffset || length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (checked(offset + length) > partitionEndOffset)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
    }
}
