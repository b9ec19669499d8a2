/*
 * Extent-tree layout offsets, the parser of the inline extent root kept in an inode, and the
 * checks every on-disk extent node passes before its entries are used: magic, capacity, entry
 * count, depth and, when the volume has metadata checksums, the CRC32C tail.
 */
using System.Buffers.Binary;
using App.NtfsStreams;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

internal static class Ext4Layout
{
    /// <summary>Offset of i_block, the 60-byte extent root, inside an inode.</summary>
    internal const int ExtentTreeRootOffset = 0x28;

    /// <summary>Header length of every extent node; its entries follow.</summary>
    internal const int ExtentTreeEntriesOffset = 12;

    internal const int ExtentTreeEntrySize = 12;

    /// <summary>Offset of ei_leaf_lo inside an index entry.</summary>
    internal const int ExtentTreeIndexLeafLowOffset = 4;

    internal const uint ReadOnlyCompatibleMetadataChecksum = 0x400;
}

internal static class Ext4ExtentMapParser
{
    /// <summary>
    /// Maps the extents of a depth-0 root. A deeper root gives a Pending map whose one issue,
    /// ExternalExtentTreePending, asks for the on-disk walk; an inode without an extent tree is
    /// rejected.
    /// </summary>
    internal static Ext4ExtentMapResult Parse(Ext4InodeReadResult inode, int maximumExtents)
    {
        Ext4InodeRecord record = inode.Inode!;
        long rootOffset = checked(record.SourceOffset + Ext4Layout.ExtentTreeRootOffset);
        Ext4ExtentRoot? root = record.ExtentRoot;
        if (record.ForkKind != Ext4InodeForkKind.ExtentTree || root is null)
            return Issue(Ext4ExtentMapStatus.Rejected, Ext4ExtentMapIssueCode.UnsupportedInodeFork, record, rootOffset);
        if (root.Depth > 0)
            return Issue(Ext4ExtentMapStatus.Pending, Ext4ExtentMapIssueCode.ExternalExtentTreePending, record, rootOffset);
        var mapper = new ExtentMapper(record, inode.Volume!, maximumExtents);
        return mapper.CollectNodeExtents(new ChunkRecord(record.RawFork, root.Entries, rootOffset, null, 0, 0, null, null))
            ?? mapper.BuildResult(CancellationToken.None);
    }

    private static Ext4ExtentMapResult Issue(Ext4ExtentMapStatus status, Ext4ExtentMapIssueCode code, Ext4InodeRecord record, long offset) =>
        new(status, record.InodeNumber, record.Size, Array.Empty<Ext4ExtentSegment>(),
            new[] { new Ext4ExtentMapIssue(code, offset, record.InodeNumber, null) });
}

/// <summary>The header of an extent node that passed its checks.</summary>
internal readonly record struct ExtentNodeHeader(
    ushort EntryCount,
    ushort MaximumEntries,
    ushort Depth,
    uint FirstLogicalBlock,
    bool IsChecksumVerified);

/// <summary>Either a checked header or the issue that rejected the node.</summary>
internal readonly record struct ExtentNodeParseResult(ExtentNodeHeader Header, Ext4ExtentMapIssue? Issue);

internal static class ExtentNodeParser
{
    private const ushort ExtentMagic = 0xF30A;

    internal static ExtentNodeParseResult Parse(
        byte[] node,
        Ext4VolumeDescriptor volume,
        Ext4InodeRecord record,
        long nodeOffset,
        ulong physicalBlock,
        ushort expectedDepth,
        long referenceOffset,
        bool verifyChecksum)
    {
        ReadOnlySpan<byte> bytes = node;
        ushort magic = BinaryPrimitives.ReadUInt16LittleEndian(bytes);
        ushort entries = BinaryPrimitives.ReadUInt16LittleEndian(bytes[2..]);
        ushort maximum = BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]);
        ushort depth = BinaryPrimitives.ReadUInt16LittleEndian(bytes[6..]);
        int capacity = (bytes.Length - Ext4Layout.ExtentTreeEntriesOffset) / Ext4Layout.ExtentTreeEntrySize;
        if (magic != ExtentMagic)
            return Reject(Ext4ExtentMapIssueCode.InvalidExternalNodeMagic, nodeOffset, null);
        if (maximum == 0 || maximum > capacity)
            return Reject(Ext4ExtentMapIssueCode.InvalidExternalNodeCapacity, nodeOffset + 4, depth);
        if (entries > maximum)
            return Reject(Ext4ExtentMapIssueCode.InvalidExternalNodeEntryCount, nodeOffset + 2, depth);
        if (depth != expectedDepth)
            return Reject(Ext4ExtentMapIssueCode.UnexpectedExternalNodeDepth, nodeOffset + 6, depth);
        if (entries == 0)
            return Reject(Ext4ExtentMapIssueCode.EmptyExternalLeaf, nodeOffset + 2, depth);

        bool verified = false;
        int tail = Ext4Layout.ExtentTreeEntriesOffset + (maximum * Ext4Layout.ExtentTreeEntrySize);
        if (verifyChecksum && tail + sizeof(uint) <= bytes.Length)
        {
            uint stored = BinaryPrimitives.ReadUInt32LittleEndian(bytes[tail..]);
            uint computed = Ext4Checksum.ChainCrc32cFromSeeds(volume.MetadataChecksumSeed, record.InodeNumber, record.Generation, bytes[..tail]);
            if (stored != computed)
                return Reject(Ext4ExtentMapIssueCode.ExternalNodeChecksumMismatch, nodeOffset + tail, depth);
            verified = true;
        }

        uint firstLogical = BinaryPrimitives.ReadUInt32LittleEndian(bytes[Ext4Layout.ExtentTreeEntriesOffset..]);
        return new ExtentNodeParseResult(new ExtentNodeHeader(entries, maximum, depth, firstLogical, verified), null);

        ExtentNodeParseResult Reject(Ext4ExtentMapIssueCode code, long offset, ushort? actualDepth) =>
            new(default, new Ext4ExtentMapIssue(code, offset, record.InodeNumber, null)
            {
                NodePhysicalBlock = physicalBlock,
                ExpectedDepth = expectedDepth,
                ActualDepth = actualDepth,
                ReferencedFromOffset = referenceOffset,
            });
    }
}
