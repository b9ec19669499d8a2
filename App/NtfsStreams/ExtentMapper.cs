/*
 * Turns the 12-byte leaf entries of ext4 extent nodes into an ordered list of mapped extents, then
 * projects that list onto the inode's byte range as data, unwritten and hole segments. A caller
 * passes nodes to CollectNodeExtents in logical order, may then call CheckNodeOverlaps with the
 * physical blocks of tree nodes, and finishes with BuildResult. MapTreeNodes runs the first and
 * last of these steps with no budget. Ordering state carries across nodes, so each extent must
 * start after every extent already accepted. The first rejection, or BuildResult itself, completes
 * the instance, and any later call throws InvalidOperationException.
 */
using System.Buffers.Binary;

using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace App.NtfsStreams;

internal sealed class ExtentMapper
{
    private const int HeaderLength = 12;
    private const int EntryLength = 12;
    /// <summary>
    /// Exclusive ceiling on logical block ends, 2^32, because the logical block field is 32 bits
    /// wide.
    /// </summary>
    private const ulong MaximumLogicalBlocks = 1UL << 32;

    private readonly Ext4InodeRecord inode;
    private readonly Ext4VolumeDescriptor volume;
    /// <summary>
    /// Number of extents accepted before collection stops with a Pending result; a budget of zero
    /// makes the first entry pending.
    /// </summary>
    private readonly int extentBudget;
    private readonly List<MappedExtent> entries = new();

    /// <summary>
    /// Ordering state shared by every CollectNodeExtents call: the start and exclusive end of the
    /// last accepted extent, meaningful only once hasAcceptedLeaf is set.
    /// </summary>
    private ulong lastAcceptedLogicalStart;
    private ulong previousReferenceEnd;
    private bool hasAcceptedLeaf;
    /// <summary>
    /// Set by any rejection or by BuildResult, after which EnsureNotCompleted refuses every further
    /// call.
    /// </summary>
    private bool completed;

    internal ExtentMapper(
        Ext4InodeRecord inode,
        Ext4VolumeDescriptor volume,
        int extentBudget)
    {
        ArgumentNullException.ThrowIfNull(inode, nameof(inode));
        ArgumentNullException.ThrowIfNull(volume, nameof(volume));
        if (extentBudget < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(extentBudget));
        }

        this.inode = inode;
        this.volume = volume;
        this.extentBudget = extentBudget;
    }

    /// <summary>
    /// Nodes are processed in list order, and the first rejection is returned unchanged; no
    /// tree-node overlap check runs on this path.
    /// </summary>
    internal static Ext4ExtentMapResult? MapTreeNodes(
        Ext4InodeRecord inode,
        Ext4VolumeDescriptor volume,
        IReadOnlyList<ChunkRecord> referencedNodes)
    {
        ExtentMapper assembler = new(inode, volume, int.MaxValue);
        foreach (ChunkRecord candidate in referencedNodes)
        {
            Ext4ExtentMapResult? rejected = assembler.CollectNodeExtents(
                candidate,
                CancellationToken.None);
            if (rejected is not null)
            {
                return rejected;
            }
        }

        return assembler.BuildResult(CancellationToken.None);
    }

    internal int ExtentCount => entries.Count;

    /// <summary>
    /// Reads node.Index entries after the 12-byte header and appends each accepted one to entries.
    /// Returns null when every entry passes, otherwise a rejection that completes the mapper.
    /// Entries accepted before a rejection stay in the list but are never projected.
    /// </summary>
    internal Ext4ExtentMapResult? CollectNodeExtents(
        ChunkRecord node,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(node, nameof(node));
        EnsureNotCompleted();

        ReadOnlySpan<byte> nodeBytes = node.Data.Span;
        for (int writableEntry = 0; writableEntry < node.Index; writableEntry++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entry i sits at 12 + i*12, so the third entry (i = 2) starts at byte 36.
            int entryOffset = HeaderLength + (writableEntry * EntryLength);
            // The budget is checked before an entry is read, so with a budget of 5 the sixth entry
            // reports Pending rather than Rejected.
            if (entries.Count >= extentBudget)
            {
                return Complete(Reject(
                    Ext4ExtentMapStatus.Pending,
                    Ext4ExtentMapIssueCode.ExtentBudgetExceeded,
                    node,
                    entryOffset,
                    writableEntry));
            }

            uint rawLogicalBlock = BinaryPrimitives.ReadUInt32LittleEndian(
                nodeBytes.Slice(entryOffset, sizeof(uint)));
            ushort rawLength = BinaryPrimitives.ReadUInt16LittleEndian(
                nodeBytes.Slice(entryOffset + 4, sizeof(ushort)));
            if (rawLength == 0)
            {
                return Complete(Reject(
                    Ext4ExtentMapStatus.Rejected,
                    Ext4ExtentMapIssueCode.InvalidExtentLength,
                    node,
                    entryOffset + 4,
                    writableEntry));
            }

            Ext4ExtentSegmentKind segmentKind;
            ulong logicalBlocks;
            // Lengths up to 0x8000 are initialized data. Larger values mark unwritten extents
            // whose length is the excess, so 0x8005 gives 5 unwritten blocks, while 0x8000 itself
            // gives 32768 data blocks.
            if (rawLength <= 0x8000U)
            {
                segmentKind = Ext4ExtentSegmentKind.Data;
                logicalBlocks = rawLength;
            }
            else
            {
                segmentKind = Ext4ExtentSegmentKind.Unwritten;
                logicalBlocks = rawLength - 0x8000U;
            }

            ulong logicalStart = rawLogicalBlock;
            // Both parts fit in 32 bits, so the sum cannot overflow a ulong. The check against
            // 2^32 rejects, for example, start 0xFFFFFFF0 with 0x20 blocks, which ends at
            // 0x1_0000_0010.
            ulong logicalEnd = checked(logicalStart + logicalBlocks);
            if (logicalEnd > MaximumLogicalBlocks)
            {
                return Complete(Reject(
                    Ext4ExtentMapStatus.Rejected,
                    Ext4ExtentMapIssueCode.LogicalAddressOverflow,
                    node,
                    entryOffset,
                    writableEntry));
            }

            // When the node supplies a Checksum value, it acts as the exclusive upper logical
            // bound for this node's entries.
            if (node.Checksum.HasValue
                && logicalEnd > node.Checksum.Value)
            {
                return Complete(Reject(
                    Ext4ExtentMapStatus.Rejected,
                    Ext4ExtentMapIssueCode.ChildLogicalRangeViolation,
                    node,
                    entryOffset,
                    writableEntry));
            }

            // Starts must strictly increase and may not fall inside the previous extent. After
            // 10..20 is accepted, a start of 5 is out of order, 15 overlaps, and 20 is accepted.
            if (hasAcceptedLeaf && logicalStart <= lastAcceptedLogicalStart)
            {
                return Complete(Reject(
                    Ext4ExtentMapStatus.Rejected,
                    Ext4ExtentMapIssueCode.ExtentEntriesOutOfOrder,
                    node,
                    entryOffset,
                    writableEntry));
            }

            if (hasAcceptedLeaf && logicalStart < previousReferenceEnd)
            {
                return Complete(Reject(
                    Ext4ExtentMapStatus.Rejected,
                    Ext4ExtentMapIssueCode.ExtentLogicalOverlap,
                    node,
                    entryOffset,
                    writableEntry));
            }

            // The physical block is 48 bits: the 16-bit high part at offset 6 is shifted left by
            // 32 and OR'd with the 32-bit low part at offset 8, so high 1 and low 0x10 give
            // 0x1_0000_0010.
            ulong rawPhysicalBlock = (ulong)BinaryPrimitives.ReadUInt16LittleEndian(
                nodeBytes.Slice(entryOffset + 6, sizeof(ushort))) << 32
                | BinaryPrimitives.ReadUInt32LittleEndian(
                    nodeBytes.Slice(entryOffset + 8, sizeof(uint)));
            ulong physicalBlockEnd = checked(rawPhysicalBlock + logicalBlocks);
            // The run must begin after FirstDataBlock and end within BlocksCount; the issue points
            // at the physical field at offset 6.
            if (rawPhysicalBlock <= volume.FirstDataBlock
                || physicalBlockEnd > volume.BlocksCount)
            {
                return Complete(Reject(
                    Ext4ExtentMapStatus.Rejected,
                    Ext4ExtentMapIssueCode.PhysicalRangeOutsideVolume,
                    node,
                    entryOffset + 6,
                    writableEntry));
            }

            // With 4096-byte blocks, physical block 100 and a partition offset of 1048576, the
            // partition-relative start is 1048576 + 409600 = 1458176.
            ulong referenceLength = checked(logicalBlocks * (ulong)volume.BlockSize);
            ulong relativeOffset = checked(rawPhysicalBlock * (ulong)volume.BlockSize);
            ulong volumeRelativeEnd = checked(relativeOffset + referenceLength);
            ulong partitionRelativeStart = checked((ulong)volume.PartitionOffset + relativeOffset);
            ulong partitionRelativeEnd = checked((ulong)volume.PartitionOffset + volumeRelativeEnd);
            // Unlike the checks above, a byte range past the volume or partition, or past
            // long.MaxValue, throws ArgumentException instead of returning a rejection, and the
            // mapper is not marked completed.
            if (volumeRelativeEnd > volume.VolumeLength
                || volumeRelativeEnd > (ulong)volume.PartitionLength
                || partitionRelativeEnd > long.MaxValue)
            {
                throw InodeValidator.CreateInvalidArgument();
            }

            // DiskPosition is the location of this entry's physical-block field (node position
            // plus entry offset plus 6). The node's Flags, Mode and Stamp travel with the extent
            // into any later overlap issue.
            entries.Add(new MappedExtent(
                segmentKind,
                logicalStart,
                logicalBlocks,
                rawPhysicalBlock,
                checked((long)partitionRelativeStart),
                checked(node.Position + entryOffset + 6),
                writableEntry,
                node.Flags,
                node.Mode,
                node.Stamp));
            lastAcceptedLogicalStart = logicalStart;
            previousReferenceEnd = logicalEnd;
            hasAcceptedLeaf = true;
        }

        cancellationToken.ThrowIfCancellationRequested();
        return null;
    }

    /// <summary>
    /// Rejects the first collected extent whose physical block range contains the start of a
    /// supplied tree-node block. The starts are sorted and binary-searched for the first one not
    /// below the extent's start, and the complement of a negative result gives that insertion
    /// point. For an extent at block 100 of 8 blocks with node starts 50 and 104, the search lands
    /// on 104; because 104 is below 108, the extent is rejected.
    /// </summary>
    internal Ext4ExtentMapResult? CheckNodeOverlaps(
        IEnumerable<ulong> readableNodePhysicalBlocks,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(readableNodePhysicalBlocks, nameof(readableNodePhysicalBlocks));
        EnsureNotCompleted();

        List<ulong> readableStarts = new(readableNodePhysicalBlocks);
        readableStarts.Sort();
        foreach (MappedExtent entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int index = readableStarts.BinarySearch(entry.PhysicalStart);
            if (index < 0)
            {
                index = ~index;
            }

            ulong referenceEnd = checked(entry.PhysicalStart + entry.Length);
            if (index < readableStarts.Count
                && readableStarts[index] < referenceEnd)
            {
                ulong overlappingStart = readableStarts[index];
                return Complete(new Ext4ExtentMapResult(
                    Ext4ExtentMapStatus.Rejected,
                    inode.InodeNumber,
                    inode.Size,
                    Array.Empty<Ext4ExtentSegment>(),
                    new[]
                    {
                        new Ext4ExtentMapIssue(
                            Ext4ExtentMapIssueCode.ExtentOverlapsTreeNode,
                            entry.DiskPosition,
                            inode.InodeNumber,
                            entry.NodeIndex)
                        {
                            NodePhysicalBlock = overlappingStart,
                            ExpectedDepth = entry.ExpectedDepth,
                            ActualDepth = entry.ActualDepth,
                            ReferencedFromOffset = entry.ReferencedFromOffset
                        }
                    }));
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        return null;
    }

    /// <summary>
    /// May succeed only once, and never after a rejection, because it marks the mapper complete.
    /// </summary>
    internal Ext4ExtentMapResult BuildResult(CancellationToken cancellationToken = default)
    {
        EnsureNotCompleted();
        cancellationToken.ThrowIfCancellationRequested();
        Ext4ExtentMapResult result = Project(
            inode,
            volume.BlockSize,
            entries,
            cancellationToken);
        completed = true;
        return result;
    }

    /// <summary>
    /// Builds a single-issue result with no segments, for problems found outside entry parsing.
    /// </summary>
    internal static Ext4ExtentMapResult CreateIssueResult(
        Ext4ExtentMapStatus status,
        Ext4InodeRecord inode,
        Ext4ExtentMapIssueCode code,
        long partitionRelativeOffset,
        int? sourceIndex = null)
    {
        return new Ext4ExtentMapResult(
            status,
            inode.InodeNumber,
            inode.Size,
            Array.Empty<Ext4ExtentSegment>(),
            new[]
            {
                new Ext4ExtentMapIssue(
                    code,
                    partitionRelativeOffset,
                    inode.InodeNumber,
                    sourceIndex)
            });
    }

    /// <summary>
    /// Walks the extents in order with a byte cursor. It emits a hole for each gap before an
    /// extent, then the extent clipped to the inode size, then a trailing hole up to that size;
    /// extents starting at or past the size are dropped. With 4096-byte blocks, size 10000 and one
    /// extent at logical block 1 of 2 blocks, the output is a hole over 0..4096 and a data segment
    /// of 5904 bytes from 4096.
    /// </summary>
    private static Ext4ExtentMapResult Project(
        Ext4InodeRecord inode,
        int blockSize,
        IReadOnlyList<MappedExtent> entries,
        CancellationToken cancellationToken)
    {
        List<Ext4ExtentSegment> segments = new();
        ulong position = 0;
        ulong blockSizeValue = checked((ulong)blockSize);
        foreach (MappedExtent entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ulong logicalOffset = checked(entry.LogicalStart * blockSizeValue);
            ulong segmentLength = checked(entry.Length * blockSizeValue);

            if (logicalOffset > position && position < inode.Size)
            {
                ulong holeEnd = Math.Min(logicalOffset, inode.Size);
                AddSegment(
                    segments,
                    Ext4ExtentSegmentKind.Hole,
                    position,
                    holeEnd - position);
                position = holeEnd;
            }

            if (logicalOffset < inode.Size)
            {
                ulong segmentEnd = Math.Min(checked(logicalOffset + segmentLength), inode.Size);
                AddSegment(
                    segments,
                    entry.Kind,
                    logicalOffset,
                    segmentEnd - logicalOffset,
                    entry.PhysicalStart,
                    entry.Kind == Ext4ExtentSegmentKind.Data
                        ? entry.PartitionOffset
                        : null);
                position = segmentEnd;
            }
        }

        if (position < inode.Size)
        {
            AddSegment(
                segments,
                Ext4ExtentSegmentKind.Hole,
                position,
                inode.Size - position);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return new Ext4ExtentMapResult(
            Ext4ExtentMapStatus.Success,
            inode.InodeNumber,
            inode.Size,
            segments,
            Array.Empty<Ext4ExtentMapIssue>());
    }

    private static void AddSegment(
        ICollection<Ext4ExtentSegment> segments,
        Ext4ExtentSegmentKind kind,
        ulong logicalOffset,
        ulong length,
        ulong? rawPhysicalBlock = null,
        long? partitionRelativeOffset = null)
    {
        // Zero-length segments are never added.
        if (length == 0)
        {
            return;
        }

        segments.Add(new Ext4ExtentSegment(
            kind,
            logicalOffset,
            length,
            rawPhysicalBlock,
            partitionRelativeOffset));
    }

    /// <summary>
    /// Builds a rejection with no segments. Its issue offset is the node position plus the entry
    /// offset, and node.Limit, Flags, Mode and Stamp fill the issue's extra fields.
    /// </summary>
    private Ext4ExtentMapResult Reject(
        Ext4ExtentMapStatus status,
        Ext4ExtentMapIssueCode code,
        ChunkRecord node,
        int entryOffset,
        int writableEntry)
    {
        return new Ext4ExtentMapResult(
            status,
            inode.InodeNumber,
            inode.Size,
            Array.Empty<Ext4ExtentSegment>(),
            new[]
            {
                new Ext4ExtentMapIssue(
                    code,
                    checked(node.Position + entryOffset),
                    inode.InodeNumber,
                    writableEntry)
                {
                    NodePhysicalBlock = node.Limit,
                    ExpectedDepth = node.Flags,
                    ActualDepth = node.Mode,
                    ReferencedFromOffset = node.Stamp
                }
            });
    }

    private Ext4ExtentMapResult Complete(Ext4ExtentMapResult result)
    {
        completed = true;
        return result;
    }

    private void EnsureNotCompleted()
    {
        if (completed)
        {
            throw new InvalidOperationException(
                "The EXT4 extent candidate assembler has already completed.");
        }
    }

    private sealed record MappedExtent(
        Ext4ExtentSegmentKind Kind,
        ulong LogicalStart,
        ulong Length,
        ulong PhysicalStart,
        long PartitionOffset,
        long DiskPosition,
        int NodeIndex,
        ushort? ExpectedDepth,
        ushort? ActualDepth,
        long? ReferencedFromOffset);
}
