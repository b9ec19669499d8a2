/*
 * Answers cluster-allocation questions for an NTFS volume from a bitmap that holds one bit per
 * cluster, read through a block cache. The constructor turns the given data runs into sorted,
 * merged, half-open cluster ranges, and these override the bitmap: clusters inside them report Bad
 * or count as non-free. Single-cluster queries check volume bounds first, then those ranges by
 * binary search, then the bitmap bit. The run check and the free-extent scan walk clusters in
 * ascending order one cached block at a time, checking cancellation every 65,536 clusters.
 */
using System.Runtime.CompilerServices;
using App.NtfsStreams;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

/// <summary>
/// 将 NTFS $Bitmap 视为逻辑簇位图，按块读取并缓存；构造时给定的数据段所覆盖的簇视为坏簇/占用。
/// </summary>
public sealed class NtfsAllocationMap {
    /// <summary>
    /// Exclusive upper bound for valid cluster numbers; the constructor guarantees it is positive.
    /// </summary>
    private readonly long _volumeClusterCount;
    /// <summary>
    /// Sorted, non-overlapping, half-open ranges produced by BuildBitmapOccupiedRanges; both the
    /// binary search and the forward scan in EnumerateFreeExtentsAsync depend on that order.
    /// </summary>
    private readonly IReadOnlyList<ClusterRange> _bitmapOccupiedRanges;
    private readonly BlockCache _bitmapMappedReader;

    internal NtfsAllocationMap(NtfsAttributeStream reader, long volumeClusterCount,
        IReadOnlyList<NtfsDataRun> dataRuns, int maximumBytesPerReadOperation, int maximumLeafCacheEntryCount) {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(dataRuns);
        if (volumeClusterCount <= 0L) {
            throw new ArgumentOutOfRangeException(nameof(volumeClusterCount));
        }

        _volumeClusterCount = volumeClusterCount;
        _bitmapOccupiedRanges = BuildBitmapOccupiedRanges(dataRuns);
        // The bitmap length in bytes is one bit per cluster, rounded up, so 10 clusters give (10 +
        // 7) / 8 = 2 bytes; checked makes a count near long.MaxValue throw OverflowException
        // instead of wrapping.
        _bitmapMappedReader = new BlockCache(reader, checked(volumeClusterCount + 7L) / 8L,
            maximumBytesPerReadOperation, maximumLeafCacheEntryCount);
    }

    internal int CachedBlockCount => _bitmapMappedReader.CachedBlockCount;

    internal int MaxCachedBlocks => _bitmapMappedReader.MaxCachedBlocks;

    internal long BitmapLength => (_volumeClusterCount + 7L) / 8L;

    /// <summary>
    /// 返回指定逻辑簇的状态：卷外、坏簇、已分配或空闲。
    /// </summary>
    public async ValueTask<NtfsClusterState> GetClusterStateAsync(long lcn, CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        _bitmapMappedReader.Flush();
        NtfsClusterState state = await GetClusterStateCoreAsync(
                lcn, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        _bitmapMappedReader.Flush();
        return state;
    }

    private async ValueTask<NtfsClusterState> GetClusterStateCoreAsync(long lcn,
        CancellationToken cancellationToken) {
        if (lcn < 0L || lcn >= _volumeClusterCount) {
            return NtfsClusterState.OutOfVolume;
        }

        // The constructor's ranges are tested before the bitmap, so a cluster inside them reports
        // Bad whatever its bitmap bit says.
        if (IsInsideBadClusterRange(lcn)) {
            return NtfsClusterState.Bad;
        }

        // IsClusterAllocatedAsync yields true when the cluster's bitmap bit is set, and that result is
        // mapped to Allocated.
        bool isAllocated = await IsClusterAllocatedAsync(lcn, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return isAllocated
            ? NtfsClusterState.Allocated
            : NtfsClusterState.Free;
    }

    /// <summary>
    /// 判断给定数据段是否全部位于卷内且均为空闲簇；空列表、稀疏段或越界段返回 false。
    /// </summary>
    public async ValueTask<bool> ContainsOnlyFreeRunsAsync(
        IReadOnlyList<NtfsDataRun> runs,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(runs);
        cancellationToken.ThrowIfCancellationRequested();
        _bitmapMappedReader.Flush();
        if (runs.Count == 0) {
            return false;
        }

        for (int runIndex = 0; runIndex < runs.Count; runIndex++) {
            cancellationToken.ThrowIfCancellationRequested();
            NtfsDataRun run = runs[runIndex];
            // Any sparse, unplaced, empty or out-of-volume run makes the whole answer false.
            // Comparing the count with the remaining clusters keeps the run's end inside the
            // volume without overflow: with a volume of 100 clusters, Lcn 90 and count 11 fails
            // because 11 > 10.
            if (run.IsSparse || run.Lcn is null || run.ClusterCount <= 0L ||
                run.Lcn.Value < 0L || run.Lcn.Value >= _volumeClusterCount ||
                run.ClusterCount > _volumeClusterCount - run.Lcn.Value) {
                return false;
            }

            long runEnd = checked(run.Lcn.Value + run.ClusterCount);
            long lcn = run.Lcn.Value;
            while (lcn < runEnd) {
                Block block = await _bitmapMappedReader.GetBlockAsync(lcn, cancellationToken)
                    .ConfigureAwait(false);
                // Limits the inner loop to the clusters the current block covers, so the outer
                // loop fetches the next block once this one is used up.
                long blockEnd = Math.Min(runEnd, Math.Min(_volumeClusterCount, block.EndOffset));
                while (lcn < blockEnd) {
                    // Multiples of 65,536 clusters serve as cancellation checkpoints during long
                    // scans.
                    if ((lcn & 0xFFFFL) == 0L) {
                        cancellationToken.ThrowIfCancellationRequested();
                        _bitmapMappedReader.Flush();
                    }

                    // The first cluster that lies in a constructor range or has its bit set ends
                    // the check early.
                    if (IsInsideBadClusterRange(lcn) || block.IsBitSet(lcn)) {
                        cancellationToken.ThrowIfCancellationRequested();
                        _bitmapMappedReader.Flush();
                        return false;
                    }

                    lcn = checked(lcn + 1L);
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        _bitmapMappedReader.Flush();
        return true;
    }

    /// <summary>
    /// 自逻辑簇 0 起按位图块顺序枚举连续空闲段；坏簇段内的簇视为非空闲。
    /// </summary>
    public async IAsyncEnumerable<NtfsFreeExtent> EnumerateFreeExtentsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default) {
        _bitmapMappedReader.Flush();
        // A value of -1 means no free extent is open; otherwise it holds the first cluster of the
        // current extent.
        long preservedRunStart = -1L;
        long lcn = 0L;
        int badRangeIndex = 0;
        while (lcn < _volumeClusterCount) {
            cancellationToken.ThrowIfCancellationRequested();
            Block block = await _bitmapMappedReader.GetBlockAsync(lcn, cancellationToken)
                .ConfigureAwait(false);
            long blockEnd = Math.Min(_volumeClusterCount, block.EndOffset);
            while (lcn < blockEnd) {
                if ((lcn & 0xFFFFL) == 0L) {
                    cancellationToken.ThrowIfCancellationRequested();
                    _bitmapMappedReader.Flush();
                }

                // Because lcn only grows and the ranges are sorted and disjoint, this index only
                // moves forward, replacing a binary search per cluster with a single linear pass.
                while (badRangeIndex < _bitmapOccupiedRanges.Count &&
                       lcn >= _bitmapOccupiedRanges[badRangeIndex].End) {
                    badRangeIndex++;
                }

                bool isInsideBadRange = badRangeIndex < _bitmapOccupiedRanges.Count &&
                                        lcn >= _bitmapOccupiedRanges[badRangeIndex].Start;
                if (!isInsideBadRange && !block.IsBitSet(lcn)) {
                    if (preservedRunStart < 0L) {
                        preservedRunStart = lcn;
                    }

                    lcn = checked(lcn + 1L);
                    continue;
                }

                // A non-free cluster closes any open extent: free clusters 3 to 5 followed by an
                // allocated cluster 6 yield (3, 3).
                if (preservedRunStart >= 0L) {
                    cancellationToken.ThrowIfCancellationRequested();
                    _bitmapMappedReader.Flush();
                    yield return new NtfsFreeExtent(preservedRunStart, lcn - preservedRunStart);
                    _bitmapMappedReader.Flush();
                    preservedRunStart = -1L;
                }

                lcn = checked(lcn + 1L);
            }
        }

        // An extent still open after the loop runs to the last cluster of the volume.
        if (preservedRunStart >= 0L) {
            cancellationToken.ThrowIfCancellationRequested();
            _bitmapMappedReader.Flush();
            yield return new NtfsFreeExtent(preservedRunStart, _volumeClusterCount - preservedRunStart);
            _bitmapMappedReader.Flush();
        }

        cancellationToken.ThrowIfCancellationRequested();
        _bitmapMappedReader.Flush();
    }

    /// <summary>
    /// Returns the cluster's bitmap bit; clusters outside the volume give false without touching
    /// the cache.
    /// </summary>
    internal ValueTask<bool> IsClusterAllocatedAsync(long lcn, CancellationToken cancellationToken) {
        if (lcn < 0L || lcn >= _volumeClusterCount) {
            return ValueTask.FromResult(false);
        }

        return _bitmapMappedReader.IsBitSetAsync(lcn, cancellationToken);
    }

    /// <summary>
    /// Binary search over the half-open ranges. With [10,20) and [30,40), cluster 20 is at or past
    /// the first range's End and before the second's Start, so it returns false.
    /// </summary>
    private bool IsInsideBadClusterRange(long lcn) {
        int lowIndex = 0;
        int highIndex = _bitmapOccupiedRanges.Count - 1;
        while (lowIndex <= highIndex) {
            int middleIndex = lowIndex + ((highIndex - lowIndex) / 2);
            ClusterRange range = _bitmapOccupiedRanges[middleIndex];
            if (lcn < range.Start) {
                highIndex = middleIndex - 1;
                continue;
            }

            if (lcn >= range.End) {
                lowIndex = middleIndex + 1;
                continue;
            }

            return true;
        }

        return false;
    }

    private static IReadOnlyList<ClusterRange> BuildBitmapOccupiedRanges(IReadOnlyList<NtfsDataRun> dataRuns) {
        var ranges = new List<ClusterRange>();
        for (int runIndex = 0; runIndex < dataRuns.Count; runIndex++) {
            NtfsDataRun run = dataRuns[runIndex];
            // Only runs placed on disk with a positive length become ranges, each spanning [Lcn,
            // Lcn + ClusterCount).
            if (!run.IsSparse && run.Lcn.HasValue && run.ClusterCount > 0L) {
                ranges.Add(new ClusterRange(run.Lcn.Value,
                    checked(run.Lcn.Value + run.ClusterCount)));
            }
        }

        ranges.Sort(static (left, right) => left.Start.CompareTo(right.Start));
        if (ranges.Count < 2) {
            return ranges;
        }

        var mergedRanges = new List<ClusterRange>(ranges.Count) { ranges[0] };
        for (int rangeIndex = 1; rangeIndex < ranges.Count; rangeIndex++) {
            ClusterRange current = ranges[rangeIndex];
            ClusterRange previous = mergedRanges[^1];
            // Overlapping or touching ranges merge, so [10,20) and [20,25) become [10,25); Max
            // keeps [10,20) intact when [15,18) falls inside it.
            if (current.Start <= previous.End) {
                mergedRanges[^1] = previous with { End = Math.Max(previous.End, current.End) };
            }
            else {
                mergedRanges.Add(current);
            }
        }

        return mergedRanges;
    }

    /// <summary>
    /// End is exclusive.
    /// </summary>
    private readonly record struct ClusterRange(long Start, long End);
}
