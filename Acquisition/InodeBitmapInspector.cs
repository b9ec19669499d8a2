/*
 * Decides whether one ext4 inode is allocated by reading the inode bitmap of its block group and
 * cross-checking it against that group's descriptor. ValidateInodeBitmapAsync runs its checks in a
 * fixed order: the arguments and group match, the uninitialized flag, the bitmap location, a full
 * read, the checksum when the volume enables it, the free count, and finally the inode's own bit
 * against the unused tail. Each failed check returns early with a result whose issue records the
 * byte offset at fault. Every result, success included, passes through CreateResult so that the
 * reader's Observe sees it.
 */
using System;
using System.Threading.Tasks;
using App.NtfsStreams;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

internal static class InodeBitmapInspector
{
    /// <summary>
    /// This bit is tested against the volume's read-only-compatible feature bits, and the bitmap
    /// checksums are compared only when it is set.
    /// </summary>
    private const uint MetadataChecksumFeature = 1024;
    private const ushort InodeUninitializedFlag = 1;

    /// <summary>
    /// Throws only for bad arguments: a null argument, an inode outside 1..InodesCount, or a
    /// descriptor for another group. Every problem found in the disk data is returned as a result
    /// instead.
    /// </summary>
    internal static async ValueTask<MetadataReadResult> ValidateInodeBitmapAsync(
        Ext4PartitionReader reader,
        uint inodeNumber,
        Ext4GroupDescriptor group)
    {
        ArgumentNullException.ThrowIfNull(reader, Resources.Messages.BHn());
        ArgumentNullException.ThrowIfNull(group, Resources.Messages.BjY());

        Ext4VolumeDescriptor volume = reader.Volume;

        // 检查 inode 编号范围
        if (inodeNumber == 0 || inodeNumber > volume.InodesCount)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.BhK());
        }

        // Inode numbers start at 1, so the zero-based index drives the split: with InodesPerGroup
        // 8192, inode 8193 gives index 8192, group 1 and position 0 within that group.
        uint inodeIndex = inodeNumber - 1;
        uint groupNumber = inodeIndex / volume.InodesPerGroup;
        uint indexInGroup = inodeIndex % volume.InodesPerGroup;

        // 检查块组编号
        if (group.GroupNumber != groupNumber)
        {
            // A descriptor from another group would make every later check read the wrong bitmap
            // and compare against the wrong counts.
            throw new ArgumentException(Resources.Messages.bjn(), Resources.Messages.BjY());
        }

        // 检查块组是否未初始化
        if (group.DescriptorChecksumVerified && (group.Flags & 0x0001) != 0)
        {
            // 块组 0 不应标记为未初始化 (这是严重错误)
            if (groupNumber == 0)
            {
                // The flag is acted on only when the descriptor's checksum was verified. Any other
                // group with the flag set is reported unallocated without reading its bitmap.
                return CreateResult(
                    reader,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4InodeAllocationState.Unknown,
                    CreateIssue(
                        Ext4MetadataIssueCode.InvalidGroupFlags,
                        group,
                        18, // INODE_UNINITIALIZED FLAG offset
                        inodeNumber));
            }

            // 其他块组未初始化 = inode 未分配
            return CreateResult(
                    reader,
                    Ext4MetadataReadStatus.NotAllocated,
                    Ext4InodeAllocationState.Unallocated,
                    CreateIssue(
                        Ext4MetadataIssueCode.InodeGroupUninitialized,
                        group,
                        18, // INODE_UNINITIALIZED FLAG offset
                        inodeNumber));
        }

        // 计算位图长度
        int bitmapLength = checked((int)(volume.InodesPerGroup / 8));
        long bitmapOffset;
        try
        {
            // The bitmap spans InodesPerGroup / 8 bytes, so 8192 inodes give 1024 bytes. Overflow
            // and out-of-range failures from locating that span become Rejected results at
            // descriptor offset 4 rather than being thrown.
            bitmapOffset = reader.BlockToOffset(group.InodeBitmapBlock, checked((ulong)bitmapLength));
        }
        catch (OverflowException)
        {
            return CreateResult(
                reader,
                Ext4MetadataReadStatus.Rejected,
                Ext4InodeAllocationState.Unknown,
                CreateIssue(
                    Ext4MetadataIssueCode.ArithmeticOverflow,
                    group,
                    4,
                    inodeNumber));
        }
        catch (ArgumentOutOfRangeException)
        {
            return CreateResult(
                reader,
                Ext4MetadataReadStatus.Rejected,
                Ext4InodeAllocationState.Unknown,
                CreateIssue(
                    Ext4MetadataIssueCode.RangeOutsidePartition,
                    group,
                    4,
                    inodeNumber));
        }

        // inode 位图
        byte[] bitmap = new byte[bitmapLength];
        int bytesRead = await reader.ReadAsync(bitmapOffset, bitmap).ConfigureAwait(false);
        // On a short read the issue offset is the first byte not read: reading 600 of 1024 bytes
        // gives bitmapOffset + 600.
        if (bytesRead != bitmap.Length)
        {
            return CreateResult(
                reader,
                Ext4MetadataReadStatus.Rejected,
                Ext4InodeAllocationState.Unknown,
                new Ext4MetadataIssue(
                    Ext4MetadataIssueCode.TruncatedMetadata,
                    checked(bitmapOffset + bytesRead),
                    groupNumber,
                    inodeNumber));
        }

        // 校验位图校验和
        if ((volume.FeatureReadOnlyCompatible & MetadataChecksumFeature) != 0)
        {
            // The CRC32C is seeded with the volume's checksum seed and covers only the bitmap
            // bytes.
            uint checksum = Ext4Checksum.ChainCrc32c(volume.MetadataChecksumSeed, bitmap);
            // Only the low 16 bits are compared here. The high half is checked only when
            // descriptors are at least 64 bytes, so with a checksum of 0xABCD1234 and a 32-byte
            // descriptor, a stored 0x00001234 passes.
            if ((ushort)checksum != (ushort)group.StoredInodeBitmapChecksum)
            {
                return CreateResult(
                    reader,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4InodeAllocationState.Unknown,
                    CreateIssue(
                        Ext4MetadataIssueCode.InodeBitmapChecksumMismatch,
                        group,
                        26,
                        inodeNumber));
            }

            if (volume.DescriptorSize >= 64 &&
                checksum >> 16 != group.StoredInodeBitmapChecksum >> 16)
            {
                return CreateResult(
                    reader,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4InodeAllocationState.Unknown,
                    CreateIssue(
                        Ext4MetadataIssueCode.InodeBitmapChecksumMismatch,
                        group,
                        58,
                        inodeNumber));
            }
        }

        // 统计空闲位图并校验空闲计数
        uint freeCount = 0;
        // Counts zero bits across the whole bitmap, so a 1024-byte bitmap with 1000 set bits
        // yields 7192 free. The count must equal the descriptor's free count exactly, or the
        // bitmap is rejected before the inode's own bit is read.
        foreach (byte value in bitmap)
        {
            for (int bit = 0; bit < 8; bit++)
            {
                if ((value & 1 << bit) == 0)
                {
                    freeCount++;
                }
            }
        }

        if (freeCount != group.FreeInodesCount)
        {
            return CreateResult(
                reader,
                Ext4MetadataReadStatus.Rejected,
                Ext4InodeAllocationState.Unknown,
                CreateIssue(
                    Ext4MetadataIssueCode.InodeFreeCountMismatch,
                    group,
                    14,
                    inodeNumber));
        }

        // 检查指定 inode 的位图位
        uint byteIndex = indexInGroup / 8;
        // Bits run from least significant first within each byte, so position 10 reads byte 1 with
        // mask 0x04.
        int mask = 1 << checked((int)(indexInGroup % 8));
        bool isAllocated = (bitmap[checked((int)byteIndex)] & mask) != 0;

        // 校验未使用的 inode
        if (group.DescriptorChecksumVerified &&
            group.UnusedInodesCount > 0 &&
            indexInGroup >= volume.InodesPerGroup - group.UnusedInodesCount)
        {
            // 未使用区域内的位图位不应该被标记
            if (isAllocated)
            {
                // When the verified descriptor reports unused inodes, the last UnusedInodesCount
                // positions form the unused tail: with 8192 per group and 100 unused, positions
                // 8092 to 8191 fall in it. A set bit there contradicts the descriptor and is
                // rejected, while a clear bit is reported unallocated.
                return CreateResult(
                    reader,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4InodeAllocationState.Unknown,
                    CreateIssue(
                        Ext4MetadataIssueCode.InvalidGroupDescriptor,
                        group,
                        28,
                        inodeNumber));
            }

            return CreateUnallocatedResult(reader, bitmapOffset, byteIndex, groupNumber, inodeNumber);
        }

        // Outside the unused tail, the bit alone decides the result.
        if (!isAllocated)
        {
            return CreateUnallocatedResult(reader, bitmapOffset, byteIndex, groupNumber, inodeNumber);
        }

        // Allocated is reported only after every earlier check has passed, and it carries no
        // issue.
        return CreateResult(
            reader,
            Ext4MetadataReadStatus.Success,
            Ext4InodeAllocationState.Allocated,
            issue: null);
    }

    /// <summary>
    /// Points the issue at the bitmap byte holding the inode's bit, so bitmapOffset 4096 and
    /// byteIndex 1 give offset 4097.
    /// </summary>
    private static MetadataReadResult CreateUnallocatedResult(
        Ext4PartitionReader reader,
        long bitmapOffset,
        uint byteIndex,
        uint groupNumber,
        uint inodeNumber)
    {
        return CreateResult(
            reader,
            Ext4MetadataReadStatus.NotAllocated,
            Ext4InodeAllocationState.Unallocated,
            new Ext4MetadataIssue(
                Ext4MetadataIssueCode.InodeNotAllocated,
                checked(bitmapOffset + byteIndex),
                groupNumber,
                inodeNumber));
    }

    /// <summary>
    /// Descriptor issues are placed at the descriptor's SourceOffset plus the given field offset.
    /// The checked sum throws OverflowException instead of wrapping.
    /// </summary>
    private static Ext4MetadataIssue CreateIssue(
        Ext4MetadataIssueCode code,
        Ext4GroupDescriptor group,
        int fieldOffset,
        uint inodeNumber)
    {
        return new Ext4MetadataIssue(
            code,
            checked(group.SourceOffset + fieldOffset),
            group.GroupNumber,
            inodeNumber);
    }

    private static MetadataReadResult CreateResult(
        Ext4PartitionReader reader,
        Ext4MetadataReadStatus status,
        Ext4InodeAllocationState allocationState,
        Ext4MetadataIssue? issue)
    {
        // Every result goes through reader.Observe, and whatever Observe returns is what the
        // caller receives.
        return reader.Observe(new MetadataReadResult(status, allocationState, issue));
    }
}
