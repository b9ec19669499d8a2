/*
 * Finds the volumes inside a disk image and names the file system on each, returning them as a
 * list sorted by start offset with indices starting at 0. ProbeAsync first honours an explicit
 * offset, then tests the whole image as one bare volume, and only then reads sector 0 as a
 * partition table. A protective 0xEE entry leads to GPT parsing at both sector sizes, and MBR
 * parsing with its extended chain is the fallback when GPT finds nothing. Every candidate region
 * goes through TryProbeCandidateAsync and DetectFileSystemAsync, which try NTFS, FAT/exFAT and
 * ext4 in that order and keep only regions one of them accepts. All members are static and share
 * no mutable state, so concurrent calls on separate sources do not interfere.
 */
using System.Buffers.Binary;
using System.Text;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;
using WeChatDecrypt.Recovery.Core.DiskImages.Fat;

namespace WeChatDecrypt.Recovery.Core.DiskImages;

public static class UniversalPartitionProbe
{
    /// <summary>
    /// MBR and EBR sector arithmetic always uses 512 bytes, even when the GPT pass runs with
    /// 4096-byte sectors.
    /// </summary>
    private const int SectorSize = 512;
    private const int MbrPartitionOffset = 0x1BE;
    private const int MbrPartitionEntrySize = 16;
    private const int MbrPartitionCount = 4;
    private const int MbrSignatureOffset = 0x1FE;
    private const int MbrSignature = 0xAA55;
    private const int EbrNextEntryOffset = 0x1CE;
    /// <summary>
    /// Caps the logical-partition walk at 16 EBRs, so at most 16 logical partitions are reported
    /// per extended container.
    /// </summary>
    private const int MaxEbrChainLength = 16;
    /// <summary>
    /// Upper bound on the GPT entry array read into memory; a common layout of 128 entries of 128
    /// bytes needs only 16 KiB.
    /// </summary>
    private const uint GptMaximumEntryArrayBytes = 4 * 1024 * 1024;
    private const uint GptMinimumEntrySize = 128;
    private const string FileSystemRawVolume = "RawVolume";
    private const string MbrScheme = "MBR";
    private const string GptScheme = "GPT";
    private const string ExplicitScheme = "Explicit";

    private static readonly byte[] GptSignature = "EFI PART"u8.ToArray();
    /// <summary>
    /// Order matters: 512 is tried first, and because ProbeGptAsync replaces its result only on a
    /// strictly larger count, a tie keeps the 512-byte result.
    /// </summary>
    private static readonly int[] GptSectorSizes = [512, 4096];

    /// <summary>
    /// Returns an empty list rather than throwing when nothing recognisable is found; only a null
    /// source, a negative offset, cancellation or an invalid byte count from the source raise
    /// exceptions.
    /// </summary>
    public static async ValueTask<IReadOnlyList<DetectedPartition>> ProbeAsync(
        IRandomAccessImageSource source,
        long? explicitOffset = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (explicitOffset is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(explicitOffset));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // An explicit offset skips all table parsing, and the single result keeps index 0 without
        // passing through NormalizePartitions.
        if (explicitOffset is { } offset)
        {
            if (offset >= source.Length)
            {
                return Array.Empty<DetectedPartition>();
            }

            long rawLength = source.Length - offset;
            DetectedFileSystem rawFileSystem = await DetectFileSystemAsync(
                source,
                offset,
                rawLength,
                cancellationToken).ConfigureAwait(false);
            return rawFileSystem == DetectedFileSystem.Unknown
                ? Array.Empty<DetectedPartition>()
                : [new DetectedPartition(0, offset, rawLength, rawFileSystem, ExplicitScheme, null)];
        }

        // The bare-volume check comes first because NTFS and FAT boot sectors also end in the
        // 0x55AA signature and would otherwise be misread as an MBR.
        DetectedFileSystem rootFileSystem = await DetectFileSystemAsync(
            source,
            0,
            source.Length,
            cancellationToken).ConfigureAwait(false);
        if (rootFileSystem != DetectedFileSystem.Unknown)
        {
            return [new DetectedPartition(0, 0, source.Length, rootFileSystem, FileSystemRawVolume, null)];
        }

        byte[] sector0 = new byte[SectorSize];
        // An image shorter than one sector, or without the signature, yields an empty list.
        if (!await ReadExactlyAsync(source, 0, sector0, cancellationToken).ConfigureAwait(false) ||
            !ContainsMbrSignature(sector0))
        {
            return Array.Empty<DetectedPartition>();
        }

        bool hasProtectiveGpt = false;
        for (int index = 0; index < MbrPartitionCount; index++)
        {
            // Byte 4 of each 16-byte MBR entry is the partition type; 0xEE marks a protective MBR
            // that covers a GPT disk.
            if (sector0[MbrPartitionOffset + index * MbrPartitionEntrySize + 4] == 0xEE)
            {
                hasProtectiveGpt = true;
                break;
            }
        }

        if (hasProtectiveGpt)
        {
            List<DetectedPartition> gptPartitions = await ProbeGptAsync(source, cancellationToken).ConfigureAwait(false);
            // If GPT yields no detectable volume, the same sector 0 is parsed as a plain MBR
            // instead, and that pass skips the 0xEE entry.
            if (gptPartitions.Count > 0)
            {
                return NormalizePartitions(gptPartitions);
            }
        }

        return NormalizePartitions(await ProbeMbrAsync(source, sector0, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Reads the four primary entries from the sector-0 bytes already in memory, so only the
    /// extended chain and the candidate volumes cause further reads.
    /// </summary>
    private static async ValueTask<List<DetectedPartition>> ProbeMbrAsync(
        IRandomAccessImageSource source,
        byte[] sector0,
        CancellationToken cancellationToken)
    {
        List<DetectedPartition> partitions = new();

        for (int index = 0; index < MbrPartitionCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int entryOffset = MbrPartitionOffset + index * MbrPartitionEntrySize;
            byte type = GetPartitionType(sector0, entryOffset);
            if (type is 0 or 0xEE)
            {
                continue;
            }

            // The start LBA is at entry offset 8 and the sector count at 12; both are widened to
            // long before multiplying, since for example 0x10000000 × 512 overflows 32 bits.
            uint lbaStart = BinaryPrimitives.ReadUInt32LittleEndian(sector0.AsSpan(entryOffset + 8, 4));
            uint lbaCount = BinaryPrimitives.ReadUInt32LittleEndian(sector0.AsSpan(entryOffset + 12, 4));
            // A zero start would point back at the MBR itself, and a zero count gives no region to
            // probe.
            if (lbaStart == 0 || lbaCount == 0)
            {
                continue;
            }

            // An extended container is not probed itself; its logical partitions are appended to
            // the same list by walking the EBR chain.
            if (IsExtendedPartition(type))
            {
                await WalkExtendedPartitionsAsync(source, lbaStart, partitions, cancellationToken).ConfigureAwait(false);
                continue;
            }

            DetectedPartition? detected = await TryProbeCandidateAsync(
                    source,
                    lbaStart * (long)SectorSize,
                    lbaCount * (long)SectorSize,
                    MbrScheme,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);

            if (detected is not null)
            {
                partitions.Add(detected);
            }
        }

        return partitions;
    }

    /// <summary>
    /// In each EBR, the first entry locates a logical partition relative to that EBR, and the
    /// second locates the next EBR relative to the start of the extended container. Example:
    /// container at sector 2048, a logical relative start of 63 gives offset (2048 + 63) × 512, and
    /// a next-entry start of 10000 puts the next EBR at sector 12048.
    /// </summary>
    private static async ValueTask WalkExtendedPartitionsAsync(
        IRandomAccessImageSource source,
        long extendedStartSector,
        List<DetectedPartition> partitions,
        CancellationToken cancellationToken)
    {
        long extendedOffset = extendedStartSector * SectorSize;
        if (extendedOffset < 0 || extendedOffset >= source.Length)
        {
            return;
        }

        long currentSector = extendedStartSector;
        // Remembering visited sectors stops a chain that loops back on itself, and the step cap
        // bounds chains that never repeat.
        HashSet<long> visited = new();
        for (int step = 0; step < MaxEbrChainLength; step++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (currentSector <= 0 || !visited.Add(currentSector))
            {
                return;
            }

            long ebrOffset = currentSector * SectorSize;
            // The whole 512-byte EBR must lie inside the image; otherwise the walk ends quietly.
            if (ebrOffset < 0 || ebrOffset > source.Length - SectorSize)
            {
                return;
            }

            byte[] ebr = new byte[SectorSize];
            if (!await ReadExactlyAsync(source, ebrOffset, ebr, cancellationToken).ConfigureAwait(false) ||
                !ContainsMbrSignature(ebr))
            {
                return;
            }

            int entryOffset = MbrPartitionOffset;
            byte type = GetPartitionType(ebr, entryOffset);
            uint relativeStart = BinaryPrimitives.ReadUInt32LittleEndian(ebr.AsSpan(entryOffset + 8, 4));
            uint sectorCount = BinaryPrimitives.ReadUInt32LittleEndian(ebr.AsSpan(entryOffset + 12, 4));
            // The first slot is probed only when it is a real data partition: empty, protective
            // and nested extended types are skipped, as are zero start or size.
            if (type is not (0 or 0xEE) && !IsExtendedPartition(type) && relativeStart != 0 && sectorCount != 0)
            {
                long partitionOffset = (currentSector + relativeStart) * SectorSize;
                DetectedPartition? detected = await TryProbeCandidateAsync(
                        source,
                        partitionOffset,
                        sectorCount * (long)SectorSize,
                        MbrScheme,
                        null,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (detected is not null)
                {
                    partitions.Add(detected);
                }
            }

            int nextEntryOffset = EbrNextEntryOffset;
            byte nextType = GetPartitionType(ebr, nextEntryOffset);
            uint nextRelativeStart = BinaryPrimitives.ReadUInt32LittleEndian(ebr.AsSpan(nextEntryOffset + 8, 4));
            // The chain ends when the second slot is not an extended type or has a zero relative
            // start.
            if (!IsExtendedPartition(nextType) || nextRelativeStart == 0)
            {
                return;
            }

            // The next EBR is relative to the container start, not to the current EBR.
            currentSector = extendedStartSector + nextRelativeStart;
        }
    }

    /// <summary>
    /// Parses the GPT once per candidate sector size and keeps the list with the most detected
    /// volumes, which chooses the interpretation that fits the image.
    /// </summary>
    private static async ValueTask<List<DetectedPartition>> ProbeGptAsync(
        IRandomAccessImageSource source,
        CancellationToken cancellationToken)
    {
        List<DetectedPartition> partitions = new();
        foreach (int sectorSize in GptSectorSizes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<DetectedPartition> candidate = await TryProbeGptLayoutAsync(
                    source,
                    sectorSize,
                    cancellationToken)
                .ConfigureAwait(false);

            if (candidate.Count > partitions.Count)
            {
                partitions = candidate;
            }
        }

        return partitions;
    }

    /// <summary>
    /// The primary GPT header sits at LBA 1, so its byte offset equals the sector size: 512 or
    /// 4096. A short read or a missing signature returns an empty list.
    /// </summary>
    private static async ValueTask<List<DetectedPartition>> TryProbeGptLayoutAsync(
        IRandomAccessImageSource source,
        int sectorSize,
        CancellationToken cancellationToken)
    {
        List<DetectedPartition> partitions = new();
        long headerOffset = sectorSize;
        if (headerOffset > source.Length - SectorSize)
        {
            return partitions;
        }

        byte[] header = new byte[sectorSize];
        if (!await ReadExactlyAsync(source, headerOffset, header, cancellationToken).ConfigureAwait(false) ||
            !header.AsSpan(0, GptSignature.Length).SequenceEqual(GptSignature))
        {
            return partitions;
        }

        try
        {
            uint headerSize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12, 4));
            // The header must be at least 92 bytes and fit inside one sector of the size being
            // tried.
            if (headerSize < 92 || headerSize > sectorSize)
            {
                return partitions;
            }

            // The header's own-LBA field at offset 24 must be 1, which rejects backup headers and
            // copies found at the wrong position.
            if (BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(24, 8)) != 1UL)
            {
                return partitions;
            }

            ulong entryStartLba = BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(72, 8));
            uint numberOfEntries = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80, 4));
            uint entrySize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(84, 4));

            // The code requires at least one entry, an entry size of at least 128 bytes, and an
            // entry size that is a multiple of 8.
            if (numberOfEntries == 0 || entrySize < GptMinimumEntrySize || entrySize % 8 != 0)
            {
                return partitions;
            }

            // Checked arithmetic here and below turns oversized header values into an
            // OverflowException, which the catch handler maps to an empty result.
            ulong arrayBytes = checked((ulong)numberOfEntries * entrySize);
            if (arrayBytes > GptMaximumEntryArrayBytes || arrayBytes > int.MaxValue)
            {
                return partitions;
            }

            // Converts the entry-array LBA into bytes with the sector size being tried, for
            // example LBA 2 × 4096 = 8192, and requires the whole array inside the image.
            long arrayOffset = checked((long)(entryStartLba * (ulong)sectorSize));
            if (arrayOffset < 0 || arrayOffset > source.Length || (long)arrayBytes > source.Length - arrayOffset)
            {
                return partitions;
            }

            byte[] entries = new byte[(int)arrayBytes];
            if (!await ReadExactlyAsync(source, arrayOffset, entries, cancellationToken).ConfigureAwait(false))
            {
                return partitions;
            }

            for (int entryIndex = 0; entryIndex < numberOfEntries; entryIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                int absoluteOffset = checked(entryIndex * (int)entrySize);
                // Only the first 16 bytes, the type GUID, are tested; an all-zero type GUID marks
                // an unused slot.
                if (IsAllZero(entries, absoluteOffset))
                {
                    continue;
                }

                // First and last LBA are inclusive, so the length is (last − first + 1) sectors;
                // for example 2048..4095 at 512 bytes gives 1 MiB.
                ulong firstLba = ReadLba(entries, absoluteOffset + 0x20);
                ulong lastLba = ReadLba(entries, absoluteOffset + 0x28);
                if (firstLba == 0 || firstLba > lastLba)
                {
                    continue;
                }

                long partitionOffset = checked((long)(firstLba * (ulong)sectorSize));
                long partitionLength = checked((long)((lastLba - firstLba + 1) * (ulong)sectorSize));
                if (partitionOffset < 0 || partitionOffset >= source.Length || partitionLength <= 0)
                {
                    continue;
                }

                string? name = ReadUtf16Name(entries, absoluteOffset, (int)entrySize);
                DetectedPartition? detected = await TryProbeCandidateAsync(
                        source,
                        partitionOffset,
                        partitionLength,
                        GptScheme,
                        name,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (detected is not null)
                {
                    partitions.Add(detected);
                }
            }
        }
        catch (OverflowException)
        {
            return new List<DetectedPartition>();
        }

        return partitions;
    }

    /// <summary>
    /// Rejects offsets outside the image and cuts the length to the image end, so a truncated image
    /// can still be probed. For example, a 1 GiB partition at 900 MiB in a 1 GiB image is probed
    /// and reported as 124 MiB.
    /// </summary>
    private static async ValueTask<DetectedPartition?> TryProbeCandidateAsync(
        IRandomAccessImageSource source,
        long partitionOffset,
        long partitionLength,
        string scheme,
        string? partitionName,
        CancellationToken cancellationToken)
    {
        if (partitionOffset < 0 || partitionOffset >= source.Length || partitionLength <= 0)
        {
            return null;
        }

        long clampedLength = Math.Min(partitionLength, source.Length - partitionOffset);
        DetectedFileSystem fileSystem = await DetectFileSystemAsync(
            source,
            partitionOffset,
            clampedLength,
            cancellationToken).ConfigureAwait(false);
        return fileSystem == DetectedFileSystem.Unknown
            ? null
            : new DetectedPartition(0, partitionOffset, clampedLength, fileSystem, scheme, partitionName);
    }

    /// <summary>
    /// Tries NTFS, then FAT/exFAT, then ext4, and the first probe that succeeds wins. Any exception
    /// other than cancellation counts as "not this file system", and regions shorter than one
    /// sector are reported as Unknown.
    /// </summary>
    private static async ValueTask<DetectedFileSystem> DetectFileSystemAsync(
        IRandomAccessImageSource source,
        long offset,
        long length,
        CancellationToken cancellationToken)
    {
        if (offset < 0 || offset >= source.Length || length < SectorSize)
        {
            return DetectedFileSystem.Unknown;
        }

        long available = source.Length - offset;
        long clampedLength = Math.Min(length, available);

        try
        {
            DiskLayoutProbeResult layout = await DiskLayoutProbe.ProbeAsync(
                source,
                new DiskLayoutProbeOptions(offset, 64L * 1024 * 1024),
                cancellationToken).ConfigureAwait(false);
            // The NTFS volume length from the boot sector must fit in the region, so a boot sector
            // claiming more space than the partition is rejected.
            if (layout.Status == DiskLayoutProbeStatus.Success &&
                layout.Volumes.Count > 0 &&
                layout.Volumes[0].Boot.VolumeLength <= clampedLength)
            {
                return DetectedFileSystem.Ntfs;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Not NTFS; try the next file system.
        }

        try
        {
            FatVolumeProbeResult fat = await FatVolumeProbe.ProbeAsync(source, offset, cancellationToken).ConfigureAwait(false);
            // DataEnd is compared with offset + length, so it is an absolute image position that
            // must not pass the region's end.
            if (fat.Status == FatVolumeProbeStatus.Success &&
                fat.Volume is { } volume &&
                volume.DataEnd <= offset + clampedLength)
            {
                return volume.Kind == FatVolumeKind.ExFat ? DetectedFileSystem.ExFat : DetectedFileSystem.Fat;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Not FAT; try the next file system.
        }

        try
        {
            // The ext4 probe receives the clamped length itself, so any size check is left to it.
            Ext4ProbeResult ext4 = await Ext4VolumeProbe.ProbeAsync(
                source,
                new Ext4ProbeOptions(offset, clampedLength),
                cancellationToken).ConfigureAwait(false);
            if (ext4.Status == Ext4ProbeStatus.Success)
            {
                return DetectedFileSystem.Ext4;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Not ext4.
        }

        return DetectedFileSystem.Unknown;
    }

    /// <summary>
    /// Removes duplicates by start offset, keeping the first occurrence because TryAdd ignores
    /// later ones, then sorts by offset and rewrites Index as 0..n−1 through a with-copy.
    /// </summary>
    private static IReadOnlyList<DetectedPartition> NormalizePartitions(List<DetectedPartition> partitions)
    {
        Dictionary<long, DetectedPartition> byOffset = new(partitions.Count);
        foreach (DetectedPartition partition in partitions)
        {
            _ = byOffset.TryAdd(partition.PartitionOffset, partition);
        }

        DetectedPartition[] ordered = byOffset.Values
            .OrderBy(static partition => partition.PartitionOffset)
            .ToArray();

        DetectedPartition[] renumbered = new DetectedPartition[ordered.Length];
        for (int index = 0; index < ordered.Length; index++)
        {
            renumbered[index] = ordered[index] with { Index = index };
        }

        return renumbered;
    }

    /// <summary>
    /// Reads 16 bytes from the offset, which is safe here because callers only pass entries of at
    /// least 128 bytes.
    /// </summary>
    private static bool IsAllZero(byte[] buffer, int offset)
    {
        for (int index = 0; index < 16; index++)
        {
            if (buffer[offset + index] != 0)
            {
                return false;
            }
        }

        return true;
    }

    private static ulong ReadLba(byte[] buffer, int offset) =>
        BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(offset, 8));

    /// <summary>
    /// The name field is 72 bytes at entry offset 56, holding 36 UTF-16 code units. Reading stops
    /// at the first NUL, surrogate pairs stay as two chars, and a blank or whitespace-only name
    /// becomes null.
    /// </summary>
    private static string? ReadUtf16Name(byte[] entries, int entryOffset, int entrySize)
    {
        if (entrySize < GptMinimumEntrySize)
        {
            return null;
        }

        ReadOnlySpan<byte> nameBytes = entries.AsSpan(entryOffset + 56, 72);
        int maxChars = 36;
        StringBuilder builder = new(maxChars);
        for (int index = 0; index < maxChars; index++)
        {
            char character = (char)BinaryPrimitives.ReadUInt16LittleEndian(nameBytes.Slice(index * 2, 2));
            if (character == 0)
            {
                break;
            }

            builder.Append(character);
        }

        string name = builder.ToString().Trim();
        return name.Length != 0 ? name : null;
    }

    private static byte GetPartitionType(ReadOnlySpan<byte> sector, int entryOffset)
    {
        // An entry that would run past the buffer is reported as type 0, which every caller treats
        // as empty.
        if (entryOffset < 0 || entryOffset + MbrPartitionEntrySize > sector.Length)
        {
            return 0;
        }

        return sector[entryOffset + 4];
    }

    /// <summary>
    /// 0xAA55 read as little-endian matches the bytes 0x55 then 0xAA at offset 510; shorter spans
    /// fail before any read.
    /// </summary>
    private static bool ContainsMbrSignature(ReadOnlySpan<byte> sector) =>
        sector.Length >= SectorSize &&
        BinaryPrimitives.ReadUInt16LittleEndian(sector.Slice(MbrSignatureOffset, 2)) == MbrSignature;

    /// <summary>
    /// These three type codes are treated as extended containers whose EBR chain is walked.
    /// </summary>
    private static bool IsExtendedPartition(byte type) => type is 0x05 or 0x0F or 0x85;

    /// <summary>
    /// Loops because a single ReadAtAsync may return fewer bytes than asked. A zero-byte read means
    /// the image ended early and gives false, while a count that is negative or larger than
    /// requested throws.
    /// </summary>
    private static async ValueTask<bool> ReadExactlyAsync(
        IRandomAccessImageSource source,
        long offset,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        if (offset < 0 || offset > source.Length)
        {
            return false;
        }

        int total = 0;
        while (total < buffer.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = await source.ReadAtAsync(offset + total, buffer.Slice(total), cancellationToken).ConfigureAwait(false);
            if (read < 0 || read > buffer.Length - total)
            {
                throw new InvalidOperationException("The image source returned an invalid byte count.");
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
