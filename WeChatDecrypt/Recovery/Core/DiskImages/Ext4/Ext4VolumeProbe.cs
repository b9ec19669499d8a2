/*
 * Reads the fixed 1024-byte superblock at 1024 bytes past a partition start and checks its layout
 * fields one after another. It returns either a Rejected/NotFound result that carries one issue
 * with an absolute byte offset, or a descriptor of the volume's geometry and features. ProbeAsync
 * first resolves and bounds-checks the partition range through TryResolveRange. It then fills one
 * buffer with repeated ReadAtAsync calls and hands the buffer to AnalyzeTrustedSpan.
 * AnalyzeTrustedSpan runs the geometry checks first and then ValidateFeatureCombinations, and it
 * turns unclean state into non-fatal issues. Every exit passes through Complete, so cancellation
 * and source.VerifyUnchanged are checked once more just before any result is returned.
 */
using System.Buffers.Binary;
using Acquisition;
using App.NtfsStreams;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// Stateless entry point for bounded Ext2/3/4 superblock metadata probing.
/// </summary>
/// <remarks>
/// The probe reads only a fixed metadata prefix, keeps all bounds checks on
/// validated unsigned 64-bit intermediates, and never allocates in proportion
/// to attacker-controlled count fields.
/// </remarks>
public static class Ext4VolumeProbe
{
    /// <summary>
    /// The superblock starts 1024 bytes into the partition and is read as one 1024-byte block. Its
    /// last four bytes, at 1020, hold the CRC32C checksum.
    /// </summary>
    private const int SuperblockOffset = 1024;
    private const int SuperblockSize = 1024;
    private const int SuperblockChecksumOffset = 1020;
    /// <summary>
    /// Compared against the little-endian 16-bit field at offset 56. This is the only mismatch that
    /// yields NotFound rather than Rejected.
    /// </summary>
    private const ushort SuperblockMagic = 0xEF53;

    /// <summary>
    /// Bit flags of the 16-bit state field at offset 58. Clear and error state become issues rather
    /// than rejections.
    /// </summary>
    private const ushort StateCleanlyUnmounted = 1;
    private const ushort StateErrorsDetected = 2;
    private const ushort StateOrphansBeingRecovered = 4;

    /// <summary>
    /// Masks for the compatible feature word at offset 92.
    /// </summary>
    private const uint CompatibleResizeInode = 0x10;
    private const uint CompatibleOrphanFile = 0x1000;

    /// <summary>
    /// Masks for the incompatible feature word at offset 96.
    /// </summary>
    private const uint IncompatibleRecover = 0x4;
    private const uint IncompatibleMetaBlockGroups = 0x10;
    private const uint IncompatibleExtents = 0x40;
    private const uint Incompatible64Bit = 0x80;
    private const uint IncompatibleFlexBlockGroups = 0x200;
    private const uint IncompatibleChecksumSeed = 0x2000;
    private const uint IncompatibleEncrypt = 0x10000;

    /// <summary>
    /// Masks for the read-only-compatible feature word at offset 100.
    /// </summary>
    private const uint ReadOnlyCompatibleGroupDescriptorChecksum = 0x10;
    private const uint ReadOnlyCompatibleExtraInodeSize = 0x40;
    private const uint ReadOnlyCompatibleBigAlloc = 0x200;
    private const uint ReadOnlyCompatibleMetadataChecksum = 0x400;
    private const uint ReadOnlyCompatibleOrphanPresent = 0x10000;

    /// <summary>
    /// These two masks only sort set incompatible bits into unknown bits (outside Known) and
    /// unsupported bits (inside Known but outside Supported). Both kinds are reported as one issue
    /// and do not reject the volume.
    /// </summary>
    private const uint KnownIncompatibleFeatures = 0x3F7DF;
    private const uint SupportedIncompatibleFeatures = 0x3E7D6;

    /// <summary>
    /// Probes a volume or explicit-length partition region without mutating the
    /// caller-owned source.
    /// </summary>
    /// <param name="source">
    /// A caller-managed read-only image or volume shared by every region probe.
    /// Its position and disposal remain owned by the caller; malformed volume
    /// data is represented by the returned result, not an exception.
    /// </param>
    /// <param name="options">
    /// Optional partition offset and length. Missing options describe the
    /// standard raw-volume layout at byte 1024.
    /// </param>
    /// <param name="cancellationToken">
    /// An optional token checked around the bounded, buffered read.
    /// </param>
    /// <returns>
    /// A validated metadata snapshot or a deliberately coarse non-disclosing
    /// rejection. A missing magic value without an inspection fault is
    /// represented by <see cref="Ext4ProbeStatus.NotFound"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is null.</exception>
    /// <exception cref="ObjectDisposedException">The caller-owned source is closed.</exception>
    /// <exception cref="IOException">The underlying committed read failed.</exception>
    /// <exception cref="OperationCanceledException">The token was canceled.</exception>
    public static async ValueTask<Ext4ProbeResult> ProbeAsync(
        IRandomAccessImageSource source,
        Ext4ProbeOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the null check, so a canceled token wins over a null
        // source.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(source);

        // With no options the partition begins at byte 0 and runs to the end of the source.
        options ??= new Ext4ProbeOptions(0, null);
        if (!TryResolveRange(
            source.Length,
            options,
            out var partitionOffset,
            out var partitionLength,
            out var superblockOffset,
            out var rejected))
        {
            // TryResolveRange always sets rejected when it returns false, so the null-forgiving
            // operator holds here.
            return Complete(source, rejected!, cancellationToken);
        }

        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();

        // The buffer size is fixed, whatever counts the header claims, so allocation never depends
        // on on-disk values.
        var bytes = new byte[SuperblockSize];
        var totalRead = 0;
        // ReadAtAsync may return fewer bytes than asked for. The loop keeps reading at the next
        // absolute offset until all 1024 bytes are filled or the source reports end of data.
        while (totalRead < bytes.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = await source.ReadAtAsync(
                checked(superblockOffset + totalRead),
                bytes.AsMemory(totalRead),
                cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // A count below zero or beyond the remaining space would corrupt totalRead, so it is
            // treated as an I/O fault rather than a volume problem.
            if (read < 0 || read > bytes.Length - totalRead)
            {
                throw new IOException("The random-access image source returned an invalid read count.");
            }
            // A zero-length read means the image ends inside the superblock. The reported offset
            // is the first missing byte: for example, 600 bytes read gives superblockOffset + 600.
            if (read == 0)
            {
                source.VerifyUnchanged();
                return Complete(
                    source,
                    Rejected(
                        Ext4IssueCode.TruncatedImage,
                        checked(superblockOffset + totalRead)),
                    cancellationToken);
            }

            totalRead = checked(totalRead + read);

            // VerifyUnchanged runs after every successful chunk, so any failure it raises stops
            // the probe before more data is combined.
            source.VerifyUnchanged();
            cancellationToken.ThrowIfCancellationRequested();
        }

        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();

        // Analysis is synchronous over the filled buffer. The source is not touched again until
        // Complete.
        var result = AnalyzeTrustedSpan(
            bytes,
            partitionOffset,
            partitionLength,
            superblockOffset,
            cancellationToken);
        return Complete(source, result, cancellationToken);
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failing rule returns a single-issue result. Field
    /// offsets are relative to the superblock start, while reported offsets are absolute, found by
    /// adding superblockOffset.
    /// </summary>
    private static Ext4ProbeResult AnalyzeTrustedSpan(
        ReadOnlySpan<byte> bytes,
        long partitionOffset,
        long partitionLength,
        long superblockOffset,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only a magic mismatch maps to Failure, which has NotFound status. Every later check uses
        // Rejected, because the header at least looks like this file system.
        if (ReadUInt16(bytes, 56) != SuperblockMagic)
        {
            return Failure(
                Ext4IssueCode.InvalidMagic,
                CheckedOffset(superblockOffset, 56));
        }

        var compatibleFeatures = ReadUInt32(bytes, 92);
        var incompatibleFeatures = ReadUInt32(bytes, 96);
        var readOnlyCompatibleFeatures = ReadUInt32(bytes, 100);

        // Default directory hash version.
        if (bytes[252] > 5)
        {
            return Rejected(
                Ext4IssueCode.InvalidFeatureCombination,
                CheckedOffset(superblockOffset, 252));
        }

        // These flags are decoded once because they change how later fields are read (64-bit high
        // words) and which geometry rules apply (bigalloc).
        var sixtyFourBitEnabled =
            (incompatibleFeatures & Incompatible64Bit) != 0;
        var extentsEnabled =
            (incompatibleFeatures & IncompatibleExtents) != 0;
        var metadataChecksumsEnabled =
            (readOnlyCompatibleFeatures & ReadOnlyCompatibleMetadataChecksum) != 0;
        var bigAllocEnabled =
            (readOnlyCompatibleFeatures & ReadOnlyCompatibleBigAlloc) != 0;

        // The block size is 1024 shifted left by this log, so the cap of 6 limits blocks to 1 KiB
        // through 64 KiB.
        var logBlockSize = ReadUInt32(bytes, 24);
        if (logBlockSize > 6)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 24));
        }

        int blockSize;
        try
        {
            // For example, a log of 2 gives 1024 << 2 = 4096 bytes.
            blockSize = 1024 << checked((int)logBlockSize);
        }
        catch (OverflowException)
        {
            return Rejected(
                Ext4IssueCode.ArithmeticOverflow,
                CheckedOffset(superblockOffset, 24));
        }

        var totalBlocksLow = ReadUInt32(bytes, 4);
        // The high 32 bits of the block count at 336 count only when the 64-bit feature is set.
        // Otherwise the count is the low word alone.
        var totalBlocksHigh = sixtyFourBitEnabled
            ? ReadUInt32(bytes, 336)
            : 0u;
        var totalBlocks = (ulong)totalBlocksHigh << 32 | totalBlocksLow;
        if (totalBlocks == 0)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 4));
        }

        // A 64-bit volume may not claim more than 2^48 − 1 blocks.
        if (sixtyFourBitEnabled && totalBlocks > 0xFFFF_FFFF_FFFFUL)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 4));
        }

        ulong requiredPartitionLength;
        try
        {
            // The size the file system claims must fit inside the resolved partition. For example,
            // 262144 blocks × 4096 bytes = 1 GiB needs a partition of at least 1 GiB.
            requiredPartitionLength = checked(totalBlocks * (ulong)blockSize);
        }
        catch (OverflowException)
        {
            return Rejected(
                Ext4IssueCode.ArithmeticOverflow,
                CheckedOffset(superblockOffset, 4));
        }
        if (requiredPartitionLength > checked((ulong)partitionLength))
        {
            return Rejected(
                Ext4IssueCode.RangeOutsidePartition,
                CheckedOffset(superblockOffset, 4));
        }

        // Reserved blocks follow the same low/high split as the total. More than half of all
        // blocks reserved is treated as corrupt.
        ulong reservedBlocks = ReadUInt32(bytes, 8);
        if (sixtyFourBitEnabled)
        {
            reservedBlocks |= (ulong)ReadUInt32(bytes, 340) << 32;
        }
        if (reservedBlocks > totalBlocks / 2)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 8));
        }

        // The first data block must be 1 for 1 KiB blocks without bigalloc and 0 in every other
        // case. It must also lie below the total, which keeps remainingDataBlocks positive later
        // on.
        var firstDataBlock = ReadUInt32(bytes, 20);
        if ((bigAllocEnabled && firstDataBlock != 0)
            || (!bigAllocEnabled && blockSize == 1024 && firstDataBlock != 1)
            || (!bigAllocEnabled && blockSize != 1024 && firstDataBlock != 0)
            || totalBlocks <= firstDataBlock)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 20));
        }

        var blocksPerGroup = ReadUInt32(bytes, 32);
        var clustersPerGroup = ReadUInt32(bytes, 36);
        var inodesPerGroup = ReadUInt32(bytes, 40);
        var inodeCount = ReadUInt32(bytes, 0);
        // A zero blocks-per-group would divide by zero in the group count further down.
        if (blocksPerGroup == 0)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 32));
        }
        // Clusters per group must be a nonzero multiple of 8.
        if (clustersPerGroup == 0 || (clustersPerGroup & 7) != 0)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 36));
        }
        // This is a first coarse bound: no more inodes per group than bits in one block. For
        // example, a 4096-byte block allows at most 32768.
        if (inodesPerGroup == 0 || inodesPerGroup > checked((uint)blockSize * 8))
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 40));
        }
        if (inodeCount == 0)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 0));
        }
        // The groups-per-flex log at 372 is bounded only when flex block groups are enabled.
        if ((incompatibleFeatures & IncompatibleFlexBlockGroups) != 0 && bytes[372] > 31)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 372));
        }

        // A cap of 18 keeps 1024 << log within int range (256 MiB at most).
        var logClusterSize = ReadUInt32(bytes, 28);
        if (logClusterSize > 18)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 28));
        }

        int clusterSize;
        try
        {
            clusterSize = 1024 << checked((int)logClusterSize);
        }
        catch (OverflowException)
        {
            return Rejected(
                Ext4IssueCode.ArithmeticOverflow,
                CheckedOffset(superblockOffset, 28));
        }

        // Without bigalloc, a cluster is exactly one block. Its log and per-group count must then
        // match the block values, and a group may not exceed one bitmap block's worth of bits.
        if (!bigAllocEnabled)
        {
            if (logClusterSize != logBlockSize
                || clustersPerGroup != blocksPerGroup
                || blocksPerGroup > checked((uint)blockSize * 8))
            {
                return Rejected(
                    Ext4IssueCode.InvalidGeometry,
                    CheckedOffset(superblockOffset, 28));
            }
        }
        else
        {
            // With bigalloc, a cluster is at least one block, and the per-group clusters must fit
            // one bitmap block.
            if (logClusterSize < logBlockSize
                || clustersPerGroup > checked((uint)blockSize * 8))
            {
                return Rejected(
                    Ext4IssueCode.InvalidGeometry,
                    CheckedOffset(superblockOffset, 28));
            }

            // For example, 4096-byte blocks (log 2) with 16384-byte clusters (log 4) give 4 blocks
            // per cluster. Then 32768 clusters per group must match 131072 blocks per group.
            var blocksPerCluster = 1UL << checked((int)(logClusterSize - logBlockSize));
            ulong expectedBlocksPerGroup;
            try
            {
                expectedBlocksPerGroup = checked(clustersPerGroup * blocksPerCluster);
            }
            catch (OverflowException)
            {
                return Rejected(
                    Ext4IssueCode.ArithmeticOverflow,
                    CheckedOffset(superblockOffset, 36));
            }
            if (expectedBlocksPerGroup != blocksPerGroup)
            {
                return Rejected(
                    Ext4IssueCode.InvalidGeometry,
                    CheckedOffset(superblockOffset, 32));
            }
        }

        // This cannot underflow, because totalBlocks > firstDataBlock was enforced above.
        var remainingDataBlocks = totalBlocks - firstDataBlock;

        ulong groupCount;
        try
        {
            // This is a ceiling division. For example, 262144 blocks from block 0 at 32768 per
            // group give 8 groups, and 8193 blocks from block 1 at 8192 per group give 1 group.
            groupCount = checked(
                remainingDataBlocks / blocksPerGroup
                + (remainingDataBlocks % blocksPerGroup != 0 ? 1UL : 0UL));
        }
        catch (OverflowException)
        {
            return Rejected(
                Ext4IssueCode.ArithmeticOverflow,
                CheckedOffset(superblockOffset, 32));
        }

        ulong computedInodeCount;
        try
        {
            // The stored inode count must equal groups × inodes per group exactly. For example, 8
            // groups × 8192 = 65536.
            computedInodeCount = checked(groupCount * inodesPerGroup);
        }
        catch (OverflowException)
        {
            return Rejected(
                Ext4IssueCode.ArithmeticOverflow,
                CheckedOffset(superblockOffset, 40));
        }

        if (computedInodeCount > uint.MaxValue || inodeCount != (uint)computedInodeCount)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 0));
        }

        // Free block counts use the same 64-bit high-word rule, at 344. The offset reported points
        // at whichever free count overflowed, blocks being checked first.
        ulong freeBlocks = ReadUInt32(bytes, 12);
        if (sixtyFourBitEnabled)
        {
            freeBlocks |= (ulong)ReadUInt32(bytes, 344) << 32;
        }
        var freeInodes = ReadUInt32(bytes, 16);
        if (freeBlocks > totalBlocks || freeInodes > inodeCount)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, freeBlocks > totalBlocks ? 12 : 16));
        }

        var revisionLevel = ReadUInt32(bytes, 76);
        var firstNonReservedInodeValue = ReadUInt32(bytes, 84);
        var inodeSizeValue = ReadUInt16(bytes, 88);
        uint firstNonReservedInode;
        int inodeSize;
        // Revision 0 headers have no inode-size fields, so the fixed defaults apply. Revision 1
        // reads them from the header, and any higher revision is rejected.
        if (revisionLevel == 0)
        {
            firstNonReservedInode = 11;
            inodeSize = 128;
        }
        else if (revisionLevel == 1)
        {
            firstNonReservedInode = firstNonReservedInodeValue;
            inodeSize = inodeSizeValue;
            // A revision-1 inode size must be a power of two from 128 up to the block size. The
            // first usable inode must be between 11 and the inode count.
            if (inodeSize < 128
                || inodeSize > blockSize
                || !IsPowerOfTwo(inodeSize)
                || firstNonReservedInode < 11
                || firstNonReservedInode > inodeCount)
            {
                return Rejected(
                    Ext4IssueCode.InvalidInodeSize,
                    CheckedOffset(superblockOffset, 88));
            }
        }
        else
        {
            return Rejected(
                Ext4IssueCode.UnsupportedRevision,
                CheckedOffset(superblockOffset, 76));
        }

        // The two 16-bit extra-size fields at 348 and 350 may not exceed the space past the base
        // 128 bytes. For example, a 256-byte inode allows at most 128.
        if ((readOnlyCompatibleFeatures & ReadOnlyCompatibleExtraInodeSize) != 0 && inodeSize > 128)
        {
            var extraInodeSize = inodeSize - 128;
            if (ReadUInt16(bytes, 348) > extraInodeSize)
            {
                return Rejected(
                    Ext4IssueCode.InvalidInodeSize,
                    CheckedOffset(superblockOffset, 348));
            }
            if (ReadUInt16(bytes, 350) > extraInodeSize)
            {
                return Rejected(
                    Ext4IssueCode.InvalidInodeSize,
                    CheckedOffset(superblockOffset, 350));
            }
        }

        // Zero means there is no orphan list. Otherwise the head must be a non-reserved inode
        // within the table.
        var lastOrphanInode = ReadUInt32(bytes, 232);
        if (lastOrphanInode != 0)
        {
            if (lastOrphanInode < firstNonReservedInode || lastOrphanInode > inodeCount)
            {
                return Rejected(
                    Ext4IssueCode.InvalidGeometry,
                    CheckedOffset(superblockOffset, 232));
            }
        }

        // In the example of 4096-byte blocks and 256-byte inodes, 16 inodes fit per block. With
        // 32768 blocks per group, a group may hold at most 16 × 32764 = 524224 inodes, and the
        // count must be a multiple of both 8 and 16.
        var inodesPerBlock = blockSize / inodeSize;
        var maximumInodesPerGroup = blocksPerGroup > 4
            ? checked((ulong)inodesPerBlock * (blocksPerGroup - 4UL))
            : 0UL;
        if (inodesPerBlock == 0
            || inodesPerGroup < inodesPerBlock
            || (inodesPerGroup & 7) != 0
            || inodesPerGroup % inodesPerBlock != 0
            || inodesPerGroup > maximumInodesPerGroup)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 40));
        }

        // Group descriptors are always 32 bytes without the 64-bit feature. With it, the size at
        // 254 must be a power of two from 64 to 1024.
        int descriptorSize;
        if (!sixtyFourBitEnabled)
        {
            descriptorSize = 32;
        }
        else
        {
            descriptorSize = ReadUInt16(bytes, 254);
            if (descriptorSize < 64
                || descriptorSize > 1024
                || !IsPowerOfTwo(descriptorSize))
            {
                return Rejected(
                    Ext4IssueCode.InvalidDescriptorSize,
                    CheckedOffset(superblockOffset, 254));
            }
        }

        // Reserved group descriptor table blocks.
        if (ReadUInt16(bytes, 206) > blockSize / 4)
        {
            return Rejected(
                Ext4IssueCode.InvalidGeometry,
                CheckedOffset(superblockOffset, 206));
        }

        // With meta block groups, the first meta group at 260 may not exceed the number of
        // descriptor blocks. For example, 4096 / 64 = 64 descriptors per block, so 130 groups need
        // 3 blocks.
        if ((incompatibleFeatures & IncompatibleMetaBlockGroups) != 0)
        {
            var descriptorsPerBlock = checked((ulong)blockSize / (ulong)descriptorSize);
            var descriptorBlockCount = groupCount / descriptorsPerBlock
                + (groupCount % descriptorsPerBlock != 0 ? 1UL : 0UL);
            if (ReadUInt32(bytes, 260) > descriptorBlockCount)
            {
                return Rejected(
                    Ext4IssueCode.InvalidGeometry,
                    CheckedOffset(superblockOffset, 260));
            }
        }

        // Feature pairing rules run only after geometry passes. A non-null result is returned
        // unchanged as the rejection.
        var featureFailure = ValidateFeatureCombinations(
            compatibleFeatures,
            incompatibleFeatures,
            readOnlyCompatibleFeatures,
            sixtyFourBitEnabled,
            extentsEnabled,
            metadataChecksumsEnabled,
            bigAllocEnabled,
            bytes[374],
            superblockOffset);
        if (featureFailure is not null)
        {
            return featureFailure;
        }

        // Quota and orphan-file inode numbers must lie inside the inode table.
        foreach (var anchorOffset in new[] { 576, 580, 620, 640 })
        {
            // Zero means unused. Any other value must be above 2 and not above the inode count.
            var anchorNumber = ReadUInt32(bytes, anchorOffset);
            if (anchorNumber != 0
                && (anchorNumber <= 2 || anchorNumber > inodeCount))
            {
                return Rejected(
                    Ext4IssueCode.InvalidGeometry,
                    CheckedOffset(superblockOffset, anchorOffset));
            }
        }

        // When the orphan-file feature is on, its inode is required. Zero fails, because it is
        // below firstNonReservedInode.
        if ((compatibleFeatures & CompatibleOrphanFile) != 0)
        {
            var orphanFileInodeNumber = ReadUInt32(bytes, 640);
            if (orphanFileInodeNumber < firstNonReservedInode || orphanFileInodeNumber > inodeCount)
            {
                return Rejected(
                    Ext4IssueCode.InvalidGeometry,
                    CheckedOffset(superblockOffset, 640));
            }
        }

        // The bytes are copied so they outlive the span and can be stored in the descriptor.
        // Parsing them big-endian keeps the Guid's byte order equal to the on-disk order.
        var uuidBytes = bytes.Slice(104, 16).ToArray();
        var uuid = new Guid(uuidBytes, bigEndian: true);
        byte checksumType = 0;
        uint metadataChecksumSeed = 0;
        var superblockChecksumVerified = false;
        // Checksum verification happens only with metadata checksums enabled, and only checksum
        // type 1 is accepted.
        if (metadataChecksumsEnabled)
        {
            checksumType = bytes[373];
            if (checksumType != 1)
            {
                return Rejected(
                    Ext4IssueCode.UnsupportedChecksumType,
                    CheckedOffset(superblockOffset, 373));
            }

            var storedChecksum = ReadUInt32(bytes, SuperblockChecksumOffset);
            // The CRC32C covers bytes 0–1019 and is compared with the 32-bit value stored at 1020.
            if (Crc32C.Update(Crc32C.GetInitialCrc(), bytes.Slice(0, SuperblockChecksumOffset)) != storedChecksum)
            {
                return Rejected(
                    Ext4IssueCode.SuperblockChecksumMismatch,
                    CheckedOffset(superblockOffset, SuperblockChecksumOffset));
            }

            // The seed comes from the explicit field at 624 when the checksum-seed feature is set,
            // and otherwise from a CRC32C of the UUID bytes.
            metadataChecksumSeed = (incompatibleFeatures & IncompatibleChecksumSeed) != 0
                ? ReadUInt32(bytes, 624)
                : Crc32C.Update(Crc32C.GetInitialCrc(), uuidBytes);
            superblockChecksumVerified = true;
        }

        var needsJournalReplay = (incompatibleFeatures & IncompatibleRecover) != 0;
        var state = ReadUInt16(bytes, 58);
        var cleanlyUnmounted = (state & StateCleanlyUnmounted) != 0;
        var hasErrors = (state & StateErrorsDetected) != 0;
        // Orphans count as pending if the state flag is set, the orphan list head is nonzero, or
        // the orphan-present feature bit is on.
        var orphansPending = (state & StateOrphansBeingRecovered) != 0
            || lastOrphanInode != 0
            || (readOnlyCompatibleFeatures & ReadOnlyCompatibleOrphanPresent) != 0;

        // Everything added from here on is non-fatal. A volume with any of these issues is still
        // returned, with ValidatedWithIssues status.
        var issues = new List<Ext4ProbeIssue>();
        var unknownIncompatibleFeatures =
            incompatibleFeatures & ~KnownIncompatibleFeatures;
        var unsupportedIncompatibleFeatures =
            incompatibleFeatures & KnownIncompatibleFeatures & ~SupportedIncompatibleFeatures;
        var rejectedIncompatibleFeatures =
            unknownIncompatibleFeatures | unsupportedIncompatibleFeatures;
        if (rejectedIncompatibleFeatures != 0)
        {
            issues.Add(new Ext4ProbeIssue(
                Ext4IssueCode.UnsupportedIncompatibleFeature,
                CheckedOffset(superblockOffset, 96),
                rejectedIncompatibleFeatures));
        }
        // Bigalloc passed geometry validation but is still flagged as an unsupported
        // read-only-compatible feature.
        if (bigAllocEnabled)
        {
            issues.Add(new Ext4ProbeIssue(
                Ext4IssueCode.UnsupportedReadOnlyCompatibleFeature,
                CheckedOffset(superblockOffset, 100),
                ReadOnlyCompatibleBigAlloc));
        }

        if (needsJournalReplay)
        {
            issues.Add(new Ext4ProbeIssue(
                Ext4IssueCode.JournalReplayRequired,
                CheckedOffset(superblockOffset, 96),
                IncompatibleRecover));
        }
        // A cleared clean bit in the state field is reported even when no other problem exists.
        if (!cleanlyUnmounted)
        {
            issues.Add(new Ext4ProbeIssue(
                Ext4IssueCode.FilesystemNotClean,
                CheckedOffset(superblockOffset, 58),
                null));
        }
        if (hasErrors)
        {
            issues.Add(new Ext4ProbeIssue(
                Ext4IssueCode.FileSystemErrors,
                CheckedOffset(superblockOffset, 58),
                null));
        }
        if (orphansPending)
        {
            // The reported offset follows the first cause that applies: the state field, then the
            // orphan list head, then the feature word. The feature mask is attached only when the
            // orphan-present bit caused the issue.
            issues.Add(new Ext4ProbeIssue(
                Ext4IssueCode.OrphanRecoveryPending,
                (state & StateOrphansBeingRecovered) != 0
                    ? CheckedOffset(superblockOffset, 58)
                    : lastOrphanInode != 0
                        ? CheckedOffset(superblockOffset, 232)
                        : CheckedOffset(superblockOffset, 100),
                (readOnlyCompatibleFeatures & ReadOnlyCompatibleOrphanPresent) != 0
                    ? (uint?)ReadOnlyCompatibleOrphanPresent
                    : null));
        }

        // Clean means that no issue of any kind was recorded above.
        var isClean = issues.Count == 0;
        // The directory hasher and inode header are built from the same validated buffer, and the
        // inode header also gets the checked inode count and first usable inode.
        var directoryHasher = ReadDirectoryHasher(bytes);
        var inodeHeader = Ext4InodeHeader.Parse(
            bytes,
            compatibleFeatures,
            readOnlyCompatibleFeatures,
            inodeCount,
            firstNonReservedInode);
        var descriptor = new Ext4VolumeDescriptor(
            partitionOffset,
            partitionLength,
            superblockOffset,
            uuid,
            uuidBytes,
            GetZeroPaddedString(bytes.Slice(120, 16)),
            blockSize,
            clusterSize,
            totalBlocks,
            requiredPartitionLength,
            firstDataBlock,
            blocksPerGroup,
            clustersPerGroup,
            inodesPerGroup,
            groupCount,
            inodeCount,
            firstNonReservedInode,
            inodeSize,
            descriptorSize,
            compatibleFeatures,
            incompatibleFeatures,
            readOnlyCompatibleFeatures,
            metadataChecksumsEnabled,
            superblockChecksumVerified,
            checksumType,
            metadataChecksumSeed,
            (incompatibleFeatures & IncompatibleEncrypt) != 0,
            bytes[374],
            needsJournalReplay,
            hasErrors,
            lastOrphanInode,
            orphansPending,
            isClean)
        {
            // These properties are copied raw from the buffer and are not range-checked here.
            CreatorOperatingSystem = ReadUInt32(bytes, 72),
            FirstMetaBlockGroup = ReadUInt32(bytes, 260),
            LogGroupsPerFlex = bytes[372],
            BackupBlockGroup0 = ReadUInt32(bytes, 588),
            BackupBlockGroup1 = ReadUInt32(bytes, 592),
        };
        // Both are attached after construction, before the cancellation check that precedes the
        // return.
        descriptor.SetContext(directoryHasher);
        descriptor.SetState(inodeHeader);
        cancellationToken.ThrowIfCancellationRequested();
        return new Ext4ProbeResult(
            isClean ? Ext4ProbeStatus.Validated : Ext4ProbeStatus.ValidatedWithIssues,
            descriptor,
            issues);
    }

    private static DirectoryHasher ReadDirectoryHasher(ReadOnlySpan<byte> bytes) =>
        DirectoryHasher.FromSuperblock(bytes);

    /// <summary>
    /// Rejects feature sets that cannot coexist on a consistent volume.
    /// </summary>
    private static Ext4ProbeResult? ValidateFeatureCombinations(
        uint compatibleFeatures,
        uint incompatibleFeatures,
        uint readOnlyCompatibleFeatures,
        bool sixtyFourBitEnabled,
        bool extentsEnabled,
        bool metadataChecksumsEnabled,
        bool bigAllocEnabled,
        byte encryptionLevel,
        long superblockOffset)
    {
        // The rules are tried in order and the first match wins. Its offset points at the feature
        // word holding the conflicting bit.
        if (metadataChecksumsEnabled
            && (readOnlyCompatibleFeatures & ReadOnlyCompatibleGroupDescriptorChecksum) != 0)
        {
            return Rejected(
                Ext4IssueCode.InvalidFeatureCombination,
                CheckedOffset(superblockOffset, 100));
        }
        if (sixtyFourBitEnabled && !extentsEnabled)
        {
            return Rejected(
                Ext4IssueCode.InvalidFeatureCombination,
                CheckedOffset(superblockOffset, 96));
        }
        if (bigAllocEnabled && !extentsEnabled)
        {
            return Rejected(
                Ext4IssueCode.InvalidFeatureCombination,
                CheckedOffset(superblockOffset, 100));
        }
        if ((incompatibleFeatures & IncompatibleChecksumSeed) != 0 && !metadataChecksumsEnabled)
        {
            return Rejected(
                Ext4IssueCode.InvalidFeatureCombination,
                CheckedOffset(superblockOffset, 96));
        }
        if ((incompatibleFeatures & IncompatibleMetaBlockGroups) != 0
            && (compatibleFeatures & CompatibleResizeInode) != 0)
        {
            return Rejected(
                Ext4IssueCode.InvalidFeatureCombination,
                CheckedOffset(superblockOffset, 96));
        }
        if ((readOnlyCompatibleFeatures & ReadOnlyCompatibleOrphanPresent) != 0
            && (compatibleFeatures & CompatibleOrphanFile) == 0)
        {
            return Rejected(
                Ext4IssueCode.InvalidFeatureCombination,
                CheckedOffset(superblockOffset, 100));
        }
        // When the encrypt feature is set, the byte at 374 must be zero.
        if ((incompatibleFeatures & IncompatibleEncrypt) != 0 && encryptionLevel != 0)
        {
            return Rejected(
                Ext4IssueCode.InvalidFeatureCombination,
                CheckedOffset(superblockOffset, 374));
        }

        return null;
    }

    /// <summary>
    /// This function resolves absolute partition and superblock offsets from the source length and
    /// options. It returns false with a single-issue rejection when the range cannot hold a
    /// superblock.
    /// </summary>
    private static bool TryResolveRange(
        long sourceLength,
        Ext4ProbeOptions options,
        out long partitionOffset,
        out long partitionLength,
        out long superblockOffset,
        out Ext4ProbeResult? failure)
    {
        partitionOffset = options.PartitionOffset;
        partitionLength = 0;
        superblockOffset = 0;
        failure = null;

        // A negative length or an offset outside the source gives a rejection with no offset,
        // because no valid position exists to report.
        if (sourceLength < 0 || partitionOffset < 0 || partitionOffset > sourceLength)
        {
            failure = Rejected(
                Ext4IssueCode.RangeOutsidePartition,
                null);
            return false;
        }

        if (options.PartitionLength is { } requestedPartitionLength)
        {
            partitionLength = requestedPartitionLength;
            if (partitionLength <= 0)
            {
                failure = Rejected(Ext4IssueCode.RangeOutsidePartition, partitionOffset);
                return false;
            }

            long requestedPartitionEnd;
            try
            {
                // An explicit length must be positive, and offset plus length must neither
                // overflow nor pass the source end.
                requestedPartitionEnd = checked(partitionOffset + partitionLength);
            }
            catch (OverflowException)
            {
                failure = Rejected(Ext4IssueCode.ArithmeticOverflow, partitionOffset);
                return false;
            }
            if (requestedPartitionEnd > sourceLength)
            {
                failure = Rejected(Ext4IssueCode.RangeOutsidePartition, partitionOffset);
                return false;
            }
        }
        else
        {
            // The caller-owned source may grow after this snapshot. Keep the
            // resulting logical view fixed instead of silently exposing the
            // grown suffix through a consumer's partition-absolute reads.
            partitionLength = sourceLength - partitionOffset;
        }

        try
        {
            var partitionEnd = checked(partitionOffset + partitionLength);
            // The superblock must end inside the partition, so a partition needs at least 2048
            // bytes.
            superblockOffset = checked(partitionOffset + SuperblockOffset);
            var superblockEnd = checked(superblockOffset + SuperblockSize);
            if (partitionEnd > sourceLength)
            {
                failure = Rejected(Ext4IssueCode.RangeOutsidePartition, partitionOffset);
                return false;
            }
            if (superblockEnd > partitionEnd)
            {
                // For example, a 1500-byte partition reports its end, offset + 1500, while a
                // 500-byte one reports superblockOffset, whichever is larger.
                failure = Rejected(
                    Ext4IssueCode.TruncatedImage,
                    Math.Max(superblockOffset, partitionEnd));
                return false;
            }
        }
        catch (OverflowException)
        {
            failure = Rejected(Ext4IssueCode.ArithmeticOverflow, partitionOffset);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every result, including early rejections, passes through here. A canceled token or a
    /// VerifyUnchanged failure therefore replaces the result with an exception.
    /// </summary>
    private static Ext4ProbeResult Complete(
        IRandomAccessImageSource source,
        Ext4ProbeResult result,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// This builds a NotFound result with no descriptor. It is used only for the magic mismatch.
    /// </summary>
    private static Ext4ProbeResult Failure(
        Ext4IssueCode issueCode,
        long? offset) =>
        new(
            Ext4ProbeStatus.NotFound,
            null,
            [new Ext4ProbeIssue(issueCode, offset, null)]);

    /// <summary>
    /// This builds a Rejected result with no descriptor and a single issue.
    /// </summary>
    private static Ext4ProbeResult Rejected(
        Ext4IssueCode issueCode,
        long? offset) =>
        new(
            Ext4ProbeStatus.Rejected,
            null,
            [new Ext4ProbeIssue(issueCode, offset, null)]);

    /// <summary>
    /// All superblock integers are little-endian. Every offset used is a constant inside the
    /// 1024-byte buffer.
    /// </summary>
    private static ushort ReadUInt16(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));

    private static uint ReadUInt32(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));

    /// <summary>
    /// This cannot overflow for superblock fields, since TryResolveRange already proved
    /// superblockOffset + 1024 fits in a long.
    /// </summary>
    private static long CheckedOffset(long baseOffset, int fieldOffset) =>
        checked(baseOffset + fieldOffset);

    /// <summary>
    /// For example, 256 &amp; 255 = 0 passes, and 384 &amp; 383 = 256 fails.
    /// </summary>
    private static bool IsPowerOfTwo(int value) => value > 0 && (value & (value - 1)) == 0;

    /// <summary>
    /// Decoding stops at the first zero byte, so trailing padding never becomes part of the string.
    /// </summary>
    private static string GetZeroPaddedString(ReadOnlySpan<byte> source)
    {
        var terminator = source.IndexOf((byte)0);
        var value = terminator >= 0 ? source[..terminator] : source;
        return System.Text.Encoding.UTF8.GetString(value);
    }
}
