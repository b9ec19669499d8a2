/*
 * Maps a block index to the extent segment that covers its byte offset. The offset is the block
 * index times the volume block size. FindSegment binary-searches the read session's segments,
 * which it expects sorted by FileOffset and not overlapping. It returns null when the offset falls
 * in a gap or past the last segment.
 */
using Ext4Directories;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace App.NtfsStreams;

/// <summary>Finds the extent segment that covers a file offset.</summary>
internal static class ExtentSegmentLookup
{
    internal static Ext4ExtentSegment? GetExtentSegment(InodeReadHandle handle, uint blockIndex)
    {
        ArgumentNullException.ThrowIfNull(handle, Resources.Messages.BhS());
        Ext4VolumeDescriptor volume = handle.Volume ?? throw new ArgumentException(Resources.Messages.BiM(), Resources.Messages.BhS());
        Ext4ExtentMapResult? extentMap = handle.GetReadSession().ExtentTreeResult.ExtentMap;
        if (extentMap == null)
        {
            throw new ArgumentException(Resources.Messages.Bim(), Resources.Messages.BhS());
        }

        // Example: block 3 with 4096-byte blocks gives offset 12288.
        ulong fileOffset = checked(blockIndex * (ulong)volume.BlockSize);
        return FindSegment(extentMap.Segments, fileOffset);
    }

    internal static Ext4ExtentSegment? FindSegment(IReadOnlyList<Ext4ExtentSegment> segments, ulong fileOffset)
    {
        ArgumentNullException.ThrowIfNull(segments, Resources.Messages.BIK());
        int low = 0;
        int high = segments.Count - 1;
        while (low <= high)
        {
            // Taking half the difference keeps the midpoint from overflowing int, unlike adding
            // low and high first.
            int middle = low + (high - low >> 1);
            Ext4ExtentSegment segment = segments[middle] ?? throw new ArgumentException(Resources.Messages.BiN(), Resources.Messages.BIK());
            if (fileOffset < segment.FileOffset)
            {
                high = middle - 1;
            }
            else
            {
                // A segment covers offsets from FileOffset up to, but not including, FileOffset
                // plus Length. For example, a segment at 8192 with length 8192 holds 12288, while
                // 16384 moves the search right.
                ulong end = checked(segment.FileOffset + segment.Length);
                if (fileOffset >= end)
                {
                    low = middle + 1;
                }
                else
                {
                    return segment;
                }
            }
        }

        return null;
    }
}
