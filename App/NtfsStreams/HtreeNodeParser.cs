/*
 * Validates one hash-tree index node block of an ext4 directory and turns its entries into child
 * references. ReadNode first proves that the read token, its context and its inode handle belong
 * together. It then checks, in order, the block length, the record length, the count limit and
 * count, the optional checksum, the scanner budgets, the hash order, and each child block against
 * the inode size and extent map. Each check failure returns a result carrying an issue code and a
 * byte offset; only inconsistent arguments throw. Results and entries are stamped with the parser
 * and its private identity object, which OwnsToken later recognises.
 */
namespace App.NtfsStreams;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Acquisition;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// Parses an Ext4 hash-tree index node block into its child entry references.
/// </summary>
internal sealed class HtreeNodeParser
{
    /// <summary>
    /// One shared parser whose identity object is the one OwnsToken compares, so a separate
    /// instance would not recognise entries stamped by this one.
    /// </summary>
    private static readonly HtreeNodeParser SharedInstance = new();
    private readonly object _instanceIdentity = new();

    private HtreeNodeParser()
    {
    }

    internal static HtreeNodeParser Instance => SharedInstance;

    /// <summary>
    /// True only for the exact identity object this instance passes into the results and entry
    /// references it creates.
    /// </summary>
    internal bool OwnsToken(object? token)
        => ReferenceEquals(_instanceIdentity, token);

    internal DirectoryScanResult ReadNode(
        ReadOnlySpan<byte> block,
        DirectoryReadToken node)
    {
        ArgumentNullException.ThrowIfNull(node, Resources.Messages.NodeParameter());
        InodeReadHandle handle = node.GetVolume();
        // Any mismatch among the token, its context, the handle and the read session is a caller
        // error and throws instead of producing a rejected result.
        if (!node.MatchesContext(node.GetContext()) ||
            node.GetMode() != Ext4InodeKind.Secondary ||
            node.GetFlags() == 0 ||
            !ReferenceEquals(handle, node.GetContext().GetVolume()) ||
            !handle.Matches(handle.GetInodeNumber(), handle.GetReadSession()) ||
            handle.GetReadSession().Status != 0 ||
            handle.Inode is null ||
            handle.Volume is null)
        {
            throw new ArgumentException(
                Resources.Messages.HtreeNodeInvalid(),
                Resources.Messages.NodeParameter());
        }

        Ext4VolumeDescriptor descriptor = handle.Volume;
        Ext4InodeRecord inode = handle.Inode;
        int blockSize = descriptor.BlockSize;
        if (block.Length != blockSize)
        {
            throw new ArgumentException(
                Resources.Messages.HtreeBlockSizeMismatch(),
                Resources.Messages.BlockParameter());
        }

        // Bytes 4-5 hold a record length that must span the whole block. Offsets reported from
        // here on are node.GetInode() times the block size plus the position inside the block.
        if (DecodeRecordLength(BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(4, 2)), blockSize) != blockSize)
        {
            return Reject(
                node,
                Ext4DirectoryIssueCode.HtreeInvalidNodeBlock,
                checked(node.GetInode() * (ulong)blockSize));
        }

        // With metadata checksums the last 8 bytes form a tail, so fewer entries fit: 4096-byte
        // blocks give (4096-8-8)/8 = 510 slots, or 511 without checksums.
        int trailerLength = descriptor.HasMetadataChecksum ? 8 : 0;
        int entryCount = checked(blockSize - 8 - trailerLength) / 8;
        ushort countLimit = BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(8, 2));
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(10, 2));
        // count must be between 1 and countLimit, so a node with no child entries is rejected.
        if (countLimit != entryCount || count < 1 || count > countLimit)
        {
            return Reject(
                node,
                Ext4DirectoryIssueCode.HtreeInvalidNodeCountLimit,
                checked(node.GetInode() * (ulong)blockSize + 8ul));
        }

        // Stays false when the volume has no metadata checksums, and every later result reports
        // it.
        var checksumVerified = false;
        if (descriptor.HasMetadataChecksum)
        {
            // The tail sits right after the countLimit slots: for 510 slots it starts at 8 + 4080
            // = 4088, with the stored checksum at 4092. Only the header, the count used entries
            // and the first four tail bytes feed the CRC.
            int tailOffset = checked(8 + (countLimit * 8));
            int checksumContentLength = checked(8 + (count * 8));
            uint storedChecksum = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(tailOffset + 4, 4));
            uint checksum = Ext4Checksum.ChainCrc32cWithField(
                descriptor.MetadataChecksumSeed,
                inode.InodeNumber,
                inode.Generation,
                block.Slice(0, checksumContentLength),
                block.Slice(tailOffset, 4));
            if (storedChecksum != checksum)
            {
                return Reject(
                    node,
                    Ext4DirectoryIssueCode.HtreeNodeChecksumMismatch,
                    checked(node.GetInode() * (ulong)blockSize + (ulong)tailOffset + 4ul));
            }
            checksumVerified = true;
        }

        // Stays 0 up to and including the header check, then becomes 1 for the budget, hash and
        // child-block rejections and for the success result.
        var stepIndex = 0;

        // Budget rejections carry Pending status instead of Rejected, together with the step in
        // force when they occur.
        DirectoryScanResult RejectRecordBudget(int offset)
            => Reject(
                node,
                Ext4DirectoryIssueCode.RecordBudgetExceeded,
                checked(node.GetInode() * (ulong)blockSize + (ulong)offset),
                checksumVerified,
                stepIndex,
                0L,
                Ext4MetadataReadStatus.Pending);

        IExt4EntryScanner scanner = node.GetContext();
        // A span with no blocks fails as a record-budget problem at the start of the node.
        if (scanner.GetBlockCount(node) == 0)
        {
            return RejectRecordBudget(0);
        }

        // The first four bytes and bytes 6 and 7 must be zero; bytes 4-5 were already checked as
        // the record length.
        if (BinaryPrimitives.ReadUInt32LittleEndian(block) != 0u ||
            block[6] != 0 ||
            block[7] != 0)
        {
            return Reject(
                node,
                Ext4DirectoryIssueCode.HtreeInvalidNodeBlock,
                checked(node.GetInode() * (ulong)blockSize),
                checksumVerified);
        }

        stepIndex = 1;
        // When count exceeds a budget, the reported offset is the physical block of the entry at
        // index equal to the budget, the first entry beyond it.
        int blockBudget = scanner.GetFlags(node);
        if (count > blockBudget)
        {
            return RejectFromEntry(
                block,
                node,
                blockBudget,
                Ext4DirectoryIssueCode.BlockBudgetExceeded,
                blockSize,
                checksumVerified,
                stepIndex,
                0L);
        }

        int byteBudget = scanner.GetLength(node);
        if (count > byteBudget)
        {
            return RejectFromEntry(
                block,
                node,
                byteBudget,
                Ext4DirectoryIssueCode.ByteBudgetExceeded,
                blockSize,
                checksumVerified,
                stepIndex,
                0L);
        }

        var hashes = new uint[count];
        // Starts at 1 because entry 0's hash field is the countLimit/count pair at bytes 8-11.
        // hashes[0] stays 0, and entry 0 takes its lower bound from the node's range. Hashes are
        // compared with the low bit masked off, so equal masked values pass.
        for (var index = 1; index < count; index++)
        {
            hashes[index] = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(8 + (index * 8), 4));
            if ((hashes[index] & 0xFFFFFFFEu) < (hashes[index - 1] & 0xFFFFFFFEu))
            {
                return Reject(
                    node,
                    Ext4DirectoryIssueCode.HtreeInvalidHashOrder,
                    checked(node.GetInode() * (ulong)blockSize + 8ul + (ulong)index * 8ul),
                    checksumVerified,
                    stepIndex);
            }
        }

        // GetFlags() of 1 gives Tertiary children and any other value Secondary. The kind also
        // picks which child-block issue code is reported.
        Ext4InodeKind kind = node.GetFlags() == 1
            ? Ext4InodeKind.Tertiary
            : Ext4InodeKind.Secondary;
        // Child blocks must be below Size / blockSize: a Size of 40960 with 4096-byte blocks gives
        // 10, so only children 1-9 pass.
        ulong inodeBlocks = inode.Size / checked((ulong)blockSize);
        var entries = new List<EntryReference>(count);
        for (var index = 0; index < count; index++)
        {
            uint hash = hashes[index];
            uint rawBlock = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(8 + (index * 8) + 4, 4));
            // The mask drops the top four bits of the stored value before the range and extent
            // checks; the raw value is still passed on to the entry.
            uint block32 = rawBlock & 0x0FFFFFFFu;
            ulong tailOffset = checked(node.GetInode() * (ulong)blockSize + 8ul + (ulong)index * 8ul + 4ul);
            if (block32 == 0 || block32 >= inodeBlocks ||
                !IsDataBlock(handle, block32))
            {
                return Reject(
                    node,
                    kind == Ext4InodeKind.Tertiary
                        ? Ext4DirectoryIssueCode.HtreeInvalidTailBlock
                        : Ext4DirectoryIssueCode.HtreeInvalidCasefoldTailBlock,
                    tailOffset,
                    checksumVerified,
                    stepIndex);
            }

            // Entry i runs from its masked hash to the next entry's masked hash, and the next
            // hash's low bit makes the end inclusive. For a node range 0-100 with hashes (unused,
            // 40, 41): entry 0 is [0,40), entry 1 is [40,40] inclusive because 41 is odd, and
            // entry 2 is [40,100].
            uint startingHashLowerBound = index == 0 ? node.GetRange().Start : hash & 0xFFFFFFFEu;
            uint endingHashExclusive = index + 1 < count
                ? hashes[index + 1] & 0xFFFFFFFEu
                : node.GetRange().End;
            bool rootIsUnbounded = index + 1 < count
                ? (hashes[index + 1] & 0x1u) != 0
                : node.GetRange().IsEndInclusive;
            // A start above the end can only come from the node range bounds, because the stored
            // hashes were already checked to be in order.
            if (startingHashLowerBound > endingHashExclusive)
            {
                return Reject(
                    node,
                    Ext4DirectoryIssueCode.HtreeInvalidHashOrder,
                    checked(node.GetInode() * (ulong)blockSize + 8ul + (ulong)index * 8ul),
                    checksumVerified,
                    stepIndex);
            }

            FileOffsetRange hashRange = FileOffsetRange.Create(
                startingHashLowerBound,
                endingHashExclusive,
                rootIsUnbounded);
            // Each derived range is tested with IsWithin against the node's own range; a failure
            // points at the entry's hash field.
            if (!hashRange.IsWithin(node.GetRange()))
            {
                return Reject(
                    node,
                    Ext4DirectoryIssueCode.HtreeInvalidHashRange,
                    checked(node.GetInode() * (ulong)blockSize + 8ul + (ulong)index * 8ul),
                    checksumVerified,
                    stepIndex);
            }

            entries.Add(EntryReference.Create(
                this,
                node,
                index,
                hash,
                hashRange,
                rawBlock,
                block32,
                kind,
                _instanceIdentity));
        }

        GetHasher(node);

        return DirectoryScanResult.Create(
            this,
            node,
            Ext4MetadataReadStatus.Success,
            new ReadOnlyCollection<EntryReference>(entries),
            null,
            checksumVerified,
            stepIndex,
            0L,
            null,
            null,
            null,
            _instanceIdentity);
    }

    /// <summary>
    /// Block sizes under 65536 store the length directly. For larger blocks the two low bits carry
    /// bits 16-17, so raw 0x1005 decodes to 0x1004 | 0x10000 = 0x11004, and 0 or 0xFFFF mean
    /// exactly 65536.
    /// </summary>
    private static uint DecodeRecordLength(ushort rawValue, int blockSize)
    {
        uint byteLength;
        if (blockSize < 65536)
        {
            byteLength = rawValue;
        }
        else
        {
            bool isMaximum = rawValue == 0 || rawValue == ushort.MaxValue;
            byteLength = (uint)(isMaximum ? 65536 : (rawValue & 0xFFFC) | ((rawValue & 0x3) << 16));
        }

        return byteLength;
    }

    private static DirectoryHasher GetHasher(DirectoryReadToken node)
        => node.GetVolume().Volume.GetContext();

    /// <summary>
    /// A null segment from the lookup counts as not data, so such a child is rejected.
    /// </summary>
    private static bool IsDataBlock(InodeReadHandle handle, uint block32)
        => ExtentSegmentLookup.GetExtentSegment(handle, block32)?.Kind == Ext4ExtentSegmentKind.Data;

    /// <summary>
    /// Rereads the masked child block stored at entryIndex and reports that physical block's byte
    /// offset with Pending status.
    /// </summary>
    private DirectoryScanResult RejectFromEntry(
        ReadOnlySpan<byte> block,
        DirectoryReadToken node,
        int entryIndex,
        Ext4DirectoryIssueCode issueCode,
        int blockSize,
        bool checksumVerified,
        int stepIndex,
        long auxiliaryOffset)
    {
        uint physicalBlock = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(8 + (entryIndex * 8) + 4, 4)) & 0x0FFFFFFFu;
        return Reject(
            node,
            issueCode,
            checked(physicalBlock * (ulong)blockSize),
            checksumVerified,
            stepIndex,
            auxiliaryOffset,
            Ext4MetadataReadStatus.Pending);
    }

    /// <summary>
    /// Every rejection carries no entries and an issue keyed to the handle's inode number; the
    /// defaults give Rejected status at step 0.
    /// </summary>
    private DirectoryScanResult Reject(
        DirectoryReadToken node,
        Ext4DirectoryIssueCode issueCode,
        ulong byteOffset,
        bool checksumVerified = false,
        int stepIndex = 0,
        long auxiliaryOffset = 0L,
        Ext4MetadataReadStatus status = Ext4MetadataReadStatus.Rejected)
        => DirectoryScanResult.Create(
            this,
            node,
            status,
            Array.Empty<EntryReference>(),
            new Ext4DirectoryIssue(
                issueCode,
                node.GetVolume().GetInodeNumber(),
                byteOffset,
                null),
            checksumVerified,
            stepIndex,
            auxiliaryOffset,
            null,
            null,
            null,
            _instanceIdentity);
}
