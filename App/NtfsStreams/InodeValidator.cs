/*
 * Checks that an inode read succeeded and that its volume, group descriptor and inode agree with
 * each other. Any mismatch throws the shared ArgumentException; a consistent read returns
 * silently. The method first computes end offsets with overflow checks, then tests the volume
 * geometry, then the inode's group placement, and finally whether its fork kind matches its flags.
 */
using System.Buffers.Binary;

using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace App.NtfsStreams;

internal static class InodeValidator
{
    /// <summary>
    /// Byte size of the inode's block-map or extent-root area; RawFork must match it exactly.
    /// </summary>
    private const int ExactForkLength = 60;
    /// <summary>
    /// Extent-tree and inline-data bits of the inode flags word; at most one may be set.
    /// </summary>
    private const uint InodeExtentFlag = 0x00080000;
    private const uint InodeInlineDataFlag = 0x10000000;

    /// <summary>
    /// One exception serves every failure here, and ExtentMapper also throws it when an extent's
    /// byte range leaves the volume.
    /// </summary>
    internal static ArgumentException CreateInvalidArgument()
    {
        return new ArgumentException(
            "EXT4 extent extraction requires an allocated inode read result anchored to a validated source volume.",
            "inodeResult");
    }

    internal static void ValidateInodeRead(Ext4InodeReadResult inodeResult)
    {
        if (inodeResult.Status != Ext4MetadataReadStatus.Success
            || inodeResult.AllocationState != Ext4InodeAllocationState.Allocated
            || inodeResult.Volume is null
            || inodeResult.Descriptor is null
            || inodeResult.Inode is null
            || inodeResult.Issues.Count != 0)
        {
            throw CreateInvalidArgument();
        }

        Ext4VolumeDescriptor volume = inodeResult.Volume;
        Ext4GroupDescriptor descriptor = inodeResult.Descriptor;
        Ext4InodeRecord inode = inodeResult.Inode;

        ulong expectedLength;
        long partitionEnd;
        long descriptorEnd;
        long inodeEnd;
        // An end offset that would overflow also surfaces as the argument exception rather than an
        // OverflowException.
        try
        {
            expectedLength = checked(
                volume.BlocksCount * (ulong)volume.BlockSize);
            partitionEnd = checked(volume.PartitionOffset + volume.PartitionLength);
            descriptorEnd = checked(descriptor.SourceOffset + volume.DescriptorSize);
            inodeEnd = checked(inode.SourceOffset + volume.InodeSize);
        }
        catch (OverflowException)
        {
            throw CreateInvalidArgument();
        }

        // The volume length must equal blocks times block size and fit in the partition, and both
        // the descriptor and the inode records must lie wholly inside the partition.
        if (volume.IsTraversalReady
            && volume.PartitionOffset >= 0
            && volume.PartitionLength > 0
            && volume.BlockSize > 0
            && volume.BlocksCount != 0
            && volume.VolumeLength == expectedLength
            && volume.VolumeLength <= (ulong)volume.PartitionLength
            && volume.DescriptorSize >= 32
            && volume.InodeSize >= 128
            && volume.InodeSize <= volume.BlockSize
            && IsPowerOfTwo(volume.InodeSize)
            && volume.InodesPerGroup != 0
            && volume.InodesCount != 0
            && descriptor.GroupNumber == inode.GroupNumber
            && descriptor.SourceOffset >= volume.PartitionOffset
            && descriptorEnd <= partitionEnd
            && inode.SourceOffset >= volume.PartitionOffset
            && inodeEnd <= partitionEnd
            && inode.InodeNumber != 0
            && inode.InodeNumber <= volume.InodesCount
            && inode.RawFork.Length == ExactForkLength)
        {
            // Inode numbers start at 1, so with 8192 inodes per group, inode 8193 has index 8192:
            // group 1, offset 0.
            uint storageIndex = inode.InodeNumber - 1;
            uint expectedGroup = storageIndex / volume.InodesPerGroup;
            uint expectedOffset = storageIndex % volume.InodesPerGroup;
            if (inode.GroupNumber != expectedGroup
                || descriptor.GroupNumber != expectedGroup
                || inode.IndexWithinGroup != expectedOffset)
            {
                throw CreateInvalidArgument();
            }

            bool extentFlag = (inode.FlagsRaw & InodeExtentFlag) != 0;
            bool inlineFlag = (inode.FlagsRaw & InodeInlineDataFlag) != 0;
            // The declared fork kind must agree with the flags and with whether an extent root
            // exists. Raw block maps and inline data have no root, while extent trees need both a
            // root and the extent bit.
            bool forkMatchesNativeEvidence = inode.ForkKind switch
            {
                Ext4InodeForkKind.RawBlockMap => !extentFlag
                    && !inlineFlag
                    && inode.ExtentRoot is null,
                Ext4InodeForkKind.ExtentTree => extentFlag
                    && !inlineFlag
                    && inode.ExtentRoot is not null,
                Ext4InodeForkKind.InlineData => !extentFlag
                    && inlineFlag
                    && inode.ExtentRoot is null,
                _ => false
            };
            if (extentFlag && inlineFlag || !forkMatchesNativeEvidence)
            {
                throw CreateInvalidArgument();
            }
            return;
        }

        throw CreateInvalidArgument();
    }

    private static bool IsPowerOfTwo(int value)
    {
        // Clearing the lowest set bit leaves zero only for powers of two: 256 & 255 is 0, while
        // 384 & 383 is 256.
        return value > 0 && (value & (value - 1)) == 0;
    }
}
