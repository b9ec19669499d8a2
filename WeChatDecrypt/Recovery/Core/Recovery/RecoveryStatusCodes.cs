namespace WeChatDecrypt.Recovery.Core.Recovery;

public enum FreeblockColumnKind
{
    Null,
    Any,
    Integer,
    Real,
    Text,
    Blob,
}

public enum DiskPhotoFileSystemKind
{
    Unknown,
    Ntfs,
    Ext4,
    ExFat,
    Fat32,
    Fat,
    Raw,
}

public enum DiskPhotoSourceKind
{
    NtfsDeletedRecord,
    NtfsResidentOrFragmentSignature,
    NtfsUniversalCarved,
    Fat32Deleted,
    Fat32Carved,
    ExFatDeleted,
    ExFatCarved,
    Ext4Directory,
    Ext4Carved,
    SignatureCarving,
    FileSystemMft,
    FileSystemMftMetadata,
    FileSystemExt4,
    FileSystemApfs,
    FileSystemFat,
    VmdkFlatContainer,
    VolumeRootDirectory,
    VirtualContainerSuspected,
}

public enum WalRowViewState
{
    AbsentInFinalView,
    RowIdReused,
    ValueChangedLater,
    UnchangedAtFinalView,
}

public enum SqlCipherCarveMaterializeRejectionCode
{
    None,
    InvalidOutputRoot,
    MetadataUnavailable,
    ClusterNoLongerFree,
    SourceTruncated,
    ReverificationFailed,
    SourceChanged,
}

public enum SqlitePageType
{
    InteriorIndex = 2,
    InteriorTable = 5,
    LeafIndex = 10,
    LeafTable = 13,
}

public enum SqlCipherVolumeCarveRejectionCode
{
    None,
    NoKeysSupplied,
    ClusterPageSizeMismatch,
    MetadataUnavailable,
    SourceChanged,
    BudgetExhausted,
}

public enum SqlCipherCarveStopReason
{
    EndOfVolume,
    PageBudgetExhausted,
    ClusterNoLongerFree,
    PageHmacMismatch,
}

public enum ReconcileClass
{
    Conflict,
    NewDeletedCandidate,
    TrueDuplicate,
}

public enum SqlCipherCarveMaterializeStatus
{
    Rejected,
    Written,
}

public enum WalSlotStatus
{
    Valid,
}

public enum WalSlotScope
{
}

public enum SqlCipherVolumeCarveStatus
{
    Success,
    Rejected,
}

public enum RollbackJournalRecordStatus
{
    Authenticated,
    PersistRecovered,
    ChecksumMismatch,
    BadPageNumber,
    Truncated,
}

public enum DiskRecoveryFileCategory
{
    Unknown,
    Photo,
    Video,
    Document,
    Audio,
    Archive,
    Other,
    Image,
    Database,
    Voice,
    Attachment,
}

public enum MessageCarveSource
{
    Freeblock,
    Unallocated,
    LiveCell,
    Freelist,
    Allocated,
    LiveArchive,
    WalFrame,
}
