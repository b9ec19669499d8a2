/*
 * Holds two sealed records produced by a DirectoryReader: one block read of a directory inode that
 * did not succeed, and one indexed set of directory blocks. Each Create checks, in this order,
 * that the handle is the reader's current volume, that the reader owns the instance, and that the
 * numeric fields are in range and within the reader's options. Last, it asks the reader, seen as
 * IExt4EntryScanner, to accept the values. Only then does the private constructor run, and it
 * checks the same conditions again as a single boolean. Both types keep the reader, the handle and
 * the instance so IsOwnedBy can later confirm that all three still line up.
 */
using System.Collections.ObjectModel;
using Ext4Directories;
using Ext4Storage;
using Ext4DirectoryIssue = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4DirectoryIssue;
using Ext4MetadataReadStatus = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus;

namespace App.NtfsStreams;

/// <summary>
/// One directory block read whose status is only Pending or Rejected, always with an issue for the
/// same directory inode as the handle.
/// </summary>
internal sealed class DirectoryBlockRead
{
    private readonly object instanceObject;
    /// <summary>
    /// Must be the same object the reader returns from GetVolume, both at construction and when
    /// IsOwnedBy is called.
    /// </summary>
    private readonly InodeReadHandle volume;
    private readonly DirectoryReader context;
    private readonly Ext4MetadataReadStatus status;
    private readonly int blockIndex;
    private readonly long byteOffset;
    private readonly int recordCount;
    private readonly long nameBytes;
    private readonly int depth;
    private readonly Ext4DirectoryIssue issue;
    private DirectoryBlockRead(InodeReadHandle readHandle, DirectoryReader reader, Ext4MetadataReadStatus readStatus, int readBlockIndex, long readByteOffset, int readRecordCount, long readNameBytes, int readDepth, Ext4DirectoryIssue readIssue, object instance)
    {
        ArgumentNullException.ThrowIfNull(readHandle, Resources.Messages.HandleParamName());
        ArgumentNullException.ThrowIfNull(reader, Resources.Messages.ReaderParamName());
        ArgumentNullException.ThrowIfNull(readIssue, Resources.Messages.IssueParamName());
        // The byte offset must be exactly the block index times the volume block size; for
        // example, index 3 with 4096-byte blocks gives 12288. The multiplication is checked, so an
        // overflow throws OverflowException before any of the validity checks run.
        long expectedOffset = checked(readBlockIndex * (long)reader.GetVolume().Volume.BlockSize);
        IExt4EntryScanner scanner = reader;
        // Status must be Pending or Rejected. Depth may not exceed the block index. Each count is
        // capped, inclusively, by the reader's options. The issue must name the handle's inode.
        // The reader's TryScanRange must accept the whole set of values.
        bool valid = ReferenceEquals(readHandle, reader.GetVolume()) && reader.IsOwner(instance)
            && (readStatus == Ext4MetadataReadStatus.Pending || readStatus == Ext4MetadataReadStatus.Rejected)
            && readBlockIndex >= 0 && readByteOffset == expectedOffset && readRecordCount >= 0 && readNameBytes >= 0 && readDepth >= 0 && readDepth <= readBlockIndex
            && readBlockIndex <= reader.GetOptions().MaximumBlocks && readByteOffset <= reader.GetOptions().MaximumBytes && readRecordCount <= reader.GetOptions().MaximumRecords && readNameBytes <= reader.GetOptions().MaximumNameBytes
            && readIssue.DirectoryInodeNumber == readHandle.GetInodeNumber()
            && scanner != null && scanner.TryScanRange(readStatus, readBlockIndex, readByteOffset, readRecordCount, readNameBytes, readDepth, readIssue);
        if (!valid)
        {
            throw new ArgumentException(Resources.Messages.BlockReadInvalid());
        }
        volume = readHandle;
        context = reader;
        status = readStatus;
        blockIndex = readBlockIndex;
        byteOffset = readByteOffset;
        recordCount = readRecordCount;
        nameBytes = readNameBytes;
        depth = readDepth;
        issue = readIssue;
        instanceObject = instance;
    }

    internal InodeReadHandle Volume => volume;
    internal DirectoryReader Context => context;
    internal Ext4MetadataReadStatus Status => status;
    internal int BlockIndex => blockIndex;
    internal long ByteOffset => byteOffset;
    internal int RecordCount => recordCount;
    internal long NameBytes => nameBytes;
    internal int Depth => depth;
    internal Ext4DirectoryIssue Issue => issue;

    /// <summary>
    /// Runs the same checks as the constructor, but in stages, so the exception message shows which
    /// group failed: handle, ownership, argument ranges, then limits and scanner.
    /// </summary>
    internal static DirectoryBlockRead Create(DirectoryReader reader, InodeReadHandle readHandle, Ext4MetadataReadStatus readStatus, int readBlockIndex, long readByteOffset, int readRecordCount, long readNameBytes, int readDepth, Ext4DirectoryIssue readIssue, object instance)
    {
        ArgumentNullException.ThrowIfNull(reader, Resources.Messages.ReaderParamName());
        ArgumentNullException.ThrowIfNull(readHandle, Resources.Messages.HandleParamName());
        ArgumentNullException.ThrowIfNull(readIssue, Resources.Messages.IssueParamName());
        if (!ReferenceEquals(readHandle, reader.GetVolume()))
        {
            throw new ArgumentException(Resources.Messages.BlockReadHandleMismatch(), Resources.Messages.HandleParamName());
        }
        if (!reader.IsOwner(instance))
        {
            throw new ArgumentException(Resources.Messages.BlockReadInstanceMismatch(), Resources.Messages.OwnerTokenParamName());
        }
        // Success is not an accepted status here. Depth is bounded by the block index, so block 2
        // allows depth 0 to 2 and depth 3 throws.
        if (readStatus != Ext4MetadataReadStatus.Pending && readStatus != Ext4MetadataReadStatus.Rejected
            || readBlockIndex < 0 || readByteOffset < 0 || readRecordCount < 0 || readNameBytes < 0 || readDepth < 0 || readDepth > readBlockIndex
            || readIssue.DirectoryInodeNumber != readHandle.GetInodeNumber())
        {
            throw new ArgumentException(Resources.Messages.BlockReadArgumentsInvalid());
        }

        long expectedOffset = checked(readBlockIndex * (long)reader.GetVolume().Volume.BlockSize);
        IExt4EntryScanner scanner = reader;
        // The limits are inclusive, so a block index equal to MaximumBlocks passes. TryScanRange
        // is consulted only after every cheaper comparison has passed.
        if (readByteOffset != expectedOffset || readBlockIndex > reader.GetOptions().MaximumBlocks || readByteOffset > reader.GetOptions().MaximumBytes || readRecordCount > reader.GetOptions().MaximumRecords || readNameBytes > reader.GetOptions().MaximumNameBytes
            || scanner == null || !scanner.TryScanRange(readStatus, readBlockIndex, readByteOffset, readRecordCount, readNameBytes, readDepth, readIssue))
        {
            throw new ArgumentException(Resources.Messages.BlockReadLimitsExceeded());
        }

        return new DirectoryBlockRead(readHandle, reader, readStatus, readBlockIndex, readByteOffset, readRecordCount, readNameBytes, readDepth, readIssue, instance);
    }

    /// <summary>
    /// Holds only while the reader is the same object, still owns the stored instance and still
    /// returns the stored handle from GetVolume.
    /// </summary>
    internal bool IsOwnedBy(DirectoryReader reader) => ReferenceEquals(Context, reader) && reader.IsOwner(instanceObject) && ReferenceEquals(Volume, reader.GetVolume());
}

/// <summary>
/// An indexed set of directory blocks for one group, with its node tokens, a map from inode number
/// to kind, and hash versions tied to the reader's settings.
/// </summary>
internal sealed class DirectoryBlockSet
{
    private readonly object instanceObject;
    private readonly InodeReadHandle volume;
    private readonly DirectoryReader context;
    /// <summary>
    /// Zero is rejected, so a set always has a non-zero group id.
    /// </summary>
    private readonly uint groupId;
    private readonly IReadOnlyList<DirectoryReadToken> nodes;
    /// <summary>
    /// Maps an inode number to its kind; it is copied at construction and passed to
    /// TryScanDirectory as given.
    /// </summary>
    private readonly IReadOnlyDictionary<uint, Ext4InodeKind> kindByNumber;
    private readonly int ordinal;
    private readonly long span;
    private readonly int level;
    private readonly long extent;
    /// <summary>
    /// Never negative and never greater than ordinal.
    /// </summary>
    private readonly int limit;
    /// <summary>
    /// Both mode and version are limited to 0 to 2, and each must equal the reader's root and
    /// default hash version.
    /// </summary>
    private readonly byte mode;
    private readonly byte version;
    private DirectoryBlockSet(InodeReadHandle readHandle, DirectoryReader reader, uint setGroupId, IReadOnlyList<DirectoryReadToken> setNodes, IReadOnlyDictionary<uint, Ext4InodeKind> setKindByNumber, int setOrdinal, long setSpan, int setLevel, long setExtent, int setLimit, byte setMode, byte setVersion, object instance)
    {
        ArgumentNullException.ThrowIfNull(readHandle, Resources.Messages.HandleParamName());
        ArgumentNullException.ThrowIfNull(reader, Resources.Messages.ReaderParamName());
        ArgumentNullException.ThrowIfNull(setNodes, Resources.Messages.NodesParamName());
        ArgumentNullException.ThrowIfNull(setKindByNumber, Resources.Messages.KindsParamName());
        IExt4EntryScanner scanner = reader;
        // The same rules as Create in one expression; the per-node Tertiary check is done in
        // Create's loop.
        bool valid = ReferenceEquals(readHandle, reader.GetVolume()) && reader.IsOwner(instance)
            && setGroupId != 0U && setOrdinal >= 0 && setSpan >= 0 && setLevel >= 0 && setExtent >= 0 && setLimit >= 0 && setLimit <= setOrdinal && setMode <= 2 && setVersion <= 2
            && reader.GetRootHashVersion() == setMode && reader.GetDefaultHashVersion() == setVersion
            && scanner != null && scanner.TryScanDirectory(setGroupId, setNodes, setKindByNumber, setOrdinal, setSpan, setLevel, setExtent, setLimit, setMode, setVersion);
        if (!valid)
        {
            throw new ArgumentException(Resources.Messages.BlockSetInvalid());
        }
        volume = readHandle;
        context = reader;
        groupId = setGroupId;
        // Both collections are copied into new containers and wrapped read-only, so later changes
        // to the caller's list or dictionary are not seen here.
        nodes = new ReadOnlyCollection<DirectoryReadToken>(new List<DirectoryReadToken>(setNodes));
        kindByNumber = new ReadOnlyDictionary<uint, Ext4InodeKind>(new Dictionary<uint, Ext4InodeKind>(setKindByNumber));
        ordinal = setOrdinal;
        span = setSpan;
        level = setLevel;
        extent = setExtent;
        limit = setLimit;
        mode = setMode;
        version = setVersion;
        instanceObject = instance;
    }

    internal InodeReadHandle Volume => volume;
    internal DirectoryReader Context => context;
    internal uint GroupId => groupId;
    internal IReadOnlyList<DirectoryReadToken> Nodes => nodes;
    internal IReadOnlyDictionary<uint, Ext4InodeKind> KindByNumber => kindByNumber;
    internal int Ordinal => ordinal;
    internal long Span => span;
    internal int Level => level;
    internal long Extent => extent;
    internal int Limit => limit;
    internal byte Mode => mode;
    internal byte Version => version;

    /// <summary>
    /// Checks, in order: nulls, handle identity, reader ownership, numeric ranges and hash
    /// versions, each node token, and last the reader's TryScanDirectory.
    /// </summary>
    internal static DirectoryBlockSet Create(DirectoryReader reader, InodeReadHandle readHandle, uint setGroupId, IReadOnlyList<DirectoryReadToken> setNodes, IReadOnlyDictionary<uint, Ext4InodeKind> setKindByNumber, int setOrdinal, long setSpan, int setLevel, long setExtent, int setLimit, byte setMode, byte setVersion, object instance)
    {
        ArgumentNullException.ThrowIfNull(reader, Resources.Messages.ReaderParamName());
        ArgumentNullException.ThrowIfNull(readHandle, Resources.Messages.HandleParamName());
        ArgumentNullException.ThrowIfNull(setNodes, Resources.Messages.NodesParamName());
        ArgumentNullException.ThrowIfNull(setKindByNumber, Resources.Messages.KindsParamName());
        if (!ReferenceEquals(readHandle, reader.GetVolume()))
        {
            throw new ArgumentException(Resources.Messages.BlockSetHandleMismatch(), Resources.Messages.HandleParamName());
        }
        if (!reader.IsOwner(instance))
        {
            throw new ArgumentException(Resources.Messages.BlockSetInstanceMismatch(), Resources.Messages.OwnerTokenParamName());
        }
        // For example, ordinal 5 with limit 5 passes and limit 6 throws. A mode of 1 passes only
        // if the reader's GetRootHashVersion also returns 1.
        if (setGroupId == 0U || setOrdinal < 0 || setSpan < 0 || setLevel < 0 || setExtent < 0 || setLimit < 0 || setLimit > setOrdinal || setMode > 2 || setVersion > 2
            || reader.GetRootHashVersion() != setMode || reader.GetDefaultHashVersion() != setVersion)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.BlockSetRangeParamName());
        }

        // Each node token must match this reader and have Tertiary mode. An empty list passes this
        // loop and is left to TryScanDirectory.
        foreach (DirectoryReadToken node in setNodes)
        {
            if (!node.MatchesContext(reader) || node.GetMode() != Ext4InodeKind.Tertiary)
            {
                throw new ArgumentException(Resources.Messages.BlockSetNodeInvalid(), Resources.Messages.NodesParamName());
            }
        }

        IExt4EntryScanner scanner = reader;
        // The scanner sees the caller's original collections; the constructor makes the copies
        // afterwards.
        if (scanner == null || !scanner.TryScanDirectory(setGroupId, setNodes, setKindByNumber, setOrdinal, setSpan, setLevel, setExtent, setLimit, setMode, setVersion))
        {
            throw new ArgumentException(Resources.Messages.BlockSetScanFailed());
        }

        return new DirectoryBlockSet(readHandle, reader, setGroupId, setNodes, setKindByNumber, setOrdinal, setSpan, setLevel, setExtent, setLimit, setMode, setVersion, instance);
    }

    /// <summary>
    /// Holds only while the reader is the same object, still owns the stored instance and still
    /// returns the stored handle from GetVolume.
    /// </summary>
    internal bool IsOwnedBy(DirectoryReader reader) => ReferenceEquals(Context, reader) && reader.IsOwner(instanceObject) && ReferenceEquals(Volume, reader.GetVolume());
}
