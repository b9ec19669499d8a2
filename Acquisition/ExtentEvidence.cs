/*
 * Records that a byte offset in an inode's file lies at a specific offset in the image source.
 * Create derives that source offset from the inode's extent map, using a successful read handle.
 * Matches later re-derives it from another handle and compares, so stored evidence can be checked
 * against a fresh read and fail with false instead of an exception.
 */
namespace Acquisition;

internal sealed class ExtentEvidence
{
    private readonly uint inodeNumber;

    private readonly uint blockSize;

    private readonly ulong fileOffset;

    private readonly long sourceOffset;

    /// <summary>
    /// Inode number and block size must be non-zero and the source offset non-negative; the file
    /// offset is unrestricted. Block size is stored and compared but plays no part in deriving the
    /// offset.
    /// </summary>
    internal ExtentEvidence(uint inodeNumber, uint blockSize, ulong fileOffset, long sourceOffset)
    {
        if (inodeNumber == 0U)
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.BkK());
        if (blockSize == 0U)
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.BJH());
        if (sourceOffset < 0L)
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.Bkk());
        this.inodeNumber = inodeNumber;
        this.blockSize = blockSize;
        this.fileOffset = fileOffset;
        this.sourceOffset = sourceOffset;
    }

    internal uint InodeNumber()
    {
        return this.inodeNumber;
    }

    internal uint BlockSize()
    {
        return this.blockSize;
    }

    internal ulong FileOffset()
    {
        return this.fileOffset;
    }

    internal long SourceOffset()
    {
        return this.sourceOffset;
    }

    /// <summary>
    /// The handle must match its own inode number and session, the session must be Success, and the
    /// inode must be loaded. An extent map must exist, and FindSegment must return a segment for
    /// fileOffset.
    /// </summary>
    internal static ExtentEvidence Create(
        global::Ext4Storage.InodeReadHandle handle, uint blockSize, ulong fileOffset)
    {
        System.ArgumentNullException.ThrowIfNull(
            handle,
            Resources.Messages.BhS());
        if (!handle.Matches(handle.GetInodeNumber(), handle.GetReadSession()) ||
            handle.GetReadSession()
                .Status !=
            WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus
                .Success ||
            handle.Inode == null)
            throw new System.ArgumentException(
                Resources.Messages.BkL(),
                Resources.Messages.BhS());
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentSegment segment = global::App.NtfsStreams.ExtentSegmentLookup.FindSegment(
                                             (handle.GetReadSession().ExtentTreeResult
                                                     .ExtentMap ??
                                                 throw new System.
                                                     ArgumentException(
                                                         Resources.Messages.Bkl(),
                                                         Resources.Messages.BhS())).Segments,
                                             fileOffset) ?? throw new System.ArgumentException(Resources.Messages.BkM(),
                                                 Resources.Messages.Bgg());
        // Only a physical-block segment with a known source offset yields evidence; any other
        // segment kind throws.
        if (segment.Kind !=
            WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentSegmentKind
                .Data ||
            !segment.SourceOffset.HasValue)
            throw new System.ArgumentException(
                Resources.Messages.Bkm(),
                Resources.Messages.Bgg());
        // Source offset is the segment's source plus the distance into the segment. A segment at
        // file offset 8192 starting at source 1048576 gives 1048588 for file offset 8204. All
        // arithmetic is checked, so a file offset below the segment start, or an overflow, throws
        // OverflowException.
        long sourceOffset = checked(segment.SourceOffset.Value + (long)(fileOffset - segment.FileOffset));
        return new ExtentEvidence(handle.GetInodeNumber(), blockSize, fileOffset, sourceOffset);
    }

    /// <summary>
    /// Compares the stored fields first, then repeats Create's derivation without its status
    /// checks. A missing map or segment, or a non-physical segment, gives false.
    /// </summary>
    internal bool Matches(
        global::Ext4Storage.InodeReadHandle handle, uint blockSize, ulong fileOffset)
    {
        if (InodeNumber() != handle.GetInodeNumber() || BlockSize() != blockSize || FileOffset() != fileOffset)
            return false;
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentMapResult extentMap = handle.GetReadSession().ExtentTreeResult.ExtentMap;
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentSegment segment = extentMap == null
                ? null
                : global::App.NtfsStreams.ExtentSegmentLookup.FindSegment(extentMap.Segments, fileOffset);
        return segment is
               {
                   Kind: WeChatDecrypt.Recovery.Core.DiskImages.Ext4
                       .Ext4ExtentSegmentKind.Data,
                   SourceOffset: { } segmentSourceOffset
               } &&
               SourceOffset() == checked(segmentSourceOffset +
                              (long)(fileOffset - segment.FileOffset));
    }
}
