/*
 * Answers bit queries against the first _length bytes of an attribute stream. It maps each bit
 * position to a fixed-size block, loads that block under a single-permit lock and caches it in a
 * bounded least-recently-used set. IsBitSetAsync returns false for out-of-range positions, while
 * GetBlockAsync throws for them. Both count every block request in TotalReads, cache hits
 * included.
 */
namespace App.NtfsStreams;

internal sealed class BlockCache
{
    private readonly NtfsAttributeStream _stream;
    private readonly long _length;
    private readonly int _blockSize;
    private long _totalReads;
    private readonly int _maxCachedBlocks;
    /// <summary>
    /// Each entry keeps its own node in _recentBlocks, so a hit moves it to the front without
    /// searching; the list runs most recent first.
    /// </summary>
    private readonly Dictionary<long, CacheEntry> _entries = new();
    private readonly LinkedList<long> _recentBlocks = new();
    private readonly SemaphoreSlim _lock = new(1, 1);

    internal BlockCache(NtfsAttributeStream stream, long length, int blockSize, int maxCachedBlocks)
    {
        ArgumentNullException.ThrowIfNull(stream, Resources.Messages.mL());
        if (length <= 0L || length > stream.GetLength())
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.Bgb());
        }

        if (blockSize <= 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.BgC());
        }

        if (maxCachedBlocks <= 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.Bgc());
        }

        _stream = stream;
        _length = length;
        _blockSize = blockSize;
        _maxCachedBlocks = maxCachedBlocks;
    }

    internal int CachedBlockCount => _entries.Count;

    internal int MaxCachedBlocks => _maxCachedBlocks;

    /// <summary>
    /// Read atomically because GetBlockAsync increments the counter outside the lock.
    /// </summary>
    internal long TotalReads => Interlocked.Read(ref _totalReads);

    internal void Flush()
    {
        _stream.VerifyUnchanged2();
    }

    internal async ValueTask<bool> IsBitSetAsync(long position, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var byteIndex = position / 8L;
        // Negative or past-end positions are reported as unset bits rather than errors.
        if (position < 0L || byteIndex >= _length)
        {
            return false;
        }

        var block = await GetBlockAsync(position, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        return block.IsBitSet(position);
    }

    internal async ValueTask<Block> GetBlockAsync(long position, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var byteIndex = position / 8L;
        if (position < 0L || byteIndex >= _length)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.BgD());
        }

        // Example: with 4096-byte blocks, bit 40000 is byte 5000 in block 1, whose Block offset is
        // 1*4096*8 = 32768 bits.
        var blockIndex = byteIndex / _blockSize;
        Interlocked.Increment(ref _totalReads);
        var data = await LoadBlockAsync(blockIndex, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        return new Block(checked(blockIndex * _blockSize * 8L), data);
    }

    private async ValueTask<byte[]> LoadBlockAsync(long blockIndex, CancellationToken token)
    {
        // Only one load runs at a time, so a miss also holds up concurrent hits until its read
        // finishes.
        await _lock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_entries.TryGetValue(blockIndex, out var cached))
            {
                _recentBlocks.Remove(cached.Node);
                _recentBlocks.AddFirst(cached.Node);
                return cached.Data;
            }

            var offset = checked(blockIndex * _blockSize);
            // The final block is trimmed to the bytes left: with _length 10000, block 2 starts at
            // 8192 and holds 1808 bytes.
            var length = checked((int)Math.Min(_blockSize, _length - offset));
            var buffer = new byte[length];
            await _stream.ReadAsync(offset, buffer, token).ConfigureAwait(false);
            // Checked before inserting, so a read cancelled here leaves nothing cached.
            token.ThrowIfCancellationRequested();

            var node = _recentBlocks.AddFirst(blockIndex);
            _entries.Add(blockIndex, new CacheEntry(buffer, node));
            // The new block is already at the front, so eviction drops the tail, the least
            // recently used block.
            if (_entries.Count > MaxCachedBlocks)
            {
                var last = _recentBlocks.Last!;
                _recentBlocks.RemoveLast();
                _entries.Remove(last.Value);
            }

            return buffer;
        }
        finally
        {
            _lock.Release();
        }
    }

    private sealed record CacheEntry(byte[] Data, LinkedListNode<long> Node);
}
