/*
 * Validates one ext4 directory block and returns either its named entries or a rejection. A
 * rejection carries an issue code, the logical offset where parsing stopped and the counters
 * gathered so far. ParseBlock checks its arguments and can first check the lengths of the first
 * two records. On volumes with metadata checksums it then checks the 12-byte tail and its CRC
 * before walking records from offset 0 up to the scan limit. Every failure goes through
 * CreateRejected, which builds the same DirectoryScanResult as success but with no entries and an
 * Ext4DirectoryIssue. Budget overruns get Pending status and format faults get Rejected.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

internal static class DirectoryBlockReader
{
    /// <summary>
    /// The checksum tail must hold this byte at offset 7, where a normal record keeps its file
    /// type.
    /// </summary>
    private const byte DirectoryChecksumTypeMarker = 0xde;

    /// <summary>
    /// blockOffset is this block's byte position within the directory file. The budget's first
    /// index caps records walked, its second index caps stored entries, and its length caps name
    /// bytes. requireValidatedChecksum turns on the prefix check and ends the scan once ".." is
    /// read.
    /// </summary>
    internal static DirectoryScanResult ParseBlock(
        ReadOnlySpan<byte> block,
        ulong blockOffset,
        InodeReadHandle handle,
        bool requireDotEntries,
        BlockSpan budget,
        DirectoryEntryOrigin context,
        bool allowRootSelfParent,
        bool requireValidatedChecksum)
    {
        ArgumentNullException.ThrowIfNull(handle);
        ArgumentNullException.ThrowIfNull(budget);
        // The handle must still match its own inode number and read session, that session must be
        // in its default state, and both inode and volume must be present. Otherwise the call
        // throws instead of returning a rejection.
        if (!handle.Matches(handle.GetInodeNumber(), handle.GetReadSession()) ||
            handle.GetReadSession().Status != default ||
            handle.Inode is null ||
            handle.Volume is null)
        {
            throw new ArgumentException("The inode read handle is not usable for this read.", nameof(handle));
        }

        // Only whole blocks are parsed, and every offset below assumes block.Length equals the
        // volume block size.
        if (block.Length != handle.Volume.BlockSize)
        {
            throw new ArgumentException("The block length must match the volume block size.", nameof(block));
        }

        // The offset must be block aligned and inside the directory's size, and requireDotEntries
        // must be true exactly for the first block. With 4096-byte blocks, offset 8192 is the
        // third block, so requireDotEntries must be false there, while offset 0 requires it true.
        if (blockOffset % checked((ulong)handle.Volume.BlockSize) != 0 ||
            blockOffset >= handle.Inode.Size ||
            requireDotEntries != (blockOffset == 0))
        {
            throw new ArgumentOutOfRangeException(nameof(blockOffset));
        }

        // These counters are passed into every result, so a rejection shows how far parsing got.
        // entryCount counts every record walked, unused ones included, while entries holds only
        // stored named entries.
        var metadataChecksumValidated = false;
        // Starts at the full block and shrinks to the tail offset once the checksum tail is
        // verified, so no record may run into the tail.
        var scanLimit = block.Length;
        var offset = 0;
        var entryCount = 0;
        var nameByteCount = 0L;
        var hasDot = false;
        var hasDotDot = false;
        var dotDotInodeNumber = default(uint?);
        var entries = new List<Ext4DirectoryEntry>();

        // The prefix check inspects only the lengths and name lengths of the first two records. It
        // works within the block minus any 12-byte tail and runs before the tail itself is
        // checked; a 4096-byte block with checksums gives a prefix of 4084.
        if (requireValidatedChecksum &&
            !TryValidateDirectoryBlockPrefix(
                block,
                handle.Volume.HasMetadataChecksum
                    ? checked(block.Length - 12)
                    : block.Length,
                handle.Volume.BlockSize,
                out var directoryRejectionCode,
                out var directoryRejectionOffset))
        {
            // The prefix check reports an offset local to the block, so it is rebased by
            // blockOffset here.
            return CreateRejected(
                handle,
                blockOffset,
                requireDotEntries,
                budget,
                Ext4MetadataReadStatus.Rejected,
                directoryRejectionCode,
                checked(blockOffset + (uint)directoryRejectionOffset),
                entryCount,
                nameByteCount,
                hasDot,
                hasDotDot,
                dotDotInodeNumber,
                metadataChecksumValidated,
                context);
        }

        // With metadata checksums, the last 12 bytes form a dummy record. It holds inode 0 at +0,
        // a record length at +4, name length 0 at +6, the marker at +7 and the stored CRC at +8.
        if (handle.Volume.HasMetadataChecksum)
        {
            var tailOffset = block.Length - 12;
            // Every tail failure is reported at the tail's logical offset; for a 4096-byte block
            // at directory offset 8192 that is 8192 + 4084 = 12276.
            var tailLogicalOffset = checked(blockOffset + (uint)tailOffset);
            if (block[tailOffset + 7] != DirectoryChecksumTypeMarker)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.MissingDirectoryChecksumTail,
                    tailLogicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            var tailInode = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(tailOffset, sizeof(uint)));
            var tailRecordLength = BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(tailOffset + 4, sizeof(ushort)));
            var tailNameLength = block[tailOffset + 6];
            // The tail's record length goes through the same decoding as normal records and must
            // come out as exactly 12.
            var tailRecordSize = DecodeRecordLength(tailRecordLength, handle.Volume.BlockSize);
            if (tailInode != 0 || tailNameLength != 0 || tailRecordSize != 12)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDirectoryChecksumTail,
                    tailLogicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            var storedChecksum = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(tailOffset + 8, sizeof(uint)));
            // The CRC covers only the bytes before the tail and is seeded from the volume's
            // checksum seed, this inode's number and its generation.
            var computedChecksum = Ext4Checksum.ChainCrc32cFromSeeds(
                handle.Volume.MetadataChecksumSeed,
                handle.Inode.InodeNumber,
                handle.Inode.Generation,
                block.Slice(0, tailOffset));
            if (storedChecksum != computedChecksum)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.DirectoryChecksumMismatch,
                    tailLogicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // Set only after the CRC matches, and it travels with every later result, whether
            // success or rejection.
            metadataChecksumValidated = true;
            scanLimit = tailOffset;
        }

        // Each pass reads one record header at offset and advances by its decoded length. Since no
        // record may extend past scanLimit, a loop that finishes always ends with offset exactly
        // at scanLimit.
        while (offset < scanLimit)
        {
            // This is the record's position in the whole directory file; a record 24 bytes into
            // the block at 4096 is reported at 4120.
            var logicalOffset = checked(blockOffset + (uint)offset);
            // Fewer than 8 remaining bytes cannot hold the inode, record length, name length and
            // file type header.
            if (scanLimit - offset < sizeof(uint) + (sizeof(ushort) * 2))
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDirectoryRecordLength,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            var inodeNumber = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(offset, sizeof(uint)));
            var recordLength = BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(offset + 4, sizeof(ushort)));
            var nameLength = block[offset + 6];
            var fileType = block[offset + 7];

            // Record lengths are checked in order: at least 12, a multiple of 4, inside the block,
            // then inside scanLimit. Without the first check, a stored length of 0 on blocks under
            // 64 KiB would leave offset unchanged and loop forever.
            var decodedRecordLength = DecodeRecordLength(recordLength, handle.Volume.BlockSize);
            if (decodedRecordLength < 12)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDirectoryRecordLength,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            if ((decodedRecordLength & 0x3) != 0)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDirectoryRecordLength,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // Catches records running past the block end. The next check differs only when a
            // checksum tail exists, and it catches records overlapping that tail.
            if (decodedRecordLength > block.Length - offset)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDirectoryRecordLength,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            if (decodedRecordLength > scanLimit - offset)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDirectoryRecordLength,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // The 8-byte header plus the name rounded up to 4 must fit inside the record; a 5-byte
            // name needs 8 + 8 = 16 bytes.
            var minimumRecordLength = checked(8 + Align4(nameLength));
            if ((uint)minimumRecordLength > decodedRecordLength)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDirectoryNameLength,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // The first budget index caps records walked, unused ones included. A cap of zero
            // stops at the very first record, and with a cap of 3 the fourth record is reported
            // Pending with entryCount 3.
            if (budget.GetFirstIndex() == 0)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Pending,
                    Ext4DirectoryIssueCode.RecordBudgetExceeded,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            if (entryCount > 0 && entryCount == budget.GetFirstIndex())
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Pending,
                    Ext4DirectoryIssueCode.RecordBudgetExceeded,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // In validated-dot mode, the name-byte budget must still have room for the 1 byte of
            // "." before record 0 and the 2 bytes of ".." before record 1. Later records need
            // nothing here.
            var remainingDotBudget = requireValidatedChecksum && requireDotEntries
                ? entryCount switch
                {
                    0 => 1,
                    1 => 2,
                    _ => 0,
                }
                : 0;

            if (remainingDotBudget > 0 &&
                remainingDotBudget > budget.GetLength() - nameByteCount)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Pending,
                    Ext4DirectoryIssueCode.NameByteBudgetExceeded,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // Inode 0 marks an unused record, and its name bytes are never examined.
            if (inodeNumber == 0)
            {
                // In validated-dot mode, an unused record in slot 0 or 1 is rejected before it is
                // counted, so the reported entryCount equals the slot index.
                if (requireValidatedChecksum && requireDotEntries && entryCount < 2)
                {
                    return CreateRejected(
                        handle,
                        blockOffset,
                        requireDotEntries,
                        budget,
                        Ext4MetadataReadStatus.Rejected,
                        entryCount == 0 ? Ext4DirectoryIssueCode.InvalidDotEntry : Ext4DirectoryIssueCode.InvalidDotDotEntry,
                        logicalOffset,
                        entryCount,
                        nameByteCount,
                        hasDot,
                        hasDotDot,
                        dotDotInodeNumber,
                        metadataChecksumValidated,
                        context);
                }

                // Unused records still count toward the record cap. When dot entries are required,
                // a blank first or second slot is rejected, with the reported count already
                // including that slot.
                entryCount++;
                if (requireDotEntries && entryCount == 1)
                {
                    return CreateRejected(
                        handle,
                        blockOffset,
                        requireDotEntries,
                        budget,
                        Ext4MetadataReadStatus.Rejected,
                        Ext4DirectoryIssueCode.InvalidDotEntry,
                        logicalOffset,
                        entryCount,
                        nameByteCount,
                        hasDot,
                        hasDotDot,
                        dotDotInodeNumber,
                        metadataChecksumValidated,
                        context);
                }

                if (requireDotEntries && entryCount == 2)
                {
                    return CreateRejected(
                        handle,
                        blockOffset,
                        requireDotEntries,
                        budget,
                        Ext4MetadataReadStatus.Rejected,
                        Ext4DirectoryIssueCode.InvalidDotDotEntry,
                        logicalOffset,
                        entryCount,
                        nameByteCount,
                        hasDot,
                        hasDotDot,
                        dotDotInodeNumber,
                        metadataChecksumValidated,
                        context);
                }

                // decodedRecordLength was bounded by the remaining scan area above, so offset
                // never moves past scanLimit.
                offset = checked(offset + (int)decodedRecordLength);
                continue;
            }

            // A live record must have a name; a zero name length is accepted only on unused
            // records.
            if (nameLength == 0)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDirectoryNameLength,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // Only ext4 file-type codes 0 to 7 are accepted.
            if (fileType > 7)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDirectoryFileType,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // Inode numbers start at 1, so a number equal to InodesCount is still accepted. A
            // number that is too large is carried on the issue.
            if (inodeNumber > handle.Volume.InodesCount)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidReferencedInode,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context,
                    referencedInodeNumber: inodeNumber);
            }

            // The name starts right after the 8-byte header and stays inside the record because of
            // the minimum-length check above.
            var nameOffset = offset + 8;
            var name = block.Slice(nameOffset, nameLength);
            // A name with a NUL or '/' byte is rejected. Any other byte sequence passes, whether
            // or not it is valid text.
            if (name.Contains((byte)0) || name.Contains((byte)'/'))
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDirectoryName,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context,
                    referencedInodeNumber: inodeNumber);
            }

            // Only the exact one-byte "." and two-byte ".." count as dot names; ".x" or "..." are
            // ordinary names.
            var isDot = nameLength == 1 && name[0] == (byte)'.';
            var isDotDot = nameLength == 2 && name[0] == (byte)'.' && name[1] == (byte)'.';

            // With requireDotEntries, record 0 must be "." and record 1 must be "..". A dot name
            // in any other position, or in a block that does not need dot entries, is rejected
            // below.
            if (requireDotEntries && entryCount == 0 && !isDot)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDotEntry,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context,
                    referencedInodeNumber: inodeNumber);
            }

            if (requireDotEntries && entryCount == 1 && !isDotDot)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDotDotEntry,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context,
                    referencedInodeNumber: inodeNumber);
            }

            // Covers dot names in records after the first two and every dot name in blocks after
            // the first.
            if ((!requireDotEntries || entryCount >= 2) && (isDot || isDotDot))
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    isDot ? Ext4DirectoryIssueCode.InvalidDotEntry : Ext4DirectoryIssueCode.InvalidDotDotEntry,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context,
                    referencedInodeNumber: inodeNumber);
            }

            // Both dot entries must carry file type 2, the ext4 directory type.
            if ((isDot || isDotDot) && fileType != 2)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    isDot ? Ext4DirectoryIssueCode.InvalidDotEntry : Ext4DirectoryIssueCode.InvalidDotDotEntry,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context,
                    referencedInodeNumber: inodeNumber);
            }

            // "." must point back at the directory being read.
            if (isDot && inodeNumber != handle.Inode.InodeNumber)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDotEntry,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context,
                    referencedInodeNumber: inodeNumber);
            }

            // Inode 2 is the ext4 root, whose ".." must also be 2 unless allowRootSelfParent is
            // set. For any other directory, ".." may name any inode up to InodesCount.
            if (isDotDot && handle.Inode.InodeNumber == 2 && !allowRootSelfParent && inodeNumber != 2)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.InvalidDotDotEntry,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context,
                    referencedInodeNumber: inodeNumber);
            }

            // Outside validated-dot mode the name budget is enforced per entry. A single name
            // longer than the whole budget is rejected first, then a running total that would pass
            // the budget.
            if (!requireValidatedChecksum &&
                nameLength > budget.GetLength())
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Pending,
                    Ext4DirectoryIssueCode.NameByteBudgetExceeded,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // The total is compared against length minus nameLength rather than added up. With a
            // 100-byte budget, 95 bytes used and a 6-byte name, 95 > 94 rejects.
            if (!requireValidatedChecksum && nameByteCount > 0 &&
                nameByteCount > budget.GetLength() - nameLength)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Pending,
                    Ext4DirectoryIssueCode.NameByteBudgetExceeded,
                    logicalOffset,
                    entryCount,
                    nameByteCount,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // From here the record is accepted: it is counted and its name bytes are added, dot
            // entries included.
            entryCount++;
            nameByteCount = checked(nameByteCount + nameLength);
            if (isDot || isDotDot)
            {
                if (isDot)
                {
                    hasDot = true;
                }
                else
                {
                    hasDotDot = true;
                    dotDotInodeNumber = inodeNumber;
                }

                offset = checked(offset + (int)decodedRecordLength);
                // In validated-dot mode the scan ends as soon as ".." is read. It returns Success
                // with both dot flags and the parent inode but no stored entries.
                if (requireValidatedChecksum && hasDotDot)
                {
                    return DirectoryScanResult.Create(
                        handle,
                        blockOffset,
                        requireDotEntries,
                        budget,
                        Ext4MetadataReadStatus.Success,
                        Array.Empty<Ext4DirectoryEntry>(),
                        null,
                        entryCount,
                        nameByteCount,
                        hasDot,
                        hasDotDot,
                        dotDotInodeNumber,
                        metadataChecksumValidated,
                        context);
                }

                continue;
            }

            // The second budget index caps stored named entries, and dot entries never count
            // toward it. entryCount already includes this record, but the reported name bytes
            // leave out this record's name.
            if (budget.GetSecondIndex() == 0)
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Pending,
                    Ext4DirectoryIssueCode.EntryBudgetExceeded,
                    logicalOffset,
                    entryCount,
                    nameByteCount - nameLength,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // With a cap of 2, once two entries are stored the third named record stops with
            // Pending.
            if (entries.Count > 0 && entries.Count == budget.GetSecondIndex())
            {
                return CreateRejected(
                    handle,
                    blockOffset,
                    requireDotEntries,
                    budget,
                    Ext4MetadataReadStatus.Pending,
                    Ext4DirectoryIssueCode.EntryBudgetExceeded,
                    logicalOffset,
                    entryCount,
                    nameByteCount - nameLength,
                    hasDot,
                    hasDotDot,
                    dotDotInodeNumber,
                    metadataChecksumValidated,
                    context);
            }

            // The name is copied out with ToArray, so the entry does not depend on the block
            // buffer after this call returns.
            var rawName = block.Slice(nameOffset, nameLength).ToArray();
            entries.Add(new Ext4DirectoryEntry(
                inodeNumber,
                logicalOffset,
                decodedRecordLength,
                (Ext4DirectoryEntryFileType)fileType,
                rawName));
            offset = checked(offset + (int)decodedRecordLength);
        }

        // Reached only when the loop ended without having seen "."; the issue is reported at the
        // block's own offset.
        if (requireDotEntries && !hasDot)
        {
            return CreateRejected(
                handle,
                blockOffset,
                requireDotEntries,
                budget,
                Ext4MetadataReadStatus.Rejected,
                Ext4DirectoryIssueCode.InvalidDotEntry,
                blockOffset,
                entryCount,
                nameByteCount,
                hasDot,
                hasDotDot,
                dotDotInodeNumber,
                metadataChecksumValidated,
                context);
        }

        if (requireDotEntries && !hasDotDot)
        {
            return CreateRejected(
                handle,
                blockOffset,
                requireDotEntries,
                budget,
                Ext4MetadataReadStatus.Rejected,
                Ext4DirectoryIssueCode.InvalidDotDotEntry,
                blockOffset,
                entryCount,
                nameByteCount,
                hasDot,
                hasDotDot,
                dotDotInodeNumber,
                metadataChecksumValidated,
                context);
        }

        // Success returns the stored entries in on-disk order together with every counter.
        return DirectoryScanResult.Create(
            handle,
            blockOffset,
            requireDotEntries,
            budget,
            Ext4MetadataReadStatus.Success,
            entries,
            null,
            entryCount,
            nameByteCount,
            hasDot,
            hasDotDot,
            dotDotInodeNumber,
            metadataChecksumValidated,
            context);
    }

    /// <summary>
    /// Record lengths are stored in 16 bits, and below 64 KiB blocks the value is used as is. On
    /// larger blocks, 0 and 0xFFFF mean a full 65536-byte record, and the low two bits carry bits
    /// 16 and 17; 0x1001 decodes to 0x11000, which is 69632.
    /// </summary>
    internal static uint DecodeRecordLength(
        ushort recordLength,
        int blockSize)
    {
        if (blockSize < 65536)
        {
            return recordLength;
        }

        if (recordLength is 0 or ushort.MaxValue)
        {
            return 65536;
        }

        return (uint)((recordLength & 0xfffc) | ((recordLength & 0x3) << 16));
    }

    /// <summary>
    /// Checks only record 0 and the record after it, within prefixLength bytes. Each length must be
    /// at least 12, 4-aligned, fit the remaining prefix and hold its name. localOffset is 0 when
    /// the first record fails and the second record's start otherwise.
    /// </summary>
    private static bool TryValidateDirectoryBlockPrefix(
        ReadOnlySpan<byte> block,
        int prefixLength,
        int blockSize,
        out Ext4DirectoryIssueCode issueCode,
        out int localOffset)
    {
        localOffset = 0;
        // InvalidDirectoryRecordLength is the default reason, and only the name-length checks
        // change it.
        issueCode = Ext4DirectoryIssueCode.InvalidDirectoryRecordLength;
        if (prefixLength < 8)
        {
            return false;
        }

        var inspector = DecodeRecordLength(
            BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(4, sizeof(ushort))),
            blockSize);
        // With a 4084-byte prefix, a first length of 12 passes and moves localOffset to 12. The
        // second length may then be anything from 12 up to 4072.
        if (inspector < 12 || (inspector & 0x3) != 0 || inspector > (uint)prefixLength)
        {
            return false;
        }

        if (checked(8 + Align4(block[6])) > inspector)
        {
            issueCode = Ext4DirectoryIssueCode.InvalidDirectoryNameLength;
            return false;
        }

        localOffset = checked((int)inspector);
        // At least 8 bytes must remain for the second record's header before its length is read.
        if (prefixLength - localOffset < 8)
        {
            return false;
        }

        var terminal = DecodeRecordLength(
            BinaryPrimitives.ReadUInt16LittleEndian(
                block.Slice(localOffset + 4, sizeof(ushort))),
            blockSize);
        if (terminal < 12 || (terminal & 0x3) != 0 || terminal > (uint)(prefixLength - localOffset))
        {
            return false;
        }

        if (checked(8 + Align4(block[localOffset + 6])) > terminal)
        {
            issueCode = Ext4DirectoryIssueCode.InvalidDirectoryNameLength;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 5 becomes 8 and 8 stays 8.
    /// </summary>
    private static int Align4(int value) => checked(value + 3) & ~3;

    /// <summary>
    /// Builds the result every rejection shares: no entries, plus an issue naming this inode, the
    /// offset and the reason, plus the counters and flags as they stood. referencedInodeNumber is
    /// set only by rejections raised after a live record's inode number was read.
    /// </summary>
    private static DirectoryScanResult CreateRejected(
        InodeReadHandle handle,
        ulong metadataOffset,
        bool requireDotEntries,
        BlockSpan budget,
        Ext4MetadataReadStatus status,
        Ext4DirectoryIssueCode issueCode,
        ulong issueOffset,
        int scannedEntryCount,
        long nameByteCount,
        bool hasDot,
        bool hasDotDot,
        uint? dotDotInodeNumber,
        bool metadataChecksumValidated,
        DirectoryEntryOrigin context,
        uint? referencedInodeNumber = null)
    {
        return DirectoryScanResult.Create(
            handle,
            metadataOffset,
            requireDotEntries,
            budget,
            status,
            Array.Empty<Ext4DirectoryEntry>(),
            new Ext4DirectoryIssue(
                issueCode,
                handle.GetInodeNumber(),
                issueOffset,
                null)
            {
                ReferencedInodeNumber = referencedInodeNumber,
            },
            scannedEntryCount,
            nameByteCount,
            hasDot,
            hasDotDot,
            dotDotInodeNumber,
            metadataChecksumValidated,
            context);
    }
}
