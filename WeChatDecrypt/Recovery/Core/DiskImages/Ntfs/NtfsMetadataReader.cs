/*
 * Validates the core NTFS metadata of a volume in an image and, when every check passes, returns a
 * snapshot for later reads. ReadAsync reads MFT record 0 directly at the boot sector's location
 * and builds a stream over its $DATA runs. Records 3, 6 and 8 are then read through that stream,
 * so a fragmented MFT is followed correctly. Each check returns a rejected or pending result at
 * the first failure. Every exit goes through the local Complete function, which calls
 * VerifyUnchanged on the source one last time.
 */
using System.Diagnostics.CodeAnalysis;
using App.NtfsStreams;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

public static class NtfsMetadataReader
{
    /// <summary>
    /// Standard NTFS attribute type codes: $VOLUME_INFORMATION, $DATA and $BITMAP.
    /// </summary>
    private const uint VolumeInformationAttributeType = 0x70;
    private const uint DataAttributeType = 0x80;
    private const uint BitmapAttributeType = 0xB0;
    /// <summary>
    /// Upper bounds on the caller's options, so the two bitmap caches cannot grow without limit.
    /// </summary>
    private const int MaximumBitmapPageBytes = 4 * 1024 * 1024;
    private const int MaximumCachedBitmapPages = 256;
    private const long MaximumBitmapCacheBytes = 64L * 1024L * 1024L;

    /// <summary>
    /// Runs the checks in a fixed order: the MFT ($MFT, record 0), then $Volume (3), $Bitmap (6)
    /// and $BadClus (8). It then checks the MFT bitmap, the in-use state of those four records, and
    /// the allocation of their clusters. A later step relies on values that earlier steps have
    /// already validated, such as totalRecordCount and the record 0 attributes.
    /// </summary>
    public static async ValueTask<NtfsMetadataReadResult> ReadAsync(
        IRandomAccessImageSource source,
        NtfsVolumeDescriptor volume,
        NtfsMetadataReadOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(options);
        if (
            options.BitmapPageBytes <= 0
            || options.BitmapPageBytes > MaximumBitmapPageBytes
        )
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
        // Page size times page count is also capped. For example, 256 KiB pages times 256 pages is
        // exactly 64 MiB and is accepted, while 4 MiB pages times 256 pages is 1 GiB and is
        // rejected.
        if (
            options.MaximumCachedBitmapPages <= 0
            || options.MaximumCachedBitmapPages > MaximumCachedBitmapPages
            || (long)options.BitmapPageBytes
                * options.MaximumCachedBitmapPages
                > MaximumBitmapCacheBytes
        )
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Confirms the image has not changed before anything is read. Complete repeats this check
        // on every exit.
        source.VerifyUnchanged();
        var boot = volume.Boot;
        // The byte offset of record 0 is the partition start plus MftLcn clusters. For example,
        // 1048576 + 786432 × 4096 = 3222274048. The multiplication is checked, so a corrupt LCN
        // throws OverflowException instead of wrapping around.
        var firstMftRecordOffset = checked(
            volume.PartitionOffset + boot.MftLcn * boot.BytesPerCluster
        );
        var mftResult = await ReadFileRecordAsync(
                source,
                boot,
                0,
                firstMftRecordOffset,
                cancellationToken
            )
            .ConfigureAwait(false);
        // A record that cannot be parsed, or that carries bad header flags, ends the read here.
        // The result may be pending rather than rejected.
        var mftFailure = CheckRequiredRecord(mftResult, 0);
        if (mftFailure is not null)
        {
            return Complete(mftFailure);
        }

        var mftRecord = mftResult.ParseResult.Record!;
        // The MFT must have exactly one unnamed $DATA attribute. That attribute must be
        // non-resident, uncompressed and unencrypted, have no sparse runs, and carry both size
        // fields, because these fields bound the record count below.
        if (
            !TryGetSingleAttribute(
                mftRecord,
                DataAttributeType,
                null,
                out var mftData
            )
            || !IsUsableAttribute(mftData, allowSparseRuns: false)
            || !mftData.IsNonResident
            || mftData.DataSize is null
            || mftData.ValidDataLength is null
        )
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.InvalidSystemMetadata,
                    0,
                    null,
                    null,
                    null,
                    null
                )
            );
        }

        // Cross-checks the boot sector against the MFT's own run list. The first run must start at
        // VCN 0 and point at the same LCN the boot sector gave.
        var firstRun = mftData.Runs.Count == 0
            ? null
            : mftData.Runs[0];
        if (
            firstRun is null
            || firstRun.StartVcn != 0
            || firstRun.IsSparse
            || firstRun.Lcn != boot.MftLcn
        )
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.MftLocationMismatch,
                    0,
                    null,
                    null,
                    null,
                    null
                )
            );
        }

        // Only the smaller of the allocated data size and the valid data length counts as records.
        // For example, min(1048576, 262144) / 1024 = 256 records.
        var usedBytes = Math.Min(
            mftData.DataSize.Value,
            mftData.ValidDataLength.Value
        );
        var totalRecordCount = usedBytes / boot.FileRecordSize;
        if (totalRecordCount <= 0 || totalRecordCount > uint.MaxValue)
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.InvalidSystemMetadata,
                    0,
                    null,
                    null,
                    null,
                    null
                )
            );
        }
        // Finds the first required system record that falls beyond the record count. For example,
        // a count of 5 covers records 0 to 4, so record 6 is missing and is reported. A count of 9
        // or more leaves the value null.
        uint? missingRecord = totalRecordCount <= 3
            ? 3u
            : totalRecordCount <= 6
                ? 6u
                : totalRecordCount <= 8
                    ? 8u
                    : null;
        if (missingRecord is not null)
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.InvalidSystemMetadata,
                    missingRecord.Value,
                    null,
                    null,
                    null,
                    null
                )
            );
        }
        var mftStream = NtfsAttributeStream.Create(
            source,
            volume,
            mftData
        );
        // The first FileRecordSize bytes of the stream must map, without gaps, to exactly the
        // offset record 0 was read from. This keeps the direct read and the stream reads in
        // agreement.
        if (
            !ExtentsMatch(
                mftStream,
                firstMftRecordOffset,
                boot.FileRecordSize
            )
        )
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.MftLocationMismatch,
                    0,
                    null,
                    null,
                    null,
                    null
                )
            );
        }

        // Record 3 is read through the MFT stream at 3 × FileRecordSize, not at a fixed disk
        // offset.
        var volumeResult = await ReadMftRecordAsync(
                mftStream,
                boot,
                3,
                cancellationToken
            )
            .ConfigureAwait(false);
        var volumeFailure = CheckRequiredRecord(volumeResult, 3);
        if (volumeFailure is not null)
        {
            return Complete(volumeFailure);
        }
        // $VOLUME_INFORMATION must be a single resident value of at least 12 bytes, because bytes
        // 8 to 11 are read below.
        if (
            !TryGetSingleAttribute(
                volumeResult.ParseResult.Record!,
                VolumeInformationAttributeType,
                null,
                out var volumeInformation
            )
            || volumeInformation.IsNonResident
            || volumeInformation.ResidentValue is null
            || volumeInformation.ResidentValue.Length < 12
        )
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.InvalidSystemMetadata,
                    3,
                    null,
                    null,
                    null,
                    null
                )
            );
        }
        // Byte 8 is the major version and byte 9 the minor version. Only versions 3.0 and 3.1 are
        // accepted; anything else is reported as unsupported rather than invalid.
        var majorVersion = volumeInformation.ResidentValue[8];
        var minorVersion = volumeInformation.ResidentValue[9];
        var nativeMetadata = majorVersion == 3
            && minorVersion <= 1;
        if (!nativeMetadata)
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.UnsupportedSystemMetadata,
                    3,
                    null,
                    null,
                    null,
                    null
                )
            );
        }
        // The flags are a little-endian ushort at bytes 10 and 11 of the value. Bit 0x0001 marks a
        // dirty volume, which is rejected.
        var volumeFlags = System
            .Buffers
            .Binary
            .BinaryPrimitives
            .ReadUInt16LittleEndian(
                volumeInformation
                    .ResidentValue
                    .AsSpan(10, sizeof(ushort))
            );
        const int VolumeIsDirty = 0x0001;
        if (
            (volumeFlags
                & VolumeIsDirty) != 0
        )
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.VolumeDirty,
                    3,
                    null,
                    null,
                    null,
                    null
                )
            );
        }

        var bitmapResult = await ReadMftRecordAsync(
                mftStream,
                boot,
                6,
                cancellationToken
            )
            .ConfigureAwait(false);
        var bitmapFailure = CheckRequiredRecord(bitmapResult, 6);
        if (bitmapFailure is not null)
        {
            return Complete(bitmapFailure);
        }
        // Record 6 must have one unnamed, unsparse $DATA attribute. It may be resident, since
        // IsUsableAttribute accepts resident values.
        if (
            !TryGetSingleAttribute(
                bitmapResult.ParseResult.Record!,
                DataAttributeType,
                null,
                out var volumeBitmapData
            )
            || !IsUsableAttribute(
                volumeBitmapData,
                allowSparseRuns: false
            )
        )
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.InvalidSystemMetadata,
                    6,
                    null,
                    null,
                    null,
                    null
                )
            );
        }
        // One bit per cluster, rounded up to whole bytes. For example, 1000 clusters need (1000 +
        // 7) / 8 = 125 bytes.
        var volumeBitmapBytes = checked(
            boot.TotalClusters + 7
        ) / 8;
        var volumeBitmapStream = NtfsAttributeStream.Create(
            source,
            volume,
            volumeBitmapData
        );
        // A bitmap shorter than the cluster count would leave clusters with no allocation bit, so
        // it is rejected.
        if (
            volumeBitmapStream.GetLength() < volumeBitmapBytes
        )
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.VolumeBitmapTooSmall,
                    6,
                    null,
                    null,
                    null,
                    null
                )
            );
        }

        var badClusterResult = await ReadMftRecordAsync(
                mftStream,
                boot,
                8,
                cancellationToken
            )
            .ConfigureAwait(false);
        var badClusterFailure = CheckRequiredRecord(badClusterResult, 8);
        if (badClusterFailure is not null)
        {
            return Complete(badClusterFailure);
        }
        // Looks up the $DATA stream of record 8 under the name
        // Resources.Messages.BadClusterStreamName returns. This stream may be sparse, and it must
        // be non-resident so that its VCN range can be checked.
        if (
            !TryGetSingleAttribute(
                badClusterResult.ParseResult.Record!,
                DataAttributeType,
                Resources.Messages.BadClusterStreamName(),
                out var badClusterData
            )
            || !badClusterData.IsNonResident
            || !IsUsableAttribute(
                badClusterData,
                allowSparseRuns: true
            )
        )
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.InvalidSystemMetadata,
                    8,
                    null,
                    null,
                    null,
                    null
                )
            );
        }
        // The bad-cluster stream must span the whole volume. For example, 1000 clusters of 4096
        // bytes need HighestVcn 999 and DataSize 4096000. The checked multiply throws on overflow.
        var volumeBytes = checked(boot.TotalClusters * boot.BytesPerCluster);
        if (
            badClusterData.LowestVcn != 0
            || badClusterData.HighestVcn != boot.TotalClusters - 1
            || badClusterData.DataSize != volumeBytes
        )
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.InvalidBadClusterMetadata,
                    8,
                    null,
                    null,
                    null,
                    null
                )
            );
        }

        // The MFT bitmap comes from record 0's unnamed $BITMAP attribute, which may be resident or
        // non-resident.
        if (
            !TryGetSingleAttribute(
                mftRecord,
                BitmapAttributeType,
                null,
                out var mftBitmapAttribute
            )
            || !IsUsableAttribute(
                mftBitmapAttribute,
                allowSparseRuns: false
            )
        )
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.InvalidSystemMetadata,
                    0,
                    null,
                    null,
                    null,
                    null
                )
            );
        }
        // One bit per MFT record, so 256 records need 32 bytes. A shorter bitmap is rejected as
        // MftBitmapTooSmall.
        var mftBitmapBytes = checked(
            totalRecordCount + 7
        ) / 8;
        var mftBitmapStream = NtfsAttributeStream.Create(
            source,
            volume,
            mftBitmapAttribute
        );
        if (
            mftBitmapStream.GetLength() < mftBitmapBytes
        )
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.MftBitmapTooSmall,
                    0,
                    null,
                    null,
                    null,
                    null
                )
            );
        }
        var recordAllocation = new BlockCache(
            mftBitmapStream,
            mftBitmapBytes,
            options.BitmapPageBytes,
            options.MaximumCachedBitmapPages
        );
        // Each of the four system records must pass two tests: the in-use flag in its own header,
        // and its bit in the MFT bitmap. The first record failing either test is reported.
        var systemRecords = new[]
        {
            mftResult,
            volumeResult,
            bitmapResult,
            badClusterResult,
        };
        for (var systemRecordIndex = 0;
            systemRecordIndex < systemRecords.Length;
            systemRecordIndex++)
        {
            var systemRecord = systemRecords[systemRecordIndex];
            var systemRecordNumber = systemRecord.RecordNumber;
            var allocated = await recordAllocation.IsBitSetAsync(
                    systemRecordNumber,
                    cancellationToken
                )
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            recordAllocation.Flush();
            if (
                !systemRecord.ParseResult.Record!.IsInUse
                || !allocated
            )
            {
                return Complete(
                    NtfsMetadataReadResult.CreateRejected(
                        NtfsMetadataReadIssueCode.SystemRecordNotInUse,
                        systemRecordNumber,
                        null,
                        null,
                        null,
                        null
                    )
                );
            }
        }

        // A separate cache over the volume bitmap, sized to the volumeBitmapBytes length computed
        // above.
        var clusterAllocation = new BlockCache(
            volumeBitmapStream,
            volumeBitmapBytes,
            options.BitmapPageBytes,
            options.MaximumCachedBitmapPages
        );
        // A resident MFT bitmap occupies no clusters, so an empty run list is passed in its place.
        var unallocatedCluster = await FindUnallocatedMetadataClusterAsync(
                clusterAllocation,
                boot,
                mftData.Runs,
                volumeBitmapData.Runs,
                mftBitmapAttribute.IsNonResident
                    ? mftBitmapAttribute.Runs
                    : Array.Empty<NtfsDataRun>(),
                badClusterData.Runs,
                cancellationToken
            )
            .ConfigureAwait(false);
        // The issue carries the cluster number and no record number, because the cluster may
        // belong to any of the checked metadata streams.
        if (unallocatedCluster is not null)
        {
            return Complete(
                NtfsMetadataReadResult.CreateRejected(
                    NtfsMetadataReadIssueCode.MetadataClusterNotAllocated,
                    null,
                    null,
                    null,
                    null,
                    unallocatedCluster.Value
                )
            );
        }

        // The allocation map is built from the volume bitmap stream and the bad-cluster runs,
        // together with the same page limits as the caches above.
        var allocationMap = new NtfsAllocationMap(
            volumeBitmapStream,
            boot.TotalClusters,
            badClusterData.Runs,
            options.BitmapPageBytes,
            options.MaximumCachedBitmapPages
        );
        var snapshot = new NtfsMetadataSnapshot(
            majorVersion,
            minorVersion,
            mftData.DataSize.Value,
            mftData.ValidDataLength.Value,
            mftData.Runs,
            allocationMap,
            mftStream,
            recordAllocation,
            boot,
            totalRecordCount
        );
        snapshot.SetCurrentRecord(0);
        return Complete(
            NtfsMetadataReadResult.CreateSuccess(snapshot)
        );

        // Every return path goes through this function, so a change to the image during the read
        // is detected even when the result is a rejection.
        NtfsMetadataReadResult Complete(NtfsMetadataReadResult result)
        {
            source.VerifyUnchanged();
            return result;
        }
    }

    /// <summary>
    /// Rejects a parsed record whose header marks it as an extension (non-zero base reference) or
    /// sets any flag other than bit 0. The flags are checked even when parsing did not succeed. It
    /// returns null only when parsing succeeded and the flags are acceptable.
    /// </summary>
    private static NtfsMetadataReadResult? CheckRequiredRecord(
        ParsedRecord parsed,
        uint recordNumber)
    {
        var record = parsed.ParseResult.Record;
        if (
            record is not null
            && (record.BaseFileReference != 0 || (record.Flags & ~1) != 0)
        )
        {
            return NtfsMetadataReadResult.CreateRejected(
                NtfsMetadataReadIssueCode.InvalidRequiredRecordFlags,
                recordNumber,
                null,
                null,
                null,
                null
            );
        }
        if (parsed.ParseResult.Status == NtfsRecordParseStatus.Succeeded)
        {
            return null;
        }
        return CreateRecordFailure(parsed, recordNumber);
    }

    /// <summary>
    /// Turns a failed parse into a pending or rejected result. Both results carry the parser's
    /// issue code, the offset within the record, and that offset translated to an image position.
    /// </summary>
    private static NtfsMetadataReadResult CreateRecordFailure(
        ParsedRecord parsed,
        uint recordNumber)
    {
        var issueOffset = parsed.ParseResult.IssueOffset;
        var sourceOffset = ResolveSourceOffset(parsed.Segments, issueOffset);
        if (parsed.ParseResult.Status == NtfsRecordParseStatus.Pending)
        {
            return NtfsMetadataReadResult.CreatePending(
                recordNumber,
                parsed.ParseResult.IssueCode,
                issueOffset,
                sourceOffset
            );
        }
        return NtfsMetadataReadResult.CreateRejected(
            NtfsMetadataReadIssueCode.InvalidMetadataRecord,
            recordNumber,
            parsed.ParseResult.IssueCode,
            issueOffset,
            sourceOffset,
            null
        );
    }

    /// <summary>
    /// Walks the segments, subtracting each length, until the offset falls inside one. For example,
    /// with segments (1000, 512) and (5000, 512), offset 600 gives 600 − 512 = 88, which resolves
    /// to 5088. A negative offset resolves to the first segment's start. An offset past the end
    /// resolves to the end of the last segment, and an empty segment list gives null.
    /// </summary>
    private static long? ResolveSourceOffset(
        IReadOnlyList<NtfsSourceSegment> segments,
        int recordOffset)
    {
        if (recordOffset < 0)
        {
            return segments.Count != 0 ? segments[0].SourceOffset : null;
        }
        var remaining = recordOffset;
        for (var segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
        {
            var segment = segments[segmentIndex];
            if (remaining < segment.Length)
            {
                return checked(segment.SourceOffset + remaining);
            }
            remaining -= segment.Length;
        }
        if (segments.Count != 0)
        {
            var lastSegment = segments[segments.Count - 1];
            return checked(lastSegment.SourceOffset + lastSegment.Length);
        }
        return null;
    }

    /// <summary>
    /// Reads a full record at a raw image offset. It loops because ReadAtAsync may return fewer
    /// bytes than requested, and a zero or negative read throws EndOfStreamException. The result
    /// records a single segment covering the whole buffer.
    /// </summary>
    private static async ValueTask<ParsedRecord> ReadFileRecordAsync(
        IRandomAccessImageSource source,
        NtfsBootSector bootSector,
        uint recordNumber,
        long offset,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[bootSector.FileRecordSize];
        var filled = 0;
        while (filled < buffer.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = await source.ReadAtAsync(
                    checked(offset + filled),
                    buffer.AsMemory(filled),
                    cancellationToken
                )
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            source.VerifyUnchanged();
            if (read <= 0)
            {
                throw new EndOfStreamException(
                    Resources.Messages.UnexpectedEndOfRecord()
                );
            }
            filled += read;
        }
        var parseResult = NtfsRecordParser.Parse(
            buffer,
            new NtfsRecordParseContext(bootSector, recordNumber),
            cancellationToken
        );
        return new ParsedRecord(
            recordNumber,
            parseResult,
            new[] { new NtfsSourceSegment(offset, buffer.Length) }
        );
    }

    /// <summary>
    /// Maps the record's segments before reading, so a parse failure can later be traced to image
    /// offsets even when the record spans several runs.
    /// </summary>
    private static async ValueTask<ParsedRecord> ReadMftRecordAsync(
        NtfsAttributeStream mftStream,
        NtfsBootSector bootSector,
        uint recordNumber,
        CancellationToken cancellationToken)
    {
        var offset = checked(recordNumber * bootSector.FileRecordSize);
        var buffer = new byte[bootSector.FileRecordSize];
        var segments = mftStream.MapSegments(offset, buffer.Length);
        await mftStream.ReadAsync(offset, buffer, cancellationToken)
            .ConfigureAwait(false);
        var parseResult = NtfsRecordParser.Parse(
            buffer,
            new NtfsRecordParseContext(bootSector, recordNumber),
            cancellationToken
        );
        return new ParsedRecord(recordNumber, parseResult, segments);
    }

    /// <summary>
    /// Matches on type and an ordinal name comparison, so a null name selects only the unnamed
    /// attribute. A second match makes the lookup fail, so a duplicated attribute is treated like a
    /// missing one.
    /// </summary>
    private static bool TryGetSingleAttribute(
        NtfsFileRecord record,
        uint type,
        string? name,
        [NotNullWhen(true)] out NtfsAttributeMetadata? attribute)
    {
        attribute = null;
        for (var attributeIndex = 0; attributeIndex < record.Attributes.Count; attributeIndex++)
        {
            var candidate = record.Attributes[attributeIndex];
            if (
                candidate.Type == type
                && string.Equals(candidate.Name, name, StringComparison.Ordinal)
            )
            {
                if (attribute is not null)
                {
                    attribute = null;
                    return false;
                }
                attribute = candidate;
            }
        }
        return attribute is not null;
    }

    /// <summary>
    /// Mapping errors of these three exception types count as a mismatch instead of propagating.
    /// Every segment must be non-empty and start exactly where the previous one ended, and the
    /// lengths must add up to the requested length.
    /// </summary>
    private static bool ExtentsMatch(
        NtfsAttributeStream stream,
        long expectedOffset,
        int length)
    {
        IReadOnlyList<NtfsSourceSegment> segments;
        try
        {
            segments = stream.MapSegments(0, length);
        }
        catch (Exception exception) when (
            exception is ArgumentOutOfRangeException
            || exception is InvalidOperationException
            || exception is OverflowException
        )
        {
            return false;
        }
        var nextOffset = expectedOffset;
        var mappedLength = 0;
        for (var segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
        {
            var segment = segments[segmentIndex];
            if (segment.Length <= 0 || segment.SourceOffset != nextOffset)
            {
                return false;
            }
            mappedLength = checked(mappedLength + segment.Length);
            nextOffset = checked(nextOffset + segment.Length);
        }
        return mappedLength == length;
    }

    /// <summary>
    /// Compressed or encrypted attributes are never usable. A resident attribute needs only a
    /// value. A non-resident one needs both size fields, a starting VCN of 0, at least one run,
    /// and, unless allowed, no sparse runs.
    /// </summary>
    private static bool IsUsableAttribute(
        NtfsAttributeMetadata attribute,
        bool allowSparseRuns)
    {
        if (attribute.IsCompressed || attribute.IsEncrypted)
        {
            return false;
        }
        if (!attribute.IsNonResident)
        {
            return attribute.ResidentValue is not null;
        }
        if (
            attribute.DataSize is null
            || attribute.ValidDataLength is null
            || attribute.LowestVcn != 0
            || attribute.Runs.Count == 0
        )
        {
            return false;
        }
        if (!allowSparseRuns)
        {
            return attribute.Runs.All(run => !run.IsSparse);
        }
        return true;
    }

    /// <summary>
    /// Returns the first cluster that the metadata uses but the volume bitmap marks as free, or
    /// null if there is none. Cluster 0 and the MFT mirror LCN are checked first, then every
    /// cluster of each non-sparse run, in the order MFT, volume bitmap, MFT bitmap, bad clusters.
    /// </summary>
    private static async ValueTask<long?> FindUnallocatedMetadataClusterAsync(
        BlockCache clusterAllocation,
        NtfsBootSector bootSector,
        IReadOnlyList<NtfsDataRun> mftRuns,
        IReadOnlyList<NtfsDataRun> bitmapRuns,
        IReadOnlyList<NtfsDataRun> mftBitmapRuns,
        IReadOnlyList<NtfsDataRun> badClusterRuns,
        CancellationToken cancellationToken)
    {
        clusterAllocation.Flush();
        foreach (var requiredCluster in new[] { 0L, bootSector.MftMirrorLcn })
        {
            var allocated = await clusterAllocation.IsBitSetAsync(
                    requiredCluster,
                    cancellationToken
                )
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            clusterAllocation.Flush();
            if (!allocated)
            {
                return requiredCluster;
            }
        }

        foreach (var runs in new[] { mftRuns, bitmapRuns, mftBitmapRuns, badClusterRuns })
        {
            for (var runIndex = 0; runIndex < runs.Count; runIndex++)
            {
                var run = runs[runIndex];
                if (run.IsSparse || run.Lcn is null)
                {
                    continue;
                }
                // The checked addition turns a run whose end overflows into an exception rather
                // than a wrapped loop bound.
                var runEnd = checked(run.Lcn.Value + run.ClusterCount);
                var cluster = run.Lcn.Value;
                while (cluster < runEnd)
                {
                    // Fetches one cached block and tests bits up to the smaller of the run's end
                    // and the block's end, then fetches the next block. This avoids a lookup for
                    // each cluster.
                    var block = await clusterAllocation.GetBlockAsync(
                            cluster,
                            cancellationToken
                        )
                        .ConfigureAwait(false);
                    var blockEnd = Math.Min(runEnd, block.EndOffset);
                    while (cluster < blockEnd)
                    {
                        // Every 65536 clusters (the low 16 bits are zero), cancellation is checked
                        // again, so a long run can still be cancelled.
                        if ((cluster & 0xFFFF) == 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            clusterAllocation.Flush();
                        }
                        if (!block.IsBitSet(cluster))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            clusterAllocation.Flush();
                            return cluster;
                        }
                        cluster++;
                    }
                }
            }
        }

        clusterAllocation.Flush();
        return null;
    }

    /// <summary>
    /// Holds the record number, the parse outcome, and the image segments the record's bytes came
    /// from, which are used to resolve issue offsets.
    /// </summary>
    private sealed record ParsedRecord(
        uint RecordNumber,
        NtfsFileRecordParseResult ParseResult,
        IReadOnlyList<NtfsSourceSegment> Segments);
}
