/*
 * Recovers deleted files from an exFAT volume inside a disk image and records the physical byte
 * ranges that hold their data. ScanAsync probes the volume, then a ScanContext walks the
 * directories breadth-first from the root. For each deleted file it rebuilds the data ranges from
 * the stream entry and the FAT, using a caching SectorReader, then inspects and hashes the content
 * and drops repeats by SHA-256. While reading the root it also records where the allocation bitmap
 * is, which the optional carving pass needs later to find free clusters that no recovered file
 * already claims. Every limit that cuts the scan short, and every failed directory or bitmap read,
 * clears IsRunning, which is reported with the results.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.NtfsStreams;
using Carving;
using WeChatDecrypt.Recovery.Core.Recovery.Universal;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Fat;

/// <summary>
/// All mutable scan state lives in a ScanContext created per call, so this class holds only
/// constants.
/// </summary>
public static class ExFatDeletedMediaScanner
{
    /// <summary>
    /// FAT entry values at or above this end a chain normally in ReadClusterChainAsync.
    /// </summary>
    private const uint Fat32EndOfChain = 0xfffffff8;
    /// <summary>
    /// A FAT entry with this value makes ReadClusterChainAsync fail. CreateSegmentsAsync only
    /// follows the FAT when the first entry is below it.
    /// </summary>
    private const uint BadCluster = 0xfffffff7;
    /// <summary>
    /// Deepest nesting RecordDirectory will queue; going past it stops the descent and clears
    /// IsRunning.
    /// </summary>
    private const int MaximumDirectoryDepth = 32;
    /// <summary>
    /// Caps clusters per directory, both for chain walks and for directories whose clusters are
    /// taken as consecutive.
    /// </summary>
    private const int MaximumClusterCount = 65536;
    /// <summary>
    /// Most bytes handed to the content inspectors for one deleted file.
    /// </summary>
    private const long MaximumInspectBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// Total bytes read for one directory before it is abandoned; with 4096-byte clusters that is
    /// 16384 clusters.
    /// </summary>
    private const long MaximumDirectoryBytes = 64L * 1024L * 1024L;

    /// <summary>
    /// Returns an empty result with a null volume and false when the probe finds no exFAT volume at
    /// the offset. Otherwise it runs the directory pass, then carving if asked, and always disposes
    /// the scan state.
    /// </summary>
    public static async Task<FatMediaScanResult> ScanAsync(
        IRandomAccessImageSource source,
        FatMediaScanOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        options ??= new FatMediaScanOptions();
        // Checked before any read is made at the offset.
        if (options.PartitionOffset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "分区偏移不能为负。");
        }

        var probe = await FatVolumeProbe.ProbeAsync(
            source,
            options.PartitionOffset,
            cancellationToken).ConfigureAwait(false);
        var volume = probe.Volume;

        if (volume is null || volume.Kind != FatVolumeKind.ExFat)
        {
            return new FatMediaScanResult(FatVolumeKind.ExFat, null, new List<FatMediaLocation>(), false);
        }

        // The FatGeometry returned by the probe supplies the cluster size, the FAT position and
        // the cluster heap bounds for every read that follows.
        var scanner = new ScanContext(
            source,
            volume,
            options,
            cancellationToken);

        try
        {
            // Must run first: it fills in the bitmap location from the root and the set of
            // clusters claimed by recovered files, and carving reads both.
            await scanner.ScanDirectoriesAsync().ConfigureAwait(false);

            if (options.ScanUnallocatedCarving)
            {
                await scanner.CarveUnallocatedAsync().ConfigureAwait(false);
            }

            // Runs only after every scan step has completed, so the image is checked before any
            // result is returned.
            source.VerifyUnchanged();

            return new FatMediaScanResult(
                FatVolumeKind.ExFat,
                volume,
                scanner.Results,
                scanner.IsRunning);
        }
        finally
        {
            // Returns the pooled FAT buffer even when a scan step throws or is cancelled.
            scanner.Release();
        }
    }

    /// <summary>
    /// Holds the state of one scan: the breadth-first directory queue, counters checked against the
    /// option limits, the SHA-256 hashes already reported, and the clusters claimed by recovered
    /// files.
    /// </summary>
    private sealed class ScanContext
    {
        private readonly IRandomAccessImageSource source;
        private readonly FatGeometry geometry;
        private readonly FatMediaScanOptions options;
        private readonly CancellationToken cancellationToken;
        private readonly SectorReader reader;
        /// <summary>
        /// Counts directories dequeued, including the one being read; compared with MaxDirectories.
        /// </summary>
        private int directoryCount;
        /// <summary>
        /// Counts entries examined across all directories, not per directory.
        /// </summary>
        private int entryCount;
        private readonly List<FatMediaLocation> locations = new();
        /// <summary>
        /// Shared by the directory pass and carving, so a carved copy of an already recovered file
        /// is dropped.
        /// </summary>
        private readonly HashSet<string> seenHashes = new(StringComparer.Ordinal);
        /// <summary>
        /// Clusters covered by recovered deleted files; carving skips them even when the bitmap
        /// marks them free.
        /// </summary>
        private readonly HashSet<long> discoveredClusters = new();
        /// <summary>
        /// Start clusters already queued, so a cluster that is referenced twice, or that forms a
        /// loop, is read only once.
        /// </summary>
        private readonly HashSet<long> visitedDirectories = new();
        private readonly Queue<DirectoryWorkItem> directories = new();
        /// <summary>
        /// Bitmap start cluster and length, read from the root. Both stay -1 until then, which
        /// CarveUnallocatedAsync treats as absent.
        /// </summary>
        private long bitmapCluster = -1;
        private long bitmapLength = -1;

        internal ScanContext(
            IRandomAccessImageSource source,
            FatGeometry geometry,
            FatMediaScanOptions options,
            CancellationToken cancellationToken)
        {
            this.source = source;
            this.geometry = geometry;
            this.options = options;
            this.cancellationToken = cancellationToken;
            reader = new SectorReader(source, geometry, cancellationToken);
        }

        /// <summary>
        /// A live list, not a copy; items keep being added until the scan returns.
        /// </summary>
        internal List<FatMediaLocation> Results => locations;

        /// <summary>
        /// Starts true and is cleared whenever a limit is hit or a directory or bitmap read fails,
        /// so false means the results may be partial.
        /// </summary>
        internal bool IsRunning { get; private set; } = true;

        /// <summary>
        /// Breadth-first: the root is seeded at depth 0 with IsRoot set and an empty path, so child
        /// paths start with "/".
        /// </summary>
        internal async Task ScanDirectoriesAsync()
        {
            // Added before queueing, so a subdirectory that points back at the root is not queued
            // again.
            visitedDirectories.Add(geometry.RootDirectoryCluster);
            directories.Enqueue(new DirectoryWorkItem(
                geometry.RootDirectoryCluster,
                string.Empty,
                0,
                false,
                0,
                true));

            while (directories.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The counter rises before the dequeue, so with MaxDirectories 10 the eleventh
                // pass stops the loop while work is still queued.
                if (++directoryCount > options.MaxDirectories)
                {
                    IsRunning = false;
                    break;
                }

                var directory = directories.Dequeue();
                await ReadDirectoryAsync(directory).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Walks the 32-byte entries as entry sets: a primary entry followed by secondaryCount
        /// secondary entries, the first of which must be the stream entry carrying the start
        /// cluster and lengths.
        /// </summary>
        private async Task ReadDirectoryAsync(DirectoryWorkItem directory)
        {
            var entries = await ReadDirectoryEntriesAsync(directory)
                .ConfigureAwait(false);

            // A null list means the directory's clusters could not be read or passed a limit; the
            // rest of the queue is still processed.
            if (entries is null)
            {
                IsRunning = false;
                return;
            }

            var index = 0;
            while (index < entries.Count)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var entryBytes = entries[index];
                var entry = entryBytes[0];
                if (entry == 0x00)
                {
                    break;
                }

                // Counts loop passes, so a whole entry set counts once and each skipped entry
                // counts once.
                if (++entryCount > options.MaxEntries)
                {
                    IsRunning = false;
                    return;
                }

                // The high bit is the in-use flag. It is masked off so live and deleted entries
                // share one type value, and it is tested separately below.
                var type = (byte)(entry & 0x7f);

                // Only the root's entry of this type is taken as the allocation bitmap. Its start
                // cluster sits at bytes 20 to 23 and its length at bytes 24 to 31.
                if (type == 0x01
                    && directory.IsRoot)
                {
                    bitmapCluster = BinaryPrimitives.ReadUInt32LittleEndian(entryBytes.AsSpan(20, 4));
                    bitmapLength = checked((long)ReadUInt64(entryBytes.AsSpan(24, 8)));
                    index++;
                    continue;
                }

                // Any type other than the primary file entry is stepped over one entry at a time.
                if (type != 0x05)
                {
                    index++;
                    continue;
                }

                int secondaryCount = entryBytes[1];
                // A set that claims no secondaries, or more than remain in the list, is treated as
                // a stray entry and skipped by one, so later sets are still found.
                if (secondaryCount < 1 || index + 1 + secondaryCount > entries.Count)
                {
                    index++;
                    continue;
                }

                var file = entries[index + 1];
                // The first secondary must be the stream entry; otherwise the set is skipped by
                // one.
                if ((file[0] & 0x7f) != 0x40)
                {
                    index++;
                    continue;
                }

                // A cleared high bit means not in use. Both the primary and the stream entry must
                // be cleared for a file to count as deleted.
                var deleted = (entry & 0x80) == 0;
                var streamDeleted = (file[0] & 0x80) == 0;
                // Bit 0x0010 of the attribute word at bytes 4 and 5 marks a directory.
                var directoryEntry =
                    (BinaryPrimitives.ReadUInt16LittleEndian(entryBytes.AsSpan(4, 2)) & 0x0010) != 0;

                if (deleted
                    && !directoryEntry
                    && streamDeleted)
                {
                    await TryAddRecoverableFileAsync(
                            file,
                            entries,
                            index,
                            secondaryCount,
                            directory.Path)
                        .ConfigureAwait(false);

                    // Checked after every attempt, so the pass stops as soon as the file limit is
                    // reached.
                    if (locations.Count >= options.MaxFiles)
                    {
                        IsRunning = false;
                        return;
                    }
                }
                else if (!deleted && directoryEntry)
                {
                    // Only live directories are descended; deleted directories and live files are
                    // passed over.
                    RecordDirectory(
                        entryBytes,
                        file,
                        entries,
                        index,
                        secondaryCount,
                        directory);
                }

                // Skips the whole set, so name entries and other secondaries are never read as
                // primaries.
                index += 1 + secondaryCount;
            }
        }

        /// <summary>
        /// Queues a live subdirectory after checking its start cluster, name, depth and the
        /// directory limit. The stream entry's length is kept for directories stored without a FAT
        /// chain.
        /// </summary>
        private void RecordDirectory(
            byte[] entry,
            byte[] file,
            List<byte[]> entries,
            int fileOffset,
            int secondaryCount,
            DirectoryWorkItem parent)
        {
            long first = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(20, 4));
            if (!geometry.IsValidCluster(first))
            {
                return;
            }

            var rawLength = ReadUInt64(file.AsSpan(24, 8));
            if (rawLength > long.MaxValue)
            {
                return;
            }

            var length = (long)rawLength;
            // Bit 0x02 of the stream flags means the clusters are consecutive and the FAT is not
            // consulted.
            var noFatChain = (file[1] & 0x02) != 0;
            var name = TryReadName(file, entries, fileOffset, secondaryCount);

            // Unnamed entries and the "." and ".." names are skipped, so no path is built from
            // them.
            if (name is null
                || name == "."
                || name == "..")
            {
                return;
            }

            // Hitting the depth cap clears IsRunning, which signals that part of the tree was not
            // scanned.
            if (parent.Depth + 1 > MaximumDirectoryDepth)
            {
                IsRunning = false;
                return;
            }

            // A start cluster seen before is dropped without notice; the first path that reached
            // it wins.
            if (!visitedDirectories.Add(first))
            {
                return;
            }

            // Counts directories already started plus those waiting, so queued work never passes
            // the limit. The cluster is unmarked again because it was never queued.
            if (directoryCount + directories.Count >= options.MaxDirectories)
            {
                IsRunning = false;
                visitedDirectories.Remove(first);
                return;
            }

            directories.Enqueue(new DirectoryWorkItem(
                first,
                JoinPath(parent.Path, name),
                parent.Depth + 1,
                noFatChain,
                length,
                false));
        }

        /// <summary>
        /// Builds a deleted file's data ranges, confirms its content type and records it unless its
        /// hash was seen. A file with no usable ranges, an unknown type or a length outside the
        /// limits is skipped without touching IsRunning.
        /// </summary>
        private async Task TryAddRecoverableFileAsync(
            byte[] file,
            List<byte[]> entries,
            int fileOffset,
            int secondaryCount,
            string directory)
        {
            long first = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(20, 4));
            if (!geometry.IsValidCluster(first))
            {
                return;
            }

            // The valid length is at bytes 8 to 15 and the allocated length at bytes 24 to 31 of
            // the stream entry.
            var validLength = ReadUInt64(file.AsSpan(8, 8));
            var allocatedLength = ReadUInt64(file.AsSpan(24, 8));
            // Prefers the valid length when it is nonzero and not above the allocated one: valid
            // 5000 with allocated 8192 gives 5000, while valid 0 gives 8192.
            var logicalLength = validLength > 0 && validLength <= allocatedLength
                ? validLength
                : allocatedLength;

            // The long.MaxValue test keeps the cast below from going negative.
            if (logicalLength == 0
                || logicalLength > (ulong)options.MaximumFileBytes
                || logicalLength > long.MaxValue)
            {
                return;
            }

            var length = (long)logicalLength;
            var noFatChain = (file[1] & 0x02) != 0;
            var segments = await CreateSegmentsAsync(first, length, noFatChain)
                .ConfigureAwait(false);

            if (segments is null)
            {
                return;
            }

            // Falls back to a fixed name when the name entries are missing or blank.
            var name = TryReadName(file, entries, fileOffset, secondaryCount)
                ?? "recovered.dat";

            IReadOnlyList<FatPhysicalSegment> recoveredSegments;
            long recoveredLength;
            string extension;
            string sha256;

            // With all file types the inspector also receives the name; otherwise only media
            // formats are accepted.
            if (options.IncludeAllFileTypes)
            {
                var match = await CarvingHelpers.InspectFileAsync(
                        source,
                        segments,
                        MaximumInspectBytes,
                        name,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (match is null)
                {
                    return;
                }

                var named = match.Value;
                // Ranges are passed with the detected length, so the recorded location matches
                // recoveredLength.
                recoveredSegments = CarvingHelpers.TruncateSegments(segments, named.Length);
                recoveredLength = named.Length;
                extension = named.Extension;
                sha256 = named.Sha256;
            }
            else
            {
                var match = await CarvingHelpers.InspectMediaAsync(
                        source,
                        segments,
                        MaximumInspectBytes,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (match is null)
                {
                    return;
                }

                var media = match.Value;
                recoveredSegments = CarvingHelpers.TruncateSegments(segments, media.Length);
                recoveredLength = media.Length;
                extension = CarvingHelpers.GetFileExtension(media.Format);
                sha256 = media.Sha256;
            }

            // The hash check comes before the limit check, so a duplicate never uses a slot.
            if (!seenHashes.Add(sha256))
            {
                return;
            }

            if (locations.Count >= options.MaxFiles)
            {
                IsRunning = false;
                return;
            }

            // The identifier uses the count before insertion, giving fat-exfat-file-0,
            // fat-exfat-file-1 and so on in discovery order.
            var item = new FatMediaItem(
                $"fat-exfat-file-{locations.Count}",
                JoinPath(directory, name),
                extension,
                recoveredLength,
                sha256,
                FatMediaSourceKind.DeletedFile,
                true);

            locations.Add(new FatMediaLocation(item, recoveredSegments));
            // Claims the clusters so carving does not report the same data again.
            RememberSegments(recoveredSegments);
        }

        /// <summary>
        /// Returns the byte ranges for a file of the given length. It gives a per-cluster list when
        /// the FAT chain from first is intact and long enough, otherwise one contiguous run from
        /// first. It returns null when neither fits inside the volume.
        /// </summary>
        private async ValueTask<List<FatPhysicalSegment>?> CreateSegmentsAsync(
            long first,
            long length,
            bool noFatChain)
        {
            var clusterBytes = geometry.BytesPerCluster;
            // Rounded up: length 10000 with 4096-byte clusters needs 3 clusters.
            var clusterRun = (length + clusterBytes - 1) / clusterBytes;

            // With the no-chain flag the FAT is not read and next stays zero, which forces the
            // contiguous path.
            var next = noFatChain
                ? 0u
                : await reader.ReadFatEntryAsync(first).ConfigureAwait(false);

            List<long>? chain = null;
            // The chain is followed only when the first FAT entry is nonzero and below BadCluster;
            // otherwise the data is taken as contiguous.
            if (!noFatChain && next != 0 && next < BadCluster)
            {
                chain = await reader.ReadClusterChainAsync(first, (int)Math.Min(clusterRun, int.MaxValue))
                    .ConfigureAwait(false);

                // A chain that ends before covering the file is discarded in favour of the
                // contiguous run rather than returned in part.
                if (chain is not null && chain.Count < clusterRun)
                {
                    chain = null;
                }
            }

            if (chain is null)
            {
                var offset = geometry.ClusterToOffset(first);

                // The contiguous run must end inside both the cluster heap and the image.
                if (offset < 0 || offset + length > geometry.DataEnd
                    || offset + length > source.Length)
                {
                    return null;
                }

                return new List<FatPhysicalSegment>
                {
                    new(offset, length),
                };
            }

            var segments = new List<FatPhysicalSegment>(chain.Count);
            var remaining = length;
            foreach (var cluster in chain)
            {
                if (remaining <= 0)
                {
                    break;
                }

                // Each cluster contributes up to a full cluster and the last one takes the rest:
                // 10000 bytes over 4096-byte clusters gives 4096, 4096 and 1808.
                var size = Math.Min(clusterBytes, remaining);
                segments.Add(new FatPhysicalSegment(geometry.ClusterToOffset(cluster), size));
                remaining -= size;
            }

            // Any leftover means the chain could not cover the length, and the file is dropped.
            return remaining == 0 ? segments : null;
        }

        /// <summary>
        /// Reads a directory's clusters and splits them into copied 32-byte entries, stopping at
        /// the first entry whose first byte is zero. Returns null when the cluster list is invalid,
        /// a read fails or MaximumDirectoryBytes is passed.
        /// </summary>
        private async ValueTask<List<byte[]>?> ReadDirectoryEntriesAsync(DirectoryWorkItem directory)
        {
            List<long>? clusters;
            if (directory.NoFatChain)
            {
                // Without a FAT chain the cluster count comes from the recorded length, rounded
                // up; a zero length reads one cluster.
                var clusterCount = directory.DataLength <= 0
                    ? 1
                    : (directory.DataLength + geometry.BytesPerCluster - 1) / geometry.BytesPerCluster;

                // Every consecutive cluster must lie at or below MaxCluster: start 100 with 3
                // clusters needs a MaxCluster of at least 102.
                if (clusterCount < 1
                    || clusterCount > MaximumClusterCount
                    || directory.ClusterNumber + clusterCount - 1 > geometry.MaxCluster)
                {
                    return null;
                }

                clusters = new List<long>((int)clusterCount);
                for (long index = 0; index < clusterCount; index++)
                {
                    clusters.Add(directory.ClusterNumber + index);
                }
            }
            else
            {
                // Reads at most MaximumClusterCount clusters; a longer chain is returned cut at
                // that count rather than failing.
                clusters = await reader.ReadClusterChainAsync(directory.ClusterNumber, MaximumClusterCount)
                    .ConfigureAwait(false);

                if (clusters is null)
                {
                    return null;
                }
            }

            var entries = new List<byte[]>();
            long totalBytes = 0;
            var clusterBytes = geometry.BytesPerCluster;
            // The rented array may be longer than a cluster, so only its first clusterBytes bytes
            // are used; it is cleared when returned.
            var buffer = ArrayPool<byte>.Shared.Rent(clusterBytes);
            try
            {
                foreach (var cluster in clusters)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Counted before reading, so a directory of exactly MaximumDirectoryBytes
                    // still passes.
                    totalBytes += clusterBytes;
                    // Going over the size cap abandons the whole directory and marks the scan
                    // incomplete.
                    if (totalBytes > MaximumDirectoryBytes)
                    {
                        IsRunning = false;
                        return null;
                    }

                    if (!await FatVolumeProbe.ReadFullyAsync(
                            source,
                            geometry.ClusterToOffset(cluster),
                            buffer.AsMemory(0, clusterBytes),
                            cancellationToken)
                        .ConfigureAwait(false))
                    {
                        return null;
                    }

                    for (var offset = 0; offset + 32 <= clusterBytes; offset += 32)
                    {
                        // A zero first byte ends the directory, so later clusters are not read.
                        if (buffer[offset] == 0)
                        {
                            return entries;
                        }

                        // Each entry is copied out because the buffer is reused for the next
                        // cluster.
                        entries.Add(buffer.AsSpan(offset, 32).ToArray());
                    }
                }

                return entries;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer, true);
            }
        }

        /// <summary>
        /// Adds every cluster touched by each range to discoveredClusters, skipping numbers outside
        /// the volume.
        /// </summary>
        private void RememberSegments(
            IReadOnlyList<FatPhysicalSegment> segments)
        {
            foreach (var segment in segments)
            {
                var first = GetClusterIndex(segment.SourceOffset);
                // The range's last byte picks the last cluster, so a range ending exactly on a
                // boundary does not claim the next cluster.
                var last = GetClusterIndex(checked(segment.SourceOffset + segment.Length - 1));
                for (var cluster = first; cluster <= last; cluster++)
                {
                    if (geometry.IsValidCluster(cluster))
                    {
                        discoveredClusters.Add(cluster);
                    }
                }
            }
        }

        private long GetClusterIndex(long offset)
        {
            // Cluster numbering starts at 2 at ClusterHeapOffset: an offset 3 clusters past it
            // gives 5, and offsets inside a cluster round down to that cluster.
            return ((offset - geometry.ClusterHeapOffset) / geometry.BytesPerCluster) + 2;
        }

        /// <summary>
        /// Finds free clusters from the bitmap, groups them into runs, carves those runs and adds
        /// the hits not already seen by hash. ScanDirectoriesAsync must have found the bitmap
        /// first.
        /// </summary>
        internal async Task CarveUnallocatedAsync()
        {
            // Without a bitmap entry from the root the pass cannot tell free clusters from used
            // ones, so it stops and marks the scan incomplete.
            if (bitmapCluster < 2 || bitmapLength <= 0)
            {
                IsRunning = false;
                return;
            }

            // One bit per cluster, rounded up to whole bytes: 1000 clusters need 125 bytes.
            var bitmapNeed = (geometry.ClusterCount + 7) / 8;
            var bitmapOffset = geometry.ClusterToOffset(bitmapCluster);
            // The recorded bitmap must be at least that long, and the bytes read must lie inside
            // both the image and the cluster heap.
            if (bitmapLength < bitmapNeed || bitmapOffset < 0 || bitmapOffset + bitmapNeed > source.Length
                || bitmapOffset + bitmapNeed > geometry.DataEnd)
            {
                IsRunning = false;
                return;
            }

            var bitmap = new byte[checked((int)bitmapNeed)];
            try
            {
                if (!await FatVolumeProbe.ReadFullyAsync(source, bitmapOffset, bitmap, cancellationToken).ConfigureAwait(false))
                {
                    IsRunning = false;
                    return;
                }

                var allocation = new CarvingHelpers.ClusterRunBuilder(geometry, source.Length);
                // A cluster that is in use, or already claimed by a recovered file, ends the
                // current run; a free, unclaimed cluster extends it.
                for (long cluster = 2; cluster <= geometry.MaxCluster; cluster++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    long bitIndex = cluster - 2;
                    // The bit for cluster c is bit (c - 2) mod 8 of byte (c - 2) / 8, counted from
                    // the least significant bit: cluster 10 is bit 0 of byte 1. A zero bit means
                    // free.
                    bool isFree = (bitmap[bitIndex >> 3] & (1 << (int)(bitIndex & 7))) == 0;

                    if (isFree && !discoveredClusters.Contains(cluster))
                    {
                        allocation.AppendCluster(cluster);
                    }
                    else
                    {
                        allocation.FlushRun();
                    }
                }
                // Closes a run that reaches the last cluster.
                allocation.FlushRun();

                var candidateRegions = allocation.Runs;
                if (candidateRegions.Count == 0)
                {
                    return;
                }

                // The budget is what remains of MaximumCandidates after the files already found:
                // 50 with 12 found leaves 38.
                var remainingCandidates = options.MaximumCandidates - locations.Count;
                if (remainingCandidates <= 0)
                {
                    IsRunning = false;
                    return;
                }

                if (options.IncludeAllFileTypes)
                {
                    // A positive size cap is raised to at least 512 bytes, so 100 becomes 512;
                    // zero or less means no cap.
                    var carvedHits = await CarvingHelpers.CarveRangesAsync(
                            source,
                            candidateRegions,
                            options.MaximumCarvedFileBytes > 0
                                ? Math.Max(options.MaximumCarvedFileBytes, 512L)
                                : long.MaxValue,
                            remainingCandidates,
                            options.Progress,
                            cancellationToken)
                        .ConfigureAwait(false);

                    // Filling the whole budget is treated as possibly incomplete, so IsRunning is
                    // cleared.
                    if (carvedHits.Count >= remainingCandidates)
                    {
                        IsRunning = false;
                    }

                    foreach (var hit in carvedHits)
                    {
                        if (!seenHashes.Add(hit.Sha256))
                        {
                            continue;
                        }

                        // The leading dot is dropped and an empty extension becomes dat.
                        var extension = hit.Extension.TrimStart('.');
                        if (extension.Length == 0)
                        {
                            extension = "dat";
                        }

                        // Carved items are keyed by their image offset in hex, so hits at distinct
                        // offsets get distinct paths.
                        var itemPath = $"exfat-carved-0x{hit.SourceOffset:x}";
                        var item = new FatMediaItem(
                            itemPath,
                            $"ExFAT 未分配区文件 0x{hit.SourceOffset:x}.{extension}",
                            extension,
                            hit.Length,
                            hit.Sha256,
                            FatMediaSourceKind.Carved,
                            true);
                        locations.Add(new FatMediaLocation(item, new[] { new FatPhysicalSegment(hit.SourceOffset, hit.Length) }));
                    }

                    // The media-only carver below is not run when all file types are wanted.
                    return;
                }

                // Regions are passed as start and end offsets, together with MaximumScannedBytes
                // and the remaining budget.
                var carvedImages = await MediaCarver.ScanRangesAsync(
                        source,
                        candidateRegions
                            .Select(region => new MediaCarver.ByteSpan(region.StartOffset, region.EndOffset))
                            .ToList(),
                        options.MaximumCarvedFileBytes,
                        options.MaximumScannedBytes,
                        remainingCandidates,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (carvedImages.Count >= remainingCandidates)
                {
                    IsRunning = false;
                }

                foreach (var image in carvedImages)
                {
                    // Dropped when a recovered or earlier carved item had the same SHA-256.
                    if (!seenHashes.Add(image.ArtifactSha256))
                    {
                        continue;
                    }

                    var extension = CarvingHelpers.GetFileExtension(image.Format);
                    var itemPath = $"exfat-carved-0x{image.Offset:x}";
                    var item = new FatMediaItem(
                        itemPath,
                        $"ExFAT 未分配区文件 0x{image.Offset:x}.{extension}",
                        extension,
                        image.Length,
                        image.ArtifactSha256,
                        FatMediaSourceKind.Carved,
                        true);

                    locations.Add(new FatMediaLocation(
                        item,
                        new[] { new FatPhysicalSegment(image.Offset, image.Length) }));
                }
            }
            finally
            {
                // The bitmap copy is wiped even if carving throws or is cancelled.
                CryptographicOperations.ZeroMemory(bitmap);
            }
        }

        /// <summary>
        /// Must be called once the scan is done; it returns the FAT buffer held by the reader to
        /// the pool.
        /// </summary>
        internal void Release()
        {
            reader.Dispose();
        }

        /// <summary>
        /// Joins the UTF-16 characters of the name entries that follow the stream entry, up to the
        /// length in byte 3 of the stream entry. Returns null when there is no length, no name
        /// entry, or only whitespace.
        /// </summary>
        private static string? TryReadName(
            byte[] file,
            List<byte[]> bytes,
            int fileOffset,
            int secondaryCount)
        {
            var length = file[3];
            // With fewer than 2 secondaries there is no room for a name entry after the stream
            // entry.
            if (length == 0 || secondaryCount < 2)
            {
                return null;
            }

            var name = new StringBuilder(length);
            // Each name entry holds 15 characters at bytes 2 to 31; a length of 20 takes all 15
            // from the first entry and 5 from the second.
            for (var index = 0; index < secondaryCount - 1 && name.Length < length; index++)
            {
                var line = bytes[fileOffset + 2 + index];
                // The first entry of another type ends the name, which can leave it shorter than
                // the stated length.
                if ((line[0] & 0x7f) != 0x41)
                {
                    break;
                }

                for (var unit = 0; unit < 15 && name.Length < length; unit++)
                {
                    name.Append((char)BinaryPrimitives.ReadUInt16LittleEndian(line.AsSpan(2 + unit * 2, 2)));
                }
            }

            var value = name.ToString().Trim();
            return value.Length == 0 ? null : value;
        }

        private static string JoinPath(string parent, string name)
        {
            // Children of the root get a leading slash: "" and DCIM give /DCIM, then /DCIM and
            // a.jpg give /DCIM/a.jpg.
            return string.IsNullOrEmpty(parent) ? "/" + name : parent + "/" + name;
        }

        private static ulong ReadUInt64(ReadOnlySpan<byte> value)
        {
            return BinaryPrimitives.ReadUInt64LittleEndian(value);
        }

        /// <summary>
        /// One queued directory: its start cluster, path and depth, whether its clusters are
        /// consecutive, its recorded length (used only in that case), and whether it is the root,
        /// the only place bitmap entries are read.
        /// </summary>
        private readonly record struct DirectoryWorkItem(
            long ClusterNumber,
            string Path,
            int Depth,
            bool NoFatChain,
            long DataLength,
            bool IsRoot);
    }

    /// <summary>
    /// Reads FAT entries through one 64 KiB window that starts at the last entry to miss it, so a
    /// chain moving forward through nearby clusters reuses a single read.
    /// </summary>
    private sealed class SectorReader : IDisposable
    {
        private const int FatBufferBytes = 65536;
        private readonly IRandomAccessImageSource source;
        private readonly FatGeometry geometry;
        private readonly CancellationToken cancellationToken;
        private byte[]? buffer;
        private long bufferOffset;
        private int bufferLength;

        internal SectorReader(
            IRandomAccessImageSource source,
            FatGeometry geometry,
            CancellationToken cancellationToken)
        {
            this.source = source;
            this.geometry = geometry;
            this.cancellationToken = cancellationToken;
        }

        internal async ValueTask<uint> ReadFatEntryAsync(long clusterIndex)
        {
            // Four bytes per entry: cluster 1000 sits at FAT byte 4000.
            var entryOffset = clusterIndex * 4;
            // Entries outside the FAT give uint.MaxValue, which is above Fat32EndOfChain, so
            // ReadClusterChainAsync ends the chain there.
            if (clusterIndex < 0 || entryOffset < 0 || entryOffset + 4 > geometry.FatLengthBytes)
            {
                return uint.MaxValue;
            }

            // Reloads only when the entry is not wholly inside the current window.
            if (buffer is null
                || entryOffset < bufferOffset
                || entryOffset + 4 > bufferOffset + bufferLength)
            {
                buffer ??= ArrayPool<byte>.Shared.Rent(FatBufferBytes);

                // The window is shortened near the end of the FAT: with 6000 bytes left, the read
                // is 6000 bytes.
                var readLength = (int)Math.Min(FatBufferBytes, geometry.FatLengthBytes - entryOffset);
                if (!await FatVolumeProbe.ReadFullyAsync(
                        source,
                        checked(geometry.FatOffset + entryOffset),
                        buffer.AsMemory(0, readLength),
                        cancellationToken)
                    .ConfigureAwait(false))
                {
                    // A failed read returns BadCluster, so ReadClusterChainAsync fails the chain.
                    return BadCluster;
                }

                // The window starts at the requested entry, so any entry before it causes a
                // reload.
                bufferOffset = entryOffset;
                bufferLength = readLength;
            }

            return BinaryPrimitives.ReadUInt32LittleEndian(
                buffer.AsSpan(checked((int)(entryOffset - bufferOffset)), 4));
        }

        /// <summary>
        /// Follows FAT links from startCluster and returns the clusters in order once an
        /// end-of-chain value is reached or maxCount clusters are collected. Returns null on an
        /// invalid cluster, a repeated cluster, a zero entry or BadCluster.
        /// </summary>
        internal async ValueTask<List<long>?> ReadClusterChainAsync(long startCluster, int maxCount)
        {
            var chain = new List<long>();
            var visited = new HashSet<long>();
            var cluster = startCluster;

            while (true)
            {
                // The visited set stops a looping chain instead of running forever.
                if (!geometry.IsValidCluster(cluster) || !visited.Add(cluster))
                {
                    return null;
                }

                chain.Add(cluster);
                // Checked before the next entry is read, so reaching the cap returns the clusters
                // gathered so far without reading further.
                if (chain.Count >= maxCount)
                {
                    return chain;
                }

                var next = await ReadFatEntryAsync(cluster).ConfigureAwait(false);
                if (next == 0)
                {
                    return null;
                }

                if (next >= BadCluster)
                {
                    // Only values from Fat32EndOfChain upward count as a proper end; BadCluster
                    // fails the whole chain.
                    return next >= Fat32EndOfChain ? chain : null;
                }

                cluster = next;
            }
        }

        public void Dispose()
        {
            // The buffer is cleared on return and set to null, so a second call does nothing.
            if (buffer is not null)
            {
                ArrayPool<byte>.Shared.Return(buffer, true);
                buffer = null;
            }
        }
    }
}
