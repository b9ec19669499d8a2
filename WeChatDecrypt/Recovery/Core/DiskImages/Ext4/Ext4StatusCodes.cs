namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

public enum Ext4MetadataReadStatus
{
    Success,
    Pending,
    Rejected,
    Unsupported,
    Unreadable,
    NotAllocated,
    BudgetExceeded,
    DecodeFailed,
    MalformedByteRange,
    ResourceLimited,
    NotFound,
    Loaded = Success,
    Complete = Success,
    Valid = Success,
    Completed = Success,
}

public enum Ext4DirectoryIssueCode
{
    None,
    // The budget codes stand in one run, BlockBudgetExceeded through NameByteBudgetExceeded.
    BlockBudgetExceeded,
    ByteBudgetExceeded,
    EntryBudgetExceeded,
    RecordBudgetExceeded,
    NameByteBudgetExceeded,
    MissingDirectoryChecksumTail,
    InvalidDirectoryChecksumTail,
    DirectoryChecksumMismatch,
    InvalidDirectoryRecordLength,
    InvalidDirectoryNameLength,
    InvalidDotEntry,
    InvalidDotDotEntry,
    InvalidDirectoryFileType,
    InvalidReferencedInode,
    InvalidDirectoryName,
    DirectoryMaximumBlocksExceeded,
    DirectoryBlockSizeExceeded,
    SparseDirectoryBlock,
    UnwrittenDirectoryBlock,
    DuplicateDirectoryName,
    UnsupportedFileType,
    EncryptedDirectory,
    CompressedDirectory,
    VerityDirectoryUnverified,
    ExtendedAttributeValueInode,
    HtreeInvalidNodeBlock,
    HtreeInvalidNodeCountLimit,
    HtreeNodeChecksumMismatch,
    HtreeInvalidHashOrder,
    HtreeInvalidTailBlock,
    HtreeInvalidCasefoldTailBlock,
    HtreeInvalidHashRange,
    HtreeInvalidLeafBlockPointer,
    HtreeInvalidIndexBlockPointer,
    DirectoryHole,
    HtreeCycleDetected,
    HtreeDuplicateIndexBlock,
    HtreeDuplicateLeafBlock,
    HtreeUnreferencedBlock,
    InlineContentHolePlaceholder,
    InlineContentDirectoryPlaceholder,
    DirectoryIndexFeatureUnavailable,
    CaseFoldedDirectoryPending,
    FeatureMetadataPending,
    DirectoryHashAlgorithmPending,
    UnsupportedDirectoryHashAlgorithm,
    DirectoryEndOfFileUnaligned,
    IndexedDirectoryPending,
    CasefoldedDirectoryPending,
    LegacyDirectoryEntryFormatPending,
    HtreeDepthPending,
    HtreeSipHashPending,
    HtreeLargeDirPending,
    HtreeHashFlagsPending,
    InvalidDirectorySize,
    HtreeInvalidDotEntry,
    HtreeInvalidDxRootInfo,
    HtreeInvalidCountLimit,
    HtreeHashCollision,
    HtreeDuplicateLeafBlockPointer,
    HtreeMissingIndexChecksum,
    HtreeInvalidIndexChecksum,
    HtreeIndexChecksumMismatch,
    HtreeInvalidNodeBlockPointer,
    HtreeDuplicateNodeBlockPointer,
    HtreeInvalidDotDotEntry,
    HtreeInvalidHashFlags,
    HtreeInvalidDepth,
}

public enum Ext4PathIssueCode
{
    None,
    EmptyPath,
    RelativePath,
    PathContainsNul,
    ComponentTooLong,
    BudgetExceeded,
    SymlinkTargetReadFailed,
    SymlinkTargetOpenFailed,
    InvalidSymlinkShape,
    SymlinkTargetForkPending,
    InvalidSymlinkEncoding,
    SymlinkTargetPolicyPending,
    SymlinkPayloadRejected,
    ExtentLoadFailed,
    SymlinkUnsupportedSparseTarget,
    RootInodeReadFailed,
    RootInodeNotLive,
    RootInodeNotDirectory,
    DirectoryReadFailed,
    DirectoryEntryNotFound,
    DuplicateDirectoryName,
    ChildInodeReadFailed,
    ChildInodeNotLive,
    InvalidChildInodeType,
    IntermediateComponentNotDirectory,
    TrailingSlashRequiresDirectory,
    ReservedChildInode,
    SelfReferentialDirectoryEntry,
    InlineDirectoryPending,
    CasefoldedDirectoryLookupPending,
}

public enum Ext4MetadataIssueCode
{
    InvalidGroupFlags,
    InodeGroupUninitialized,
    ArithmeticOverflow,
    RangeOutsidePartition,
    TruncatedMetadata,
    InodeBitmapChecksumMismatch,
    InodeFreeCountMismatch,
    InvalidGroupDescriptor,
    InodeNotAllocated,
    VolumeNotFound,
    VolumeNotTraversalReady,
    VolumeProbeRejected,
    GroupDescriptorChecksumMismatch,
    InvalidInodeTable,
    MetadataOverlap,
    UnsupportedCreatorOperatingSystem,
    InvalidExtraInodeSize,
    InodeChecksumMismatch,
    InvalidInodeFlags,
    InvalidInodeSizeHigh,
    InvalidFileAclBlock,
    InvalidExtentRoot,
}

public enum Ext4PathBudgetDimension
{
    None,
    SymlinkTargetBytes,
    Extents,
    ExtentExternalBytes,
    ExtentExternalNodes,
    InputBytes,
    Components,
    InodeReads,
    DirectoryReads,
    DirectoryBlocks,
    DirectoryBytes,
    DirectoryRecords,
    DirectoryEntries,
    DirectoryNameBytes,
}

public enum Ext4IssueCode
{
    TruncatedImage,
    InvalidMagic,
    InvalidFeatureCombination,
    InvalidGeometry,
    ArithmeticOverflow,
    RangeOutsidePartition,
    InvalidInodeSize,
    UnsupportedRevision,
    InvalidDescriptorSize,
    UnsupportedChecksumType,
    SuperblockChecksumMismatch,
    UnsupportedIncompatibleFeature,
    UnsupportedReadOnlyCompatibleFeature,
    JournalReplayRequired,
    FilesystemNotClean,
    FileSystemErrors,
    OrphanRecoveryPending,
}

public enum Ext4FileType
{
    Unknown,
    Directory,
    SymbolicLink,
    RegularFile,
    Fifo,
    CharacterDevice,
    BlockDevice,
    Socket,
    Unsupported,
}

public enum Ext4ExtentMapIssueCode
{
    ExternalNodeBudgetExceeded,
    ExtentBudgetExceeded,
    InvalidExtentLength,
    LogicalAddressOverflow,
    ChildLogicalRangeViolation,
    ExtentEntriesOutOfOrder,
    ExtentLogicalOverlap,
    PhysicalRangeOutsideVolume,
    ExtentOverlapsTreeNode,
    ExternalExtentTreePending,
    ExternalNodeRangeOutsideVolume,
    ExternalNodeCycle,
    DuplicateExternalNode,
    TruncatedExternalNode,
    ChildLogicalStartMismatch,
    IndexEntriesOutOfOrder,
    UnsupportedInodeFork,
    InvalidExtentRoot,
    InvalidExternalNodeMagic,
    InvalidExternalNodeCapacity,
    InvalidExternalNodeEntryCount,
    UnexpectedExternalNodeDepth,
    EmptyExternalLeaf,
    ExternalNodeChecksumMismatch,
}

public enum Ext4MetadataIntegrityLevel
{
    None,
    StructuralOnly,
    MetadataChecksumVerified,
    MetadataChecksum,
    LegacyGroupChecksum,
    Unverified = StructuralOnly,
    PartiallyVerified = StructuralOnly,
    ChecksumVerified = MetadataChecksumVerified,
    CrossChecked = MetadataChecksumVerified,
    Validated = MetadataChecksumVerified,
}

public enum Ext4InodeAllocationState
{
    Unknown,
    Unallocated,
    Allocated,
}

public enum Ext4DirectoryEntryFileType : byte
{
    Unknown = 0,
    RegularFile = 1,
    Directory = 2,
    CharacterDevice = 3,
    BlockDevice = 4,
    Fifo = 5,
    Socket = 6,
    SymbolicLink = 7,
}

public enum Ext4PathComponentKind
{
    Dot,
    DotDot,
    Normal,
}

public enum Ext4ExtentSegmentKind
{
    Hole,
    Unwritten,
    Data,
    Mapped = Data,
    Allocated = Data,
    Materialized = Data,
    Written = Data,
}

public enum Ext4InodeForkKind
{
    InlineData,
    ExtentTree,
    RawBlockMap,
}

public enum Ext4ExtentMapStatus
{
    Pending,
    Rejected,
    Success,
}

public enum Ext4FilePayloadIssueCode
{
    None,
    Successful,
    // SegmentReadPending through StreamDisposed are the codes that leave a payload pending.
    SegmentReadPending,
    UnsupportedFileType,
    EncryptedPayload,
    CompressedPayload,
    VerityPayloadUnverified,
    ExtendedAttributeValueInode,
    StreamDisposed,
}

public enum Ext4ProbeStatus
{
    NotFound,
    Pending,
    Success,
    ValidatedWithIssues,
    Rejected,
    Traversable = Success,
    Validated = Success,
    Completed = Success,
}

public enum DirectoryReadKind
{
    FullListing,
    ParentOnly,
    Entries = FullListing,
    RootBlock = ParentOnly,
    Directory = FullListing,
    Root = ParentOnly,
}

public enum PathParseStatus
{
    Success,
    Invalid,
    Rejected = Invalid,
    Valid = Success,
}

public enum Ext4PathDiagnosticCode
{
    None,
    DirectoryEntryTypeMismatch,
    DotDotParentMismatch,
}

public enum DirectoryEntryOrigin
{
    Primary,
    BlockMetadata,
}

/// <summary>What a file's extents are opened as; the payload is read lazily in every case.</summary>
public enum ExtentPayloadKind
{
    Directory2,
    SymbolicLink,
    LogicalContents,
    Lazy,
}

public enum DirectoryHashSignedness
{
    Unresolved,
    Signed,
    Unsigned,
    Conflicting,
}

public enum PayloadValidationMode
{
    Strict,
}

internal static class ProtectedInodePolicy
{
    /// <summary>Inode 2 is the root directory of every ext4 volume.</summary>
    internal const uint RootInodeNumber = 2;
}
