/*
 * Scans a FAT32 volume inside an image for deleted files that can still be recovered, and returns
 * each one as a list of byte segments in the image. ScanAsync probes the volume and then hands off
 * to a ScanContext. The context first walks the directory tree breadth-first from the root
 * cluster, queuing both live and deleted subdirectories and checking every deleted file entry. It
 * can then carve clusters that the FAT marks free and that no recovered file already covers. Both
 * phases share the result list, a set of SHA-256 hashes used to drop duplicates, the set of
 * consumed clusters, and a canContinue flag that is cleared whenever a limit or a failed read cuts
 * the scan short.
 */
using System.Buffers;
using System.Buffers.Binary;
using App.NtfsStreams;
using Carving;
using WeChatDecrypt.Recovery.Core.Recovery.Universal;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Fat;

public static partial class Fat32DeletedMediaScanner
{
    /// <summary>
    /// FAT32 entry values at or above this end a chain. ReadClusterChainAsync returns the clusters
    /// gathered so far when it reaches one.
    /// </summary>
    private const uint EndOfChainMinimum = 0x0FFFFFF8;
    /// <summary>
    /// Any FAT value from this marker upward is never followed as a next-cluster link. This also
    /// covers uint.MaxValue, which the table reader returns when a read fails.
    /// </summary>
    private const uint BadClusterMarker = 0x0FFFFFF7;
    /// <summary>
    /// A subdirectory deeper than this is not queued, and canContinue is cleared.
    /// </summary>
    private const int MaxDirectoryDepth = 32;
    /// <summary>
    /// Caps how many clusters of one directory are read. ReadClusterChainAsync returns the partial
    /// list when it reaches this count instead of failing.
    /// </summary>
    private const int MaxDirectoryChainClusters = 65536;
    /// <summary>
    /// Byte cap passed to content inspection of each deleted file.
    /// </summary>
    private const long MaxContiguousFileBytes = 64L * 1024 * 1024;
    /// <summary>
    /// FAT entries read per batch while looking for free clusters, which is 16 KiB of table per
    /// read.
    /// </summary>
    private const int FatReadClusters = 4096;

    /// <summary>
    /// Throws on a null source or a negative partition offset.
    /// </summary>
    public static async Task<FatMediaScanResult> ScanAsync(
        IRandomAccessImageSource source,
        FatMediaScanOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        options ??= new FatMediaScanOptions(0L, 4096, 200000, 65536, 268435456L, 33554432L, long.MaxValue, 10000, true);
        if (options.PartitionOffset < 0) throw new ArgumentOutOfRangeException(nameof(options), "Partition offset must not be negative.");

        FatVolumeProbeResult probe = await FatVolumeProbe.ProbeAsync(source, options.PartitionOffset, cancellationToken).ConfigureAwait(false);
        FatGeometry? geometry = probe.Volume;
        // If no FAT32 volume is found, the result has null geometry, an empty list and canContinue
        // false, and nothing is thrown.
        if (geometry is null || geometry.Kind != FatVolumeKind.Fat32) return new FatMediaScanResult(FatVolumeKind.Fat32, null, new List<FatMediaLocation>(), false);

        var scanner = new ScanContext(source, geometry, options, cancellationToken);
        try
        {
            await scanner.WalkDirectoriesAsync().ConfigureAwait(false);
            // Carving runs after the walk because it skips the clusters that recovered deleted
            // files recorded in consumed, so those clusters are not carved a second time.
            if (options.ScanUnallocatedCarving) await scanner.ScanUnallocatedAsync().ConfigureAwait(false);
            // VerifyUnchanged runs after both phases and before the result is built, so if it
            // throws, no result is returned.
            source.VerifyUnchanged();
            return new FatMediaScanResult(FatVolumeKind.Fat32, geometry, scanner.GetResults(), scanner.GetCanContinue());
        }
        finally
        {
            // Returns the FAT window buffer to the pool even when the scan is cancelled or throws.
            scanner.ReleaseReader();
        }
    }

    /// <summary>
    /// Holds all mutable state for a single ScanAsync call.
    /// </summary>
    private sealed class ScanContext
    {
        private readonly IRandomAccessImageSource source;
        private readonly FatGeometry geometry;
        private readonly FatMediaScanOptions options;
        private readonly CancellationToken cancellationToken;
        private readonly FatTableReader fat;
        private readonly List<FatMediaLocation> matches = new();
        /// <summary>
        /// Content hashes already reported. The first file or carved hit with a given hash is kept
        /// and later ones are dropped.
        /// </summary>
        private readonly HashSet<string> seenHashes = new(StringComparer.Ordinal);
        /// <summary>
        /// Cluster numbers covered by recovered deleted files. ScanUnallocatedAsync treats these as
        /// occupied.
        /// </summary>
        private readonly HashSet<long> consumed = new();
        /// <summary>
        /// Start clusters already queued. This stops loops through cross-linked or self-referencing
        /// directory entries.
        /// </summary>
        private readonly HashSet<long> visitedDirectories = new();
        private readonly Queue<DirectoryQueueItem> directoryQueue = new();
        private int directoryVisits;
        private int entryVisits;
        /// <summary>
        /// Starts true and is only ever cleared. It reports to the caller that some limit or
        /// failure left part of the volume unscanned.
        /// </summary>
        private bool canContinue = true;

        public ScanContext(IRandomAccessImageSource source, FatGeometry geometry, FatMediaScanOptions options, CancellationToken cancellationToken)
        {
            this.source = source;
            this.geometry = geometry;
            this.options = options;
            this.cancellationToken = cancellationToken;
            fat = new FatTableReader(source, geometry, cancellationToken);
        }

        public List<FatMediaLocation> GetResults() => matches;
        public bool GetCanContinue() => canContinue;

        public void ReleaseReader() => fat.Dispose();

        /// <summary>
        /// Name is the slash-joined path from the root, where the root is the empty string.
        /// IsDeleted chooses how the directory's clusters are found.
        /// </summary>
        private readonly record struct DirectoryQueueItem(long StartCluster, string Name, int Depth, bool IsDeleted);

        /// <summary>
        /// The root is marked visited before it is enqueued, so an entry pointing back to it is
        /// ignored. Directories are processed in FIFO order, and once directoryVisits passes
        /// MaxDirectories the rest of the queue is abandoned.
        /// </summary>
        public async Task WalkDirectoriesAsync()
        {
            visitedDirectories.Add(geometry.RootDirectoryCluster);
            directoryQueue.Enqueue(new DirectoryQueueItem(geometry.RootDirectoryCluster, string.Empty, 0, false));
            while (directoryQueue.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (++directoryVisits > options.MaxDirectories) { canContinue = false; break; }
                DirectoryQueueItem work = directoryQueue.Dequeue();
                await ScanDirectoryAsync(work).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads each directory cluster into a pooled buffer and parses it. longEntries lives
        /// across clusters so that a long name split over a cluster boundary still attaches to its
        /// short entry.
        /// </summary>
        private async Task ScanDirectoryAsync(DirectoryQueueItem entry)
        {
            List<long>? clusters = await ResolveEntryClustersAsync(entry).ConfigureAwait(false);
            // A null chain means a loop or a broken link, so the directory is skipped and the scan
            // is marked incomplete.
            if (clusters is null) { canContinue = false; return; }

            List<byte[]> longEntries = new();
            foreach (long cluster in clusters)
            {
                if (entryVisits >= options.MaxEntries) { canContinue = false; return; }
                int length = geometry.BytesPerCluster;
                // Rent may hand back a larger array, so only the first BytesPerCluster bytes are
                // read and parsed. The buffer is cleared when it is returned.
                byte[] rented = ArrayPool<byte>.Shared.Rent(length);
                try
                {
                    if (!await FatVolumeProbe.ReadFullyAsync(
                            source,
                            geometry.ClusterToOffset(cluster),
                            rented.AsMemory(0, length),
                            cancellationToken).ConfigureAwait(false))
                        { canContinue = false; return; }
                    // True means an end-of-directory marker or a limit was reached, so the
                    // directory's remaining clusters are not read.
                    if (await ScanDirectoryClusterAsync(rented.AsMemory(0, length), entry, longEntries).ConfigureAwait(false)) return;
                }
                finally { ArrayPool<byte>.Shared.Return(rented, true); }
            }
        }

        /// <summary>
        /// Live directories follow their FAT chain. For a deleted directory, when the first
        /// cluster's entry is free (0), bad, end-of-chain or unreadable, only that first cluster is
        /// scanned. Otherwise the chain is tried, with the single first cluster as the fallback.
        /// </summary>
        private async ValueTask<List<long>?> ResolveEntryClustersAsync(DirectoryQueueItem entry)
        {
            if (!entry.IsDeleted) return await fat.ReadClusterChainAsync(entry.StartCluster, MaxDirectoryChainClusters).ConfigureAwait(false);
            uint next = await fat.ReadFatEntryAsync(entry.StartCluster).ConfigureAwait(false);
            if (next == 0 || next >= BadClusterMarker) return new List<long> { entry.StartCluster };
            List<long>? chain = await fat.ReadClusterChainAsync(entry.StartCluster, MaxDirectoryChainClusters).ConfigureAwait(false);
            return chain ?? new List<long> { entry.StartCluster };
        }

        /// <summary>
        /// Walks the cluster in 32-byte entries. It returns true to stop the whole directory and
        /// false to move on to the next cluster.
        /// </summary>
        private async Task<bool> ScanDirectoryClusterAsync(ReadOnlyMemory<byte> cluster, DirectoryQueueItem entry, List<byte[]> runEntries)
        {
            for (int offset = 0; offset + 32 <= cluster.Length; offset += 32)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (++entryVisits > options.MaxEntries) { canContinue = false; return true; }
                ReadOnlyMemory<byte> raw = cluster.Slice(offset, 32);
                byte marker = raw.Span[0];
                byte attributes = raw.Span[11];
                // A zero first byte ends the directory listing, so no later entry in this or any
                // following cluster is parsed.
                if (marker == 0x00) { runEntries.Clear(); return true; }
                // Attribute 0x0F marks a long-name fragment. Fragments are gathered in on-disk
                // order until the short entry that owns them appears.
                if (attributes == 0x0F)
                {
                    runEntries.Add(raw.ToArray());
                    continue;
                }

                // The gathered run belongs only to this short entry, so it is cleared whether or
                // not it validated.
                string? longName = ValidateLongName(runEntries, raw.Span);
                runEntries.Clear();
                // Entries with the volume-label bit set are skipped.
                if ((attributes & 0x08) != 0) continue;
                bool deleted = marker == 0xE5;
                // Both live and deleted subdirectories are queued, so deleted files inside live
                // folders and inside deleted folders are both reached.
                if ((attributes & 0x10) != 0)
                {
                    QueueDirectory(raw.Span, longName, entry, deleted);
                    continue;
                }
                if (!deleted) continue;

                // The entry is copied out because the pooled cluster buffer cannot be held across
                // the await.
                await AddDeletedFileIfRecoverableAsync(raw.ToArray(), longName, entry.Name).ConfigureAwait(false);
                // Stops the directory once MaxFiles results exist.
                if (matches.Count >= options.MaxFiles) { canContinue = false; return true; }
            }
            return false;
        }

        private void QueueDirectory(ReadOnlySpan<byte> entry, string? longName, DirectoryQueueItem parent, bool deleted)
        {
            long first = ReadFirstCluster(entry);
            // Entries whose first cluster is not a valid data cluster are skipped.
            if (!geometry.IsValidCluster(first)) return;
            string name = longName ?? ShortName(entry);
            if (name is "." or "..") return;
            if (parent.Depth + 1 > MaxDirectoryDepth) { canContinue = false; return; }
            // An already-visited start cluster is skipped silently, and canContinue is left
            // unchanged.
            if (!visitedDirectories.Add(first)) return;
            // Counts directories already visited plus those still queued. On refusal the cluster
            // is removed from visitedDirectories again, so the set keeps only directories that
            // were actually queued.
            if (directoryVisits + directoryQueue.Count >= options.MaxDirectories)
            {
                canContinue = false;
                visitedDirectories.Remove(first);
                return;
            }
            directoryQueue.Enqueue(new DirectoryQueueItem(first, CombinePath(parent.Name, name), parent.Depth + 1, deleted));
        }

        /// <summary>
        /// Turns ("", "DCIM") into "/DCIM", and ("/DCIM", "a.jpg") into "/DCIM/a.jpg".
        /// </summary>
        private static string CombinePath(string parent, string name)
        {
            if (!string.IsNullOrEmpty(parent)) return parent + "/" + name;
            return "/" + name;
        }

        private async Task AddDeletedFileIfRecoverableAsync(byte[] entryBytes, string? longName, string parentPath)
        {
            // The file size is the little-endian dword at offset 28. Because it is unsigned, the
            // <= 0 test only rejects zero.
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(entryBytes.AsSpan(28, 4));
            long firstCluster = ReadFirstCluster(entryBytes);
            if (size <= 0 || size > options.MaximumFileBytes || !geometry.IsValidCluster(firstCluster)) return;
            List<FatPhysicalSegment>? segments = await BuildContiguousSegmentListAsync(firstCluster, size).ConfigureAwait(false);
            if (segments is null) return;
            string name = longName ?? ShortName(entryBytes);
            IReadOnlyList<FatPhysicalSegment> located;
            long length;
            string extension;
            string sha256;
            // IncludeAllFileTypes chooses the name-aware general inspector over the media-only
            // one. In both cases the segments are cut to the length the inspector reports, which
            // can be shorter than the directory size.
            if (options.IncludeAllFileTypes)
            {
                NamedFileMatch? named = await CarvingHelpers.InspectFileAsync(source, segments, MaxContiguousFileBytes, name, cancellationToken).ConfigureAwait(false);
                if (named is null) return;
                located = CarvingHelpers.TruncateSegments(segments, named.Value.Length);
                length = named.Value.Length;
                extension = named.Value.Extension;
                sha256 = named.Value.Sha256;
            }
            else
            {
                ContiguousFileMatch? hit = await CarvingHelpers.InspectMediaAsync(source, segments, MaxContiguousFileBytes, cancellationToken).ConfigureAwait(false);
                if (hit is null) return;
                located = CarvingHelpers.TruncateSegments(segments, hit.Value.Length);
                length = hit.Value.Length;
                extension = CarvingHelpers.GetFileExtension(hit.Value.Format);
                sha256 = hit.Value.Sha256;
            }
            // Duplicate content is dropped before the MaxFiles check, so a duplicate never clears
            // canContinue.
            if (!seenHashes.Add(sha256)) return;
            if (matches.Count >= options.MaxFiles) { canContinue = false; return; }
            // The id uses the count before the add, which gives recovered:0, recovered:1, and so
            // on in discovery order.
            FatMediaItem item = new($"recovered:{matches.Count}", CombinePath(parentPath, name), extension, length, sha256, FatMediaSourceKind.DeletedFile, true);
            matches.Add(new FatMediaLocation(item, located));
            MarkConsumed(located);
        }

        /// <summary>
        /// Maps each segment's first and last byte to cluster numbers and records every valid
        /// cluster in between. For example, with 4096-byte clusters a segment at heap offset 8192
        /// of length 5000 covers clusters 4 and 5.
        /// </summary>
        private void MarkConsumed(IReadOnlyList<FatPhysicalSegment> segments)
        {
            foreach (FatPhysicalSegment segment in segments)
            {
                long first = ClusterAt(segment.SourceOffset);
                long last = ClusterAt(checked(segment.SourceOffset + segment.Length - 1));
                for (long cluster = first; cluster <= last; cluster++)
                    if (geometry.IsValidCluster(cluster)) consumed.Add(cluster);
            }
        }

        /// <summary>
        /// The heap start maps to cluster 2. Heap offset 4096 with 4096-byte clusters gives 3.
        /// </summary>
        private long ClusterAt(long offset) => ((offset - geometry.ClusterHeapOffset) / geometry.BytesPerCluster) + 2L;

        /// <summary>
        /// Reads the FAT from cluster 2 through MaxCluster. Each free entry that is not consumed
        /// extends the current run, and any other entry flushes it, so each run is a maximal
        /// stretch of consecutive free clusters.
        /// </summary>
        public async Task ScanUnallocatedAsync()
        {
            CarvingHelpers.ClusterRunBuilder runs = new(geometry, source.Length);
            uint[] entries = new uint[FatReadClusters];
            long firstCluster = 2;
            while (firstCluster <= geometry.MaxCluster)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The last batch is shorter. With MaxCluster 10000 and firstCluster 8194, the
                // count is min(4096, 1807) = 1807.
                int count = (int)Math.Min(entries.Length, geometry.MaxCluster - firstCluster + 1);
                int copied = await fat.ReadFatEntriesAsync(firstCluster, entries.AsMemory(0, count)).ConfigureAwait(false);
                // When a batch cannot be read, the walk stops but the runs gathered so far are
                // still carved.
                if (copied == 0) { canContinue = false; break; }
                for (int index = 0; index < copied; index++)
                {
                    long cluster = firstCluster + index;
                    if (entries[index] == 0 && !consumed.Contains(cluster)) runs.AppendCluster(cluster); else runs.FlushRun();
                }
                firstCluster += copied;
            }
            runs.FlushRun();
            if (runs.Runs.Count == 0) return;

            // Carving may only return as many candidates as MaximumCandidates leaves after the
            // deleted-file results. For example, 100 minus 10 found leaves 90.
            int candidateLimit = options.MaximumCandidates - matches.Count;
            if (candidateLimit <= 0) { canContinue = false; return; }

            if (options.IncludeAllFileTypes)
            {
                // A non-positive MaximumCarvedFileBytes means no size limit. Otherwise the limit
                // is raised to at least 512 bytes.
                IReadOnlyList<UniversalCarvedHit> unified = await CarvingHelpers.CarveRangesAsync(
                    source,
                    runs.Runs,
                    options.MaximumCarvedFileBytes <= 0 ? long.MaxValue : Math.Max(options.MaximumCarvedFileBytes, 512),
                    candidateLimit,
                    options.Progress,
                    cancellationToken).ConfigureAwait(false);
                // Reaching the candidate limit means more may remain, so the scan is reported as
                // incomplete.
                if (unified.Count >= candidateLimit)
                    canContinue = false;
                foreach (UniversalCarvedHit hit in unified)
                {
                    if (!seenHashes.Add(hit.Sha256)) continue;
                    // Leading dots are stripped and an empty extension becomes "dat". Both the
                    // path and the item use this value.
                    string extension = hit.Extension.TrimStart('.');
                    if (extension.Length == 0) extension = "dat";
                    // The path encodes the image offset in hex. An offset of 1048576 with
                    // extension jpg gives recovered-carved/0x100000.jpg.
                    FatMediaItem item = new($"recovered:carved:{hit.SourceOffset}", $"recovered-carved/0x{hit.SourceOffset:x}.{extension}", extension, hit.Length, hit.Sha256, FatMediaSourceKind.Carved, true);
                    matches.Add(new FatMediaLocation(item, new[] { new FatPhysicalSegment(hit.SourceOffset, hit.Length) }));
                }
                return;
            }

            // The media-only carver takes plain byte ranges, so each run becomes a span from its
            // start offset to its end offset.
            List<MediaCarver.ByteSpan> spans = runs.Runs.Select(run => new MediaCarver.ByteSpan(run.StartOffset, run.EndOffset)).ToList();
            List<MediaCarver.CarvedMedia> carved = await MediaCarver.ScanRangesAsync(
                source,
                spans,
                options.MaximumCarvedFileBytes,
                options.MaximumScannedBytes,
                candidateLimit,
                cancellationToken).ConfigureAwait(false);
            if (carved.Count >= candidateLimit)
                canContinue = false;
            foreach (MediaCarver.CarvedMedia media in carved)
            {
                if (!seenHashes.Add(media.ArtifactSha256)) continue;
                string extension = CarvingHelpers.GetFileExtension(media.Format);
                FatMediaItem item = new($"recovered:carved:{media.Offset}", $"recovered-carved/0x{media.Offset:x}.{extension}", extension, media.Length, media.ArtifactSha256, FatMediaSourceKind.Carved, true);
                matches.Add(new FatMediaLocation(item, new[] { new FatPhysicalSegment(media.Offset, media.Length) }));
            }
        }

        /// <summary>
        /// If the first cluster's FAT entry still links onward, the chain is followed for
        /// ceil(length/clusterSize) clusters and one segment per cluster is made. Otherwise the
        /// clusters are assumed to be contiguous and a single segment is returned. For a 10000-byte
        /// file with 4096-byte clusters, 3 clusters are needed and the segments are 4096, 4096 and
        /// 1808 bytes.
        /// </summary>
        private async Task<List<FatPhysicalSegment>?> BuildContiguousSegmentListAsync(long startCluster, long length)
        {
            int clusterSize = geometry.BytesPerCluster;
            long clustersNeeded = (length + clusterSize - 1) / clusterSize;
            uint next = await fat.ReadFatEntryAsync(startCluster).ConfigureAwait(false);
            List<long>? chain = null;
            // A free (0), bad, end-of-chain or unreadable first entry skips chain following. A
            // one-cluster file whose entry is end-of-chain therefore takes the contiguous path,
            // which gives the same single range.
            if (next != 0 && next < BadClusterMarker)
            {
                chain = await fat.ReadClusterChainAsync(startCluster, (int)Math.Min(clustersNeeded, int.MaxValue)).ConfigureAwait(false);
                // A chain too short to hold the file is discarded in favour of the contiguous
                // assumption.
                if (chain is not null && chain.Count < clustersNeeded) chain = null;
            }
            if (chain is null)
            {
                long offset = geometry.ClusterToOffset(startCluster);
                // The contiguous range must lie inside both the data area and the image, or the
                // file is not recoverable.
                if (offset < 0 || offset + length > geometry.DataEnd || offset + length > source.Length) return null;
                return new List<FatPhysicalSegment> { new(offset, length) };
            }
            List<FatPhysicalSegment> segments = new(chain.Count);
            long remaining = length;
            foreach (long cluster in chain)
            {
                // Only the last segment is shorter than a cluster. The list is kept only when the
                // full length is covered.
                if (remaining <= 0) break;
                long take = Math.Min(clusterSize, remaining);
                segments.Add(new FatPhysicalSegment(geometry.ClusterToOffset(cluster), take));
                remaining -= take;
            }
            return remaining == 0 ? segments : null;
        }
    }
}
