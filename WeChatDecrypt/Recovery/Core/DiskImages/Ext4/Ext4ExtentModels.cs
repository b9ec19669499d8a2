/*
 * The values the extent-tree reader hands on: its options, its counters, one mapped or unmapped
 * byte range of a file, one extent-map issue, the map itself and the whole read result.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>Limits of one extent-tree read; ProbeOptions locates the volume.</summary>
public sealed record Ext4ExtentTreeReadOptions(
    Ext4ProbeOptions? ProbeOptions,
    int MaximumExternalNodes,
    long MaximumExternalBytes,
    int MaximumExtents);

/// <summary>What one extent-tree read cost and how far its metadata was verified.</summary>
public sealed record Ext4ExtentTreeReadMetrics(
    int ExternalNodesRead,
    long ExternalBytesRead,
    int ValidatedLeafExtentCount,
    int ChecksummedNodeCount,
    Ext4MetadataIntegrityLevel IntegrityLevel);

/// <summary>
/// A run of file bytes from FileOffset: a hole, an unwritten range, or data stored at SourceOffset
/// (relative to the partition) in PhysicalBlock.
/// </summary>
public sealed record Ext4ExtentSegment(
    Ext4ExtentSegmentKind Kind,
    ulong FileOffset,
    ulong Length,
    ulong? PhysicalBlock,
    long? SourceOffset);

/// <summary>One extent-map problem, at an offset, in an inode, at an entry of a node.</summary>
public sealed record Ext4ExtentMapIssue(
    Ext4ExtentMapIssueCode Code,
    long Offset,
    uint InodeNumber,
    int? EntryIndex)
{
    public ulong? NodePhysicalBlock { get; init; }

    public int? ExpectedDepth { get; init; }

    public int? ActualDepth { get; init; }

    public long? ReferencedFromOffset { get; init; }
}

/// <summary>The segments that cover a file, or the issues that stopped its map.</summary>
public sealed record Ext4ExtentMapResult(
    Ext4ExtentMapStatus Status,
    uint InodeNumber,
    ulong FileSize,
    IReadOnlyList<Ext4ExtentSegment> Segments,
    IReadOnlyList<Ext4ExtentMapIssue> Issues);

/// <summary>An inode read together with its extent map and the cost of reading it.</summary>
public sealed record Ext4ExtentTreeReadResult(
    Ext4MetadataReadStatus Status,
    Ext4InodeReadResult InodeReadResult,
    Ext4ExtentMapResult? ExtentMap,
    Ext4ExtentTreeReadMetrics Metrics);

/// <summary>The partition offset of the ext4 volume, and its length when known.</summary>
public sealed record Ext4ProbeOptions(long PartitionOffset = 0, long? PartitionLength = null);

/// <summary>One superblock problem, at an image offset, with the flags or value that raised it.</summary>
public sealed record Ext4ProbeIssue(Ext4IssueCode Code, long? Offset, ulong? Value);
