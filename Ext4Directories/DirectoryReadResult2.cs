/*
 * Immutable result of one directory read, built by one of three factories. BindHandle covers a
 * failed block read, CreateFromScan a state that holds an issue, and CreateFromCommit a state with
 * its node attached. The constructor accepts exactly one of these argument combinations and checks
 * that every piece refers to the same inode handle. It then fixes the entries, the parent inode
 * number and the metrics. Matches checks that a DirectoryReadOutcome agrees with the path that
 * produced the result.
 */
using App.NtfsStreams;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Ext4Directories;

/// <summary>Result of a directory read, built from a failed block read, a failed scan or a committed scan.</summary>
internal sealed class DirectoryReadResult2 : IExt4InodeView
{
    /// <summary>
    /// Shared empty list for both failure paths, which expose no entries.
    /// </summary>
    private static readonly IReadOnlyList<Ext4DirectoryEntry> EmptyEntries = Array.Empty<Ext4DirectoryEntry>();

    private readonly DirectoryReader context;
    private readonly DirectoryReadState? scanState;
    private readonly DirectoryBlockRead? blockRead;
    private readonly InodeReadHandle handle;
    private readonly Ext4InodeRecord inode;
    private readonly bool hasNode;
    private readonly uint? parentInodeNumber;
    private readonly IReadOnlyList<Ext4DirectoryEntry> entries;
    private readonly Ext4DirectoryReadMetrics metrics;

    private DirectoryReadResult2(
        InodeReadHandle operation,
        DirectoryBlockRead? blockRead,
        DirectoryReadState? scanState,
        HtreeNodeReference? node,
        bool complete)
    {
        ArgumentNullException.ThrowIfNull(operation, Resources.Messages.BhS());
        // The three combinations exclude each other, so every result comes from exactly one path.
        bool fromBlockRead = blockRead != null && scanState == null && node == null && !complete;
        bool fromScan = blockRead == null && scanState != null && node == null && !complete &&
            ((IExt4DirectoryReader)scanState).IsComplete();
        bool fromCommit = blockRead == null && scanState != null && node != null && complete;
        if (!fromBlockRead && !fromScan && !fromCommit)
        {
            throw new ArgumentException(Resources.Messages.bJv(), Resources.Messages.bJW());
        }
        // The block read, the state and the node must all refer to this operation's handle.
        if (blockRead != null && (!ReferenceEquals(operation, blockRead.Volume) || !blockRead.IsOwnedBy(blockRead.Context)) ||
            scanState != null && !ReferenceEquals(operation, scanState.CountEntries()) ||
            node != null && (scanState == null || !node.Matches(operation, scanState.IsComplete(), scanState)))
        {
            throw new ArgumentException(Resources.Messages.bJw(), Resources.Messages.BhS());
        }

        handle = operation;
        this.blockRead = blockRead;
        this.scanState = scanState;
        context = blockRead?.Context ?? scanState!.OpenDirectory();
        hasNode = complete;
        // Every result needs the handle's inode record, even a failed one.
        inode = operation.Inode ?? throw new ArgumentException(Resources.Messages.bJX(), Resources.Messages.BhS());
        if (blockRead != null)
        {
            parentInodeNumber = null;
            entries = EmptyEntries;
            metrics = CreateMetrics(
                blockRead.BlockIndex, blockRead.ByteOffset, blockRead.RecordCount,
                0, blockRead.NameBytes, blockRead.Depth);
            return;
        }

        // Only a committed read takes its parent from the block set's GroupId and exposes the
        // accepted entries; a failed scan keeps its counters only.
        parentInodeNumber = complete ? scanState!.IsComplete().GroupId : null;
        entries = complete ? ((IExt4DirectoryReader)scanState!).ReadEntries() : EmptyEntries;
        metrics = CreateMetrics(
            scanState!.ReadEntries(), scanState.GetByteCount(), scanState.GetRecordCount(),
            scanState.GetEntryCount(), scanState.GetNameByteCount(), scanState.GetIndexBlockCount());
    }

    internal DirectoryBlockRead? Source => blockRead;

    internal static DirectoryReadResult2 BindHandle(DirectoryBlockRead blockRead)
    {
        ArgumentNullException.ThrowIfNull(blockRead, Resources.Messages.bJx());
        DirectoryReader reader = blockRead.Context;
        if (!ReferenceEquals(blockRead.Context, reader) || !blockRead.IsOwnedBy(reader))
        {
            throw new ArgumentException(Resources.Messages.bJY(), Resources.Messages.bJx());
        }

        return new DirectoryReadResult2(blockRead.Volume, blockRead, null, null, false);
    }

    internal static DirectoryReadResult2 CreateFromScan(DirectoryReadState state)
    {
        ArgumentNullException.ThrowIfNull(state, Resources.Messages.BJo());
        if (((IExt4DirectoryReader)state).OpenDirectory() != null || !((IExt4DirectoryReader)state).IsComplete())
        {
            throw new InvalidOperationException(Resources.Messages.bJy());
        }

        return new DirectoryReadResult2(state.CountEntries(), null, state, null, false);
    }

    internal static DirectoryReadResult2 CreateFromCommit(DirectoryReadState state, HtreeNodeReference node)
    {
        ArgumentNullException.ThrowIfNull(state, Resources.Messages.BJo());
        ArgumentNullException.ThrowIfNull(node, Resources.Messages.bJS());
        // The node must match this state, cover as many nodes as the block set, and be the one
        // attached to the state after every block was accepted.
        if (!node.Matches(state.CountEntries(), state.IsComplete(), state) ||
            node.EntryCount != state.IsComplete().Nodes.Count ||
            ((IExt4DirectoryReader)state).CountEntries() != state.IsComplete().Nodes.Count ||
            !ReferenceEquals(((IExt4DirectoryReader)state).OpenDirectory(), node))
        {
            throw new ArgumentException(Resources.Messages.bJZ(), Resources.Messages.bJS());
        }

        return new DirectoryReadResult2(state.CountEntries(), null, state, node, true);
    }

    internal InodeReadHandle GetInode() => handle;
    internal Ext4InodeRecord HasInode() => inode;
    internal bool GetParentInode() => hasNode;
    internal uint? GetEntries() => parentInodeNumber;
    internal IReadOnlyList<Ext4DirectoryEntry> GetReadMetrics() => entries;
    internal Ext4DirectoryReadMetrics GetMetrics() => metrics;

    /// <summary>
    /// Each path expects a different outcome: success after a commit, the block read's status and
    /// issue instance after a failed block read, or the state's stored status and issue after a
    /// failed scan.
    /// </summary>
    internal bool Matches(DirectoryReadOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome, Resources.Messages.BhU());
        if (!outcome.MatchesOperation(handle))
        {
            return false;
        }
        if (hasNode)
        {
            return outcome.IsSuccess() && outcome.GetReadStatus() == Ext4MetadataReadStatus.Success && outcome.GetIssue() is null;
        }
        if (Source != null)
        {
            return !outcome.IsSuccess() && outcome.GetReadStatus() == Source.Status &&
                ReferenceEquals(outcome.GetIssue(), Source.Issue);
        }

        return scanState != null && !outcome.IsSuccess() && outcome.GetIssue() != null &&
            ((IExt4DirectoryReader)scanState).TryValidateDirectory(outcome.GetReadStatus(), outcome.GetIssue()!);
    }

    InodeReadHandle IExt4InodeView.GetHandle() => handle;

    Ext4InodeRecord IExt4InodeView.GetInode() => inode;

    bool IExt4InodeView.HasInode() => hasNode;

    uint? IExt4InodeView.GetParentInode() => parentInodeNumber;

    IReadOnlyList<Ext4DirectoryEntry> IExt4InodeView.GetEntries() => entries;

    Ext4DirectoryReadMetrics IExt4InodeView.GetReadMetrics() => metrics;

    /// <summary>
    /// The candidate must be this very handle and must accept this reader context through
    /// TryConsume.
    /// </summary>
    bool IExt4InodeView.BindHandle(InodeReadHandle candidate) =>
        ReferenceEquals(handle, candidate) && ((IExt4ChunkVisitor)candidate).TryConsume(context);

    private static Ext4DirectoryReadMetrics CreateMetrics(
        int blockCount,
        long byteCount,
        int recordCount,
        int entryCount,
        long nameByteCount,
        int verifiedBlockCount)
    {
        return new Ext4DirectoryReadMetrics(
            blockCount,
            byteCount,
            recordCount,
            entryCount,
            nameByteCount,
            verifiedBlockCount,
            blockCount > 0 && verifiedBlockCount == blockCount
                ? Ext4MetadataIntegrityLevel.ChecksumVerified
                : Ext4MetadataIntegrityLevel.Unverified);
    }
}
