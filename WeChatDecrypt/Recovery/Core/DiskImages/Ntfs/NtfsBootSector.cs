/*
 * Validates and decodes an NTFS boot sector into volume geometry, checking each field against the
 * partition it came from. TryParse reads the fields in order and stops at the first bad one,
 * reporting a DiskLayoutIssueCode and the byte offset of the failing field instead of throwing.
 * Cluster size, volume length and cluster count are derived with overflow checks, and the MFT and
 * its mirror must both lie inside the volume. The two helpers decode the signed record-size codes
 * and test whether a record starting at a given cluster fits in the volume.
 */
using System;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

public sealed record NtfsBootSector(
    int BytesPerSector,
    int SectorsPerCluster,
    int BytesPerCluster,
    long TotalSectors,
    long VolumeLength,
    long TotalClusters,
    long MftLcn,
    long MftMirrorLcn,
    sbyte FileRecordCode,
    int FileRecordSize,
    sbyte IndexBufferCode,
    int IndexBufferSize,
    ulong VolumeSerialNumber)
{
    /// <summary>
    /// Every fixed offset read below, up to the signature at 510 and 511, lies within these first
    /// 512 bytes.
    /// </summary>
    private const int MinimumSectorLength = 512;
    /// <summary>
    /// Upper bound for decoded file record and index buffer sizes, which is 1 MiB.
    /// </summary>
    private const int MaxRecordSize = 1048576;
    internal static bool TryParse(
        System.ReadOnlySpan<byte> sector,
        long partitionLength,
        out NtfsBootSector? boot,
        out WeChatDecrypt.Recovery.Core.DiskImages.DiskLayoutIssueCode issue,
        out int issueOffset)
    {
        boot = null;
        issue = DiskLayoutIssueCode.None;
        issueOffset = 0;
        if (sector.Length < MinimumSectorLength)
        {
            issue = DiskLayoutIssueCode.TruncatedImage;
            return false;
        }

        // The two bytes at offset 510 must hold the boot signature.
        if (System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(sector.Slice(510, 2)) != 0xAA55)
        {
            issue = DiskLayoutIssueCode.InvalidBootSignature;
            issueOffset = 510;
            return false;
        }

        // The OEM ID at offset 3 must be the eight ASCII bytes "NTFS" followed by four spaces.
        if (!sector.Slice(3, 8).SequenceEqual(System.Text.Encoding.ASCII.GetBytes("NTFS    ")))
        {
            issue = DiskLayoutIssueCode.InvalidNtfsOemId;
            issueOffset = 3;
            return false;
        }

        int bytesPerSector = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(sector.Slice(11, 2));
        switch (bytesPerSector)
        {
            case 512:
            case 1024:
            case 2048:
            case 4096:
                break;
            default:
                issue = DiskLayoutIssueCode.UnsupportedSectorSize;
                issueOffset = 11;
                return false;
        }

        // Byte 13 is read unsigned and must be a non-zero power of two.
        int sectorsPerCluster = sector[13];
        if (sectorsPerCluster is 0 || !System.Numerics.BitOperations.IsPow2((uint)sectorsPerCluster))
        {
            issue = DiskLayoutIssueCode.InvalidClusterGeometry;
            issueOffset = 13;
            return false;
        }

        int bytesPerCluster;
        try
        {
            bytesPerCluster = checked(bytesPerSector * sectorsPerCluster);
        }
        catch (System.OverflowException)
        {
            issue = DiskLayoutIssueCode.ArithmeticOverflow;
            issueOffset = 13;
            return false;
        }

        if (bytesPerCluster > 0x00200000)
        {
            issue = DiskLayoutIssueCode.InvalidClusterGeometry;
            issueOffset = 13;
            return false;
        }

        // A raw count above long.MaxValue fails the checked cast and is reported as overflow
        // instead of wrapping to a negative value.
        ulong rawTotalSectors = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(sector.Slice(40, 8));
        long totalSectors, volumeLength, totalClusters;
        try
        {
            totalSectors = checked((long)rawTotalSectors);
            volumeLength = checked(totalSectors * bytesPerSector);
        }
        catch (System.OverflowException)
        {
            issue = DiskLayoutIssueCode.ArithmeticOverflow;
            issueOffset = 40;
            return false;
        }

        if (totalSectors <= 0)
        {
            issue = DiskLayoutIssueCode.InvalidClusterGeometry;
            issueOffset = 40;
            return false;
        }

        // Example: 2048000 sectors of 512 bytes make 1048576000 bytes, so the partition must be at
        // least that long.
        if (volumeLength > partitionLength)
        {
            issue = DiskLayoutIssueCode.VolumeExceedsPartition;
            issueOffset = 40;
            return false;
        }

        // Integer division drops a trailing partial cluster; for example, 1001 sectors at 8 per
        // cluster give 125 clusters.
        totalClusters = totalSectors / sectorsPerCluster;
        if (totalClusters <= 0)
        {
            issue = DiskLayoutIssueCode.InvalidClusterGeometry;
            issueOffset = 40;
            return false;
        }

        ulong mftLcn = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(sector.Slice(48, 8));
        ulong mftMirrorLcn = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(sector.Slice(56, 8));
        if (mftLcn >= (ulong)totalClusters || mftMirrorLcn >= (ulong)totalClusters)
        {
            issue = DiskLayoutIssueCode.RangeOutsideImage;
            // When both LCNs are out of range, the MFT's offset 48 is the one reported.
            issueOffset = mftLcn >= (ulong)totalClusters ? 48 : 56;
            return false;
        }

        sbyte fileRecordCode = (sbyte)sector[64];
        if (!TryDecodeRecordSize(fileRecordCode, bytesPerCluster, out int fileRecordSize))
        {
            issue = DiskLayoutIssueCode.InvalidRecordSizeEncoding;
            issueOffset = 64;
            return false;
        }

        // Beyond the cluster-count check above, this confirms that a whole file record starting at
        // each LCN ends inside the volume.
        bool mftFits = IsRecordInsideVolume(mftLcn, bytesPerCluster, fileRecordSize, volumeLength);
        bool mirrorFits = IsRecordInsideVolume(mftMirrorLcn, bytesPerCluster, fileRecordSize, volumeLength);
        if (!mftFits || !mirrorFits)
        {
            issue = DiskLayoutIssueCode.RangeOutsideImage;
            // If only the mirror fails, offset 56 is reported; otherwise the MFT's offset 48 is
            // reported.
            issueOffset = mftFits ? 56 : 48;
            return false;
        }

        sbyte indexBufferCode = (sbyte)sector[68];
        if (!TryDecodeRecordSize(indexBufferCode, bytesPerCluster, out int indexBufferSize))
        {
            issue = DiskLayoutIssueCode.InvalidRecordSizeEncoding;
            issueOffset = 68;
            return false;
        }

        boot = new NtfsBootSector(
            bytesPerSector,
            sectorsPerCluster,
            bytesPerCluster,
            totalSectors,
            volumeLength,
            totalClusters,
            (long)mftLcn,
            (long)mftMirrorLcn,
            fileRecordCode,
            fileRecordSize,
            indexBufferCode,
            indexBufferSize,
            System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(sector.Slice(72, 8)));
        return true;
    }
    /// <summary>
    /// Computes the record's start byte with overflow checking, and an LCN too large to convert or
    /// multiply counts as not fitting. It tests start + recordSize &lt;= volumeLength in subtracted
    /// form, so the sum itself cannot overflow.
    /// </summary>
    private static bool IsRecordInsideVolume(
        ulong lcn,
        int bytesPerCluster,
        int recordSize,
        long volumeLength)
    {
        long start;
        try
        {
            start = checked((long)lcn * bytesPerCluster);
        }
        catch (System.OverflowException)
        {
            return false;
        }

        return recordSize <= volumeLength && start <= volumeLength - recordSize;
    }

    /// <summary>
    /// A positive code counts clusters, and a negative code is a power-of-two exponent in bytes;
    /// zero and -128 are rejected. Example: code 1 with 4096-byte clusters gives 4096, and code -10
    /// gives 1 &lt;&lt; 10 = 1024. The result must be a power of two from 512 to MaxRecordSize, so
    /// code 3 with 4096-byte clusters (12288) fails.
    /// </summary>
    private static bool TryDecodeRecordSize(
        sbyte code,
        int bytesPerCluster,
        out int size)
    {
        size = 0;
        if (code == 0 || code == -128)
        {
            return false;
        }

        long bytes;
        try
        {
            if (code > 0)
            {
                bytes = checked((long)code * bytesPerCluster);
            }
            else
            {
                int shift = -code;
                // Exponents 9 through 20 cover exactly the sizes from 512 bytes to 1 MiB.
                if (shift is < 9 or > 20)
                {
                    return false;
                }

                bytes = 1L << shift;
            }
        }
        catch (System.OverflowException)
        {
            return false;
        }

        if (bytes is < 512 or > MaxRecordSize || !System.Numerics.BitOperations.IsPow2((ulong)bytes))
        {
            return false;
        }

        size = checked((int)bytes);
        return true;
    }
}
