/*
 * Reads one ext4 block group descriptor from an image and accepts it only after checksum, bounds
 * and overlap checks. ReadAsync probes the volume and turns any probe outcome other than a
 * traversal-ready volume into a result carrying a single issue. For a usable volume,
 * ReadFromPartitionAsync finds the descriptor's byte position with TrySupportedRange and
 * FirstTableBlock, reads exactly DescriptorSize bytes, and hands them to DecodeValidated.
 * DecodeValidated verifies the 16-bit checksum, decodes the fields, and lets TryGetValidatedRanges
 * reject counts, flags and block numbers that are out of bounds or collide with other metadata.
 * Every rejection names one issue code and the absolute byte offset of the field at fault.
 */
using System.Buffers.Binary;
using Acquisition;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

public static class Ext4GroupDescriptorReader
{
    /// <summary>
    /// Feature bits are tested against different feature words. FlexBlockGroups and MetaBlockGroups
    /// use FeatureIncompat, SparseSuper2 uses FeatureCompat, and SparseSuper, GdtCsum and
    /// MetadataCsum use FeatureReadOnlyCompatible, so equal values here never clash.
    /// </summary>
    private const uint FlexBlockGroupsFeature = 0x0200;
    private const uint MetaBlockGroupsFeature = 0x0010;
    private const uint SparseSuper2Feature = 0x0200;
    private const uint SparseSuperFeature = 0x0001;
    private const uint GdtCsumFeature = 0x0010;
    private const uint MetadataCsumFeature = 0x0400;
    /// <summary>
    /// A descriptor whose flags have any bit set outside this mask is rejected with
    /// InvalidGroupFlags.
    /// </summary>
    private const ushort KnownGroupFlags = 0x0007;
    /// <summary>
    /// Byte position of the stored 16-bit checksum inside a descriptor, which is also the field
    /// offset reported when the checksum does not match.
    /// </summary>
    private const int ChecksumOffset = 30;

    /// <summary>
    /// Probes the whole volume on every call before reading the descriptor. Because cancellation is
    /// checked before the null check, a cancelled token throws even when source is null.
    /// </summary>
    public static async ValueTask<Ext4GroupDescriptorReadResult> ReadAsync(
        IRandomAccessImageSource source,
        uint groupNumber,
        Ext4ProbeOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(source);

        var probeOptions = options ?? new Ext4ProbeOptions();
        var probe = await Ext4VolumeProbe.ProbeAsync(source, probeOptions, cancellationToken).ConfigureAwait(false);
        // A Traversable status with a missing or not-ready volume falls through both switches to
        // Rejected and VolumeProbeRejected.
        if (probe.Status != Ext4ProbeStatus.Traversable || probe.Volume is null || !probe.Volume.IsTraversalReady)
        {
            var status = probe.Status switch
            {
                Ext4ProbeStatus.NotFound => Ext4MetadataReadStatus.NotFound,
                Ext4ProbeStatus.Pending => Ext4MetadataReadStatus.Pending,
                _ => Ext4MetadataReadStatus.Rejected
            };
            var code = probe.Status switch
            {
                Ext4ProbeStatus.NotFound => Ext4MetadataIssueCode.VolumeNotFound,
                Ext4ProbeStatus.Pending => Ext4MetadataIssueCode.VolumeNotTraversalReady,
                _ => Ext4MetadataIssueCode.VolumeProbeRejected
            };
            // Points the issue at the first probe issue that has an offset, otherwise at the
            // partition offset clamped to zero.
            var reportOffset = ReportOffset(probe, probeOptions.PartitionOffset);
            return Finish(
                source,
                cancellationToken,
                new Ext4GroupDescriptorReadResult(
                    status,
                    probe.Volume,
                    null,
                    new[] { new Ext4MetadataIssue(code, reportOffset, groupNumber) }));
        }

        // A group number past GroupCount is a caller error, so it throws instead of producing a
        // rejection.
        if (groupNumber >= probe.Volume.GroupCount)
        {
            throw new ArgumentOutOfRangeException(nameof(groupNumber));
        }

        var partition = new Ext4PartitionReader(source, probe.Volume, cancellationToken);
        return await ReadFromPartitionAsync(partition, groupNumber).ConfigureAwait(false);
    }

    /// <summary>
    /// Entry point for callers that already hold a partition reader, so it repeats the group range
    /// check that ReadAsync makes.
    /// </summary>
    internal static async ValueTask<Ext4GroupDescriptorReadResult> ReadFromPartitionAsync(
        Ext4PartitionReader partition,
        uint groupNumber)
    {
        ArgumentNullException.ThrowIfNull(partition);

        var volume = partition.Volume;
        if (groupNumber >= volume.GroupCount)
        {
            throw new ArgumentOutOfRangeException(nameof(groupNumber));
        }

        if (!TrySupportedRange(
            partition,
            groupNumber,
            out var location,
            out var locationIssue))
        {
            return partition.Observe(ErrorResult(
                volume,
                locationIssue!));
        }

        // The buffer length decides the field layout later: ReadRawDescriptor reads the high
        // halves only when it holds at least 64 bytes.
        var descriptorBytes = new byte[volume.DescriptorSize];
        var fetchedBytes = await partition.ReadAsync(
            location.ByteOffset,
            descriptorBytes).ConfigureAwait(false);
        // On a short read the issue points at the first byte not read; a descriptor at 12416 with
        // 20 bytes fetched reports 12436.
        if (fetchedBytes != descriptorBytes.Length)
        {
            var truncatedOffset = checked(location.ByteOffset + fetchedBytes);
            return partition.Observe(ErrorResult(
                volume,
                Issue(
                    Ext4MetadataIssueCode.TruncatedMetadata,
                    truncatedOffset,
                    groupNumber)));
        }

        return DecodeValidated(
            partition,
            groupNumber,
            location,
            descriptorBytes);
    }

    private static Ext4GroupDescriptorReadResult DecodeValidated(
        Ext4PartitionReader partition,
        uint groupNumber,
        GroupLocation location,
        ReadOnlySpan<byte> descriptorBytes)
    {
        var volume = partition.Volume;
        // The stored checksum is read even when no checksum feature is set, because it is copied
        // into the descriptor either way.
        var storedChecksum = ReadUInt16(descriptorBytes, ChecksumOffset);

        // MetadataCsum takes precedence: when both features are set, only the seeded checksum is
        // checked and the legacy one is ignored.
        var hasMetadataChecksum = (volume.FeatureReadOnlyCompatible & MetadataCsumFeature) != 0;
        var hasLegacyChecksum = !hasMetadataChecksum && (volume.FeatureReadOnlyCompatible & GdtCsumFeature) != 0;
        var hasChecksum = hasMetadataChecksum || hasLegacyChecksum;
        if (hasChecksum &&
            (hasMetadataChecksum
                ? Ext4Checksum.ComputeGroupDescriptorChecksum(volume.MetadataChecksumSeed, groupNumber, descriptorBytes)
                : Ext4Checksum.ComputeGroupDescriptorCrc16(volume, groupNumber, descriptorBytes)) != storedChecksum)
        {
            return partition.Observe(ErrorResult(
                volume,
                Issue(
                    Ext4MetadataIssueCode.GroupDescriptorChecksumMismatch,
                    location,
                    groupNumber,
                    ChecksumOffset)));
        }

        // Decoding happens only after the checksum passes, so a corrupted descriptor is reported
        // as a checksum mismatch rather than as a range error.
        var raw = ReadRawDescriptor(descriptorBytes);
        if (!TryGetValidatedRanges(
            volume,
            groupNumber,
            location,
            raw,
            out var layout,
            out var issue))
        {
            return partition.Observe(ErrorResult(volume, issue!));
        }

        var integrityLevel = hasMetadataChecksum
            ? Ext4MetadataIntegrityLevel.MetadataChecksum
            : hasLegacyChecksum
                ? Ext4MetadataIntegrityLevel.LegacyGroupChecksum
                : Ext4MetadataIntegrityLevel.None;

        var descriptor = new Ext4GroupDescriptor(
            groupNumber,
            location.ByteOffset,
            location.BlockNumber,
            layout.FirstBlock,
            layout.BlockCount,
            raw.BlockBitmap,
            raw.InodeBitmap,
            raw.InodeTable,
            layout.TableBlocks,
            raw.FreeBlockCount,
            raw.FreeInodeCount,
            raw.UsedDirCount,
            raw.UnusedInodeCount,
            raw.Flags,
            storedChecksum,
            raw.BlockBitmapChecksum,
            raw.InodeBitmapChecksum,
            hasChecksum,
            hasChecksum,
            integrityLevel);

        return partition.Observe(new Ext4GroupDescriptorReadResult(
            Ext4MetadataReadStatus.Success,
            volume,
            descriptor,
            Array.Empty<Ext4MetadataIssue>()));
    }

    /// <summary>
    /// Finds the descriptor's block and absolute byte offset. With 4096-byte blocks and 64-byte
    /// descriptors there are 64 per block, so group 130 sits at table block 2, index 2. Without
    /// meta block groups that is block 3, at byte 3*4096+128 = 12416 from the partition start.
    /// </summary>
    private static bool TrySupportedRange(
        Ext4PartitionReader partition,
        uint groupNumber,
        out GroupLocation location,
        out Ext4MetadataIssue? issue)
    {
        var volume = partition.Volume;
        location = default;
        issue = null;

        try
        {
            var descriptorsPerBlock = (ulong)volume.BlockSize / (ulong)volume.DescriptorSize;
            // Zero means a descriptor is larger than a block. The issue is reported at a fixed
            // offset from the superblock because no descriptor position exists.
            if (descriptorsPerBlock == 0)
            {
                issue = Issue(
                    Ext4MetadataIssueCode.InvalidGroupDescriptor,
                    ReportOffset(volume.SuperblockOffset, 254),
                    groupNumber);
                return false;
            }

            var tableBlockOffset = groupNumber / descriptorsPerBlock;
            var descriptorIndex = groupNumber % descriptorsPerBlock;
            var firstTableBlock = FirstTableBlock(volume, tableBlockOffset, descriptorsPerBlock);
            var tableBlock = checked(firstTableBlock * (ulong)volume.BlockSize);
            var descriptorDelta = checked(descriptorIndex * (ulong)volume.DescriptorSize);
            var descriptorOffset = checked(tableBlock + descriptorDelta);
            var descriptorEnd = checked(descriptorOffset + (ulong)volume.DescriptorSize);
            ulong volumeEnd = volume.VolumeLength;
            // The table block must lie inside BlocksCount, and the descriptor's last byte must lie
            // inside VolumeLength.
            if (firstTableBlock >= volume.BlocksCount || descriptorEnd > volumeEnd)
            {
                issue = Issue(
                    Ext4MetadataIssueCode.RangeOutsidePartition,
                    ReportOffset(volume, descriptorOffset),
                    groupNumber);
                return false;
            }

            var absoluteOffset = partition.ToAbsoluteOffset(descriptorOffset, (ulong)volume.DescriptorSize);
            location = new GroupLocation(
                firstTableBlock,
                absoluteOffset);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            issue = Issue(
                Ext4MetadataIssueCode.RangeOutsidePartition,
                ReportOffset(volume.SuperblockOffset, 32),
                groupNumber);
            return false;
        }
        catch (OverflowException)
        {
            issue = Issue(
                Ext4MetadataIssueCode.ArithmeticOverflow,
                ReportOffset(volume.SuperblockOffset, 32),
                groupNumber);
            return false;
        }
    }

    /// <summary>
    /// Descriptors of at least 64 bytes join the low halves in the first 32 bytes with high halves
    /// at +32 onward, so a block bitmap low of 0x10 and high of 1 gives 0x1_0000_0010. Shorter
    /// descriptors leave the high parts zero. Flags are always a single 16-bit field.
    /// </summary>
    private static RawGroupDescriptor ReadRawDescriptor(ReadOnlySpan<byte> descriptorBytes)
    {
        var is64Bit = descriptorBytes.Length >= 64;
        return new RawGroupDescriptor(
            DecodeBlockNumber(descriptorBytes, 0, 32, is64Bit),
            DecodeBlockNumber(descriptorBytes, 4, 36, is64Bit),
            DecodeBlockNumber(descriptorBytes, 8, 40, is64Bit),
            DecodeUInt32(descriptorBytes, 12, 44, is64Bit),
            DecodeUInt32(descriptorBytes, 14, 46, is64Bit),
            DecodeUInt32(descriptorBytes, 16, 48, is64Bit),
            DecodeUInt32(descriptorBytes, 28, 50, is64Bit),
            ReadUInt16(descriptorBytes, 18),
            DecodeUInt32(descriptorBytes, 24, 56, is64Bit),
            DecodeUInt32(descriptorBytes, 26, 58, is64Bit));
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins. Each issue points at the low-half
    /// field offset: 0 block bitmap, 4 inode bitmap, 8 inode table, 12 free blocks, 14 free inodes,
    /// 16 used dirs, 18 flags, 28 unused inodes.
    /// </summary>
    private static bool TryGetValidatedRanges(
        Ext4VolumeDescriptor volume,
        uint groupNumber,
        GroupLocation location,
        RawGroupDescriptor raw,
        out GroupLayout layout,
        out Ext4MetadataIssue? issue)
    {
        layout = default;
        issue = null;

        ulong groupFirst;
        ulong groupBlockCount;
        ulong groupEnd;
        ulong itableBlocks;
        ulong inodeTableEnd;
        try
        {
            // FirstDataBlock 1 with 8192 blocks per group puts group 2 at block 16385.
            groupFirst = checked(
                volume.FirstDataBlock +
                (groupNumber * (ulong)volume.BlocksPerGroup));
            if (groupFirst >= volume.BlocksCount)
            {
                issue = Issue(Ext4MetadataIssueCode.InvalidGroupDescriptor, location, groupNumber);
                return false;
            }

            // The last group is clipped to the blocks that remain, so free-block counts are
            // checked against the real size of a short final group.
            groupBlockCount = Math.Min(
                volume.BlocksPerGroup,
                volume.BlocksCount - groupFirst);
            groupEnd = checked(groupFirst + groupBlockCount);
            // The inode table length rounds up to whole blocks: 8192 inodes of 256 bytes is
            // 2097152 bytes, or 512 blocks of 4096.
            var inodeBytes = checked(volume.InodesPerGroup * (ulong)volume.InodeSize);
            itableBlocks = checked(
                (inodeBytes / (ulong)volume.BlockSize) +
                (inodeBytes % (ulong)volume.BlockSize == 0 ? (ulong)0 : 1));
            inodeTableEnd = checked(raw.InodeTable + itableBlocks);
        }
        catch (OverflowException)
        {
            issue = Issue(Ext4MetadataIssueCode.ArithmeticOverflow, location, groupNumber, 8);
            return false;
        }

        // Flags are checked outside the try, because the overflow catch above exits first.
        if ((raw.Flags & ~KnownGroupFlags) != 0)
        {
            issue = Issue(Ext4MetadataIssueCode.InvalidGroupFlags, location, groupNumber, 18);
            return false;
        }

        if (raw.FreeBlockCount > groupBlockCount)
        {
            issue = Issue(Ext4MetadataIssueCode.InvalidGroupDescriptor, location, groupNumber, 12);
            return false;
        }

        if (raw.FreeInodeCount > volume.InodesPerGroup)
        {
            issue = Issue(Ext4MetadataIssueCode.InvalidGroupDescriptor, location, groupNumber, 14);
            return false;
        }

        if (raw.UsedDirCount > volume.InodesPerGroup)
        {
            issue = Issue(Ext4MetadataIssueCode.InvalidGroupDescriptor, location, groupNumber, 16);
            return false;
        }

        if (raw.UnusedInodeCount > volume.InodesPerGroup)
        {
            issue = Issue(Ext4MetadataIssueCode.InvalidGroupDescriptor, location, groupNumber, 28);
            return false;
        }

        // IsDataBlock excludes FirstDataBlock itself, so no bitmap can sit at or before the first
        // data block.
        if (!IsDataBlock(volume, raw.BlockBitmap))
        {
            issue = Issue(Ext4MetadataIssueCode.InvalidGroupDescriptor, location, groupNumber);
            return false;
        }

        if (!IsDataBlock(volume, raw.InodeBitmap))
        {
            issue = Issue(Ext4MetadataIssueCode.InvalidGroupDescriptor, location, groupNumber, 4);
            return false;
        }

        // An empty inode table is rejected, as is one that runs past the end of the volume.
        if (!IsDataBlock(volume, raw.InodeTable) || itableBlocks == 0 || inodeTableEnd > volume.BlocksCount)
        {
            issue = Issue(Ext4MetadataIssueCode.InvalidInodeTable, location, groupNumber, 8);
            return false;
        }

        if (raw.BlockBitmap == raw.InodeBitmap)
        {
            issue = Issue(Ext4MetadataIssueCode.MetadataOverlap, location, groupNumber, 4);
            return false;
        }

        // Both bitmaps must lie outside the inode table's half-open range.
        if (Overlaps(raw.InodeTable, inodeTableEnd, raw.BlockBitmap) ||
            Overlaps(raw.InodeTable, inodeTableEnd, raw.InodeBitmap))
        {
            issue = Issue(Ext4MetadataIssueCode.MetadataOverlap, location, groupNumber, 8);
            return false;
        }

        // This is the block that holds partition byte 1024: block 1 with 1024-byte blocks, block 0
        // otherwise.
        var backupGroup0Block = volume.BlockSize == 1024 ? 1UL : 0;
        if (raw.BlockBitmap == backupGroup0Block ||
            BackupRangeOverlaps(volume, raw.BlockBitmap, checked(raw.BlockBitmap + 1)))
        {
            issue = Issue(Ext4MetadataIssueCode.MetadataOverlap, location, groupNumber);
            return false;
        }

        if (raw.InodeBitmap == backupGroup0Block ||
            BackupRangeOverlaps(volume, raw.InodeBitmap, checked(raw.InodeBitmap + 1)))
        {
            issue = Issue(Ext4MetadataIssueCode.MetadataOverlap, location, groupNumber, 4);
            return false;
        }

        if (Overlaps(raw.InodeTable, inodeTableEnd, backupGroup0Block) ||
            BackupRangeOverlaps(volume, raw.InodeTable, inodeTableEnd))
        {
            issue = Issue(Ext4MetadataIssueCode.MetadataOverlap, location, groupNumber, 8);
            return false;
        }

        // Without flex block groups, all three structures must lie inside this group's own blocks.
        // With the feature set, they may sit in other groups, so only the volume-wide checks above
        // apply.
        if ((volume.FeatureIncompat & FlexBlockGroupsFeature) == 0)
        {
            if (!IsInRange(raw.BlockBitmap, groupFirst, groupEnd))
            {
                issue = Issue(Ext4MetadataIssueCode.InvalidGroupDescriptor, location, groupNumber);
                return false;
            }

            if (!IsInRange(raw.InodeBitmap, groupFirst, groupEnd))
            {
                issue = Issue(Ext4MetadataIssueCode.InvalidGroupDescriptor, location, groupNumber, 4);
                return false;
            }

            if (raw.InodeTable < groupFirst || inodeTableEnd > groupEnd)
            {
                issue = Issue(Ext4MetadataIssueCode.InvalidInodeTable, location, groupNumber, 8);
                return false;
            }
        }

        layout = new GroupLayout(
            groupFirst,
            groupBlockCount,
            itableBlocks);
        return true;
    }

    /// <summary>
    /// Without meta block groups, or for table blocks before FirstMetaBlockGroup, the table follows
    /// the block that holds byte 1024: offset 2 gives block 3 with 4096-byte blocks and block 4
    /// with 1024-byte blocks. Otherwise table block N lives in group N*descriptorsPerBlock, after
    /// that group's superblock copy if it has one. For example, 64 descriptors per block, 32768
    /// blocks per group and offset 3 give group 192 and block 6291456, plus one only if group 192
    /// is a backup group.
    /// </summary>
    private static ulong FirstTableBlock(
        Ext4VolumeDescriptor volume,
        ulong tableBlockOffset,
        ulong descriptorsPerBlock)
    {
        var hasMetaBlockGroups = (volume.FeatureIncompat & MetaBlockGroupsFeature) != 0;
        if (!hasMetaBlockGroups || tableBlockOffset < volume.FirstMetaBlockGroup)
        {
            return checked((volume.BlockSize == 1024 ? 1UL : 0) + tableBlockOffset + 1);
        }

        // The extra block applies only to 1024-byte blocks with FirstDataBlock 0, and only to the
        // first table block.
        var hasBootBlockPadding = volume.BlockSize == 1024 && volume.FirstDataBlock == 0 && tableBlockOffset == 0;
        var tableArrayIndex = checked(tableBlockOffset * descriptorsPerBlock);
        return checked(volume.FirstDataBlock +
            (tableArrayIndex * volume.BlocksPerGroup) +
            (IsBackupGroup(volume, checked((uint)tableArrayIndex)) ? 1UL : 0) +
            (hasBootBlockPadding ? 1UL : 0));
    }

    /// <summary>
    /// Reports whether the half-open range [first, end) hits the primary descriptor table or a
    /// meta-group descriptor block. An empty range never overlaps.
    /// </summary>
    private static bool BackupRangeOverlaps(
        Ext4VolumeDescriptor volume,
        ulong first,
        ulong end)
    {
        if (first >= end)
        {
            return false;
        }

        var descriptorsPerBlock = (ulong)volume.BlockSize / (ulong)volume.DescriptorSize;
        // This path is reached only after TrySupportedRange has succeeded, which already rejected
        // a zero descriptorsPerBlock.
        var descriptorBlocks = CeilDiv(volume.GroupCount, descriptorsPerBlock);
        var hasMetaBlockGroups = (volume.FeatureIncompat & MetaBlockGroupsFeature) != 0;
        var normalDescriptorBlocks = hasMetaBlockGroups
            ? Math.Min(descriptorBlocks, volume.FirstMetaBlockGroup)
            : descriptorBlocks;
        var group0Block = checked(
            (volume.BlockSize == 1024 ? 1UL : 0) +
            1);
        // With 4096-byte blocks, 200 groups and 64 descriptors per block, the primary table spans
        // blocks [1, 5).
        var normalDescriptorEnd = checked(group0Block + normalDescriptorBlocks);
        if (RangesOverlap(first, end, group0Block, normalDescriptorEnd))
        {
            return true;
        }

        if (!hasMetaBlockGroups || normalDescriptorBlocks == descriptorBlocks)
        {
            return false;
        }

        var firstMetaDescriptorBlock = normalDescriptorBlocks;
        // The product is the number of blocks one meta group spans.
        var groupsPerDescriptorBlock = checked(
            descriptorsPerBlock * volume.BlocksPerGroup);
        var firstPostGroup0Block = checked(
            volume.FirstDataBlock +
            (volume.BlockSize == 1024 && volume.FirstDataBlock == 0 ?
                (ulong)2 :
                1));
        // Estimates which meta group the range starts in. Only that meta group's descriptor block
        // and the next one are tested, each through OverlapsMetaBackup.
        var groupsSinceFirst = first <= firstPostGroup0Block ?
            0UL :
            first - volume.FirstDataBlock -
                (volume.BlockSize == 1024 && volume.FirstDataBlock == 0 ? (ulong)2 : 1);
        var firstMetaArrayIndex = Math.Max(
            firstMetaDescriptorBlock,
            CeilDiv(groupsSinceFirst, groupsPerDescriptorBlock));
        if (OverlapsMetaBackup(
            volume,
            descriptorsPerBlock,
            descriptorBlocks,
            firstMetaArrayIndex,
            first,
            end))
        {
            return true;
        }

        // The bound check keeps the +1 from overflowing.
        return firstMetaArrayIndex < ulong.MaxValue &&
            OverlapsMetaBackup(
                volume,
                descriptorsPerBlock,
                descriptorBlocks,
                firstMetaArrayIndex + 1,
                first,
                end);
    }

    /// <summary>
    /// Indices outside [FirstMetaBlockGroup, descriptorBlocks) have no meta descriptor block, so
    /// they never overlap.
    /// </summary>
    private static bool OverlapsMetaBackup(
        Ext4VolumeDescriptor volume,
        ulong descriptorsPerBlock,
        ulong descriptorBlocks,
        ulong arrayIndex,
        ulong first,
        ulong end)
    {
        if (arrayIndex >= descriptorBlocks || arrayIndex < volume.FirstMetaBlockGroup)
        {
            return false;
        }

        var descriptorBlock = FirstTableBlock(volume, arrayIndex, descriptorsPerBlock);
        return descriptorBlock >= first && descriptorBlock < end;
    }

    /// <summary>
    /// Rounds up: 10 over 4 gives 3, and 8 over 4 gives 2.
    /// </summary>
    private static ulong CeilDiv(ulong value, ulong divisor) =>
        (value / divisor) + (value % divisor == 0 ? (ulong)0 : 1);

    /// <summary>
    /// Half-open ranges, so [5,8) and [8,9) do not overlap.
    /// </summary>
    private static bool RangesOverlap(
        ulong firstA,
        ulong endA,
        ulong firstB,
        ulong endB) =>
        firstA < endB && firstB < endA;

    /// <summary>
    /// Group 0 always holds a copy. SparseSuper2 limits copies to the two recorded groups, and
    /// without SparseSuper every group has one. Otherwise only group 1 and powers of 3, 5 or 7 do.
    /// </summary>
    private static bool IsBackupGroup(Ext4VolumeDescriptor volume, uint group)
    {
        if (group == 0)
        {
            return true;
        }

        if ((volume.FeatureCompat & SparseSuper2Feature) != 0)
        {
            return group == volume.BackupBlockGroup0 || group == volume.BackupBlockGroup1;
        }

        return (volume.FeatureReadOnlyCompatible & SparseSuperFeature) == 0 ||
            group == 1 ||
            IsPowerOfConfiguredFactor(group, 3) ||
            IsPowerOfConfiguredFactor(group, 5) ||
            IsPowerOfConfiguredFactor(group, 7);
    }

    /// <summary>
    /// Divides out the factor repeatedly: 27 becomes 9, then 3, then 1, which is true. 45 stops at
    /// 5, which is false. Zero skips the loop and returns false.
    /// </summary>
    private static bool IsPowerOfConfiguredFactor(uint value, uint factor)
    {
        while (value > 1 && value % factor == 0)
        {
            value /= factor;
        }

        return value == 1;
    }

    /// <summary>
    /// The lower bound is strict, so FirstDataBlock itself does not count as a data block.
    /// </summary>
    private static bool IsDataBlock(Ext4VolumeDescriptor volume, ulong block) =>
        block > volume.FirstDataBlock && block < volume.BlocksCount;

    private static bool IsInRange(ulong value, ulong first, ulong end) =>
        value >= first && value < end;

    private static bool Overlaps(ulong first, ulong end, ulong value) =>
        value >= first && value < end;

    /// <summary>
    /// The high word is shifted only for 64-byte layouts; 32-byte descriptors yield 32-bit block
    /// numbers.
    /// </summary>
    private static ulong DecodeBlockNumber(
        ReadOnlySpan<byte> bytes,
        int loOffset,
        int hiOffset,
        bool is64Bit) =>
        ReadUInt32(bytes, loOffset) |
        (is64Bit ? (ulong)ReadUInt32(bytes, hiOffset) << 32 : 0);

    /// <summary>
    /// Joins two 16-bit halves into one count, using the low half alone when the descriptor is
    /// shorter than 64 bytes.
    /// </summary>
    private static uint DecodeUInt32(
        ReadOnlySpan<byte> bytes,
        int loOffset,
        int hiOffset,
        bool is64Bit) =>
        ReadUInt16(bytes, loOffset) |
        (is64Bit ? ((uint)ReadUInt16(bytes, hiOffset) << 16) : 0);

    private static ushort ReadUInt16(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, sizeof(ushort)));

    private static uint ReadUInt32(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, sizeof(uint)));

    /// <summary>
    /// A rejection carries no descriptor and exactly one issue.
    /// </summary>
    private static Ext4GroupDescriptorReadResult ErrorResult(
        Ext4VolumeDescriptor volume,
        Ext4MetadataIssue issue) =>
        new(
            Ext4MetadataReadStatus.Rejected,
            volume,
            null,
            new[] { issue });

    /// <summary>
    /// The reported offset is the descriptor's absolute start plus the field delta, such as 12416 +
    /// 8 for the inode table.
    /// </summary>
    private static Ext4MetadataIssue Issue(
        Ext4MetadataIssueCode code,
        GroupLocation location,
        uint itemIndex,
        int descriptorDelta = 0) =>
        Issue(code, ReportOffset(location.ByteOffset, descriptorDelta), itemIndex);

    private static Ext4MetadataIssue Issue(
        Ext4MetadataIssueCode code,
        long offset,
        uint itemIndex)
    {
        return new Ext4MetadataIssue(code, offset, itemIndex);
    }

    /// <summary>
    /// Probe issues are scanned in order and the first one with an offset wins.
    /// </summary>
    private static long ReportOffset(Ext4ProbeResult result, long fallback)
    {
        foreach (var issue in result.Issues)
        {
            if (issue.Offset is { } offset)
            {
                return offset;
            }
        }

        return fallback < 0 ? 0 : fallback;
    }

    /// <summary>
    /// Turns a partition-relative offset into an absolute one. If the sum would pass long.MaxValue,
    /// it falls back to the superblock offset plus 32.
    /// </summary>
    private static long ReportOffset(Ext4VolumeDescriptor volume, ulong offset)
    {
        var partitionOffset = checked((ulong)volume.PartitionOffset);
        return offset <= long.MaxValue - partitionOffset
            ? (long)(partitionOffset + offset)
            : ReportOffset(volume.SuperblockOffset, 32);
    }

    private static long ReportOffset(long origin, int offset) => checked(origin + offset);

    /// <summary>
    /// Cancellation is checked both before and after VerifyUnchanged, so a cancel that arrives
    /// during verification still throws.
    /// </summary>
    private static T Finish<T>(
        IRandomAccessImageSource source,
        CancellationToken cancellationToken,
        T result)
    {
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// BlockNumber is the descriptor table block; ByteOffset is the descriptor's absolute position
    /// in the image.
    /// </summary>
    private readonly record struct GroupLocation(
        ulong BlockNumber,
        long ByteOffset);

    /// <summary>
    /// Each field holds the low and high halves already combined by ReadRawDescriptor.
    /// </summary>
    private readonly record struct RawGroupDescriptor(
        ulong BlockBitmap,
        ulong InodeBitmap,
        ulong InodeTable,
        uint FreeBlockCount,
        uint FreeInodeCount,
        uint UsedDirCount,
        uint UnusedInodeCount,
        ushort Flags,
        uint BlockBitmapChecksum,
        uint InodeBitmapChecksum);

    /// <summary>
    /// FirstBlock and BlockCount give the group's block range after clipping to the volume, and
    /// TableBlocks is the inode table length in blocks.
    /// </summary>
    private readonly record struct GroupLayout(
        ulong FirstBlock,
        ulong BlockCount,
        ulong TableBlocks);
}
