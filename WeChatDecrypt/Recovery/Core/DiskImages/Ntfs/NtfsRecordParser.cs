/*
 * Validates one raw NTFS file-record segment and returns either an NtfsFileRecord or a rejection
 * that carries an issue code and a byte offset within the segment. The public Parse reads the
 * geometry from the boot context. The private Parse checks the length and signature, then verifies
 * and applies the update sequence array on a private copy, then checks the header fields. It then
 * walks the attributes in order. Run lists of non-resident attributes are decoded by
 * RunlistDecoder, and resident type-32 values go through the attribute-list check. A segment with
 * a nonzero base reference or an attribute list comes back Pending; any other segment gets a
 * cluster coverage check and comes back Succeeded.
 */
using System.Buffers.Binary;
using System.Text;
using App.NtfsStreams;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

/// <summary>Pure parser for a fixed NTFS file-record segment, including USA, attributes and runs.</summary>
public static class NtfsRecordParser
{
    /// <summary>
    /// Also serves as the unit and lower bound for record lengths, while the fixup stride below is
    /// the literal 512 and not the boot sector size.
    /// </summary>
    private const int MinimumBytesPerSector = 512;
    private const int MaximumFileRecordSize = 1024 * 1024;
    private const uint EndOfAttributes = 0xffffffff;
    /// <summary>
    /// NameFlag is used as a mask over the low byte of a non-resident attribute's flags word. Any
    /// file-record header flag bit outside FileRecordFlagMask rejects the record.
    /// </summary>
    private const ushort NameFlag = 0xff, CompressedFlag = 0x4000, SparseFlag = 0x8000, FileRecordInUse = 0x0001, FileRecordDirectory = 0x0002, FileRecordFlagMask = 0x000F;
    private static readonly byte[] FileSignature = Encoding.ASCII.GetBytes("FILE");
    /// <summary>
    /// throwOnInvalidBytes makes undecodable UTF-16, such as an unpaired surrogate, raise
    /// DecoderFallbackException, so a bad name rejects the record instead of becoming replacement
    /// characters.
    /// </summary>
    private static readonly UnicodeEncoding StrictUtf16 = new(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);

    public static NtfsFileRecordParseResult Parse(ReadOnlyMemory<byte> record, NtfsRecordParseContext context, CancellationToken cancellationToken)
    {
        // ExpectedRecordNumber may be null, and then no record-number comparison is made.
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(context.Boot);
        return Parse(record, context.Boot.BytesPerSector, context.Boot.BytesPerCluster, context.Boot.TotalClusters, context.Boot.FileRecordSize, context.ExpectedRecordNumber, cancellationToken);
    }

    private static NtfsFileRecordParseResult Parse(ReadOnlyMemory<byte> record, int bytesPerSector, int bytesPerCluster,
        long totalClusters, int expectedRecordLength, uint? expectedRecordNumber, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Bad geometry throws ArgumentOutOfRangeException instead of producing a rejected result.
        if (bytesPerSector is not (512 or 1024 or 2048 or 4096)) throw new ArgumentOutOfRangeException(nameof(bytesPerSector));
        if (bytesPerCluster < bytesPerSector || bytesPerCluster % bytesPerSector != 0) throw new ArgumentOutOfRangeException(nameof(bytesPerCluster));
        if (totalClusters <= 0) throw new ArgumentOutOfRangeException(nameof(totalClusters));
        // The segment must match the boot record size and be a power of two from 512 to 1 MiB; for
        // example, 1536 is a multiple of 512, but 1536 & 1535 is nonzero, so it is rejected.
        int length = record.Length; if (length != expectedRecordLength || length < MinimumBytesPerSector || length > MaximumFileRecordSize || length % MinimumBytesPerSector != 0 || (length & (length - 1)) != 0)
            return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.InvalidRecordLength, 0);
        // ToArray makes a new array, so writing the fixups back never touches the caller's memory.
        byte[] r = record.ToArray(); ReadOnlySpan<byte> span = r;
        if (!span[..FileSignature.Length].SequenceEqual(FileSignature)) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.InvalidFileSignature, 0);
        ushort usaOffset = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(4, 2)), usaCount = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(6, 2));
        // One entry holds the update sequence number, plus one entry per 512-byte stride; a
        // 1024-byte record needs 3.
        int requiredUsaCount = checked((length / 512) + 1);
        if (usaCount != requiredUsaCount) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.UsaCountMismatch, 6);
        int usaEnd = checked(usaCount * 2);
        // The array must end by byte 510, inside the first stride and before its fixup tail; for
        // example, offset 48 with count 3 gives usaEnd 6, which fits.
        if (usaOffset is not (42 or 48) || usaOffset > 510 || usaEnd > 510 - usaOffset || usaEnd > length - usaOffset) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.UsaArrayOutOfBounds, 4);
        // Entry 0 is the value that every stride's last two bytes must hold before restoration.
        ushort expectedTail = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(usaOffset, 2));
        // Every tail (510, 1022, ...) is verified before any is overwritten, so a mismatch rejects
        // without partial restoration; cancellation is polled every 64 strides.
        for (int i = 1; i < usaCount; i++) { if ((i & 63) == 0) cancellationToken.ThrowIfCancellationRequested(); int tail = checked(i * 512 - 2); if (BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(tail, 2)) != expectedTail) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.UsaMismatch, tail); }
        // Restores entries 1..count-1 into the stride tails; all later reads use this fixed copy.
        for (int i = 1; i < usaCount; i++) { int tail = checked(i * 512 - 2); ushort value = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(usaOffset + i * 2, 2)); BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(tail, 2), value); }
        cancellationToken.ThrowIfCancellationRequested();
        ReadOnlySpan<byte> fixedRecord = r; uint bytesInUse = BinaryPrimitives.ReadUInt32LittleEndian(fixedRecord.Slice(24, 4));
        uint allocatedSize = BinaryPrimitives.ReadUInt32LittleEndian(fixedRecord.Slice(28, 4));
        // Allocated size must equal the segment length, and bytes in use must lie between 48 and
        // that size and be a multiple of 8.
        if (bytesInUse > int.MaxValue || allocatedSize != length || bytesInUse > allocatedSize || bytesInUse < 48 || (bytesInUse & 7) != 0)
            return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.AttributeOutOfBounds, 24);
        int usedLength = (int)bytesInUse;
        ushort attributeOffset = BinaryPrimitives.ReadUInt16LittleEndian(fixedRecord.Slice(20, 2));
        // Attributes cannot begin inside the update sequence array; for example, offset 48 plus 6
        // bytes gives 54, which aligns to 56.
        int minAttributeOffset = AlignEight(usaOffset + usaEnd);
        // At least 4 bytes must remain for the first attribute type.
        if ((attributeOffset & 7) != 0 || attributeOffset < minAttributeOffset || attributeOffset > usedLength - 4) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.AttributeOutOfBounds, 20);
        ushort sequence = BinaryPrimitives.ReadUInt16LittleEndian(fixedRecord.Slice(16, 2)), flags = BinaryPrimitives.ReadUInt16LittleEndian(fixedRecord.Slice(22, 2));
        if ((flags & ~FileRecordFlagMask) != 0) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.InvalidRecordFlags, 22);
        ulong baseFileReference = BinaryPrimitives.ReadUInt64LittleEndian(fixedRecord.Slice(32, 8));
        uint? recordNumber = expectedRecordNumber;
        // The record-number field at 44 is read only when the array sits at 48; with 42, the
        // caller's expected number, possibly null, is kept.
        if (usaOffset == 48) { uint parsedNumber = BinaryPrimitives.ReadUInt32LittleEndian(fixedRecord.Slice(44, 4)); if (expectedRecordNumber.HasValue && expectedRecordNumber.Value != parsedNumber) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.RecordNumberMismatch, 44); recordNumber = parsedNumber; }
        // starts runs parallel to attributes and gives each attribute's offset for coverage
        // failures; vcns collects the lowest VCNs of unnamed type-128 non-resident attributes.
        var attributes = new List<NtfsAttributeMetadata>(); var starts = new List<int>(); var vcns = new HashSet<long>();
        bool hasDefaultData = false, hasNonzeroDataContinuation = false, hasAttributeList = false, isExtensionRecord = baseFileReference != 0;
        // For an extension segment the pending offset starts at 32, the base-reference field,
        // until an attribute list replaces it.
        int attributeListOffset = isExtensionRecord ? 32 : -1; bool terminated = false;
        uint previousAttributeType = 0;
        int position = attributeOffset;
        // The loop ends only on the 0xffffffff marker; running out of used bytes leaves terminated
        // false and gives MissingAttributeEnd.
        while (position <= usedLength - 4)
        {
            cancellationToken.ThrowIfCancellationRequested();
            uint attributeType = BinaryPrimitives.ReadUInt32LittleEndian(fixedRecord.Slice(position, 4));
            if (attributeType == EndOfAttributes) { terminated = true; break; }
            // A type must be nonzero, a multiple of 16 and at most 256.
            if (attributeType == 0 || (attributeType & 0xf) != 0 || attributeType > 256) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.InvalidAttributeType, position);
            // Types must not decrease; repeated types are allowed.
            if (attributeType < previousAttributeType) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.InvalidAttributeOrder, position);
            previousAttributeType = attributeType;
            // Caps the count at 4096 and requires the 16 header bytes read below.
            if (attributes.Count >= 4096 || position > usedLength - 16) return NtfsFileRecordParseResult.Rejected(attributes.Count >= 4096 ? NtfsMetadataIssueCode.ParseBudgetExceeded : NtfsMetadataIssueCode.AttributeOutOfBounds, position);
            uint length32 = BinaryPrimitives.ReadUInt32LittleEndian(fixedRecord.Slice(position + 4, 4));
            if (length32 > int.MaxValue) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.AttributeOutOfBounds, position + 4);
            // Form 0 needs 24 bytes and form 1 needs 64; any other form gets 0 and is rejected on
            // the next line.
            int attributeLength = (int)length32; byte formCode = fixedRecord[position + 8]; int minimumLength = formCode == 0 ? 24 : formCode == 1 ? 64 : 0;
            // The length is a multiple of 8 and at least 24, so position stays 8-aligned and
            // always advances, and the attribute never passes the used bytes.
            if (minimumLength == 0 || attributeLength < minimumLength || (attributeLength & 7) != 0 || attributeLength > usedLength - position) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.AttributeOutOfBounds, position + 4);
            ReadOnlySpan<byte> attribute = fixedRecord.Slice(position, attributeLength);
            ushort metadataFlags = BinaryPrimitives.ReadUInt16LittleEndian(attribute.Slice(12, 2)), instance = BinaryPrimitives.ReadUInt16LittleEndian(attribute.Slice(14, 2));
            // The name length counts UTF-16 units, so nameBytes is at most 510.
            int nameLength = attribute[9]; ushort nameOffset = BinaryPrimitives.ReadUInt16LittleEndian(attribute.Slice(10, 2)); int nameBytes = checked(nameLength * 2);
            string? name = null;
            // The name must be at an even offset, after the minimum header and inside the
            // attribute.
            if (nameLength > 0) { if ((nameOffset & 1) != 0 || nameOffset < minimumLength || nameBytes > attributeLength - nameOffset) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.AttributeOutOfBounds, position + 10); try { name = StrictUtf16.GetString(attribute.Slice(nameOffset, nameBytes)); } catch (DecoderFallbackException) { return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.AttributeOutOfBounds, position + nameOffset); } }
            NtfsAttributeMetadata metadata;
            if (formCode == 0)
            {
                byte flagsValue = attribute[22];
                // For a resident attribute, the word at 12 must be zero, byte 22 may set only bit
                // 0, and byte 23 must be zero.
                if (metadataFlags != 0 || (flagsValue & ~0x01) != 0 || attribute[23] != 0) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.InvalidStreamMetadata, position + 12);
                uint dataLength32 = BinaryPrimitives.ReadUInt32LittleEndian(attribute.Slice(16, 4)); int valueOffset = BinaryPrimitives.ReadUInt16LittleEndian(attribute.Slice(20, 2));
                if (dataLength32 > int.MaxValue) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.AttributeOutOfBounds, position + 16);
                int dataLength = (int)dataLength32;
                // The value must fit inside the attribute and start at or after the end of the
                // name; for example, a 4-char name at 24 ends at 32, so a value offset of 30 is
                // rejected.
                if (valueOffset < minimumLength || valueOffset > attributeLength || dataLength > attributeLength - valueOffset || (nameBytes > 0 && nameOffset + nameBytes > valueOffset) || ResidentRangesOverlap(nameOffset, nameBytes, valueOffset, dataLength)) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.AttributeOutOfBounds, position + 20);
                byte[] value = attribute.Slice(valueOffset, dataLength).ToArray();
                // The failure offset is record-relative: attribute start plus value offset plus
                // the failing entry's offset. A valid list marks the segment Pending at this
                // attribute.
                if (attributeType == 32) { if (!ValidateTypeIndependentAttributeList(value, recordNumber, sequence, cancellationToken, out int innerOffset)) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.InvalidAttributeList, checked(position + valueOffset + innerOffset)); hasAttributeList = true; isExtensionRecord = true; attributeListOffset = position; }
                // Resident metadata reports the value length as both sizes, VCNs 0 and -1, and no
                // runs.
                metadata = new NtfsAttributeMetadata(attributeType, name, instance, metadataFlags, false, 0, attribute[22],
                    value, null, dataLength, dataLength, null, 0, -1, [])
                { AttributeOffsetInRecord = position, ResidentValueOffsetInRecord = checked(position + valueOffset) };
            }
            else
            {
                long lowestVcn = BinaryPrimitives.ReadInt64LittleEndian(attribute.Slice(16, 8)), highestVcn = BinaryPrimitives.ReadInt64LittleEndian(attribute.Slice(24, 8));
                // checked never trips here, because the mask keeps the value within one byte.
                byte compressionUnit = attribute[34]; ushort compressionMask = checked((ushort)(metadataFlags & NameFlag));
                // The three booleans come from the low byte, bit 0x4000 and bit 0x8000
                // respectively.
                bool compressed = compressionMask != 0, sparseFlag = (metadataFlags & CompressedFlag) != 0, indexed = (metadataFlags & SparseFlag) != 0;
                // Rejects unknown flag bits, a low byte above 1, sparseFlag combined with either
                // other bit, and nonzero bytes 35-39. The compression unit must be 1 to 5 when
                // compressed on the first segment, and 0 otherwise.
                bool invalidNonResident = (metadataFlags & ~(NameFlag | CompressedFlag | SparseFlag)) != 0 || compressionMask > 1u || (sparseFlag && (compressed || indexed)) || (compressed && lowestVcn == 0 ? compressionUnit < 1 || compressionUnit > 5 : compressionUnit != 0) || !AllZero(attribute.Slice(35, 5));
                if (invalidNonResident) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.InvalidStreamMetadata, position + 12);
                // Only the first segment (lowest VCN 0) with compressed or indexed set has the
                // 72-byte header with a total-allocated field at 64.
                int headerLength = lowestVcn == 0 && (compressed || indexed) ? 72 : 64;
                if (attributeLength < headerLength || (nameLength > 0 && nameOffset < headerLength)) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.AttributeOutOfBounds, position + 4);
                ushort runsOffset = BinaryPrimitives.ReadUInt16LittleEndian(attribute.Slice(32, 2));
                long allocated = BinaryPrimitives.ReadInt64LittleEndian(attribute.Slice(40, 8)), data = BinaryPrimitives.ReadInt64LittleEndian(attribute.Slice(48, 8)), valid = BinaryPrimitives.ReadInt64LittleEndian(attribute.Slice(56, 8));
                long? total = headerLength == 72 ? BinaryPrimitives.ReadInt64LittleEndian(attribute.Slice(64, 8)) : null;
                // Runs must start after the header and the name, and inside the attribute.
                if (runsOffset < headerLength || runsOffset >= attributeLength || nameBytes > 0 && nameOffset + nameBytes > runsOffset || ResidentRangesOverlap(nameOffset, nameBytes, runsOffset, attributeLength - runsOffset)) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.AttributeOutOfBounds, position + 32);
                long? allocatedForRuns = null, dataForRuns = null, validForRuns = null, totalForRuns = null;
                // Only the first segment's sizes are checked and kept; later segments carry null
                // sizes.
                if (lowestVcn == 0)
                {
                    // For example, with 4096-byte clusters, allocated 8192, data 5000 and valid
                    // 4096 pass, while allocated 5000 fails the cluster multiple.
                    if (allocated < 0 || data < 0 || valid < 0 || valid > data || allocated % bytesPerCluster != 0 || data > allocated || total.HasValue && (total.Value < 0 || total.Value % bytesPerCluster != 0 || total.Value > allocated))
                        return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.InvalidStreamMetadata, position + 40);
                    allocatedForRuns = allocated; dataForRuns = data; validForRuns = valid; totalForRuns = total;
                }
                // The decoder gets everything from runsOffset to the attribute end and stops at
                // the zero terminator; its failure offset is made record-relative below.
                NtfsDataRunParseResult rr = RunlistDecoder.DecodeRunlist(attribute.Slice(runsOffset), lowestVcn, highestVcn, totalClusters, cancellationToken);
                if (!rr.IsSuccess) return NtfsFileRecordParseResult.Rejected(rr.IssueCode, checked(position + runsOffset + rr.IssueOffset));
                metadata = new NtfsAttributeMetadata(attributeType, name, instance, metadataFlags, true, compressionUnit, 0, null, allocatedForRuns, dataForRuns, validForRuns, totalForRuns, lowestVcn, highestVcn, rr.DataRuns)
                { AttributeOffsetInRecord = position, ResidentValueOffsetInRecord = null };
                // A non-resident attribute list is not content-checked here, but it still makes
                // the segment Pending.
                if (attributeType == 32) { hasAttributeList = true; isExtensionRecord = true; attributeListOffset = position; }
            }
            // Unnamed type 128 is the default data stream that DuplicateDefaultData guards.
            if (attributeType == 128 && nameLength == 0)
            {
                long continuation = metadata.IsNonResident ? metadata.LowestVcn : 0;
                // Rejects a second resident stream, a resident stream after a non-resident piece,
                // and non-resident pieces with the same lowest VCN; for example, a piece at VCN 0
                // followed by a resident one fails.
                if (hasDefaultData || (metadata.IsNonResident ? !vcns.Add(continuation) : vcns.Count > 0)) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.DuplicateDefaultData, position);
                hasDefaultData = !metadata.IsNonResident;
                hasNonzeroDataContinuation = hasNonzeroDataContinuation || metadata.IsNonResident && metadata.LowestVcn > 0;
            }
            // Keeps starts index-aligned with attributes for ValidateRunCoverage.
            attributes.Add(metadata); starts.Add(position); position += attributeLength;
        }
        if (!terminated) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.MissingAttributeEnd, position);
        // A data piece that starts past VCN 0 needs a base record elsewhere or an attribute list
        // to be complete.
        if (hasNonzeroDataContinuation && !hasAttributeList && baseFileReference == 0) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.VcnDiscontinuity, attributeOffset);
        // isExtensionRecord is true for both a base reference and an attribute list, so only
        // self-contained segments get the coverage check.
        if (!isExtensionRecord && !ValidateRunCoverage(attributes, starts, bytesPerCluster, out int coverageFailure)) return NtfsFileRecordParseResult.Rejected(NtfsMetadataIssueCode.InvalidStreamMetadata, coverageFailure);
        cancellationToken.ThrowIfCancellationRequested();
        // Bit 0x0001 gives in-use and bit 0x0002 gives directory, and the raw flags are kept too.
        var result = new NtfsFileRecord(sequence, recordNumber, (flags & FileRecordInUse) != 0, (flags & FileRecordDirectory) != 0, baseFileReference, attributes.ToArray())
        { Flags = flags };
        // The Pending offset is 32 for a base reference, or the offset of the last attribute list
        // seen.
        return isExtensionRecord ? NtfsFileRecordParseResult.Pending(result, attributeListOffset) : NtfsFileRecordParseResult.Succeeded(result);
    }
    /// <summary>
    /// Rounds up to a multiple of 8, so 54 becomes 56 and 56 stays 56.
    /// </summary>
    private static int AlignEight(int value) => checked(value + 7) & ~7;
    /// <summary>
    /// Checks a resident attribute list: each entry is a 26-byte fixed part plus a name at 26,
    /// padded to 8, and the entries must fill the value exactly. failureOffset is relative to the
    /// value.
    /// </summary>
    private static bool ValidateTypeIndependentAttributeList(ReadOnlySpan<byte> data, uint? owner, ushort recordSequence, CancellationToken cancellationToken, out int failureOffset)
    {
        // A value shorter than one entry, including an empty one, fails at 0.
        failureOffset = 0; if (data.Length < 26) return false;
        int position = 0, iterations = 0; uint previousType = 0; var seen = new HashSet<(uint Type, string Name, long StartVcn, ulong Reference, ushort Id)>();
        while (position < data.Length)
        {
            if ((iterations++ & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
            if (data.Length - position < 26) { failureOffset = position; return false; }
            ReadOnlySpan<byte> e = data.Slice(position); uint type = BinaryPrimitives.ReadUInt32LittleEndian(e[..4]); int recordLength = BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(4, 2));
            // For example, a 3-char name gives 26+6 = 32, which aligns to 32, and no name gives
            // 26, which aligns to 32; recordLength must equal exactly that.
            int nameLength = e[6], nameOffset = e[7], nameBytes = checked(nameLength * 2), expectedLength = AlignEight(checked(26 + nameBytes));
            // Type rules match the attribute walk, and a stored length that doesn't match the
            // computed size rejects the entry.
            if (type == 0 || type == EndOfAttributes || (type & 0xf) != 0 || type > 256 || type < previousType || recordLength < 26 || (recordLength & 7) != 0 || recordLength > data.Length - position || recordLength != expectedLength) { failureOffset = position; return false; }
            previousType = type;
            if (nameLength > 0) { if (nameOffset != 26 || nameBytes > recordLength - nameOffset) { failureOffset = checked(position + 7); return false; } }
            string attributeName = string.Empty;
            if (nameLength > 0) { try { attributeName = StrictUtf16.GetString(e.Slice(nameOffset, nameBytes)); } catch (DecoderFallbackException) { failureOffset = checked(position + nameOffset); return false; } }
            long startVcn = BinaryPrimitives.ReadInt64LittleEndian(e.Slice(8, 8));
            ushort instance = BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(24, 2));
            if (startVcn < 0) { failureOffset = checked(position + 8); return false; }
            // The low 48 bits are the record number and the high 16 bits are the sequence.
            ulong reference = BinaryPrimitives.ReadUInt64LittleEndian(e.Slice(16, 8)), recordNumber = reference & 0x0000_FFFF_FFFF_FFFFUL; ushort sequence = checked((ushort)(reference >> 48));
            // Rejects sequence 0 and exact duplicate entries. It also rejects an entry that names
            // the owning record with a different sequence; a null owner skips that check.
            if (sequence == 0 || !seen.Add((type, attributeName, startVcn, reference, instance)) || (owner.HasValue && recordNumber == owner.Value && sequence != recordSequence)) { failureOffset = checked(position + 16); return false; }
            position += recordLength;
        }
        cancellationToken.ThrowIfCancellationRequested(); return position == data.Length;
    }
    /// <summary>
    /// True if any run has no LCN.
    /// </summary>
    private static bool HasSparseRun(IReadOnlyList<NtfsDataRun> runs)
    { for (int i = 0; i < runs.Count; i++) if (runs[i].IsSparse) return true; return false; }
    /// <summary>
    /// For each non-resident attribute in a self-contained segment, requires lowest VCN 0 and all
    /// sizes present. It then checks that (highestVcn+1) clusters match the allocated size, and
    /// that the non-sparse clusters match the total allocated, or the allocated size when there is
    /// no total and no sparse run.
    /// </summary>
    private static bool ValidateRunCoverage(IReadOnlyList<NtfsAttributeMetadata> attributes, IReadOnlyList<int> starts, int bytesPerCluster, out int failureOffset)
    {
        failureOffset = 0;
        for (int i = 0; i < attributes.Count; i++)
        {
            NtfsAttributeMetadata attribute = attributes[i]; if (!attribute.IsNonResident) continue;
            if (attribute.LowestVcn != 0 || attribute.AllocatedSize is not long expectedBytes || attribute.DataSize is null || attribute.ValidDataLength is null) { failureOffset = starts[i]; return false; }
            try
            {
                checked
                {
                    // Highest VCN -1 means an empty stream; for example, highest VCN 3 with
                    // 4096-byte clusters expects 16384 allocated bytes.
                    long expectedClusters = attribute.HighestVcn == -1 ? 0 : attribute.HighestVcn + 1, expectedAllocatedBytes = expectedClusters * bytesPerCluster;
                    if (expectedAllocatedBytes != expectedBytes) { failureOffset = starts[i]; return false; }
                    long clusters = 0; for (int j = 0; j < attribute.Runs.Count; j++) if (!attribute.Runs[j].IsSparse) clusters = checked(clusters + attribute.Runs[j].ClusterCount);
                    long actualBytes = checked(clusters * bytesPerCluster); long? total = attribute.TotalAllocated;
                    // With sparse runs and no total field, the run sum is left unchecked.
                    if (total is null && !HasSparseRun(attribute.Runs)) total = attribute.AllocatedSize;
                    if (total is not null && actualBytes != total.Value) { failureOffset = starts[i]; return false; }
                }
            }
            catch (OverflowException) { failureOffset = starts[i]; return false; }
        }
        return true;
    }
    private static bool AllZero(ReadOnlySpan<byte> bytes)
    { for (int i = 0; i < bytes.Length; i++) if (bytes[i] != 0) return false; return true; }
    /// <summary>
    /// Tests half-open ranges for intersection, where an empty range never overlaps; for example, a
    /// name at 24..32 and a value at 30..40 overlap.
    /// </summary>
    private static bool ResidentRangesOverlap(int nameOffset, int nameBytes, int valueOffset, int valueLength)
    {
        if (nameBytes == 0 || valueLength == 0) return false;
        return nameOffset < valueOffset + valueLength && valueOffset < nameOffset + nameBytes;
    }
}
