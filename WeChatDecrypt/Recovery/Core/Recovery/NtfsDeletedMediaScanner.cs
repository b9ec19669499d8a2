/*
 * Finds deleted NTFS file records whose data can still be recovered, and reports both the accepted
 * candidates and the reason each other record was turned down. ScanAsync first finds exactly one
 * volume and reads its MFT metadata. If either step fails, it returns a partial fallback report.
 * Otherwise ScanMetadataAsync filters every MFT record through a fixed series of checks. Records
 * that pass become resident or non-resident candidates, each verified as media, hashed and
 * fingerprinted. One DiskRecoveryState collects the counts, rejections and candidates, merges
 * ranges, is handed to the free-cluster carver, and then builds the report.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.NtfsStreams;
using Carving;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Recovery.Core.Recovery;

public static class NtfsDeletedMediaScanner
{
    /// <summary>
    /// NTFS attribute type codes: 0x20 is the attribute list, 0x30 the file name and 0x80 the data
    /// stream.
    /// </summary>
    private const uint AttributeListAttributeType = 0x20;
    private const uint FileNameAttributeType = 0x30;
    private const uint DataAttributeType = 0x80;
    /// <summary>
    /// MFT records 0 to 15 belong to NTFS system files, so the numbering of user records starts at
    /// 16.
    /// </summary>
    private const uint FirstUserRecordNumber = 16;
    /// <summary>
    /// Size of the pooled buffer used to hash data in chunks. Both hashing loops rent it at this
    /// size and read at most this many bytes per pass.
    /// </summary>
    private const int SourceHashBufferBytes = 64 * 1024;
    /// <summary>
    /// Decodes file names strictly: malformed UTF-16 throws instead of being replaced, so
    /// TryReadFileName can skip a damaged name.
    /// </summary>
    private static readonly UnicodeEncoding StrictUtf16 = new(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Runs the whole scan. The options are validated first, and VerifyUnchanged is repeated after
    /// every awaited stage, so later stages only run against the same image the earlier ones read.
    /// </summary>
    public static async ValueTask<DiskImageRecoveryReport> ScanAsync(
        IRandomAccessImageSource source,
        DiskImageRecoveryOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        ValidateOptions(options);
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();

        var layout = await DiskLayoutProbe
            .ProbeAsync(
                source,
                new DiskLayoutProbeOptions(options.PartitionOffset, 64L * 1024 * 1024),
                cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();

        // The probe must both succeed and yield exactly one volume. A successful probe that finds
        // two volumes still goes to the fallback, which reports it as LayoutAmbiguous.
        if (layout.Status != DiskLayoutProbeStatus.Success || layout.Volumes.Count != 1)
        {
            return Finish(source, CreateFallbackReport(source, options, layout));
        }

        var volume = layout.Volumes[0];
        var metadataOptions = new NtfsMetadataReadOptions(4096, 8);
        var metadataResult = await NtfsMetadataReader
            .ReadAsync(source, volume, metadataOptions, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();

        if (metadataResult.Status != NtfsMetadataReadStatus.Success || metadataResult.Metadata is null)
        {
            return Finish(source, CreateFallbackReport(source, volume, metadataResult));
        }

        // From here on, one DiskRecoveryState gathers skip counts, rejections and candidates for
        // both the MFT pass and the carving pass.
        var scanner = new DiskRecoveryState(source, volume, options);
        await ScanMetadataAsync(source, volume, metadataResult.Metadata, scanner, cancellationToken).ConfigureAwait(false);
        // Ranges are merged after the MFT pass and before carving. Carving is skipped entirely if
        // the state reports that the scan stopped, for example after TryAddMftCandidate refused a
        // candidate.
        scanner.MergeRanges();
        if (!scanner.ScanStopped)
        {
            await MediaCarver
                .ScanFreeClustersAsync(
                    source,
                    volume,
                    metadataResult.Metadata.AllocationMap,
                    scanner,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        // The report is built from the shared state, after a final cancellation check and a final
        // VerifyUnchanged check.
        return scanner.BuildReport();
    }

    /// <summary>
    /// Walks every MFT record and applies the checks in order. The first failing check records one
    /// rejection reason, and the loop moves on to the next record, so each record gets at most one
    /// outcome. Reordering the checks changes which reason a record is reported under.
    /// </summary>
    private static async ValueTask ScanMetadataAsync(
        IRandomAccessImageSource source,
        NtfsVolumeDescriptor volume,
        NtfsMetadataSnapshot metadata,
        DiskRecoveryState scanner,
        CancellationToken cancellationToken)
    {
        await foreach (var envelope in metadata
            .EnumerateRecordsAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // System records are counted as skipped, not rejected, so they never appear among the
            // rejection details.
            if (envelope.RecordNumber < FirstUserRecordNumber)
            {
                scanner.MftSkippedCount++;
                continue;
            }

            var originalParseResult = envelope.OriginalParseResult;
            var record = originalParseResult.Record;
            // The allocation mismatch check comes before any parse-status check. Such a record is
            // reported as ReservedRecord, with the parser's issue code attached.
            if (envelope.MetadataIssueCode == NtfsMetadataReadIssueCode.MftRecordAllocationMismatch)
            {
                scanner.RecordMftRejection(
                    DiskRecoveryRejectionReason.ReservedRecord,
                    envelope,
                    originalParseResult.IssueCode.ToString());
                continue;
            }
            // A non-zero base reference marks an extension record, which only holds overflow
            // attributes of another file. Such a record is rejected even if it parsed
            // successfully.
            if (record is not null && record.BaseFileReference != 0)
            {
                scanner.RecordMftRejection(DiskRecoveryRejectionReason.ExtensionRecord, envelope, null);
                continue;
            }
            // A pending parse is kept apart from a failed one, so it is reported as
            // MetadataUnavailable rather than InvalidMetadata.
            if (originalParseResult.Status == NtfsRecordParseStatus.Pending)
            {
                scanner.RecordMftRejection(
                    DiskRecoveryRejectionReason.MetadataUnavailable,
                    envelope,
                    originalParseResult.IssueCode.ToString());
                continue;
            }
            if (originalParseResult.Status != NtfsRecordParseStatus.Success || record is null)
            {
                scanner.RecordMftRejection(
                    originalParseResult.IssueCode == NtfsMetadataIssueCode.DuplicateDefaultData
                        ? DiskRecoveryRejectionReason.DuplicateDefaultData
                        : DiskRecoveryRejectionReason.InvalidMetadata,
                    envelope,
                    originalParseResult.IssueCode.ToString());
                continue;
            }
            // Only a record that is both unflagged and clear in the MFT bitmap counts as deleted.
            // If either source says it is in use, the record is rejected.
            if (record.IsInUse || envelope.IsMftBitmapAllocated)
            {
                scanner.RecordMftRejection(DiskRecoveryRejectionReason.InUseRecord, envelope, null);
                continue;
            }
            if (record.IsDirectory)
            {
                scanner.RecordMftRejection(DiskRecoveryRejectionReason.DirectoryRecord, envelope, null);
                continue;
            }

            // Any flag bit other than the lowest rejects the record. For example, Flags 0x02 gives
            // 0x02 & ~1 = 2, so it is rejected, while Flags 0x00 or 0x01 passes this check.
            const int deletedFileFlagsMask = 1;
            if ((record.Flags & ~deletedFileFlagsMask) != 0)
            {
                scanner.RecordMftRejection(DiskRecoveryRejectionReason.UnsupportedRecordFlags, envelope, null);
                continue;
            }
            // An attribute list means the file's attributes continue in other records, which this
            // pass does not follow.
            if (record.Attributes.Any(static attribute => attribute.Type == AttributeListAttributeType))
            {
                scanner.RecordMftRejection(DiskRecoveryRejectionReason.MetadataExtensionPending, envelope, null);
                continue;
            }

            var dataAttributes = record.Attributes
                .Where(static attribute => attribute.Type == DataAttributeType)
                .ToArray();
            // A record with no data attribute at all is counted as skipped, not rejected.
            if (dataAttributes.Length == 0)
            {
                scanner.MftSkippedCount++;
                continue;
            }
            // Alternate (named) streams reject the whole record. Only a single unnamed default
            // stream is accepted, so two unnamed streams are reported as DuplicateDefaultData.
            if (dataAttributes.Any(static attribute => !string.IsNullOrEmpty(attribute.Name)))
            {
                scanner.RecordMftRejection(DiskRecoveryRejectionReason.NamedData, envelope, null);
                continue;
            }
            if (dataAttributes.Length != 1)
            {
                scanner.RecordMftRejection(DiskRecoveryRejectionReason.DuplicateDefaultData, envelope, null);
                continue;
            }

            var attribute = dataAttributes[0];
            // Resident data is only accepted with its resident flags at zero.
            if (!attribute.IsNonResident && attribute.ResidentFlags != 0)
            {
                scanner.RecordMftRejection(DiskRecoveryRejectionReason.ResidentIndexedData, envelope, null);
                continue;
            }
            if (attribute.IsCompressed)
            {
                scanner.RecordMftRejection(DiskRecoveryRejectionReason.CompressedData, envelope, null);
                continue;
            }
            if (attribute.IsEncrypted)
            {
                scanner.RecordMftRejection(DiskRecoveryRejectionReason.EncryptedData, envelope, null);
                continue;
            }
            // Sparseness is checked both on the attribute and on every run, so a sparse run under
            // a non-sparse attribute is still rejected.
            if (attribute.IsSparse || attribute.Runs.Any(static run => run.IsSparse))
            {
                scanner.RecordMftRejection(DiskRecoveryRejectionReason.SparseData, envelope, null);
                continue;
            }

            // The name is read before the candidate is built, because it decides whether container
            // sniffing is allowed and is stored as OriginalFileName.
            var fileName = TryReadFileName(record.Attributes);
            var candidate = attribute.IsNonResident
                ? await TryCreateNonResidentCandidateAsync(
                    source,
                    volume,
                    metadata.AllocationMap,
                    scanner,
                    envelope,
                    record,
                    attribute,
                    fileName,
                    cancellationToken).ConfigureAwait(false)
                : TryCreateResidentCandidate(scanner, envelope, record, attribute, fileName);
            // A null candidate means the rejection was already recorded inside the helper. When
            // the state refuses to add a candidate, the enumeration ends and the remaining records
            // are not examined.
            if (candidate is not null && !scanner.TryAddMftCandidate(candidate, envelope))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Builds a candidate from data stored inside the deleted MFT record itself. The bytes are
    /// already in memory, so verification and hashing work on that array directly.
    /// </summary>
    private static DiskRecoveryCandidate? TryCreateResidentCandidate(
        DiskRecoveryState scanner,
        NtfsMftRecordEnvelope envelope,
        NtfsFileRecord record,
        NtfsAttributeMetadata attribute,
        string? fileName)
    {
        // A null resident value is treated as empty and rejected as EmptyData.
        var bytes = attribute.ResidentValue ?? Array.Empty<byte>();
        if (bytes.Length == 0)
        {
            scanner.RecordMftRejection(DiskRecoveryRejectionReason.EmptyData, envelope, null);
            return null;
        }
        if (bytes.Length > scanner.Options.MaximumCandidateBytes)
        {
            scanner.RecordMftRejection(DiskRecoveryRejectionReason.CandidateByteBudgetExceeded, envelope, null);
            return null;
        }

        if (!TryRecoverMedia(
                bytes,
                bytes.Length,
                CanSniffContainer(fileName),
                out var format,
                out var integrity,
                out var confidence,
                out var rejectionReason))
        {
            scanner.RecordMftRejection(rejectionReason, envelope, null);
            return null;
        }

        // The artifact hash is the lowercase hex SHA-256 of the resident bytes.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // There is no data run. The location is recorded instead as the record's source segments
        // plus ResidentValueOffsetInRecord, and SourceByteOffset stays null.
        var sourceSegments = envelope.SourceSegments
            .Select(static segment => new PhysicalRun(segment.SourceOffset, segment.Length))
            .ToArray();
        var candidate = new DiskRecoveryCandidate
        {
            OccurrenceKey = string.Empty,
            SourceImageSha256 = scanner.ImageSource.Identity.Sha256,
            PartitionOffset = scanner.Volume.PartitionOffset,
            VolumeIdentity = scanner.VolumeIdentity,
            SourceByteOffset = null,
            CandidateLength = bytes.Length,
            MftRecordNumber = envelope.RecordNumber,
            MftSequenceNumber = record.SequenceNumber,
            MftLogicalOffset = envelope.LogicalOffset,
            AttributeInstance = attribute.Instance,
            ResidentValueOffsetInRecord = attribute.ResidentValueOffsetInRecord,
            MftRecordSourceSegments = sourceSegments,
            OriginalFileName = fileName,
            OriginalLength = bytes.Length,
            Runs = Array.Empty<PhysicalRun>(),
            Method = DiskRecoveryMethod.NtfsDeletedFile,
            Format = format,
            Allocation = DiskAllocationEvidence.ResidentInDeletedMftRecord,
            ContainerIntegrity = integrity,
            OwnershipConfidence = DiskOwnershipConfidence.Unlinked,
            SourceTransform = DiskRecoverySourceTransform.NtfsUsaRepair,
            Decode = DecodeStatus.NotApplicable,
            Confidence = confidence,
            ArtifactSha256 = hash
        };
        // The fingerprint is computed over the candidate while OccurrenceKey is still empty. The
        // result is then placed into a copy made with with.
        return candidate with { OccurrenceKey = CandidateFingerprint.ComputeFingerprint(candidate) };
    }

    /// <summary>
    /// Builds a candidate from a single contiguous run of clusters. The run must be in bounds and
    /// entirely free in the allocation map before any data is read or hashed.
    /// </summary>
    private static async ValueTask<DiskRecoveryCandidate?> TryCreateNonResidentCandidateAsync(
        IRandomAccessImageSource source,
        NtfsVolumeDescriptor volume,
        NtfsAllocationMap allocation,
        DiskRecoveryState scanner,
        NtfsMftRecordEnvelope envelope,
        NtfsFileRecord record,
        NtfsAttributeMetadata attribute,
        string? fileName,
        CancellationToken cancellationToken)
    {
        // Exactly one run, starting at VCN 0, is required. The same rejection reason also covers a
        // run list that is empty.
        if (attribute.Runs.Count != 1 || attribute.LowestVcn != 0)
        {
            scanner.RecordMftRejection(DiskRecoveryRejectionReason.MultipleDataRuns, envelope, null);
            return null;
        }
        if (attribute.DataSize is null or <= 0)
        {
            scanner.RecordMftRejection(DiskRecoveryRejectionReason.EmptyData, envelope, null);
            return null;
        }
        // A valid data length that differs from the data size is rejected. Otherwise the bytes
        // past the valid length would be read as if they were file content.
        if (attribute.ValidDataLength != attribute.DataSize)
        {
            scanner.RecordMftRejection(DiskRecoveryRejectionReason.ValidDataLengthUnsupported, envelope, null);
            return null;
        }

        var length = attribute.DataSize.Value;
        if (length > scanner.Options.MaximumCandidateBytes)
        {
            scanner.RecordMftRejection(DiskRecoveryRejectionReason.CandidateByteBudgetExceeded, envelope, null);
            return null;
        }

        var dataRun = attribute.Runs[0];
        // The cluster count is compared with TotalClusters minus Lcn, which avoids overflow in Lcn
        // + ClusterCount. For example, with TotalClusters 1000, Lcn 990 and ClusterCount 20, 20 >
        // 10, so the run is rejected. With 4096-byte clusters and a single cluster, a length of
        // 5000 exceeds the 4096 bytes the run holds and is also rejected. The checked multiply
        // throws rather than wraps.
        if (dataRun.Lcn is null || dataRun.Lcn < 0 || dataRun.ClusterCount <= 0 ||
            dataRun.ClusterCount > volume.Boot.TotalClusters - dataRun.Lcn ||
            length > checked(dataRun.ClusterCount * volume.Boot.BytesPerCluster))
        {
            scanner.RecordMftRejection(DiskRecoveryRejectionReason.RunOutOfBounds, envelope, null);
            return null;
        }

        // Checked only after the bounds check, so the allocation map is only asked about runs that
        // lie on the volume.
        var allFree = await allocation.ContainsOnlyFreeRunsAsync(attribute.Runs, cancellationToken).ConfigureAwait(false);
        if (!allFree)
        {
            scanner.RecordMftRejection(DiskRecoveryRejectionReason.ClusterNotFree, envelope, null);
            return null;
        }

        // The partition offset plus the run start in bytes. For example, 1,048,576 + 100 × 4096 =
        // 1,458,176. Because there is exactly one run starting at VCN 0, the data sits
        // contiguously from this offset.
        var sourceOffset = checked(volume.PartitionOffset + dataRun.Lcn.Value * volume.Boot.BytesPerCluster);
        var stream = NtfsAttributeStream.Create(source, volume, attribute);
        // Verification reads the raw image at sourceOffset, while the hash below reads through the
        // attribute stream. Both cover the same single run of length bytes.
        var verification = await MediaRecoveryPlanner.RecoverFromImageAsync(
            source,
            sourceOffset,
            length,
            CanSniffContainer(fileName),
            cancellationToken).ConfigureAwait(false);
        // The rejection reason comes from the verification result itself, so media-format failures
        // are reported under the planner's own reasons.
        if (!verification.IsAccepted)
        {
            scanner.RecordMftRejection(verification.RejectionReason, envelope, null);
            return null;
        }

        var hash = await ComputeStreamSha256Async(stream, length, source, cancellationToken).ConfigureAwait(false);
        // The physical run covers the data size, while StartLcn and ClusterCount keep the full
        // cluster extent. That extent may extend past length into slack space.
        var physicalRuns = new[]
        {
            new PhysicalRun(sourceOffset, length)
            {
                StartLcn = dataRun.Lcn.Value,
                ClusterCount = dataRun.ClusterCount
            }
        };
        var sourceSegments = envelope.SourceSegments
            .Select(static segment => new PhysicalRun(segment.SourceOffset, segment.Length))
            .ToArray();
        var candidate = new DiskRecoveryCandidate
        {
            OccurrenceKey = string.Empty,
            SourceImageSha256 = source.Identity.Sha256,
            PartitionOffset = volume.PartitionOffset,
            VolumeIdentity = scanner.VolumeIdentity,
            SourceByteOffset = sourceOffset,
            CandidateLength = length,
            MftRecordNumber = envelope.RecordNumber,
            MftSequenceNumber = record.SequenceNumber,
            MftLogicalOffset = envelope.LogicalOffset,
            AttributeInstance = attribute.Instance,
            ResidentValueOffsetInRecord = null,
            MftRecordSourceSegments = sourceSegments,
            OriginalFileName = fileName,
            OriginalLength = length,
            Runs = physicalRuns,
            Method = DiskRecoveryMethod.NtfsDeletedFile,
            Format = verification.ContainerPath,
            Allocation = DiskAllocationEvidence.DeletedRunAllClustersFree,
            ContainerIntegrity = verification.Integrity,
            OwnershipConfidence = DiskOwnershipConfidence.Unlinked,
            SourceTransform = DiskRecoverySourceTransform.None,
            Decode = DecodeStatus.NotApplicable,
            Confidence = verification.Confidence,
            ArtifactSha256 = hash
        };
        return candidate with { OccurrenceKey = CandidateFingerprint.ComputeFingerprint(candidate) };
    }

    /// <summary>
    /// Wraps MediaRecoveryPlanner.RecoverMedia into out parameters. All of them are assigned even
    /// when the result is not accepted, so the caller can record rejectionReason.
    /// </summary>
    private static bool TryRecoverMedia(
        ReadOnlyMemory<byte> bytes,
        long length,
        bool canSniffContainer,
        out string format,
        out DiskContainerIntegrity integrity,
        out ConfidenceLevel confidence,
        out DiskRecoveryRejectionReason rejectionReason)
    {
        var result = MediaRecoveryPlanner.RecoverMedia(bytes, length, canSniffContainer);
        format = result.ContainerPath;
        integrity = result.Integrity;
        confidence = result.Confidence;
        rejectionReason = result.RejectionReason;
        return result.IsAccepted;
    }

    /// <summary>
    /// Sniffing is only allowed when the name's extension matches Resources.Messages.HQ(), ignoring
    /// case. A missing name always disables it.
    /// </summary>
    internal static bool CanSniffContainer(string? fileName)
    {
        return fileName is not null &&
            string.Equals(Path.GetExtension(fileName), Resources.Messages.HQ(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks one name from the resident file-name attributes. Each value holds the name length in
    /// characters at byte 64, the namespace at byte 65 and the UTF-16 name from byte 66.
    /// </summary>
    private static string? TryReadFileName(IReadOnlyList<NtfsAttributeMetadata> attributes)
    {
        string? bestName = null;
        var bestRank = int.MinValue;
        foreach (var attribute in attributes)
        {
            if (attribute.Type != FileNameAttributeType || attribute.IsNonResident)
            {
                continue;
            }

            var value = attribute.ResidentValue;
            if (value is null || value.Length < 66)
            {
                continue;
            }

            // The length counts UTF-16 characters, so it is doubled. For example, a length byte of
            // 8 gives 16 bytes, which needs a value at least 82 bytes long.
            var nameBytes = checked(value[64] * 2);
            if (nameBytes > value.Length - 66)
            {
                continue;
            }

            string name;
            try
            {
                name = StrictUtf16.GetString(value, 66, nameBytes);
            }
            catch (DecoderFallbackException)
            {
                continue;
            }

            // Prefer Win32 names, then Win32+DOS, POSIX and finally DOS-only names.
            var rank = value[65] switch
            {
                1 => 3,
                3 => 2,
                0 => 1,
                2 => 0,
                _ => -1
            };
            // The strict greater-than keeps the first name found among equal ranks. A name with an
            // unrecognised namespace gets rank -1, which still beats the initial int.MinValue, so
            // it is used only when no other name decoded.
            if (rank > bestRank)
            {
                bestName = name;
                bestRank = rank;
            }
        }

        return bestName;
    }

    /// <summary>
    /// Hashes length bytes of the image starting at sourceOffset, in chunks of up to 64 KiB. For
    /// example, 150,000 bytes are read as 65,536 + 65,536 + 18,928. Cancellation and
    /// VerifyUnchanged are checked around every chunk.
    /// </summary>
    internal static async ValueTask<string> ComputeSha256Async(
        IRandomAccessImageSource source,
        long sourceOffset,
        long length,
        CancellationToken cancellationToken)
    {
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The pool may hand back a larger array, so every read and append is limited to chunk
        // bytes. The array is cleared when it is returned, and the raw hash bytes are zeroed after
        // the hex conversion.
        var buffer = ArrayPool<byte>.Shared.Rent(SourceHashBufferBytes);
        try
        {
            for (long offset = 0; offset < length; offset += SourceHashBufferBytes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                source.VerifyUnchanged();
                var chunk = (int)Math.Min(SourceHashBufferBytes, length - offset);
                await ReadExactlyAsync(
                        source,
                        checked(sourceOffset + offset),
                        buffer.AsMemory(0, chunk),
                        cancellationToken)
                    .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                source.VerifyUnchanged();
                incremental.AppendData(buffer, 0, chunk);
            }

            var hash = incremental.GetHashAndReset();
            try
            {
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(hash);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    /// <summary>
    /// Same chunked hashing as ComputeSha256Async, but the bytes are read through the attribute
    /// stream at logical offsets 0 to length, instead of at raw image offsets.
    /// </summary>
    private static async ValueTask<string> ComputeStreamSha256Async(
        NtfsAttributeStream stream,
        long length,
        IRandomAccessImageSource source,
        CancellationToken cancellationToken)
    {
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(SourceHashBufferBytes);
        try
        {
            for (long offset = 0; offset < length; offset += SourceHashBufferBytes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                source.VerifyUnchanged();
                var chunk = (int)Math.Min(SourceHashBufferBytes, length - offset);
                await stream
                    .ReadAsync(offset, buffer.AsMemory(0, chunk), cancellationToken)
                    .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                source.VerifyUnchanged();
                incremental.AppendData(buffer, 0, chunk);
            }

            var hash = incremental.GetHashAndReset();
            try
            {
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(hash);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    /// <summary>
    /// Keeps reading until destination is full, since a single ReadAtAsync may return fewer bytes
    /// than requested. A read of zero or fewer bytes, or one larger than the remaining space,
    /// throws EndOfStreamException instead of looping forever or overrunning.
    /// </summary>
    internal static async ValueTask ReadExactlyAsync(
        IRandomAccessImageSource source,
        long offset,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        var done = 0;
        while (done < destination.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = await source.ReadAtAsync(checked(offset + done), destination[done..], cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (read <= 0 || read > destination.Length - done)
            {
                throw new EndOfStreamException("The deleted MFT record claims bytes outside its source realization.");
            }
            done += read;
        }
    }

    /// <summary>
    /// Enforces the accepted ranges: a non-negative partition offset if one is given, a scan chunk
    /// of 12 bytes to 16 MiB, up to 1,000,000 recorded rejections, a per-candidate budget of 32
    /// bytes to 256 MiB, and positive limits for candidates, inspection attempts and scanned bytes.
    /// </summary>
    private static void ValidateOptions(DiskImageRecoveryOptions options)
    {
        if (options.PartitionOffset is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The partition offset must be non-negative when supplied.");
        }
        if (options.ScanChunkBytes < 12 || options.ScanChunkBytes > 16 * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The scan chunk size is outside the supported range.");
        }
        if (options.MaximumCandidates <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The candidate limit must be positive.");
        }
        if (options.MaximumRecordedRejections is < 0 or > 1_000_000)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The rejection detail limit is outside the supported range.");
        }
        if (options.MaximumCandidateBytes is < 32 or > 256L * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The per-candidate byte budget is outside the supported range.");
        }
        if (options.MaximumInspectionAttempts <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The inspection attempt limit must be positive.");
        }
        if (options.MaximumScannedBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The scan byte limit must be positive.");
        }
    }

    private static DiskImageRecoveryReport CreateFallbackReport(
        IRandomAccessImageSource source,
        DiskImageRecoveryOptions options,
        DiskLayoutProbeResult layout)
    {
        // Only a pending probe maps to Unavailable; every other failure is Incomplete. For
        // example, a successful probe that found two volumes gives Incomplete with
        // LayoutAmbiguous, and an unknown status falls through to LayoutRejected.
        var status = layout.Status == DiskLayoutProbeStatus.Pending
            ? DiskImageRecoveryStatus.Unavailable
            : DiskImageRecoveryStatus.Incomplete;
        var issueCode = layout.Status switch
        {
            DiskLayoutProbeStatus.NotFound => DiskImageRecoveryIssueCode.LayoutNotFound,
            DiskLayoutProbeStatus.Pending => DiskImageRecoveryIssueCode.LayoutPending,
            DiskLayoutProbeStatus.Ambiguous => DiskImageRecoveryIssueCode.LayoutAmbiguous,
            DiskLayoutProbeStatus.Success when layout.Volumes.Count != 1 => DiskImageRecoveryIssueCode.LayoutAmbiguous,
            _ => DiskImageRecoveryIssueCode.LayoutRejected
        };
        // With no volume found, the report uses the requested partition offset (0 when none was
        // given) and an empty volume identity.
        return CreateFallbackReport(source, options.PartitionOffset.GetValueOrDefault(), string.Empty, status, issueCode);
    }

    private static DiskImageRecoveryReport CreateFallbackReport(
        IRandomAccessImageSource source,
        NtfsVolumeDescriptor volume,
        NtfsMetadataReadResult metadataResult)
    {
        var status = metadataResult.Status == NtfsMetadataReadStatus.Pending
            ? DiskImageRecoveryStatus.Unavailable
            : DiskImageRecoveryStatus.Incomplete;
        var issueCode = metadataResult.Status == NtfsMetadataReadStatus.Pending
            ? DiskImageRecoveryIssueCode.NtfsMetadataPending
            : DiskImageRecoveryIssueCode.NtfsMetadataRejected;
        return CreateFallbackReport(source, volume.PartitionOffset, BuildVolumeIdentity(volume), status, issueCode);
    }

    /// <summary>
    /// All fallback reports are marked incomplete and carry no candidates, only the image hash, the
    /// partition offset and the volume identity.
    /// </summary>
    private static DiskImageRecoveryReport CreateFallbackReport(
        IRandomAccessImageSource source,
        long partitionOffset,
        string volumeIdentity,
        DiskImageRecoveryStatus status,
        DiskImageRecoveryIssueCode issueCode)
    {
        return new DiskImageRecoveryReport
        {
            Status = status,
            IssueCode = issueCode,
            IsComplete = false,
            SourceImageSha256 = source.Identity.Sha256,
            PartitionOffset = partitionOffset,
            VolumeIdentity = volumeIdentity
        };
    }

    /// <summary>
    /// Repeats the unchanged check just before an early fallback report is handed back.
    /// </summary>
    private static DiskImageRecoveryReport Finish(
        IRandomAccessImageSource source,
        DiskImageRecoveryReport report)
    {
        source.VerifyUnchanged();
        return report;
    }

    /// <summary>
    /// Formats the serial number as 16 uppercase, zero-padded hex digits. For example, a serial of
    /// 0x1A2B gives ntfs:0000000000001A2B.
    /// </summary>
    internal static string BuildVolumeIdentity(NtfsVolumeDescriptor volume)
        => $"ntfs:{volume.Boot.VolumeSerialNumber:X16}";
}
