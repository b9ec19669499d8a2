/*
 * Reads a byte range of a disk image, or a block of bytes in memory, as a forward-only stream for
 * checking containers, and declares small records used while walking boxes and streams.
 * MediaStreamReader refills a pooled buffer from an IRandomAccessImageSource at baseOffset plus
 * Position, never reading past Limit. ReadByteAsync, ReadIntoAsync and SeekAsync each call
 * FillBufferAsync and then Advance, so those two methods keep the buffer window and Position in
 * step. MemoryImageSource lets an in-memory byte block serve wherever an IRandomAccessImageSource
 * is expected. A reader built over an image must be disposed so its rented buffer goes back to the
 * pool.
 */
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace WeChatDecrypt.Recovery.Core.Media;

public static partial class MediaContainerInspector
{
    internal readonly partial record struct StreamEntry(byte StreamIndex, MediaContainerFormat Format);

    /// <summary>
    /// Image mode sets source and buffer, while memory mode sets only memory; every member picks
    /// its path by checking whether source is null.
    /// </summary>
    private sealed class MediaStreamReader : IAsyncDisposable
    {
        private readonly IRandomAccessImageSource? source;
        private readonly long baseOffset;
        private readonly ReadOnlyMemory<byte> memory;
        private readonly byte[]? buffer;
        /// <summary>
        /// The unread bytes are those from bufferPosition up to bufferEnd, and Position counts
        /// bytes consumed relative to baseOffset.
        /// </summary>
        private int bufferPosition;
        private int bufferEnd;
        private bool endOfStream;

        internal long Position { get; private set; }
        internal long ContentLength { get; }
        internal long Limit { get; }
        internal CancellationToken Token { get; }

        internal MediaStreamReader(IRandomAccessImageSource source, long baseOffset, long contentLength, long limit, CancellationToken token)
        {
            this.source = source;
            this.baseOffset = baseOffset;
            this.ContentLength = contentLength;
            this.Limit = limit;
            this.Token = token;
            // The shared pool may hand back an array longer than 65536 bytes, and FillBufferAsync
            // uses the array's full length.
            this.buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(65536);
        }

        internal MediaStreamReader(ReadOnlyMemory<byte> bytes)
        {
            this.memory = bytes;
            this.ContentLength = bytes.Length;
            this.Limit = bytes.Length;
            this.Token = CancellationToken.None;
            // The whole block counts as already buffered, so FillBufferAsync returns false once it
            // is consumed and never reads more.
            this.bufferEnd = bytes.Length;
        }

        internal bool AtEnd => this.endOfStream || this.Position >= this.Limit;
        internal bool CoversWholeContent => this.endOfStream || this.Limit >= this.ContentLength;
        internal ReadOnlyMemory<byte> CurrentBuffer => this.source is null ? this.memory[this.bufferPosition..this.bufferEnd] : this.buffer.AsMemory(this.bufferPosition, this.bufferEnd - this.bufferPosition);

        internal async ValueTask<bool> FillBufferAsync()
        {
            this.Token.ThrowIfCancellationRequested();
            // While unread bytes remain, no read happens, so repeated calls before Advance cost
            // nothing.
            if (this.bufferPosition < this.bufferEnd) return true;
            if (this.source is null) return false;
            if (this.Position >= this.Limit) return false;

            // With a 65536-byte buffer, Limit 100000 and Position 65536, this requests 34464
            // bytes, so the last read stops exactly at Limit.
            int requested = (int)Math.Min(this.buffer!.Length, this.Limit - this.Position);
            int actual = await this.source.ReadAtAsync(checked(this.baseOffset + this.Position), this.buffer.AsMemory(0, requested), this.Token).ConfigureAwait(false);
            this.Token.ThrowIfCancellationRequested();
            // A count outside the requested range would break the buffer window, so it is treated
            // as a truncated read.
            if (actual < 0 || actual > requested) throw new IOException(DiskImageStrings.MediaInspectionTruncated);

            this.bufferPosition = 0;
            this.bufferEnd = actual;
            // A zero-byte read sets endOfStream, so AtEnd becomes true even when Position is still
            // below Limit, as when the image ends early.
            if (actual == 0) this.endOfStream = true;
            return actual > 0;
        }

        internal void Advance(int count)
        {
            // Count may not exceed the unread bytes, so Position never passes data that was not
            // actually buffered.
            if (count < 0 || count > this.bufferEnd - this.bufferPosition) throw new ArgumentOutOfRangeException(nameof(count));
            this.bufferPosition += count;
            this.Position += count;
        }

        internal async ValueTask<int> ReadByteAsync()
        {
            if (!await this.FillBufferAsync().ConfigureAwait(false)) return -1;
            byte value = this.CurrentBuffer.Span[0];
            this.Advance(1);
            return value;
        }

        internal async ValueTask<bool> ReadIntoAsync(Memory<byte> destination)
        {
            int total = 0;
            while (total < destination.Length)
            {
                if (!await this.FillBufferAsync().ConfigureAwait(false)) return false;
                // Each pass copies at most the unread window, and a failed refill partway through
                // returns false with the bytes already copied left consumed.
                int chunk = Math.Min(destination.Length - total, this.bufferEnd - this.bufferPosition);
                this.CurrentBuffer[..chunk].CopyTo(destination.Slice(total));
                this.Advance(chunk);
                total += chunk;
            }

            this.Token.ThrowIfCancellationRequested();
            return true;
        }

        internal async ValueTask<bool> SeekAsync(long count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            while (count > 0)
            {
                if (!await this.FillBufferAsync().ConfigureAwait(false)) return false;
                // The chunk is bounded by the unread window, so the cast to int cannot overflow
                // even for large skips.
                long chunk = Math.Min(count, this.bufferEnd - this.bufferPosition);
                this.Advance((int)chunk);
                count -= chunk;
            }

            this.Token.ThrowIfCancellationRequested();
            return true;
        }

        public ValueTask DisposeAsync()
        {
            // Clearing the array on return keeps recovered bytes from reaching the pool's next
            // renter.
            if (this.buffer is not null) System.Buffers.ArrayPool<byte>.Shared.Return(this.buffer, true);
            return ValueTask.CompletedTask;
        }
    }

    private sealed class MemoryImageSource : IRandomAccessImageSource, IAsyncDisposable
    {
        private readonly ReadOnlyMemory<byte> data;
        private readonly ImageSourceIdentity identity;

        internal MemoryImageSource(ReadOnlyMemory<byte> bytes)
        {
            this.data = bytes;
            this.identity = new ImageSourceIdentity(Guid.Empty.ToString(), bytes.Length, DateTimeOffset.UnixEpoch, string.Empty);
        }

        public long Length => this.data.Length;
        public ImageSourceIdentity Identity => this.identity;

        public ValueTask<int> ReadAtAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An offset equal to Length is allowed and yields a count of zero, which the reader
            // takes as end of stream.
            if (offset < 0 || offset > this.data.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            int count = checked((int)Math.Min(buffer.Length, this.data.Length - offset));
            this.data.Slice(checked((int)offset), count).CopyTo(buffer);
            return ValueTask.FromResult(count);
        }

        public void VerifyUnchanged()
        {
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private readonly record struct DataSubBlockChain(bool IsTerminated, long PayloadLength);
    private readonly record struct ChunkHeaderResult(BoxDescriptor Container);
}
