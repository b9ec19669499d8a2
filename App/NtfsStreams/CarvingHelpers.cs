/*
 * Turns chains of disk clusters into byte ranges and checks whether the scattered segments of a
 * deleted file form one complete known file. A file held in one segment is inspected straight from
 * the image. A file held in several segments is first read into a single in-memory buffer, capped
 * by maxLength, and that buffer is wiped afterwards. When the inspector reports an exact length,
 * the segments are cut to that length and only those bytes are hashed with SHA-256. Carving
 * converts cluster runs into start and length pairs for the contiguous carver.
 */
using System.Buffers;
using System.Security.Cryptography;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Fat;
using WeChatDecrypt.Recovery.Core.Media;
using WeChatDecrypt.Recovery.Core.Recovery;
using WeChatDecrypt.Recovery.Core.Recovery.Universal;

namespace App.NtfsStreams;

internal static class CarvingHelpers
{
    /// <summary>
    /// Chunk size for hashing; the pooled array may be larger than this, but only its first 65536
    /// bytes are used.
    /// </summary>
    private const int HashBufferSize = 65536;

    internal readonly record struct ByteRange(long StartOffset, long EndOffset);

    /// <summary>
    /// Merges consecutive valid clusters into byte ranges. Call AppendCluster once per cluster in
    /// chain order, then call FlushRun once at the end, because the last open run is only emitted
    /// by that call. For example, clusters 5, 6, 7 and 10 give two runs: 5..7 and 10..10.
    /// </summary>
    internal sealed class ClusterRunBuilder
    {
        private readonly FatGeometry _geometry;
        private readonly long _limit;
        /// <summary>
        /// A value of -1 in both run fields means no run is open.
        /// </summary>
        private long _runStart = -1;
        private long _runEnd = -1;
        private readonly List<ByteRange> _runs = new();

        internal ClusterRunBuilder(FatGeometry geometry, long limit)
        {
            _geometry = geometry;
            _limit = limit;
        }

        internal List<ByteRange> Runs => _runs;

        internal void AppendCluster(long cluster)
        {
            // An invalid cluster is skipped without closing the open run, so the sequence 5,
            // invalid, 6 still merges into the single run 5..6.
            if (!_geometry.IsValidCluster(cluster))
            {
                return;
            }
            if (_runStart >= 0 && cluster == _runEnd + 1)
            {
                _runEnd = cluster;
                return;
            }
            FlushRun();
            _runStart = cluster;
            _runEnd = cluster;
        }

        internal void FlushRun()
        {
            if (_runStart < 0)
            {
                return;
            }
            // The end is the offset of the last cluster plus one whole cluster, so that cluster is
            // fully included. It is then clipped to the smaller of _limit and DataEnd, and a run
            // that clipping leaves empty is dropped.
            long start = Math.Max(_geometry.ClusterToOffset(_runStart), 0L);
            long end = checked(_geometry.ClusterToOffset(_runEnd) + _geometry.BytesPerCluster);
            end = Math.Min(end, Math.Min(_limit, _geometry.DataEnd));
            if (end > start)
            {
                Runs.Add(new ByteRange(start, end));
            }
            // Resetting the fields means a second FlushRun, or one made with no open run, adds
            // nothing.
            _runStart = -1;
            _runEnd = -1;
        }
    }

    /// <summary>
    /// Any format not listed here falls back to the default extension.
    /// </summary>
    internal static string GetFileExtension(MediaContainerFormat format) => format switch
    {
        MediaContainerFormat.Jpeg => Resources.Messages.JpegExtension(),
        MediaContainerFormat.Png => Resources.Messages.PngExtension(),
        MediaContainerFormat.Gif => Resources.Messages.GifExtension(),
        MediaContainerFormat.Bmp => Resources.Messages.BmpExtension(),
        MediaContainerFormat.Tiff => Resources.Messages.TiffExtension(),
        MediaContainerFormat.WebP => Resources.Messages.WebPExtension(),
        MediaContainerFormat.Wxgf => Resources.Messages.WxgfExtension(),
        MediaContainerFormat.Heic => Resources.Messages.HeicExtension(),
        MediaContainerFormat.Cr3 => Resources.Messages.Cr3Extension(),
        MediaContainerFormat.Cr2 => Resources.Messages.Cr2Extension(),
        MediaContainerFormat.Dng => Resources.Messages.DngExtension(),
        MediaContainerFormat.Nef => Resources.Messages.NefExtension(),
        MediaContainerFormat.Arw => Resources.Messages.ArwExtension(),
        _ => Resources.Messages.DefaultFileExtension()
    };

    /// <summary>
    /// Returns null when there are no segments, when any segment has a non-positive length or a
    /// negative offset, or when the inspection is not complete with a usable length. maxLength only
    /// limits the multi-segment path, because a single segment is never buffered.
    /// </summary>
    internal static async ValueTask<ContiguousFileMatch?> InspectMediaAsync(IRandomAccessImageSource source, IReadOnlyList<FatPhysicalSegment> segments, long maxLength, CancellationToken cancellationToken)
    {
        if (segments.Count == 0)
        {
            return null;
        }

        long total = 0L;
        foreach (FatPhysicalSegment segment in segments)
        {
            if (segment.Length <= 0 || segment.SourceOffset < 0)
            {
                return null;
            }
            // The checked addition throws OverflowException instead of wrapping to a small or
            // negative total.
            total = checked(total + segment.Length);
        }

        if (total <= 0)
        {
            return null;
        }

        MediaInspectionResult result;
        // Several segments have to be joined into one buffer so the inspector sees the file's
        // bytes in order.
        if (segments.Count == 1)
        {
            result = await MediaContainerInspector.InspectKnownLengthAsync(source, segments[0].SourceOffset, segments[0].Length, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            if (total > maxLength)
            {
                return null;
            }

            // A total above int.MaxValue throws here even when maxLength allows it.
            byte[] buffer = new byte[checked((int)total)];
            try
            {
                await ReadSegmentsAsync(source, segments, buffer, cancellationToken).ConfigureAwait(false);
                result = MediaContainerInspector.Inspect(buffer);
            }
            finally
            {
                // The buffer is wiped in finally, so recovered content is cleared even after a
                // failed read or a cancellation.
                CryptographicOperations.ZeroMemory(buffer);
            }
        }

        // A length greater than total means the format claims more bytes than the chain holds, so
        // the candidate is rejected.
        if (result.Status != MediaInspectionStatus.Success || result.ExactLength is not long exactLength || exactLength <= 0 || exactLength > total)
        {
            return null;
        }

        // The hash covers only the file itself and not the cluster slack. For example, with a
        // total of 12288 bytes and an exact length of 10000, only the first 10000 bytes are
        // hashed.
        IReadOnlyList<FatPhysicalSegment> exactSegments = TruncateSegments(segments, exactLength);
        string sha256 = await ComputeSha256Async(source, exactSegments, cancellationToken).ConfigureAwait(false);
        return new ContiguousFileMatch(result.Format, exactLength, sha256);
    }

    /// <summary>
    /// Follows the same flow as InspectMediaAsync, but uses the universal inspector with a file
    /// name hint and also reports the category and extension.
    /// </summary>
    internal static async ValueTask<NamedFileMatch?> InspectFileAsync(IRandomAccessImageSource source, IReadOnlyList<FatPhysicalSegment> segments, long maxLength, string fileNameHint, CancellationToken cancellationToken)
    {
        if (segments.Count == 0)
        {
            return null;
        }

        long total = 0L;
        foreach (FatPhysicalSegment segment in segments)
        {
            if (segment.Length <= 0 || segment.SourceOffset < 0)
            {
                return null;
            }
            total = checked(total + segment.Length);
        }

        if (total <= 0)
        {
            return null;
        }

        UniversalFileInspectionResult result;
        if (segments.Count == 1)
        {
            result = await UniversalFileInspector.InspectStreamAsync(source, segments[0].SourceOffset, segments[0].Length, fileNameHint, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            if (total > maxLength)
            {
                return null;
            }

            byte[] buffer = new byte[checked((int)total)];
            try
            {
                await ReadSegmentsAsync(source, segments, buffer, cancellationToken).ConfigureAwait(false);
                result = UniversalFileInspector.InspectBytes(buffer, fileNameHint);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(buffer);
            }
        }

        if (!result.Success || result.ExactLength is not long exactLength || exactLength <= 0 || exactLength > total)
        {
            return null;
        }

        IReadOnlyList<FatPhysicalSegment> exactSegments = TruncateSegments(segments, exactLength);
        string sha256 = await ComputeSha256Async(source, exactSegments, cancellationToken).ConfigureAwait(false);
        // All leading dots are removed, so ".jpg" becomes "jpg". An extension that ends up empty
        // is replaced by the default one.
        string ext = result.Extension.TrimStart('.');
        return new NamedFileMatch(
            result.Format,
            result.Category,
            ext.Length == 0 ? Resources.Messages.DefaultFileExtension() : ext,
            exactLength,
            sha256);
    }

    /// <summary>
    /// Returns an empty list without calling the carver when there are no runs or maxHits is not
    /// positive. Ranges are end-exclusive; each is turned into a start and length pair, and empty
    /// or inverted ranges are dropped.
    /// </summary>
    internal static async Task<IReadOnlyList<UniversalCarvedHit>> CarveRangesAsync(
        IRandomAccessImageSource source,
        IReadOnlyList<ByteRange> clusterRuns,
        long maxFileBytes,
        int maxHits,
        IProgress<UniversalCarveProgress> progress,
        CancellationToken cancellationToken)
    {
        if (clusterRuns.Count == 0 || maxHits <= 0)
        {
            return Array.Empty<UniversalCarvedHit>();
        }

        var ranges = new List<(long, long)>(clusterRuns.Count);
        foreach (ByteRange range in clusterRuns)
        {
            long rangeLength = range.EndOffset - range.StartOffset;
            if (rangeLength > 0)
            {
                ranges.Add((range.StartOffset, rangeLength));
            }
        }

        if (ranges.Count == 0)
        {
            return Array.Empty<UniversalCarvedHit>();
        }

        return await UniversalContiguousCarver.CarveRangesAsync(
            source,
            ranges,
            new UniversalCarveOptions
            {
                AlignmentBytes = 512,
                MaxFileBytes = maxFileBytes,
                MaxHits = maxHits
            },
            progress,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the segments in order and shortens the one where length runs out. For example, lengths
    /// 4096, 4096 and 4096 cut to 10000 become 4096, 4096 and 1808. A length above the sum returns
    /// every segment unchanged, and a length of zero or less returns an empty list.
    /// </summary>
    internal static IReadOnlyList<FatPhysicalSegment> TruncateSegments(IReadOnlyList<FatPhysicalSegment> segments, long length)
    {
        var output = new List<FatPhysicalSegment>(segments.Count);
        long remaining = length;
        foreach (FatPhysicalSegment segment in segments)
        {
            if (remaining <= 0)
            {
                break;
            }
            long count = Math.Min(segment.Length, remaining);
            output.Add(new FatPhysicalSegment(segment.SourceOffset, count));
            remaining -= count;
        }
        return output;
    }

    /// <summary>
    /// Writes the parts back to back into destination. Their lengths must add up to exactly
    /// destination.Length.
    /// </summary>
    internal static async Task ReadSegmentsAsync(IRandomAccessImageSource source, IReadOnlyList<FatPhysicalSegment> parts, Memory<byte> destination, CancellationToken cancellationToken)
    {
        int offset = 0;
        foreach (FatPhysicalSegment part in parts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await FatVolumeProbe.ReadFullyAsync(source, part.SourceOffset, destination.Slice(offset, checked((int)part.Length)), cancellationToken).ConfigureAwait(false);
            offset += checked((int)part.Length);
        }

        // Parts that are too short leave unfilled bytes, so they raise an error here rather than
        // returning a partial buffer.
        if (offset != destination.Length)
        {
            throw new InvalidOperationException(Resources.Messages.DeletedImageSizeChanged());
        }
    }

    /// <summary>
    /// Reads each part in chunks of at most HashBufferSize and feeds them to the hash in segment
    /// order. A 100000-byte part is read as 65536 bytes and then 34464 bytes. The result is the
    /// 64-character lower-case hex digest.
    /// </summary>
    internal static async ValueTask<string> ComputeSha256Async(IRandomAccessImageSource source, IReadOnlyList<FatPhysicalSegment> parts, CancellationToken cancellationToken)
    {
        using var incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(HashBufferSize);
        try
        {
            foreach (FatPhysicalSegment part in parts)
            {
                long position = 0L;
                while (position < part.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int chunk = (int)Math.Min(HashBufferSize, part.Length - position);
                    await FatVolumeProbe.ReadFullyAsync(source, checked(part.SourceOffset + position), buffer.AsMemory(0, chunk), cancellationToken).ConfigureAwait(false);
                    incrementalHash.AppendData(buffer, 0, chunk);
                    position += chunk;
                }
            }
            byte[] hash = incrementalHash.GetHashAndReset();
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        finally
        {
            // The rented array is zeroed before it is returned to the pool, so file bytes do not
            // pass to the pool's next user.
            CryptographicOperations.ZeroMemory(buffer);
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }
}

/// <summary>A media container found over a cluster chain, with its exact length and SHA-256.</summary>
internal readonly record struct ContiguousFileMatch(MediaContainerFormat Format, long Length, string Sha256);

/// <summary>A file of any known format found over a cluster chain, with its category and extension.</summary>
internal readonly record struct NamedFileMatch(UniversalFileFormat Format, DiskRecoveryFileCategory Category, string Extension, long Length, string Sha256);
