/*
 * Reads the first 512 bytes of the image and tries them as a raw NTFS boot sector. If that fails,
 * it parses them as an MBR. A single 0xEE entry sends the probe through GPT header and entry-array
 * validation; any other entries are probed directly as primary partitions. Each table route runs
 * once for every logical sector size in GptSectorSizes, and Aggregate folds the per-size
 * ProbeOutcome values into one DiskLayoutProbeResult. Every read goes through ReadExactAsync, and
 * every LBA-to-byte conversion goes through TryByteRange with checked arithmetic. Apart from
 * static readonly byte arrays, no state is kept between calls.
 */
using System.Buffers.Binary;
using System.Numerics;
using App.NtfsStreams;
using WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

namespace WeChatDecrypt.Recovery.Core.DiskImages;

public static class DiskLayoutProbe
{
    private const int MbrSectorSize = 512;
    private const int PartitionTableOffset = 446;
    private const int PartitionEntrySize = 16;
    /// <summary>
    /// Result of testing one 512-byte sector. ReportIssue is false when a failure should stay
    /// silent: a parse failure on a sector without the OEM id, or a sector-size mismatch.
    /// </summary>
    private sealed record VolumeProbe(NtfsVolumeDescriptor? Volume, DiskLayoutIssueCode Issue, long Offset, bool ReportIssue);
    private sealed record MbrPartitionEntry(int Index, byte BootIndicator, byte PartitionType, uint StartLba, uint SectorCount);
    /// <summary>
    /// Unused entries are never stored. FirstLba and LastLba are both inclusive.
    /// </summary>
    private readonly record struct GptPartitionEntry(int Index, Guid TypeGuid, Guid PartitionGuid, ulong FirstLba, ulong LastLba);
    private sealed record ByteRange(long Offset, long Length);
    /// <summary>
    /// IssueOffset is a byte position inside sector 0, and IssueIndex is the 0..3 slot of the
    /// offending entry.
    /// </summary>
    private sealed record MbrScanResult(bool Succeeded, IReadOnlyList<MbrPartitionEntry> Partitions, DiskLayoutIssueCode Issue, long IssueOffset, int? IssueIndex)
    {
        internal static MbrScanResult Success(IReadOnlyList<MbrPartitionEntry> partitions) => new(true, partitions, DiskLayoutIssueCode.None, 0, null);
        internal static MbrScanResult Failure(DiskLayoutIssueCode issue, long offset, int? index) => new(false, Array.Empty<MbrPartitionEntry>(), issue, offset, index);
    }
    /// <summary>
    /// IsDefinitive marks outcomes that Aggregate may report ahead of the other sector size. Found
    /// and Pending are always definitive.
    /// </summary>
    private sealed record ProbeOutcome(ProbeKind Kind, IReadOnlyList<NtfsVolumeDescriptor> Volumes, IReadOnlyList<DiskLayoutIssue> Issues, bool IsDefinitive)
    {
        internal static ProbeOutcome Found(IReadOnlyList<NtfsVolumeDescriptor> volumes, IReadOnlyList<DiskLayoutIssue> issues) => new(ProbeKind.Found, volumes, issues, true);
        /// <summary>
        /// Empty is non-definitive by default; only the GPT route passes true.
        /// </summary>
        internal static ProbeOutcome Empty(bool isDefinitive = false) => new(ProbeKind.Empty, Array.Empty<NtfsVolumeDescriptor>(), Array.Empty<DiskLayoutIssue>(), isDefinitive);
        internal static ProbeOutcome Pending(IReadOnlyList<DiskLayoutIssue> issues) => new(ProbeKind.Pending, Array.Empty<NtfsVolumeDescriptor>(), issues, true);
        internal static ProbeOutcome RejectedWithIssue(DiskLayoutIssueCode code, long? offset, int? index, bool isDefinitive) => new(ProbeKind.Rejected, Array.Empty<NtfsVolumeDescriptor>(), new[] { new DiskLayoutIssue(code, offset, index) }, isDefinitive);
        internal static ProbeOutcome Rejected(IReadOnlyList<DiskLayoutIssue> issues, bool isDefinitive) => new(ProbeKind.Rejected, Array.Empty<NtfsVolumeDescriptor>(), issues, isDefinitive);
    }
    private enum ProbeKind
    {
        Found,
        Empty,
        Pending,
        Rejected,
    }
    /// <summary>
    /// OEM id bytes that HasNtfsOemId compares against bytes 3..10 of a candidate sector.
    /// </summary>
    private static readonly byte[] NtfsOemIdBytes = System.Text.Encoding.ASCII.GetBytes(Resources.Messages.BGO());
    /// <summary>
    /// Header signature compared against the first eight bytes of the sector at LBA 1.
    /// </summary>
    private static readonly byte[] GptSignatureBytes = System.Text.Encoding.ASCII.GetBytes(Resources.Messages.BGo());
    /// <summary>
    /// MBR and GPT tables store sector numbers but not the sector size, so each table route is
    /// tried once with each of these sizes.
    /// </summary>
    private static readonly int[] GptSectorSizes = [512, 4096];

    public static async ValueTask<DiskLayoutProbeResult> ProbeAsync(IRandomAccessImageSource source, DiskLayoutProbeOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source, Resources.Messages.Km());
        // The default has no explicit offset and caps the GPT entry array at 64 MiB.
        options ??= new DiskLayoutProbeOptions(null, 64L * 1024 * 1024);
        // The pattern `is < 0` only matches a non-null negative value, so a null offset passes.
        if (options.ExplicitPartitionOffset is < 0) throw new ArgumentOutOfRangeException(Resources.Messages.Cg(), Resources.Messages.bie());
        if (options.MaxGptEntryArrayBytes <= 0) throw new ArgumentOutOfRangeException(Resources.Messages.Cg(), Resources.Messages.biF());
        cancellationToken.ThrowIfCancellationRequested();
        // An explicit offset skips all partition-table parsing.
        if (options.ExplicitPartitionOffset is { } offset) return await ProbeExplicitAsync(source, offset, cancellationToken);
        var sector = new byte[MbrSectorSize];
        if (!await ReadExactAsync(source, 0, sector, cancellationToken))
            return Rejected(DiskLayoutIssueCode.TruncatedImage, 0);
        // The raw candidate takes the whole image length as its size, expects no particular sector
        // size and uses entry index -1.
        var rawCandidate = EvaluateCandidate(sector, 0, source.Length, null, DiskLayoutKind.RawNtfs, -1, null, null, null);
        if (rawCandidate.Volume is not null) return Success(new[] { rawCandidate.Volume });
        var mbr = ScanMbr(sector);
        if (!mbr.Succeeded)
        {
            // When the MBR is invalid and the sector looks like boot code (jump opcode or OEM id)
            // or has an all-zero table area, the boot-sector failure is the better explanation.
            // For example, a sector starting EB xx 90 with a bad 0xAA55 signature reports the NTFS
            // parse reason, not InvalidMbrSignature.
            if (IsNtfsLike(sector) || !LooksLikePartitionTable(sector))
                return Rejected(rawCandidate.Issue, rawCandidate.Offset);
            return Rejected(mbr.Issue, mbr.IssueOffset, mbr.IssueIndex);
        }
        // A valid signature with four all-zero entries gives no partitions to try, so the raw
        // parse reason is reported.
        if (mbr.Partitions.Count == 0) return Rejected(rawCandidate.Issue, rawCandidate.Offset);
        var isGpt = mbr.Partitions.Any(entry => entry.PartitionType == 0xEE);
        // ScanMbr already fails on a protective entry mixed with others; this repeats the rule
        // before mbr.Partitions[0] is treated as the only entry.
        if (isGpt && mbr.Partitions.Count != 1) return Rejected(DiskLayoutIssueCode.HybridMbrUnsupported, PartitionTableOffset);

        // Outcomes are stored in GptSectorSizes order, and Aggregate's FirstOrDefault picks rely
        // on that order.
        var ranges = new List<ProbeOutcome>(GptSectorSizes.Length);
        foreach (var sectorSize in GptSectorSizes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ranges.Add(isGpt
                ? await ProbeGptAsync(source, mbr.Partitions[0], sectorSize, options.MaxGptEntryArrayBytes, cancellationToken)
                : await ProbeRangesAsync(source, mbr.Partitions, sectorSize, cancellationToken));
        }
        return Aggregate(ranges);
    }

    private static async ValueTask<DiskLayoutProbeResult> ProbeExplicitAsync(IRandomAccessImageSource source, long offset, CancellationToken cancellationToken)
    {
        // Needs a full 512-byte sector at the offset. Since offset is non-negative and at most
        // Length here, the subtraction cannot overflow.
        if (offset > source.Length || source.Length - offset < MbrSectorSize)
            return Rejected(DiskLayoutIssueCode.TruncatedImage, offset);
        var sector = new byte[MbrSectorSize];
        if (!await ReadExactAsync(source, offset, sector, cancellationToken)) return Rejected(DiskLayoutIssueCode.TruncatedImage, offset);
        // The volume size passed on is everything from the offset to the end of the image.
        var candidate = EvaluateCandidate(sector, offset, source.Length - offset, null, DiskLayoutKind.ExplicitOffset, -1, null, null, null);
        return candidate.Volume is null ? Rejected(candidate.Issue, candidate.Offset) : Success(new[] { candidate.Volume });
    }
    /// <summary>
    /// Builds a VolumeProbe from one 512-byte sector. Offsets of issues are made absolute by adding
    /// the sector's image offset. With an expected logical sector size, a boot sector declaring a
    /// different BytesPerSector is rejected at offset + 11 (the BPB bytes-per-sector field) without
    /// reporting, because the pass for the other sector size covers it.
    /// </summary>
    private static VolumeProbe EvaluateCandidate(ReadOnlySpan<byte> template, long offset, long remaining, int? expectedLogicalSectorSize, DiskLayoutKind location, int entryIndex, byte? mbrType, Guid? typeGuid, Guid? uniqueGuid)
    {
        var ntfsLike = HasNtfsOemId(template);
        // reasonOffset is relative to the sector, so it is shifted by offset to become an image
        // position.
        if (!NtfsBootSector.TryParse(template, remaining, out var bootSector, out var reason, out var reasonOffset))
            return new VolumeProbe(null, reason, offset + reasonOffset, ntfsLike);
        if (expectedLogicalSectorSize is { } expected && bootSector.BytesPerSector != expected)
            return new VolumeProbe(null, DiskLayoutIssueCode.UnsupportedSectorSize, offset + 11, false);
        return new VolumeProbe(new NtfsVolumeDescriptor(location, offset, remaining, bootSector.BytesPerSector, entryIndex, mbrType, typeGuid, uniqueGuid, bootSector), DiskLayoutIssueCode.None, offset, true);
    }
    /// <summary>
    /// Validates the classic MBR in sector 0 and returns its used primary entries in slot order, or
    /// the first problem found.
    /// </summary>
    private static MbrScanResult ScanMbr(ReadOnlySpan<byte> sector)
    {
        if (sector.Length < MbrSectorSize) return MbrScanResult.Failure(DiskLayoutIssueCode.TruncatedImage, 0, null);
        // 0xAA55 read little-endian means the bytes 55 AA at offsets 510–511.
        if (BinaryPrimitives.ReadUInt16LittleEndian(sector.Slice(510, 2)) != 0xAA55) return MbrScanResult.Failure(DiskLayoutIssueCode.InvalidMbrSignature, 510, null);
        var entries = new List<MbrPartitionEntry>();
        for (var index = 0; index < 4; index++)
        {
            var offset = PartitionTableOffset + index * PartitionEntrySize;
            var entry = sector.Slice(offset, PartitionEntrySize);
            // An entry with all 16 bytes zero is unused and skipped. A partly filled entry must
            // have status 0 or 0x80 and a nonzero type, start and count.
            if (entry.IndexOfAnyExcept((byte)0) < 0) continue;
            var status = entry[0]; var type = entry[4];
            var start = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(8, 4));
            var sectors = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(12, 4));
            if (status is not (0 or 0x80) || type == 0 || start == 0 || sectors == 0) return MbrScanResult.Failure(DiskLayoutIssueCode.InvalidMbrEntry, offset, index);
            entries.Add(new MbrPartitionEntry(index, status, type, start, sectors));
        }
        var protective = entries.Count(entry => entry.PartitionType == 0xEE);
        // A protective entry is accepted only as the sole used entry.
        if (protective > 1 || (protective == 1 && entries.Count > 1)) return MbrScanResult.Failure(DiskLayoutIssueCode.HybridMbrUnsupported, PartitionTableOffset, null);
        // Pairwise check with inclusive end sectors, computed in ulong so that start 0xFFFFFFFF
        // plus count 0xFFFFFFFF cannot wrap. Example: start 2048 with count 2048 ends at 4095, so
        // a later entry starting at 4095 overlaps and is reported by its own slot.
        for (var left = 0; left < entries.Count; left++)
        {
            var leftStart = (ulong)entries[left].StartLba;
            var leftEnd = leftStart + entries[left].SectorCount - 1UL;
            for (var right = left + 1; right < entries.Count; right++)
            {
                var rightStart = (ulong)entries[right].StartLba;
                var rightEnd = rightStart + entries[right].SectorCount - 1UL;
                if (Overlaps(leftStart, leftEnd, rightStart, rightEnd)) return MbrScanResult.Failure(DiskLayoutIssueCode.PartitionOverlap, PartitionTableOffset + entries[right].Index * PartitionEntrySize, entries[right].Index);
            }
        }
        return MbrScanResult.Success(entries);
    }
    /// <summary>
    /// Validates a GPT for one logical sector size, then tests each used partition for NTFS. Checks
    /// that a wrong sector size would naturally fail are marked non-definitive.
    /// </summary>
    private static async ValueTask<ProbeOutcome> ProbeGptAsync(IRandomAccessImageSource source, MbrPartitionEntry protectiveEntry, int logicalSectorSize, long entryBudget, CancellationToken cancellationToken)
    {
        // The protective entry must start at LBA 1, and the image must hold at least two sectors
        // and a whole number of sectors.
        if (protectiveEntry.StartLba != 1 || source.Length < logicalSectorSize * 2L || source.Length % logicalSectorSize != 0)
            return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.InvalidGptLbaRange, PartitionTableOffset + 8, protectiveEntry.Index, protectiveEntry.StartLba != 1);
        // Last LBA of the image, where the alternate header must sit. Example: a 1 MiB image at
        // 512 bytes has 2048 sectors, so backup is 2047.
        var backup = checked((ulong)(source.Length / logicalSectorSize - 1L));
        // The protective count must equal the last LBA, or 0xFFFFFFFF when the disk exceeds the
        // 32-bit range.
        var expectedBackup = (uint)Math.Min(backup, uint.MaxValue);
        if (protectiveEntry.SectorCount != expectedBackup) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.InvalidMbrEntry, PartitionTableOffset + 12, protectiveEntry.Index, false);
        if (!TryByteRange(protectiveEntry.StartLba, protectiveEntry.SectorCount, logicalSectorSize, source.Length, out _, out _)) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.RangeOutsideImage, PartitionTableOffset + 8, protectiveEntry.Index, false);
        var headerSector = new byte[logicalSectorSize];
        // The primary header is read from LBA 1, that is, at byte offset logicalSectorSize.
        if (!await ReadExactAsync(source, logicalSectorSize, headerSector, cancellationToken)) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.TruncatedImage, logicalSectorSize, null, true);
        // A signature mismatch is non-definitive, since it is the expected result under the wrong
        // sector size.
        if (!headerSector.AsSpan(0, 8).SequenceEqual(GptSignatureBytes)) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.InvalidGptSignature, logicalSectorSize, null, false);
        // Only revision 0x00010000 is accepted.
        if (BinaryPrimitives.ReadUInt32LittleEndian(headerSector.AsSpan(8, 4)) != 0x00010000) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.UnsupportedGptRevision, logicalSectorSize + 8, null, true);
        var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(headerSector.AsSpan(12, 4));
        // The header size must be at least 92 bytes and fit in one sector; it bounds both the CRC
        // input and the reserved tail.
        if (headerSize < 92 || headerSize > (uint)logicalSectorSize) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.InvalidGptHeaderSize, logicalSectorSize + 12, null, true);
        var headerLength = (int)headerSize;
        // The 4-byte field at 20 must be zero, and every byte after the declared header size must
        // be zero.
        if (BinaryPrimitives.ReadUInt32LittleEndian(headerSector.AsSpan(20, 4)) != 0 || headerSector.AsSpan(headerLength).IndexOfAnyExcept((byte)0) >= 0) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.InvalidGptReservedField, logicalSectorSize + 20, null, true);
        var headerCrc = BinaryPrimitives.ReadUInt32LittleEndian(headerSector.AsSpan(16, 4));
        // The CRC covers the header with its own CRC field zeroed. This is done on a copy, so
        // headerSector keeps the stored value.
        var crcInput = headerSector.AsSpan(0, headerLength).ToArray();
        crcInput.AsSpan(16, 4).Clear();
        if (Crc32.Compute(crcInput) != headerCrc) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.GptHeaderCrcMismatch, logicalSectorSize + 16, null, true);
        // The disk GUID at offset 56 must not be empty.
        if (new Guid(headerSector.AsSpan(56, 16)) == Guid.Empty) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.InvalidGptIdentifier, logicalSectorSize + 56, null, true);
        var currentLba = BinaryPrimitives.ReadUInt64LittleEndian(headerSector.AsSpan(24, 8));
        var alternateLba = BinaryPrimitives.ReadUInt64LittleEndian(headerSector.AsSpan(32, 8));
        var firstUsableLba = BinaryPrimitives.ReadUInt64LittleEndian(headerSector.AsSpan(40, 8));
        var lastUsableLba = BinaryPrimitives.ReadUInt64LittleEndian(headerSector.AsSpan(48, 8));
        // The primary header must be at LBA 1 and the alternate at the last LBA, with a usable
        // range that starts at LBA 2 or later and ends before the alternate.
        if (currentLba != 1 || alternateLba != backup || firstUsableLba > lastUsableLba || firstUsableLba < 2 || lastUsableLba >= alternateLba) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.InvalidGptLbaRange, logicalSectorSize + 24, null, true);
        var entryStartLba = BinaryPrimitives.ReadUInt64LittleEndian(headerSector.AsSpan(72, 8));
        var entryCount = BinaryPrimitives.ReadUInt32LittleEndian(headerSector.AsSpan(80, 4));
        var entrySize = BinaryPrimitives.ReadUInt32LittleEndian(headerSector.AsSpan(84, 4));
        // The entry size must be 128 times a power of two: 128, 256, 512 and so on. A size of 384
        // gives 3 and is rejected.
        if (entryCount == 0 || entrySize < 128 || entrySize % 128 != 0 || !BitOperations.IsPow2(entrySize / 128)) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.GptEntryLimitExceeded, logicalSectorSize + 80, null, true);
        ulong entryBytesUnsigned;
        ulong entryArrayOffset;
        // Both the array byte count and its byte offset use checked math, so hostile header fields
        // become ArithmeticOverflow instead of wrapping.
        try { entryBytesUnsigned = checked((ulong)entryCount * entrySize); entryArrayOffset = checked(entryStartLba * (ulong)logicalSectorSize); }
        catch (OverflowException) { return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.ArithmeticOverflow, logicalSectorSize + 72, null, true); }
        // The int.MaxValue bound is needed because the array below is allocated with an int
        // length.
        if (entryBytesUnsigned > (ulong)entryBudget || entryBytesUnsigned > int.MaxValue) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.GptEntryLimitExceeded, logicalSectorSize + 80, null, true);
        var remainingUnsigned = checked((ulong)source.Length);
        // Written as a subtraction so the end of the array is never computed and cannot overflow.
        if (entryArrayOffset > remainingUnsigned || entryBytesUnsigned > remainingUnsigned - entryArrayOffset) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.RangeOutsideImage, logicalSectorSize + 72, null, true);
        // Rounds the array up to whole sectors. Example: 128 entries of 128 bytes is 16384 bytes,
        // giving 32 sectors at 512 bytes or 4 at 4096.
        var arraySectors = checked((entryBytesUnsigned + (ulong)logicalSectorSize - 1UL) / (ulong)logicalSectorSize);
        // The array must start at LBA 2 or later and end before firstUsableLba. A backup array of
        // the same size must also fit between lastUsableLba and the alternate header. Example:
        // alternate 2047 with 32 array sectors requires lastUsableLba below 2015.
        if (entryStartLba < 2 || arraySectors == 0 || entryStartLba > ulong.MaxValue - arraySectors || entryStartLba + arraySectors - 1UL >= firstUsableLba || arraySectors > alternateLba || lastUsableLba >= alternateLba - arraySectors) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.InvalidGptLbaRange, logicalSectorSize + 72, null, true);
        var entryBytes = new byte[(int)entryBytesUnsigned];
        if (!await ReadExactAsync(source, (long)entryArrayOffset, entryBytes, cancellationToken)) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.TruncatedImage, (long)entryArrayOffset, null, true);
        var entryCrc = BinaryPrimitives.ReadUInt32LittleEndian(headerSector.AsSpan(88, 4));
        // The entry-array CRC must match the value stored at header offset 88 before any entry is
        // trusted.
        if (Crc32.Compute(entryBytes, cancellationToken) != entryCrc) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.GptEntryArrayCrcMismatch, logicalSectorSize + 88, null, true);
        var entries = new List<GptPartitionEntry>();
        var nonzeroGuids = new HashSet<Guid>();
        for (var index = 0; index < (int)entryCount; index++)
        {
            // Cancellation is polled every 1024 entries, because entryCount can be large.
            if ((index & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
            var offset = checked(index * (int)entrySize);
            // An entry whose 16-byte type GUID is all zero is unused.
            if (entryBytes.AsSpan(offset, 16).IndexOfAnyExcept((byte)0) < 0) continue;
            var first = BinaryPrimitives.ReadUInt64LittleEndian(entryBytes.AsSpan(offset + 32, 8));
            var last = BinaryPrimitives.ReadUInt64LittleEndian(entryBytes.AsSpan(offset + 40, 8));
            var unique = new Guid(entryBytes.AsSpan(offset + 16, 16));
            // Unique partition GUIDs must be nonzero and must not repeat among used entries.
            if (unique == Guid.Empty || !nonzeroGuids.Add(unique)) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.InvalidGptIdentifier, (long)entryArrayOffset + offset + 16, index, true);
            // Each used entry must lie inside the usable LBA range, with inclusive bounds.
            if (first > last || first < firstUsableLba || last > lastUsableLba) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.InvalidGptLbaRange, (long)entryArrayOffset + index * entrySize + 32, index, true);
            entries.Add(new GptPartitionEntry(index, new Guid(entryBytes.AsSpan(offset, 16)), unique, first, last));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // After sorting by start, checking neighbours is enough. If entries i < j overlap, then
        // entry i+1 starts no later than j, and so no later than entry i's end. Example: [10,100],
        // [20,30], [40,50] is caught at the second entry.
        var sorted = entries.OrderBy(entry => entry.FirstLba).ThenBy(entry => entry.LastLba).ToArray();
        for (var index = 1; index < sorted.Length; index++) if (sorted[index].FirstLba <= sorted[index - 1].LastLba) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.PartitionOverlap, (long)entryArrayOffset + sorted[index].Index * entrySize, sorted[index].Index, true);
        cancellationToken.ThrowIfCancellationRequested();
        var volumes = new List<NtfsVolumeDescriptor>(); var issues = new List<DiskLayoutIssue>();
        // Entries are probed in table order, not sorted order, so volumes come back in that order.
        foreach (var candidate in entries)
        {
            var logicalSectors = candidate.LastLba - candidate.FirstLba + 1UL;
            if (!TryByteRange(candidate.FirstLba, logicalSectors, logicalSectorSize, source.Length, out var offset, out var length)) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.RangeOutsideImage, (long)entryArrayOffset + candidate.Index * entrySize + 32, candidate.Index, true);
            // Only the first 512 bytes of the partition are read as the boot-sector template,
            // whatever the logical sector size.
            var sector = new byte[512]; if (!await ReadExactAsync(source, offset, sector, cancellationToken)) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.TruncatedImage, offset, candidate.Index, true);
            var descriptorResult = EvaluateCandidate(sector, offset, length, logicalSectorSize, DiskLayoutKind.GptPartition, candidate.Index, null, candidate.TypeGuid, candidate.PartitionGuid);
            // Failures count as issues only when EvaluateCandidate marked them reportable.
            if (descriptorResult.Volume is not null) volumes.Add(descriptorResult.Volume); else if (descriptorResult.ReportIssue) issues.Add(new DiskLayoutIssue(descriptorResult.Issue, descriptorResult.Offset, candidate.Index));
        }
        // The alternate header is never read; its offset goes into the GptBackupUnchecked note,
        // which is only added when volumes were found.
        var backupOffset = checked((long)(alternateLba * (ulong)logicalSectorSize));
        if (volumes.Count > 0)
        {
            issues.Add(new DiskLayoutIssue(DiskLayoutIssueCode.GptBackupUnchecked, backupOffset, null));
            return ProbeOutcome.Found(volumes, issues);
        }
        // Having no volumes and no reportable issues is a definitive Empty for GPT.
        return issues.Count > 0 ? ProbeOutcome.Rejected(issues, true) : ProbeOutcome.Empty(true);
    }
    /// <summary>
    /// Probes MBR primary entries for one logical sector size. Extended partitions are recorded as
    /// pending and are not walked.
    /// </summary>
    private static async ValueTask<ProbeOutcome> ProbeRangesAsync(IRandomAccessImageSource source, IReadOnlyList<MbrPartitionEntry> entries, int logicalSectorSize, CancellationToken cancellationToken)
    {
        var ranges = new Dictionary<int, ByteRange>(entries.Count);
        // All ranges are resolved first. One entry outside the image rejects this sector size as
        // non-definitive, because the other size may fit.
        foreach (var entry in entries) { if (!TryByteRange(entry.StartLba, entry.SectorCount, logicalSectorSize, source.Length, out var offset, out var length)) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.RangeOutsideImage, PartitionTableOffset + entry.Index * PartitionEntrySize + 8, entry.Index, false); ranges.Add(entry.Index, new ByteRange(offset, length)); }
        var volumes = new List<NtfsVolumeDescriptor>(); var issues = new List<DiskLayoutIssue>(); var pending = false; var nonNtfsPending = false;
        foreach (var entry in entries)
        {
            if (IsExtended(entry.PartitionType)) { pending = true; issues.Add(new DiskLayoutIssue(DiskLayoutIssueCode.ExtendedPartitionPending, PartitionTableOffset + entry.Index * PartitionEntrySize, entry.Index)); continue; }
            var range = ranges[entry.Index]; var sector = new byte[512];
            if (!await ReadExactAsync(source, range.Offset, sector, cancellationToken)) return ProbeOutcome.RejectedWithIssue(DiskLayoutIssueCode.TruncatedImage, range.Offset, entry.Index, true);
            var candidate = EvaluateCandidate(sector, range.Offset, range.Length, logicalSectorSize, DiskLayoutKind.MbrPrimary, entry.Index, entry.PartitionType, null, null);
            // nonNtfsPending is set only for reportable failures, so it marks entries that looked
            // like NTFS but did not parse.
            if (candidate.Volume is not null) volumes.Add(candidate.Volume); else if (candidate.ReportIssue) { nonNtfsPending = true; issues.Add(new DiskLayoutIssue(candidate.Issue, candidate.Offset, entry.Index)); }
        }
        // Precedence: any volume wins, then reportable failures, then pending extended partitions,
        // then a non-definitive Empty.
        if (volumes.Count > 0) return ProbeOutcome.Found(volumes, issues);
        if (nonNtfsPending) return ProbeOutcome.Rejected(issues, true);
        return pending ? ProbeOutcome.Pending(issues) : ProbeOutcome.Empty(false);
    }
    /// <summary>
    /// Order of preference: several Found outcomes give Ambiguous with all volumes and the combined
    /// distinct issues; one Found gives Success; then the first definitive rejection, then Pending,
    /// then NotFound. Example: a GPT that is valid at 512 bytes but fails its signature check at
    /// 4096 gives Success.
    /// </summary>
    private static DiskLayoutProbeResult Aggregate(IReadOnlyList<ProbeOutcome> results)
    {
        var volumes = results.Where(result => result.Kind == ProbeKind.Found).ToArray();
        if (volumes.Length > 1) return new DiskLayoutProbeResult(DiskLayoutProbeStatus.Ambiguous, volumes.SelectMany(entry => entry.Volumes).ToList(), new[] { new DiskLayoutIssue(DiskLayoutIssueCode.AmbiguousLogicalSectorSize, null, null) }.Concat(volumes.SelectMany(entry => entry.Issues)).Distinct().ToArray());
        if (volumes.Length == 1) return new DiskLayoutProbeResult(DiskLayoutProbeStatus.Success, volumes[0].Volumes, volumes[0].Issues);
        var reported = results.FirstOrDefault(result => result.Kind == ProbeKind.Rejected && result.IsDefinitive);
        if (reported is not null) return new DiskLayoutProbeResult(DiskLayoutProbeStatus.Rejected, Array.Empty<NtfsVolumeDescriptor>(), reported.Issues);
        var pending = results.FirstOrDefault(result => result.Kind == ProbeKind.Pending);
        if (pending is not null) return new DiskLayoutProbeResult(DiskLayoutProbeStatus.Pending, Array.Empty<NtfsVolumeDescriptor>(), pending.Issues);
        if (results.FirstOrDefault(result => result.Kind == ProbeKind.Empty) is not null) return new DiskLayoutProbeResult(DiskLayoutProbeStatus.NotFound, Array.Empty<NtfsVolumeDescriptor>(), new[] { new DiskLayoutIssue(DiskLayoutIssueCode.NoNtfsVolume, null, null) });
        // Every non-Rejected kind has already returned by this point, so First cannot fail. A GPT
        // signature failure is preferred as the explanation.
        var preferred = results.FirstOrDefault(result => result.Kind == ProbeKind.Rejected && result.Issues.Any(issue => issue.Code == DiskLayoutIssueCode.InvalidGptSignature)) ?? results.First(result => result.Kind == ProbeKind.Rejected);
        return new DiskLayoutProbeResult(DiskLayoutProbeStatus.Rejected, Array.Empty<NtfsVolumeDescriptor>(), preferred.Issues);
    }
    private static DiskLayoutProbeResult Success(IReadOnlyList<NtfsVolumeDescriptor> volumes) => new(DiskLayoutProbeStatus.Success, volumes, Array.Empty<DiskLayoutIssue>());
    private static DiskLayoutProbeResult Rejected(DiskLayoutIssueCode code, long? offset, int? entry = null) => new(DiskLayoutProbeStatus.Rejected, Array.Empty<NtfsVolumeDescriptor>(), new[] { new DiskLayoutIssue(code, offset, entry) });
    /// <summary>
    /// Converts an LBA and sector count to a byte offset and length that lie inside `remaining`.
    /// Example: LBA 2048 with count 4096 at 512 bytes gives offset 1048576 and length 2097152,
    /// which needs an image of at least 3145728 bytes.
    /// </summary>
    private static bool TryByteRange(ulong firstLba, ulong count, int sectorSize, long remaining, out long offset, out long length)
    {
        // A zero sector count never forms a range.
        offset = 0; length = 0; if (count == 0) return false;
        // The end is checked as `right > max - left`, so offset + length is never computed.
        // Overflow in the multiplications also returns false.
        try { var left = checked(firstLba * (ulong)sectorSize); var right = checked(count * (ulong)sectorSize); var max = checked((ulong)remaining); if (left > max || right > max - left || left > long.MaxValue || right > long.MaxValue) return false; offset = (long)left; length = (long)right; return true; }
        catch (OverflowException) { return false; }
    }
    /// <summary>
    /// Fills the whole destination by repeated ReadAtAsync calls at the advancing offset. A
    /// zero-byte read returns false, which callers report as TruncatedImage.
    /// </summary>
    private static async ValueTask<bool> ReadExactAsync(IRandomAccessImageSource source, long offset, Memory<byte> destination, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < destination.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = await source.ReadAtAsync(offset + total, destination.Slice(total), cancellationToken);
            if (read == 0) return false;
            total += read;
        }
        cancellationToken.ThrowIfCancellationRequested(); return true;
    }
    /// <summary>
    /// Treats a sector as boot code when it starts with an x86 short jump (EB xx 90) or near jump
    /// (E9), or carries the OEM id.
    /// </summary>
    private static bool IsNtfsLike(ReadOnlySpan<byte> sector) => sector.Length >= 512 && ((sector[0] == 0xEB && sector[2] == 0x90) || sector[0] == 0xE9 || HasNtfsOemId(sector));
    private static bool HasNtfsOemId(ReadOnlySpan<byte> sector) => sector.Length >= 512 && sector.Slice(3, 8).SequenceEqual(NtfsOemIdBytes);
    /// <summary>
    /// True when any byte of the 64-byte, four-entry partition table area is nonzero.
    /// </summary>
    private static bool LooksLikePartitionTable(ReadOnlySpan<byte> sector) => sector.Length >= 512 && sector.Slice(PartitionTableOffset, 64).IndexOfAnyExcept((byte)0) >= 0;
    /// <summary>
    /// MBR extended-partition type codes.
    /// </summary>
    private static bool IsExtended(byte type) => type is 0x05 or 0x0F or 0x85;
    /// <summary>
    /// Both ranges have inclusive ends, so ranges that share an end sector count as overlapping.
    /// </summary>
    private static bool Overlaps(ulong left, ulong right, ulong otherLeft, ulong otherRight) => left <= otherRight && otherLeft <= right;
}
