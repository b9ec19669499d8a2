/*
 * Finds embedded picture and media containers in raw image bytes and turns each confirmed one into
 * a hashed result. Candidates are found by signature detection and confirmed by an exact-length
 * container inspection. ScanRangesAsync walks caller-supplied byte ranges and returns CarvedMedia
 * records. ScanFreeClustersAsync walks the free NTFS extents, skipping regions the recovery state
 * reports as covered, and writes accepted candidates and rejection reasons into the shared
 * DiskRecoveryState. Both methods read fixed-size chunks that reach a few bytes back into the
 * previous chunk, remember every inspected offset so it is tried only once, and jump past each
 * accepted container.
 */
namespace Carving;

using System.Buffers;
using App.NtfsStreams;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;
using WeChatDecrypt.Recovery.Core.Media;
using WeChatDecrypt.Recovery.Core.Models;
using WeChatDecrypt.Recovery.Core.Recovery;

internal static class MediaCarver
{
    /// <summary>
    /// Width of the backward overlap added to each chunk read, and the spare buffer room that
    /// overlap needs; a signature that started near the end of the previous chunk is seen again
    /// with bytes after it.
    /// </summary>
    private const int MaximumMediaMagicLength = 11;
    /// <summary>
    /// Fresh bytes read per chunk in ScanRangesAsync: 4,194,304 bytes, plus up to 11 overlap bytes.
    /// </summary>
    private const int RangeScanChunkBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Range ends are exclusive and are clamped to 0 and the image length, so a range past the
    /// image is cut short rather than read out of bounds. Scanning stops at maxResults hits or once
    /// byteBudget fresh bytes have been read. Candidates longer than maxCandidateBytes are not
    /// accepted.
    /// </summary>
    internal static async ValueTask<List<CarvedMedia>> ScanRangesAsync(
        IRandomAccessImageSource image,
        IReadOnlyList<ByteSpan> ranges,
        long maxCandidateBytes,
        long byteBudget,
        int maxResults,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(ranges);
        var hits = new List<CarvedMedia>();
        // A zero or negative limit returns an empty list without reading anything.
        if (maxCandidateBytes <= 0 || byteBudget <= 0 || maxResults <= 0)
        {
            return hits;
        }

        // Rented once and reused for every chunk; chunk plus overlap never exceeds the requested
        // size, so the checked int casts below always fit.
        var buffer = ArrayPool<byte>.Shared.Rent(RangeScanChunkBytes + MaximumMediaMagicLength);
        // The overlap makes the same absolute offset appear in two consecutive chunks; this set
        // keeps it from being inspected twice.
        var seenOffsets = new HashSet<long>();
        // Counts only fresh bytes, not the re-read overlap, so the budget measures distinct image
        // bytes read.
        var scannedBytes = 0L;
        try
        {
            foreach (var range in ranges)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var start = Math.Max(range.Start, 0);
                var rangeEnd = Math.Min(range.End, image.Length);
                var position = start;
                var carvedThrough = start;
                while (position < rangeEnd)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (hits.Count >= maxResults)
                    {
                        return hits;
                    }

                    // The budget is checked before each chunk, so a budget ending mid-range trims
                    // the final chunk to the bytes left.
                    var remainingBudget = byteBudget - scannedBytes;
                    if (remainingBudget <= 0)
                    {
                        return hits;
                    }

                    var requested = Math.Min(RangeScanChunkBytes, rangeEnd - position);
                    requested = Math.Min(requested, remainingBudget);
                    // Example: with position at 4,194,304 and start at 0, widenedStart is
                    // 4,194,293, so 11 earlier bytes are re-read. The overlap never reaches before
                    // the range start, so the first chunk has none.
                    var widenedStart = Math.Max(carvedThrough, position - MaximumMediaMagicLength);
                    var widenedLength = checked((int)(position - widenedStart));
                    var length = checked(widenedLength + (int)requested);
                    await NtfsDeletedMediaScanner.ReadExactlyAsync(
                        image,
                        widenedStart,
                        buffer.AsMemory(0, length),
                        cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Called after every read and inspection so bytes taken from the image are
                    // checked against its identity before being used.
                    image.VerifyUnchanged();
                    // Only after the read succeeds; a failed read leaves the counter unchanged.
                    scannedBytes = checked(scannedBytes + requested);
                    var index = 0;
                    while (index < length)
                    {
                        // Polls cancellation at indexes 0, 65,536, 131,072 and so on, keeping the
                        // per-byte loop cheap.
                        if ((index & 0xFFFF) == 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                        }

                        var absolute = checked(widenedStart + index);
                        // Overlap bytes sit before the range start only when widened, so this
                        // guard stops at the range end, not at the buffer end.
                        if (absolute >= rangeEnd)
                        {
                            break;
                        }

                        DetectAt(buffer, index, length, out var format, out var streamKind);
                        // A detected stream header (streamKind other than Ok) is skipped here, as
                        // is any byte with no recognised format.
                        if (format == MediaContainerFormat.Unknown || streamKind != Ext4Outcome.Ok)
                        {
                            index++;
                            continue;
                        }

                        // These formats are passed over in this scan and never inspected.
                        if (format is MediaContainerFormat.Tiff
                            or MediaContainerFormat.Wxgf
                            or MediaContainerFormat.Heic
                            or MediaContainerFormat.Heif
                            or MediaContainerFormat.Mp4)
                        {
                            index++;
                            continue;
                        }

                        if (!seenOffsets.Add(absolute))
                        {
                            index++;
                            continue;
                        }

                        // Inspection reads from the image itself, not from the buffer, so a
                        // candidate can extend past the current chunk up to the range end.
                        var availableBytes = rangeEnd - absolute;
                        var inspection = await MediaContainerInspector.InspectAsync(
                            image,
                            absolute,
                            Math.Min(availableBytes, maxCandidateBytes),
                            cancellationToken).ConfigureAwait(false);
                        cancellationToken.ThrowIfCancellationRequested();
                        image.VerifyUnchanged();
                        // A valid result is accepted only with a positive exact length that fits
                        // before the range end; anything else moves on by one byte.
                        if (inspection.Status != MediaInspectionStatus.Valid ||
                            inspection.ExactLength is not > 0 ||
                            inspection.ExactLength.Value > availableBytes)
                        {
                            index++;
                            continue;
                        }

                        var carvedLength = inspection.ExactLength.Value;
                        var artifact = await NtfsDeletedMediaScanner.ComputeSha256Async(
                            image,
                            absolute,
                            carvedLength,
                            cancellationToken).ConfigureAwait(false);
                        hits.Add(new CarvedMedia(absolute, carvedLength, inspection.Format, artifact));
                        if (hits.Count >= maxResults)
                        {
                            return hits;
                        }

                        // Jumps the cursor to the byte after the carved container. If that lies
                        // beyond this chunk, the chunk loop ends and scanning resumes after the
                        // carved container.
                        carvedThrough = Math.Max(carvedThrough, checked(absolute + carvedLength));
                        var nextScanOffset = checked(absolute + carvedLength) - widenedStart;
                        index = nextScanOffset >= length
                            ? length
                            : checked((int)nextScanOffset);
                    }

                    // Advances by fresh bytes, or past an accepted container that runs beyond
                    // them; the next read re-widens backwards from here.
                    position = Math.Max(checked(position + requested), carvedThrough);
                }
            }
        }
        finally
        {
            // The pooled array is cleared on return, so image bytes are not left in the shared
            // pool.
            ArrayPool<byte>.Shared.Return(buffer, true);
        }

        return hits;
    }

    /// <summary>
    /// Free extents are turned into absolute image offsets and scanned chunk by chunk, within the
    /// byte, inspection and result limits carried by state. Every inspected signature ends as
    /// either a candidate added to state or a recorded rejection reason. The scan ends early
    /// whenever state.ScanStopped becomes true.
    /// </summary>
    internal static async ValueTask ScanFreeClustersAsync(
        IRandomAccessImageSource image,
        NtfsVolumeDescriptor volume,
        NtfsAllocationMap allocationMap,
        DiskRecoveryState state,
        CancellationToken cancellationToken)
    {
        // Sized from the configured chunk length plus overlap room; checked so an oversized option
        // throws instead of wrapping.
        var scanBuffer = ArrayPool<byte>.Shared.Rent(
            checked(state.Options.ScanChunkBytes + MaximumMediaMagicLength));
        // Shared across all extents so an offset is inspected at most once per scan.
        var seenOffsets = new HashSet<long>();
        try
        {
            await foreach (var freeExtent in allocationMap.EnumerateFreeExtentsAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                image.VerifyUnchanged();
                // Example: PartitionOffset 1,048,576, StartLcn 100 and 4,096-byte clusters give
                // extentStart 1,048,576 + 409,600 = 1,458,176.
                var extentStart = checked(
                    volume.PartitionOffset + freeExtent.StartLcn * volume.Boot.BytesPerCluster);
                var extentByteCount = checked(
                    freeExtent.ClusterCount * volume.Boot.BytesPerCluster);
                var extentEnd = checked(extentStart + extentByteCount);
                var position = extentStart;
                // Lower bound for the backward overlap; it stays at the extent start, the end of a
                // carved candidate or the end of a skipped covered region. Re-reads never cross
                // into another extent or back into bytes already claimed.
                var carvedThrough = extentStart;
                while (position < extentEnd && !state.ScanStopped)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    image.VerifyUnchanged();
                    // If state reports covered bytes starting here, the scan jumps to where they
                    // end and resets the overlap floor to match.
                    var resume = state.SkipCoveredBytes(position);
                    if (resume > position)
                    {
                        position = resume;
                        carvedThrough = resume;
                        continue;
                    }

                    // Scanning stops short of the next covered region so those bytes are never
                    // read as free space.
                    var segmentEnd = state.ClampToNextCoveredStart(position, extentEnd);
                    if (segmentEnd <= position)
                    {
                        position = segmentEnd;
                        continue;
                    }

                    // The byte budget is global across extents; once spent, the position is
                    // reported to state and this extent's loop ends.
                    var remainingScanBudget = state.Options.MaximumScannedBytes - state.ScannedBytes;
                    if (remainingScanBudget <= 0)
                    {
                        state.MarkByteBudgetExceeded(position);
                        break;
                    }

                    // A chunk is the smallest of the configured chunk size, the rest of the
                    // segment and the remaining budget.
                    var chunkLength = Math.Min(
                        Math.Min(state.Options.ScanChunkBytes, segmentEnd - position),
                        remainingScanBudget);
                    var readOffset = Math.Max(carvedThrough, position - MaximumMediaMagicLength);
                    var widenedLength = checked((int)(position - readOffset));
                    var physicalBytes = checked(widenedLength + (int)chunkLength);
                    await NtfsDeletedMediaScanner.ReadExactlyAsync(
                        image,
                        readOffset,
                        scanBuffer.AsMemory(0, physicalBytes),
                        cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    image.VerifyUnchanged();
                    // Only fresh chunk bytes are charged, as in ScanRangesAsync.
                    state.ScannedBytes = checked(state.ScannedBytes + chunkLength);

                    var index = 0;
                    while (index < physicalBytes && !state.ScanStopped)
                    {
                        if ((index & 0xFFFF) == 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                        }

                        var absolute = checked(readOffset + index);
                        if (absolute >= extentEnd)
                        {
                            break;
                        }

                        DetectAt(scanBuffer, index, physicalBytes, out var format, out var streamKind);
                        // Only bytes where nothing was detected are skipped; a detected stream
                        // header with an unknown format still goes on to be recorded.
                        if (format == MediaContainerFormat.Unknown &&
                            streamKind == Ext4Outcome.Ok)
                        {
                            index++;
                            continue;
                        }

                        if (!seenOffsets.Add(absolute))
                        {
                            index++;
                            continue;
                        }

                        // Every detected offset spends one inspection attempt; when state refuses,
                        // the rest of this chunk is abandoned.
                        if (!state.TryConsumeInspectionAttempt(absolute))
                        {
                            break;
                        }

                        // Stream headers, TIFF and WXGF get no length inspection here; they are
                        // logged as LengthAnchorMissing, with the detected kind or format name as
                        // detail.
                        if (streamKind != Ext4Outcome.Ok ||
                            format is MediaContainerFormat.Tiff or MediaContainerFormat.Wxgf)
                        {
                            state.RecordCarveRejection(
                                DiskRecoveryRejectionReason.LengthAnchorMissing,
                                absolute,
                                streamKind != Ext4Outcome.Ok
                                    ? streamKind.ToString()
                                    : format.ToString());
                            index++;
                            continue;
                        }

                        var candidateStart = absolute;
                        // The candidate may run only to the extent end or the next covered region,
                        // whichever comes first.
                        var availableBytes = state.ClampToNextCoveredStart(candidateStart, extentEnd) - candidateStart;
                        var maximumLength = Math.Min(
                            availableBytes,
                            state.Options.MaximumCandidateBytes);
                        var inspection = await MediaContainerInspector.InspectAsync(
                            image,
                            candidateStart,
                            maximumLength,
                            cancellationToken).ConfigureAwait(false);
                        cancellationToken.ThrowIfCancellationRequested();
                        image.VerifyUnchanged();
                        // Failures are classified by RejectionReasonFrom, which is told whether
                        // this extent ends exactly at the volume end.
                        if (inspection.Status != MediaInspectionStatus.Valid ||
                            inspection.ExactLength is not > 0)
                        {
                            state.RecordCarveRejection(
                                RejectionReasonFrom(
                                    inspection,
                                    availableBytes,
                                    maximumLength,
                                    extentEnd == checked(volume.PartitionOffset + volume.Boot.VolumeLength)),
                                candidateStart,
                                inspection.IssueCode.ToString());
                            index++;
                            continue;
                        }

                        var length = inspection.ExactLength.Value;
                        // An exact length past the free bytes, or one that state reports as
                        // overlapping covered data, means the container would run into non-free
                        // clusters.
                        if (length > availableBytes || state.CoversRange(candidateStart, length))
                        {
                            state.RecordCarveRejection(
                                DiskRecoveryRejectionReason.ClusterNotFree,
                                candidateStart,
                                null);
                            index++;
                            continue;
                        }

                        var artifact = await NtfsDeletedMediaScanner.ComputeSha256Async(
                            image,
                            candidateStart,
                            length,
                            cancellationToken).ConfigureAwait(false);
                        // Example with 4,096-byte clusters: relativeStart 409,700 (100 bytes into
                        // cluster 100) and length 8,000 give StartLcn 100 and ClusterCount (100 +
                        // 8,000 + 4,095) / 4,096 = 2.
                        var relativeStart = candidateStart - volume.PartitionOffset;
                        var startCluster = relativeStart / volume.Boot.BytesPerCluster;
                        var clusterCount = checked(
                            (relativeStart % volume.Boot.BytesPerCluster) + length +
                            volume.Boot.BytesPerCluster - 1L) / volume.Boot.BytesPerCluster;
                        var candidate = new DiskRecoveryCandidate
                        {
                            OccurrenceKey = string.Empty,
                            SourceImageSha256 = image.Identity.Sha256,
                            PartitionOffset = volume.PartitionOffset,
                            VolumeIdentity = state.VolumeIdentity,
                            SourceByteOffset = candidateStart,
                            CandidateLength = length,
                            MftRecordNumber = null,
                            MftSequenceNumber = null,
                            MftLogicalOffset = null,
                            AttributeInstance = null,
                            ResidentValueOffsetInRecord = null,
                            OriginalFileName = null,
                            OriginalLength = length,
                            Runs = [new PhysicalRun(candidateStart, length)
                            {
                                StartLcn = startCluster,
                                ClusterCount = clusterCount
                            }],
                            Method = DiskRecoveryMethod.NtfsFreeClusterCarve,
                            Format = inspection.Format.ToString().ToLowerInvariant(),
                            Allocation = DiskAllocationEvidence.SingleFreeExtent,
                            ContainerIntegrity = DiskContainerIntegrity.Complete,
                            OwnershipConfidence = DiskOwnershipConfidence.Unlinked,
                            SourceTransform = DiskRecoverySourceTransform.None,
                            Decode = DecodeStatus.NotApplicable,
                            Confidence = ConfidenceLevel.High,
                            ArtifactSha256 = artifact
                        };
                        // The fingerprint is computed from the candidate as built and stored on
                        // a copy, which then replaces it.
                        candidate = candidate with { OccurrenceKey = CandidateFingerprint.ComputeFingerprint(candidate) };
                        // A refused add ends this chunk's loop without advancing carvedThrough.
                        if (!state.TryAddCarvedCandidate(candidate))
                        {
                            break;
                        }

                        var candidateEnd = checked(candidateStart + length);
                        // Raising the floor keeps later overlapped reads from re-entering the
                        // accepted container.
                        carvedThrough = Math.Max(carvedThrough, candidateEnd);
                        var nextCarveOffset = candidateEnd - readOffset;
                        index = nextCarveOffset >= physicalBytes
                            ? physicalBytes
                            : checked((int)nextCarveOffset);
                    }

                    position = checked(position + chunkLength);
                    // When a segment ends at a covered region inside the extent, the scan moves
                    // straight past it and resets the overlap floor so the next read starts fresh.
                    if (position == segmentEnd && segmentEnd < extentEnd)
                    {
                        var durableContinuation = state.SkipCoveredBytes(segmentEnd);
                        if (durableContinuation > segmentEnd)
                        {
                            position = durableContinuation;
                            carvedThrough = durableContinuation;
                        }
                    }
                }

                // A stop raised anywhere in the inner loops also ends the walk over the remaining
                // free extents.
                if (state.ScanStopped)
                {
                    break;
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(scanBuffer, true);
        }
    }

    /// <summary>
    /// Cheap pre-filter: any byte not in the lead-byte list returns Unknown with stream kind Ok,
    /// and only listed bytes reach the two detectors. The window runs from index to the end of the
    /// valid data. Near the chunk end it is short, which the next chunk's overlap makes up for.
    /// </summary>
    private static void DetectAt(
        byte[] buffer,
        int index,
        int length,
        out MediaContainerFormat format,
        out Ext4Outcome streamKind)
    {
        var lead = buffer[index];
        if (lead is not (0x07 or 0x42 or 0x47 or 0x49 or 0x4D or 0x52 or 0x77 or 0x89 or 0xFF))
        {
            format = MediaContainerFormat.Unknown;
            streamKind = Ext4Outcome.Ok;
            return;
        }

        ReadOnlySpan<byte> window = buffer.AsSpan(index, length - index);
        format = MediaContainerInspector.DetectFormat(window);
        streamKind = StreamHeaderReader.DetectStreamKind(window);
    }

    /// <summary>
    /// Maps a failed inspection to a stored rejection reason. It separates running out of the
    /// per-candidate cap from running out of free bytes.
    /// </summary>
    private static DiskRecoveryRejectionReason RejectionReasonFrom(
        MediaInspectionResult inspection,
        long availablePhysicalBytes,
        long exactLengthBudget,
        bool extentEndsAtVolume)
    {
        if (inspection.Status == MediaInspectionStatus.Pending)
        {
            return DiskRecoveryRejectionReason.LengthAnchorMissing;
        }

        // Example: with 2 MiB free and a 1 MiB cap, the cap ran out first, giving
        // CandidateByteBudgetExceeded. With 1 MiB free and a 2 MiB cap, the free space ran out
        // first.
        if (inspection.IssueCode == MediaInspectionIssueCode.InspectionBudgetExceeded)
        {
            if (exactLengthBudget < availablePhysicalBytes)
            {
                return DiskRecoveryRejectionReason.CandidateByteBudgetExceeded;
            }

            // Running out of free space at the very end of the volume counts as truncation.
            // Anywhere else the container would continue into clusters that are not free.
            return extentEndsAtVolume
                ? DiskRecoveryRejectionReason.ContainerTruncated
                : DiskRecoveryRejectionReason.ClusterNotFree;
        }

        // Every other issue code counts as a failed validation, except an explicitly truncated
        // container.
        return inspection.IssueCode == MediaInspectionIssueCode.TruncatedContainer
            ? DiskRecoveryRejectionReason.ContainerTruncated
            : DiskRecoveryRejectionReason.ContainerValidationFailed;
    }

    /// <summary>
    /// Start is inclusive and End exclusive, as ScanRangesAsync iterates while position &lt; End.
    /// </summary>
    internal sealed record ByteSpan(long Start, long End);

    /// <summary>
    /// Offset is absolute in the image; Length is the inspected exact container length that was
    /// hashed.
    /// </summary>
    internal sealed record CarvedMedia(long Offset, long Length, MediaContainerFormat Format, string ArtifactSha256);
}
