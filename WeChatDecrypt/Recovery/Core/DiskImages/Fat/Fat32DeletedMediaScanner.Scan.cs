/*
 * Reads FAT32 allocation-table entries for the scanner in three ways: single entries through a
 * cached 64 KiB window, batches into a caller's array, or whole cluster chains. Every value is
 * masked to its low 28 bits. A cluster out of range or a failed read shows up as uint.MaxValue, a
 * count of 0, or a null chain. The pooled window buffer stays owned by the reader until Dispose
 * returns it.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Fat;

public static partial class Fat32DeletedMediaScanner
{
    /// <summary>
    /// Not thread-safe, because single-entry lookups share and reload one window.
    /// </summary>
    private sealed class FatTableReader : IDisposable
    {
        // FAT32 entries are four bytes and are usually looked up in long
        // sequential runs, so a window of the table is cached instead of
        // performing a tiny random read for every entry.
        private const int FatNibbleListBytes = 64 * 1024;
        private readonly IRandomAccessImageSource source;
        private readonly FatGeometry geometry;
        private readonly CancellationToken cancellationToken;
        private byte[]? fatNibbleList;
        private long fatNibbleListStart;
        private int fatNibbleListLength;

        public FatTableReader(IRandomAccessImageSource source, FatGeometry geometry, CancellationToken cancellationToken)
        {
            this.source = source;
            this.geometry = geometry;
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// The entry sits at byte cluster*4 in the table. On a miss, the window is reloaded
        /// starting exactly at that entry. For cluster 20000, relative is 80000, and the new window
        /// covers clusters 20000 to 36383.
        /// </summary>
        public async ValueTask<uint> ReadFatEntryAsync(long cluster)
        {
            long relative = cluster * 4;
            // Out-of-range clusters return uint.MaxValue. A masked real value never reaches this,
            // and callers treat it as a non-link.
            if (cluster < 0 || relative < 0 || relative + 4 > geometry.FatLengthBytes) return uint.MaxValue;
            if (fatNibbleList is null || relative < fatNibbleListStart || relative + 4 > fatNibbleListStart + fatNibbleListLength)
            {
                fatNibbleList ??= ArrayPool<byte>.Shared.Rent(FatNibbleListBytes);
                // Near the end of the table the window shrinks to the bytes that remain.
                int length = (int)Math.Min(FatNibbleListBytes, geometry.FatLengthBytes - relative);
                if (!await FatVolumeProbe.ReadFullyAsync(
                        source,
                        checked(geometry.FatOffset + relative),
                        fatNibbleList.AsMemory(0, length),
                        cancellationToken).ConfigureAwait(false))
                {
                    // A zero length invalidates the window, so the next lookup reads again.
                    fatNibbleListLength = 0;
                    return uint.MaxValue;
                }
                fatNibbleListStart = relative;
                fatNibbleListLength = length;
            }
            return BinaryPrimitives.ReadUInt32LittleEndian(fatNibbleList.AsSpan(checked((int)(relative - fatNibbleListStart)), 4)) & 0x0FFFFFFFu;
        }

        /// <summary>
        /// Fills destination with masked entries starting at startCluster. The count is limited to
        /// the entries left in the table, and 0 is returned when the start is out of range or the
        /// read fails.
        /// </summary>
        public async ValueTask<int> ReadFatEntriesAsync(long startCluster, Memory<uint> destination)
        {
            long relative = startCluster * 4;
            if (startCluster < 0 || relative < 0 || relative >= geometry.FatLengthBytes) return 0;
            long available = (geometry.FatLengthBytes - relative) / 4;
            int count = (int)Math.Min(destination.Length, available);
            if (count <= 0) return 0;
            byte[] rented = ArrayPool<byte>.Shared.Rent(count * 4);
            try
            {
                if (!await FatVolumeProbe.ReadFullyAsync(
                        source,
                        checked(geometry.FatOffset + relative),
                        rented.AsMemory(0, count * 4),
                        cancellationToken).ConfigureAwait(false))
                    return 0;
                for (int i = 0; i < count; i++)
                    destination.Span[i] = BinaryPrimitives.ReadUInt32LittleEndian(rented.AsSpan(i * 4, 4)) & 0x0FFFFFFFu;
                return count;
            }
            finally { ArrayPool<byte>.Shared.Return(rented, true); }
        }

        /// <summary>
        /// Returns null on a loop, an invalid cluster or a bad-cluster marker. It returns the list
        /// when it reaches maxCount or an end-of-chain value. For example, 5→6→end gives [5, 6].
        /// </summary>
        public async ValueTask<List<long>?> ReadClusterChainAsync(long startCluster, int maxCount)
        {
            List<long> result = new();
            HashSet<long> seen = new();
            long cluster = startCluster;
            while (geometry.IsValidCluster(cluster))
            {
                if (!seen.Add(cluster)) return null;
                result.Add(cluster);
                if (result.Count >= maxCount) return result;
                uint entry = await ReadFatEntryAsync(cluster).ConfigureAwait(false);
                // A free entry inside a chain means the chain is broken, so null is returned.
                if (entry == 0) return null;
                // A failed read or an entry past the table end gives uint.MaxValue, so the chain
                // is incomplete and null is returned.
                if (entry == uint.MaxValue) return null;
                if (entry >= BadClusterMarker) return entry >= EndOfChainMinimum ? result : null;
                cluster = entry;
            }
            return null;
        }

        /// <summary>
        /// Safe to call twice, because the buffer reference is cleared after it is returned.
        /// </summary>
        public void Dispose()
        {
            if (fatNibbleList is not null)
            {
                ArrayPool<byte>.Shared.Return(fatNibbleList, true);
                fatNibbleList = null;
            }
        }
    }
}
