/*
 * Describes one ext4 volume found in a disk image as a positional record. The constructor carries
 * the superblock-derived geometry, feature flags and health flags. Init-only properties hold
 * further superblock values and stay zero unless an object initializer sets them. Read-only
 * aliases expose existing values under other names. Two private fields attach a directory hashing
 * context and an inode header state after construction, through paired internal get and set
 * methods, so a getter called before its setter returns the field's default value.
 */
using Acquisition;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// Immutable snapshot of the metadata parsed from an ext4 superblock.
/// </summary>
/// <param name="PartitionOffset">Offset of the containing partition within the disk.</param>
/// <param name="PartitionLength">Length of the containing partition.</param>
/// <param name="SuperblockOffset">Absolute offset where the superblock structure begins.</param>
/// <param name="FileSystemUuid">Decoded file system UUID.</param>
/// <param name="RawUuid">Raw UUID bytes.</param>
/// <param name="VolumeLabel">Decoded volume label.</param>
/// <param name="BlockSize">Filesystem block size in bytes.</param>
/// <param name="ClusterSize">Cluster size (bigalloc) or block size when clusters are not used.</param>
/// <param name="BlocksCount">Total block count (48-bit logically).</param>
/// <param name="VolumeLength">Length of the logical volume (blocks * block size) in bytes.</param>
/// <param name="FirstDataBlock">Absolute block number of the first data block.</param>
/// <param name="BlocksPerGroup">Blocks per block group.</param>
/// <param name="ClustersPerGroup">Clusters per block group (bigalloc).</param>
/// <param name="InodesPerGroup">Inodes per block group.</param>
/// <param name="GroupCount">Total number of block groups.</param>
/// <param name="InodesCount">Total inode count in the filesystem.</param>
/// <param name="FirstNonReservedInode">First non-reserved inode number.</param>
/// <param name="InodeSize">Inode record length in bytes.</param>
/// <param name="DescriptorSize">Group descriptor length in bytes.</param>
/// <param name="FeatureCompat">Compatible feature flags.</param>
/// <param name="FeatureIncompat">Incompatible feature flags.</param>
/// <param name="FeatureReadOnlyCompatible">Read-only compatible feature flags.</param>
/// <param name="HasMetadataChecksum">Indicates whether metadata checksums are enabled.</param>
/// <param name="SuperblockChecksumVerified">Indicates whether the superblock checksum matched the computed value.</param>
/// <param name="ChecksumType">Superblock checksum algorithm identifier.</param>
/// <param name="MetadataChecksumSeed">Derived or stored seed for metadata checksums.</param>
/// <param name="HasEncryptionCapability">Indicates whether encryption structures are present.</param>
/// <param name="EncryptionLevel">Maximum encryption level supported by the filesystem.</param>
/// <param name="NeedsJournalReplay">Indicates whether the journal must be replayed before traversal.</param>
/// <param name="HasFileSystemErrors">Indicates whether the filesystem has been marked as having errors.</param>
/// <param name="LastOrphanInode">Inode number of the most recent entry in the orphan list.</param>
/// <param name="HasOrphanedFiles">Indicates whether orphaned files were discovered.</param>
/// <param name="IsTraversalReady">Indicates whether the filesystem metadata is sufficiently recovered for traversal.</param>
public sealed record Ext4VolumeDescriptor(
    long PartitionOffset,
    long PartitionLength,
    long SuperblockOffset,
    Guid FileSystemUuid,
    ReadOnlyMemory<byte> RawUuid,
    string VolumeLabel,
    int BlockSize,
    int ClusterSize,
    ulong BlocksCount,
    ulong VolumeLength,
    uint FirstDataBlock,
    uint BlocksPerGroup,
    uint ClustersPerGroup,
    uint InodesPerGroup,
    ulong GroupCount,
    uint InodesCount,
    uint FirstNonReservedInode,
    int InodeSize,
    int DescriptorSize,
    uint FeatureCompat,
    uint FeatureIncompat,
    uint FeatureReadOnlyCompatible,
    bool HasMetadataChecksum,
    bool SuperblockChecksumVerified,
    byte ChecksumType,
    uint MetadataChecksumSeed,
    bool HasEncryptionCapability,
    byte EncryptionLevel,
    bool NeedsJournalReplay,
    bool HasFileSystemErrors,
    uint LastOrphanInode,
    bool HasOrphanedFiles,
    bool IsTraversalReady)
{
    /// <summary>
    /// Although this is not a positional parameter, the synthesized record Equals and GetHashCode
    /// compare every instance field. Two descriptors with identical superblock values therefore
    /// differ once they hold different hashers. A with expression copies this field into the new
    /// instance.
    /// </summary>
    private DirectoryHasher _directoryHasher;
    /// <summary>
    /// Holds its default value until SetState runs. Like the hasher field, it takes part in
    /// equality and hashing, so changing it after the descriptor has been used as a dictionary or
    /// set key makes that entry unreachable by lookup.
    /// </summary>
    private Ext4InodeHeader _inodeHeader;

    /// <summary>
    /// Operating system identifier recorded in the superblock.
    /// </summary>
    public uint CreatorOperatingSystem { get; init; }

    /// <summary>
    /// Block number of the first meta block group descriptor (when meta blockgroups are in use).
    /// </summary>
    public uint FirstMetaBlockGroup { get; init; }

    /// <summary>
    /// Base-2 logarithm of the number of block groups per flex group.
    /// </summary>
    public byte LogGroupsPerFlex { get; init; }

    /// <summary>
    /// Absolute block number of the first backup superblock (group 0).
    /// </summary>
    public uint BackupBlockGroup0 { get; init; }

    /// <summary>
    /// Absolute block number of the second backup superblock (final group when backup groups are used).
    /// </summary>
    public uint BackupBlockGroup1 { get; init; }

    /// <summary>
    /// Convenience accessor that mirrors <see cref="FileSystemUuid"/>.
    /// </summary>
    public Guid Uuid => FileSystemUuid;

    /// <summary>
    /// Compatibility shim that exposes the read-only compatible feature flags.
    /// </summary>
    public uint FeatureRoCompat => FeatureReadOnlyCompatible;

    /// <summary>
    /// Indicates whether orphaned inodes are present and must be recovered.
    /// </summary>
    public bool RequiresOrphanRecovery => HasOrphanedFiles;

    /// <summary>
    /// Returns the directory hashing context attached to this volume.
    /// </summary>
    internal DirectoryHasher GetContext()
    {
        // Returns whatever SetContext last stored on this instance, or the field's default when
        // SetContext was never called.
        return _directoryHasher;
    }

    /// <summary>
    /// Attaches the directory hashing context to this volume.
    /// </summary>
    internal void SetContext(DirectoryHasher context)
    {
        // Overwrites any earlier context on this instance only. Copies made earlier with a with
        // expression keep the value the field had when they were copied.
        _directoryHasher = context;
    }

    /// <summary>
    /// Returns the inode header state attached to this volume.
    /// </summary>
    internal Ext4InodeHeader GetState()
    {
        // Returns the state from the most recent SetState call on this instance, or the field's
        // default if none was made.
        return _inodeHeader;
    }

    /// <summary>
    /// Attaches the inode header state to this volume.
    /// </summary>
    internal void SetState(Ext4InodeHeader state)
    {
        // Replaces the stored state in place. Because the field is not readonly, this changes a
        // record whose positional properties are otherwise fixed after construction, and it also
        // changes the record's hash code.
        _inodeHeader = state;
    }
}
