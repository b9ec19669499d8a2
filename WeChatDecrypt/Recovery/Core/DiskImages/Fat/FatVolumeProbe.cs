/*
 * Reads the 512-byte boot sector at a partition offset of an image and decides whether it roots an
 * exFAT volume, a FAT32 volume, or neither. ProbeAsync checks bounds, reads the sector through
 * ReadFullyAsync and checks the boot signature, and Probe then routes on the eight-byte name at
 * byte 3 to ProbeExFat or ProbeTraditionalFat. Each prober turns boot fields into absolute image
 * offsets. It returns a FatGeometry on success, NotFound when the sector doesn't look like its
 * family, or a rejection carrying an issue and the image offset of the field at fault. Size
 * arithmetic is checked, so an overflow becomes an ArithmeticOverflow rejection instead of a
 * wrapped offset.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Fat;

/// <summary>
/// Strictly identifies FAT32 and exFAT volume roots from verified boot
/// sectors. Unsupported or contradictory geometry is never reinterpreted as
/// another FAT family.
/// </summary>
public static class FatVolumeProbe
{
    private const int BootSectorLength = 512;
    /// <summary>
    /// The signature occupies the sector's last two bytes, 510 and 511.
    /// </summary>
    private const int BootSignatureOffset = 510;
    private static readonly byte[] FatName = Encoding.ASCII.GetBytes("FAT");
    /// <summary>
    /// Compared against the eight bytes at offset 3; the three trailing spaces are part of the
    /// match, so any other padding fails.
    /// </summary>
    private static readonly byte[] ExFatName = Encoding.ASCII.GetBytes("EXFAT   ");

    /// <summary>Probes the volume boot sector at a validated logical offset.</summary>
    public static async ValueTask<FatVolumeProbeResult> ProbeAsync(
        IRandomAccessImageSource source,
        long partitionOffset = 0,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(partitionOffset);
        cancellationToken.ThrowIfCancellationRequested();

        // An offset at or past the end is rejected as truncated, while an offset inside the image
        // with fewer than 512 bytes left is only NotFound: with a 1,000-byte image, offset 1,000
        // or 1,200 gives TruncatedImage but offset 700 gives NotFound.
        if (partitionOffset > source.Length ||
            source.Length - partitionOffset < BootSectorLength)
        {
            return partitionOffset >= source.Length
                ? FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.TruncatedImage, partitionOffset)
                : FatVolumeProbeResult.CreateNotFound();
        }

        var bootSector = new byte[BootSectorLength];
        // A zero-byte read before all 512 bytes arrive means the source ended early, and it is
        // reported as truncation at the partition offset.
        if (!await ReadFullyAsync(
                source, partitionOffset, bootSector, cancellationToken)
            .ConfigureAwait(false))
        {
            return FatVolumeProbeResult.CreateRejected(
                FatVolumeProbeIssue.TruncatedImage, partitionOffset);
        }

        // Bytes 510 and 511 must be 0x55 then 0xAA; without them neither family's checks run at
        // all.
        if (BinaryPrimitives.ReadUInt16LittleEndian(
                bootSector.AsSpan(BootSignatureOffset, 2)) != 0xaa55)
            return FatVolumeProbeResult.CreateNotFound();

        // Everything from the offset to the image end counts as the partition, so the probers test
        // the volume's claimed size against this upper bound.
        long partitionLength = source.Length - partitionOffset;
        return Probe(bootSector, partitionOffset, partitionLength);
    }

    private static FatVolumeProbeResult Probe(
        byte[] boot, long partitionOffset, long partitionLength)
    {
        // The eight bytes at 3 to 10 pick the family: the exact exFAT name goes to the exFAT
        // checks, otherwise the sector is tried as FAT32 further down.
        var signature = boot.AsSpan(3, 8);
        if (signature.SequenceEqual(ExFatName))
            return ProbeExFat(boot, partitionOffset, partitionLength);

        if (signature.SequenceEqual(FatName))
        {
            return FatVolumeProbeResult.CreateNotFound();
        }

        return ProbeTraditionalFat(boot, partitionOffset, partitionLength);
    }

    private static FatVolumeProbeResult ProbeTraditionalFat(
        ReadOnlySpan<byte> boot, long partitionOffset, long partitionLength)
    {
        // BPB fields sit at fixed offsets: sector size at 11, sectors per cluster at 13, reserved
        // sectors at 14, FAT copies at 16, root entries at 17, 16- and 32-bit totals at 19 and 32,
        // 16- and 32-bit FAT sizes at 22 and 36, root cluster at 44.
        int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(
            boot.Slice(11, 2));
        // Only 512, 1024, 2048 or 4096-byte sectors are accepted; any other value means the sector
        // is not taken as a BPB, so the result is NotFound rather than a rejection.
        if (bytesPerSector is not (512 or 1024 or 2048 or 4096))
        {
            return FatVolumeProbeResult.CreateNotFound();
        }

        int sectorsPerCluster = boot[13];
        int reservedSectors = BinaryPrimitives.ReadUInt16LittleEndian(
            boot.Slice(14, 2));
        int fatCount = boot[16];
        int rootEntries = BinaryPrimitives.ReadUInt16LittleEndian(
            boot.Slice(17, 2));
        long totalSmall = BinaryPrimitives.ReadUInt16LittleEndian(
            boot.Slice(19, 2));
        long totalLarge = BinaryPrimitives.ReadUInt32LittleEndian(
            boot.Slice(32, 4));
        ulong fatSectors16 = BinaryPrimitives.ReadUInt16LittleEndian(
            boot.Slice(22, 2));
        long fatSectors32 = BinaryPrimitives.ReadUInt32LittleEndian(
            boot.Slice(36, 4));
        long rootCluster = BinaryPrimitives.ReadUInt32LittleEndian(
            boot.Slice(44, 4));
        // Only the FAT32 layout passes: a zero 16-bit FAT size with a nonzero 32-bit one, no fixed
        // root-directory entries and a power-of-two cluster size. A FAT12 or FAT16 BPB fails here
        // and is reported as NotFound, never reinterpreted.
        bool validTraditionalBpb = fatSectors16 == 0 && fatSectors32 != 0 &&
                                   rootEntries == 0 && IsPowerOfTwo(sectorsPerCluster);
        if (!validTraditionalBpb ||
            sectorsPerCluster < 1 || sectorsPerCluster > 128 ||
            reservedSectors <= 0 || fatCount < 1 || fatCount > 4)
        {
            return FatVolumeProbeResult.CreateNotFound();
        }
        // A nonzero 16-bit total wins; the 32-bit total is used only when the 16-bit field is
        // zero.
        long partitionSectors =
            totalSmall > 0 ? totalSmall : totalLarge;
        if (partitionSectors <= 0)
        {
            return FatVolumeProbeResult.CreateNotFound();
        }

        try
        {
            // Clusters are capped at 64 KiB: 512 × 128 = 65,536 passes, while 4,096 × 32 = 131,072
            // is rejected, pointing at the sectors-per-cluster byte.
            long bytesPerCluster = checked(
                (long)bytesPerSector * sectorsPerCluster);
            if (bytesPerCluster > 64 * 1024)
            {
                return FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.InvalidClusterGeometry,
                    partitionOffset + 13);
            }

            // The claimed volume size must fit in the bytes from the offset to the image end; the
            // issue points at the 32-bit total field even when the 16-bit one supplied the count.
            long partitionBytes = checked(
                partitionSectors * bytesPerSector);
            if (partitionBytes > partitionLength)
            {
                return FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.RangeOutsideImage,
                    partitionOffset + 32);
            }

            // With no fixed root area, data sectors are the total minus reserved sectors minus
            // every FAT copy. Example: 1,000,000 total, 32 reserved and two FATs of 7,800 sectors
            // leave 984,368 data sectors, which at 8 sectors per cluster gives 123,046 clusters; a
            // remainder smaller than one cluster is dropped.
            long dataSectors = checked(
                partitionSectors - reservedSectors -
                (fatCount * fatSectors32));
            if (dataSectors <= 0)
            {
                return FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.InvalidFatGeometry,
                    partitionOffset + 36);
            }

            long clusterCount = dataSectors / sectorsPerCluster;
            if (clusterCount is < 1 or > 0x0FFFFFF4)
            {
                return FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.InvalidClusterGeometry,
                    partitionOffset + 32);
            }

            long fatLengthBytes = checked(
                fatSectors32 * bytesPerSector);
            // Each entry takes four bytes and the table also holds entries 0 and 1, so the example
            // above needs (123,046 + 2) × 4 = 492,192 bytes, well inside 7,800 × 512 = 3,993,600.
            long requiredFatBytes = checked((clusterCount + 2L) * 4);
            if (fatLengthBytes < requiredFatBytes)
            {
                return FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.InvalidFatGeometry,
                    partitionOffset + 36);
            }

            // FAT32's root is a cluster chain represented by BPB_RootClus.
            if (rootCluster < 2 ||
                rootCluster > clusterCount + 1)
            {
                // Valid cluster numbers run from 2 through clusterCount + 1, so 123,047 is the
                // highest root accepted for 123,046 clusters.
                return FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.InvalidClusterGeometry,
                    partitionOffset + 44);
            }

            // Offsets from here on are absolute within the image: the first FAT starts after the
            // reserved sectors, and the cluster heap starts right after the last FAT copy.
            long fatOffset = checked(partitionOffset +
                                     reservedSectors * (long)bytesPerSector);
            long clusterHeapOffset = checked(
                fatOffset + fatCount * fatLengthBytes);
            long clusterHeapLength = checked(
                clusterCount * bytesPerCluster);
            // The heap must start no later than the image end and its length must fit in what
            // remains after it; the first test keeps the subtraction in the second from going
            // negative.
            if (clusterHeapOffset > GetRequiredEndOffset(
                    partitionOffset, partitionLength) ||
                clusterHeapLength > partitionLength -
                    (clusterHeapOffset - partitionOffset))
            {
                return FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.RangeOutsideImage,
                    clusterHeapOffset);
            }

            return FatVolumeProbeResult.CreateSuccess(new FatGeometry
            {
                Kind = FatVolumeKind.Fat32,
                PartitionOffset = partitionOffset,
                PartitionLength = partitionLength,
                BytesPerSector = bytesPerSector,
                SectorsPerCluster = sectorsPerCluster,
                FatOffset = fatOffset,
                FatLengthBytes = fatLengthBytes,
                FatCount = fatCount,
                ClusterHeapOffset = clusterHeapOffset,
                ClusterCount = clusterCount,
                RootDirectoryCluster = rootCluster,
                SupportsNoFatChain = false
            });
        }
        catch (OverflowException)
        {
            // Any checked step that overflows, such as a huge sector count times the sector size,
            // ends here, and the issue points at the partition start rather than at a field.
            return FatVolumeProbeResult.CreateRejected(
                FatVolumeProbeIssue.ArithmeticOverflow, partitionOffset);
        }
    }

    private static FatVolumeProbeResult ProbeExFat(
        ReadOnlySpan<byte> boot, long partitionOffset, long partitionLength)
    {
        // Bytes 11 to 63 must all be zero for an exFAT candidate; a single nonzero byte there
        // rejects it with InvalidSignature at offset 11.
        if (boot.Slice(11, 53).IndexOfAnyExcept((byte)0) >= 0)
        {
            return FatVolumeProbeResult.CreateRejected(
                FatVolumeProbeIssue.InvalidSignature,
                partitionOffset + 11);
        }

        // exFAT fields: volume length at 72, FAT offset at 80, FAT length at 84 and heap offset at
        // 88 (all in sectors), cluster count at 92, root cluster at 96, revision at 104, the two
        // size shifts at 108 and 109, FAT count at 110.
        ulong volumeLengthSectors = BinaryPrimitives
            .ReadUInt64LittleEndian(boot.Slice(72, 8));
        ulong fatOffsetSectors = BinaryPrimitives
            .ReadUInt32LittleEndian(boot.Slice(80, 4));
        ulong fatLengthSectors = BinaryPrimitives
            .ReadUInt32LittleEndian(boot.Slice(84, 4));
        ulong clusterHeapOffsetSectors = BinaryPrimitives
            .ReadUInt32LittleEndian(boot.Slice(88, 4));
        ulong clusterCount = BinaryPrimitives
            .ReadUInt32LittleEndian(boot.Slice(92, 4));
        ulong rootCluster = BinaryPrimitives
            .ReadUInt32LittleEndian(boot.Slice(96, 4));
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(
            boot.Slice(104, 2));
        int bytesPerSectorShift = boot[108];
        int sectorsPerClusterShift = boot[109];
        int fatCount = boot[110];

        // Shifts 9 to 12 give sectors of 512 to 4,096 bytes; anything else is reported as an
        // unsupported sector size.
        if (bytesPerSectorShift < 9 || bytesPerSectorShift > 12)
        {
            return FatVolumeProbeResult.CreateRejected(
                FatVolumeProbeIssue.UnsupportedSectorSize, partitionOffset + 108);
        }

        // Only major revision 1 is accepted; the minor revision is ignored.
        if ((version >> 8) != 1 || fatCount is < 1 or > 2 ||
            volumeLengthSectors == 0 || fatOffsetSectors < 24 ||
            fatLengthSectors == 0 || clusterCount == 0 ||
            rootCluster < 2 ||
            rootCluster > clusterCount + 1 ||
            sectorsPerClusterShift < 0 || sectorsPerClusterShift > 16 ||
            bytesPerSectorShift + sectorsPerClusterShift > 25)
        {
            // Reached when any rule above fails: major revision 1, one or two FATs, nonzero sizes,
            // a FAT offset of at least 24 sectors, a root cluster in 2..clusterCount + 1, and a
            // cluster no larger than 2^25 bytes, so shifts 9 and 16 pass but 12 and 14 fail.
            return FatVolumeProbeResult.CreateRejected(
                FatVolumeProbeIssue.InvalidClusterGeometry, partitionOffset + 72);
        }

        try
        {
            int bytesPerSector = 1 << bytesPerSectorShift;
            int sectorsPerCluster = 1 << sectorsPerClusterShift;
            // The volume's declared byte length must fit in the image from the offset onward.
            ulong volumeLengthBytes = checked(
                volumeLengthSectors * (ulong)bytesPerSector);
            if (volumeLengthBytes > (ulong)partitionLength)
            {
                return FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.RangeOutsideImage, partitionOffset + 72);
            }

            // Working in sectors, all FAT copies must end at or before the heap: a FAT at 128 with
            // two copies of 1,024 ends at 2,176, so a heap offset of 2,048 is rejected.
            ulong minimumFatOffset = checked(
                fatOffsetSectors + fatLengthSectors * (ulong)fatCount);
            if (minimumFatOffset > clusterHeapOffsetSectors)
            {
                return FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.InvalidFatGeometry,
                    partitionOffset + 84);
            }

            ulong fatLengthBytes = checked(
                fatLengthSectors * (ulong)bytesPerSector);
            ulong bytesPerCluster = checked(
                (ulong)bytesPerSector * (ulong)sectorsPerCluster);
            // As for FAT32, the table needs four bytes per cluster plus two leading entries.
            ulong requiredFatBytes = checked(
                (clusterCount + 2UL) * 4UL);
            if (fatLengthBytes < requiredFatBytes)
            {
                return FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.InvalidFatGeometry,
                    partitionOffset + 84);
            }

            ulong heapLengthBytes = checked(
                clusterCount * bytesPerCluster);
            ulong heapOffsetBytes = checked(
                clusterHeapOffsetSectors * (ulong)bytesPerSector);
            // The heap, from its offset through clusterCount clusters, must end inside the
            // declared volume length, not just inside the image.
            if (heapOffsetBytes + heapLengthBytes > volumeLengthBytes)
            {
                return FatVolumeProbeResult.CreateRejected(
                    FatVolumeProbeIssue.InvalidClusterHeap,
                    partitionOffset + 88);
            }

            // FAT and heap offsets become absolute image positions by adding the partition offset;
            // the checked conversions to long turn values above long.MaxValue into the overflow
            // rejection below.
            return FatVolumeProbeResult.CreateSuccess(new FatGeometry
            {
                Kind = FatVolumeKind.ExFat,
                PartitionOffset = partitionOffset,
                PartitionLength = partitionLength,
                BytesPerSector = bytesPerSector,
                SectorsPerCluster = sectorsPerCluster,
                FatOffset = checked(partitionOffset +
                                    (long)(fatOffsetSectors * (ulong)bytesPerSector)),
                FatLengthBytes = checked((long)fatLengthBytes),
                FatCount = fatCount,
                ClusterHeapOffset = checked(partitionOffset +
                                            (long)heapOffsetBytes),
                ClusterCount = checked((long)clusterCount),
                RootDirectoryCluster = checked((long)rootCluster),
                SupportsNoFatChain = true
            });
        }
        catch (OverflowException)
        {
            return FatVolumeProbeResult.CreateRejected(
                FatVolumeProbeIssue.ArithmeticOverflow,
                partitionOffset);
        }
    }

    /// <summary>
    /// Clearing the lowest set bit leaves zero only for powers of two: 8 &amp; 7 is 0, but 12 &amp;
    /// 11 is 8; zero and negatives fail the first test.
    /// </summary>
    private static bool IsPowerOfTwo(int value) =>
        value > 0 && (value & (value - 1)) == 0;

    /// <summary>
    /// End offset of the partition within the image; an overflow throws and lands in the caller's
    /// overflow handler.
    /// </summary>
    private static long GetRequiredEndOffset(
        long partitionOffset, long partitionLength) =>
        checked(partitionOffset + partitionLength);

    /// <summary>
    /// Keeps reading until the buffer is full, because a source may return fewer bytes than asked.
    /// It returns false when a read yields zero bytes before that. It throws on a negative count or
    /// on more bytes than the space left, since either would throw off total.
    /// </summary>
    internal static async ValueTask<bool> ReadFullyAsync(
        IRandomAccessImageSource source,
        long offset,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        int total = 0;
        while (total < destination.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = await source.ReadAtAsync(
                    checked(offset + total), destination.Slice(total), cancellationToken)
                .ConfigureAwait(false);
            if (read < 0 || read > destination.Length - total)
            {
                throw new InvalidOperationException(
                    "A source reported an impossible byte count.");
            }
            if (read == 0)
            {
                return false;
            }
            total += read;
        }
        return true;
    }
}
