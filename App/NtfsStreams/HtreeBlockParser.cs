/*
 * Validates the root block of an ext4 hash-tree directory and turns its index entries into child
 * references, as HtreeNodeParser does for the deeper index nodes. The root block opens with the
 * "." and ".." entries, the 8-byte dx_root_info (hash version, info length 8, indirect levels),
 * then the count/limit pair and the index entries, with a checksum tail on metadata_csum volumes.
 * OpenBlockCursor also proves where the ".." entry, and so the parent inode number, sits in the
 * image. Results and entries are stamped with this parser's private identity object.
 */
namespace App.NtfsStreams;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Acquisition;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

internal sealed class HtreeBlockParser
{
    /// <summary>Offsets inside the root block.</summary>
    private const int DotDotOffset = 12;
    private const int RootInfoOffset = 24;
    private const int CountLimitOffset = 32;
    private const int EntryLength = 8;
    private const byte SipHashVersion = 6;

    private static readonly HtreeBlockParser SharedInstance = new();
    private readonly object _instanceIdentity = new();

    private HtreeBlockParser()
    {
    }

    internal static HtreeBlockParser GetInstance() => SharedInstance;

    internal bool IsOwner(object? instance) => ReferenceEquals(_instanceIdentity, instance);

    /// <summary>
    /// Parses the root block and, when it is valid, binds the ".." entry's image position to the
    /// session's inode as the parent evidence.
    /// </summary>
    internal MetadataProof OpenBlockCursor(ReadOnlySpan<byte> block, DirectoryReadToken token, DirectoryReadSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        DirectoryScanResult scan = ReadDirectoryBlock(block, token);
        ExtentEvidence? parent = scan.Status == Ext4MetadataReadStatus.Success
            ? ExtentEvidence.Create(
                session.InodeContext,
                scan.Inode!.Value,
                checked(token.GetInode() * (ulong)session.InodeContext.Volume!.BlockSize + DotDotOffset))
            : null;
        return new MetadataProof(session, this, _instanceIdentity, scan, parent!);
    }

    internal DirectoryScanResult ReadDirectoryBlock(ReadOnlySpan<byte> block, DirectoryReadToken token)
    {
        ArgumentNullException.ThrowIfNull(token);
        InodeReadHandle handle = token.GetVolume();
        if (!token.MatchesContext(token.GetContext()) ||
            token.GetMode() != Ext4InodeKind.Primary ||
            handle.Inode is null ||
            handle.Volume is null)
        {
            throw new ArgumentException(nameof(token), nameof(token));
        }

        Ext4VolumeDescriptor descriptor = handle.Volume;
        Ext4InodeRecord inode = handle.Inode;
        int blockSize = descriptor.BlockSize;
        if (block.Length != blockSize)
        {
            throw new ArgumentException(nameof(block), nameof(block));
        }

        ulong blockStart = checked(token.GetInode() * (ulong)blockSize);
        if (BinaryPrimitives.ReadUInt32LittleEndian(block) != inode.InodeNumber ||
            BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(4, 2)) != DotDotOffset ||
            block[6] != 1 || block[8] != (byte)'.')
        {
            return Reject(token, Ext4DirectoryIssueCode.HtreeInvalidDotEntry, blockStart);
        }

        uint parentInode = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(DotDotOffset, 4));
        if (parentInode == 0 ||
            BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(DotDotOffset + 4, 2)) != blockSize - DotDotOffset ||
            block[DotDotOffset + 6] != 2 || block[DotDotOffset + 8] != (byte)'.' || block[DotDotOffset + 9] != (byte)'.')
        {
            return Reject(token, Ext4DirectoryIssueCode.HtreeInvalidDotDotEntry, blockStart + DotDotOffset);
        }

        byte hashVersion = block[RootInfoOffset + 4];
        byte indirectLevels = block[RootInfoOffset + 6];
        if (BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(RootInfoOffset, 4)) != 0 || block[RootInfoOffset + 5] != 8)
        {
            return Reject(token, Ext4DirectoryIssueCode.HtreeInvalidDxRootInfo, blockStart + RootInfoOffset);
        }

        if (hashVersion == SipHashVersion)
        {
            return Reject(token, Ext4DirectoryIssueCode.HtreeSipHashPending, blockStart + RootInfoOffset + 4, status: Ext4MetadataReadStatus.Pending);
        }

        if (hashVersion > 2)
        {
            return Reject(token, Ext4DirectoryIssueCode.UnsupportedDirectoryHashAlgorithm, blockStart + RootInfoOffset + 4);
        }

        if (indirectLevels > 2)
        {
            return Reject(token, Ext4DirectoryIssueCode.HtreeInvalidDepth, blockStart + RootInfoOffset + 6);
        }

        // With metadata checksums an 8-byte tail follows the entry slots: 4096-byte blocks give
        // (4096-32-8)/8 = 507 slots, or 508 without checksums.
        int trailerLength = descriptor.HasMetadataChecksum ? 8 : 0;
        int slots = (blockSize - CountLimitOffset - trailerLength) / EntryLength;
        ushort countLimit = BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(CountLimitOffset, 2));
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(CountLimitOffset + 2, 2));
        if (countLimit != slots || count < 1 || count > countLimit)
        {
            return Reject(token, Ext4DirectoryIssueCode.HtreeInvalidCountLimit, blockStart + CountLimitOffset);
        }

        var checksumVerified = false;
        if (descriptor.HasMetadataChecksum)
        {
            int tailOffset = checked(CountLimitOffset + (countLimit * EntryLength));
            uint storedChecksum = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(tailOffset + 4, 4));
            uint checksum = Ext4Checksum.ChainCrc32cWithField(
                descriptor.MetadataChecksumSeed,
                inode.InodeNumber,
                inode.Generation,
                block.Slice(0, CountLimitOffset + (count * EntryLength)),
                block.Slice(tailOffset, 4));
            if (storedChecksum != checksum)
            {
                return Reject(token, Ext4DirectoryIssueCode.HtreeIndexChecksumMismatch, blockStart + (ulong)tailOffset + 4);
            }

            checksumVerified = true;
        }

        // Budget stops are Pending and point at the first entry beyond the budget.
        IExt4EntryScanner scanner = token.GetContext();
        if (scanner.GetBlockCount(token) == 0)
        {
            return Reject(token, Ext4DirectoryIssueCode.RecordBudgetExceeded, blockStart, checksumVerified, 0, Ext4MetadataReadStatus.Pending);
        }

        const int stepIndex = 1;
        int blockBudget = scanner.GetFlags(token);
        int byteBudget = scanner.GetLength(token);
        if (count > blockBudget || count > byteBudget)
        {
            int entryIndex = Math.Min(blockBudget, byteBudget);
            uint physicalBlock = ChildBlock(block, entryIndex) & 0x0FFFFFFFu;
            return Reject(
                token,
                count > blockBudget ? Ext4DirectoryIssueCode.BlockBudgetExceeded : Ext4DirectoryIssueCode.ByteBudgetExceeded,
                checked(physicalBlock * (ulong)blockSize),
                checksumVerified,
                stepIndex,
                Ext4MetadataReadStatus.Pending);
        }

        // Entry 0's hash slot holds the count/limit pair, so its lower bound is the token range's.
        var hashes = new uint[count];
        for (var index = 1; index < count; index++)
        {
            hashes[index] = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(CountLimitOffset + (index * EntryLength), 4));
            if ((hashes[index] & 0xFFFFFFFEu) < (hashes[index - 1] & 0xFFFFFFFEu))
            {
                return Reject(token, Ext4DirectoryIssueCode.HtreeInvalidHashOrder,
                    checked(blockStart + (ulong)(CountLimitOffset + (index * EntryLength))), checksumVerified, stepIndex);
            }
        }

        // Without indirect levels the children are leaf blocks; otherwise they are index nodes.
        Ext4InodeKind kind = indirectLevels == 0 ? Ext4InodeKind.Tertiary : Ext4InodeKind.Secondary;
        ulong inodeBlocks = inode.Size / checked((ulong)blockSize);
        var entries = new List<EntryReference>(count);
        for (var index = 0; index < count; index++)
        {
            uint rawBlock = ChildBlock(block, index);
            uint block32 = rawBlock & 0x0FFFFFFFu;
            ulong pointerOffset = checked(blockStart + (ulong)(CountLimitOffset + (index * EntryLength) + 4));
            if (block32 == 0 || block32 >= inodeBlocks ||
                ExtentSegmentLookup.GetExtentSegment(handle, block32)?.Kind != Ext4ExtentSegmentKind.Data)
            {
                return Reject(
                    token,
                    kind == Ext4InodeKind.Tertiary ? Ext4DirectoryIssueCode.HtreeInvalidLeafBlockPointer : Ext4DirectoryIssueCode.HtreeInvalidIndexBlockPointer,
                    pointerOffset,
                    checksumVerified,
                    stepIndex);
            }

            uint start = index == 0 ? token.GetRange().Start : hashes[index] & 0xFFFFFFFEu;
            uint end = index + 1 < count ? hashes[index + 1] & 0xFFFFFFFEu : token.GetRange().End;
            bool endInclusive = index + 1 < count ? (hashes[index + 1] & 0x1u) != 0 : token.GetRange().IsEndInclusive;
            if (start > end)
            {
                return Reject(token, Ext4DirectoryIssueCode.HtreeInvalidHashRange,
                    checked(blockStart + (ulong)(CountLimitOffset + (index * EntryLength))), checksumVerified, stepIndex);
            }

            FileOffsetRange hashRange = FileOffsetRange.Create(start, end, endInclusive);
            entries.Add(EntryReference.Create(this, token, index, hashes[index], hashRange, rawBlock, block32, kind, _instanceIdentity));
        }

        return DirectoryScanResult.Create(
            this,
            token,
            Ext4MetadataReadStatus.Success,
            new ReadOnlyCollection<EntryReference>(entries),
            null,
            checksumVerified,
            stepIndex,
            0L,
            parentInode,
            hashVersion,
            indirectLevels,
            _instanceIdentity);
    }

    private static uint ChildBlock(ReadOnlySpan<byte> block, int index) =>
        BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(CountLimitOffset + (index * EntryLength) + 4, 4));

    private DirectoryScanResult Reject(
        DirectoryReadToken token,
        Ext4DirectoryIssueCode issueCode,
        ulong byteOffset,
        bool checksumVerified = false,
        int stepIndex = 0,
        Ext4MetadataReadStatus status = Ext4MetadataReadStatus.Rejected)
        => DirectoryScanResult.Create(
            this,
            token,
            status,
            Array.Empty<EntryReference>(),
            new Ext4DirectoryIssue(issueCode, token.GetVolume().GetInodeNumber(), byteOffset, null),
            checksumVerified,
            stepIndex,
            0L,
            null,
            null,
            null,
            _instanceIdentity);
}
