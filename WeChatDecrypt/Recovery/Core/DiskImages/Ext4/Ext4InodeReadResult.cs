/*
 * Packages the outcome of reading one inode and refuses, at construction, any combination where
 * success lacks its supporting evidence. The constructor checks status, volume, descriptor,
 * allocation state and inode against each other before storing anything. It then exposes them as
 * get-only properties, so a built result cannot drift out of these rules.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

public sealed class Ext4InodeReadResult
{
    public Ext4InodeReadResult(
        Ext4MetadataReadStatus status,
        Ext4VolumeDescriptor? volume,
        Ext4GroupDescriptor? descriptor,
        Ext4InodeAllocationState allocationState,
        Ext4InodeRecord? inode,
        IEnumerable<Ext4MetadataIssue> issues)
    {
        // Success and a present inode must agree both ways: a success without an inode, or a
        // failure carrying one, throws.
        if ((status == Ext4MetadataReadStatus.Success) != (inode is not null))
        {
            throw new ArgumentException(
                "Inode records are present only for successful reads.",
                nameof(inode));
        }

        if (status != Ext4MetadataReadStatus.Success && descriptor is not null)
        {
            throw new ArgumentException(
                "Failed inode reads must not expose group descriptor evidence.",
                nameof(descriptor));
        }

        // Success also needs a volume, a descriptor and Allocated state; a failed read may still
        // carry a volume, since only the descriptor is barred above.
        if (status == Ext4MetadataReadStatus.Success
            && (volume is null || descriptor is null || allocationState != Ext4InodeAllocationState.Allocated))
        {
            throw new ArgumentException(
                "A successful inode read requires verified volume, descriptor, and allocated bitmap evidence.",
                nameof(allocationState));
        }

        ArgumentNullException.ThrowIfNull(issues);
        Status = status;
        Volume = volume;
        Descriptor = descriptor;
        AllocationState = allocationState;
        Inode = inode;
        Issues = Snapshot(issues);
    }

    public Ext4MetadataReadStatus Status { get; }
    public Ext4VolumeDescriptor? Volume { get; }
    public Ext4GroupDescriptor? Descriptor { get; }
    public Ext4InodeAllocationState AllocationState { get; }
    public Ext4InodeRecord? Inode { get; }
    public IReadOnlyList<Ext4MetadataIssue> Issues { get; }

    /// <summary>
    /// Copies the issues into a new list so later changes to the caller's collection never show
    /// through; a lazy sequence is enumerated once, here.
    /// </summary>
    private static IReadOnlyList<Ext4MetadataIssue> Snapshot(
        IEnumerable<Ext4MetadataIssue> issues)
        => new System.Collections.ObjectModel.ReadOnlyCollection<Ext4MetadataIssue>(
            new List<Ext4MetadataIssue>(issues));
}
