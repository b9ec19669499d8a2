/*
 * Holds the decoded values of one ext4 block-group descriptor, the issues found while checking
 * them, and the outcome of a descriptor read. The read-result constructor checks that the status
 * agrees with its contents, so callers can rely on Descriptor being non-null exactly when Status
 * is Valid. Issues are copied into a read-only list at construction.
 */
using System.Collections.ObjectModel;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>Explicit descriptor values decoded from one block group whose geometry has been proven.</summary>
public sealed record Ext4GroupDescriptor(
    uint GroupNumber,
    long SourceOffset,
    ulong DescriptorBlock,
    ulong GroupFirstBlock,
    ulong GroupBlockCount,
    ulong BlockBitmapBlock,
    ulong InodeBitmapBlock,
    ulong InodeTableFirstBlock,
    ulong InodeTableBlockCount,
    uint FreeBlocksCount,
    uint FreeInodesCount,
    uint UsedDirectoriesCount,
    uint UnusedInodesCount,
    ushort Flags,
    ushort StoredDescriptorChecksum,
    uint StoredBlockBitmapChecksum,
    uint StoredInodeBitmapChecksum,
    bool DescriptorChecksumPresent,
    bool DescriptorChecksumVerified,
    Ext4MetadataIntegrityLevel IntegrityLevel);

/// <summary>One derived validation result for an ext4 metadata object.</summary>
public sealed record Ext4MetadataIssue(
    Ext4MetadataIssueCode Code,
    long Offset,
    uint? GroupNumber = null,
    uint? InodeNumber = null);

/// <summary>One explicit block-group descriptor read result derived from caller-supplied bytes.</summary>
public sealed class Ext4GroupDescriptorReadResult
{
    public Ext4GroupDescriptorReadResult(
        Ext4MetadataReadStatus status,
        Ext4VolumeDescriptor? volume,
        Ext4GroupDescriptor? descriptor,
        IEnumerable<Ext4MetadataIssue> issues)
    {
        // A Valid result must carry both the volume and the parsed values.
        if (status == Ext4MetadataReadStatus.Valid && (volume is null || descriptor is null))
        {
            throw new ArgumentException("Valid descriptor results require both volume and values.");
        }
        // Any other status may still carry a volume, but never descriptor values.
        if (status != Ext4MetadataReadStatus.Valid && descriptor is not null)
        {
            throw new ArgumentException("Non-valid descriptor results cannot contain parsed values.");
        }
        // This check runs after the status checks, so a bad status with null issues throws
        // ArgumentException rather than ArgumentNullException.
        ArgumentNullException.ThrowIfNull(issues);

        Status = status;
        Volume = volume;
        Descriptor = descriptor;
        Issues = Copy(issues);
    }

    public Ext4MetadataReadStatus Status { get; }
    public Ext4VolumeDescriptor? Volume { get; }
    public Ext4GroupDescriptor? Descriptor { get; }
    public IReadOnlyList<Ext4MetadataIssue> Issues { get; }

    private static IReadOnlyList<Ext4MetadataIssue> Copy(IEnumerable<Ext4MetadataIssue> issues)
    {
        // Enumerates the caller's sequence once into a new list, so later changes to that source
        // don't appear in Issues; an empty sequence gives an empty list.
        return new ReadOnlyCollection<Ext4MetadataIssue>(new List<Ext4MetadataIssue>(issues));
    }
}
