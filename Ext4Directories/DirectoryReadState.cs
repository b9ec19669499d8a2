/*
 * Tracks the running counts for reading one directory's blocks. The counts are seeded from a
 * DirectoryBlockSet and bounded by Ext4DirectoryReadOptions. Callers alternate BeginBlock and
 * CompleteBlock once per node of blockSet.Nodes, in order. BeginBlock hands out a BlockSpan with
 * the remaining record, entry and name-byte budget. CompleteBlock matches the binding and cursor
 * to that pending pair, adds the scan's counts, and then either stores the first issue or accepts
 * the block's entries. Once an issue is stored no block can start, and Attach succeeds only after
 * every node's block was accepted.
 */
using System.Collections.ObjectModel;
using Acquisition;
using App.NtfsStreams;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;
using DirectoryScanResult = Acquisition.DirectoryScanResult;

namespace Ext4Directories;

/// <summary>Non-durable read state for one opened directory, advanced one block at a time.</summary>
internal sealed class DirectoryReadState : IExt4DirectoryReader
{
    private readonly Ext4DirectoryReadOptions options;
    /// <summary>
    /// Set together by BeginBlock and cleared together by CompleteBlock; while either is non-null a
    /// block is in flight, so another BeginBlock throws.
    /// </summary>
    private DirectoryReadToken? pendingToken;
    private BlockSpan? pendingSpan;
    private HtreeNodeReference? attachedNode;
    /// <summary>
    /// The first failure found; once set, BeginBlock and CompleteBlock throw, and the interface's
    /// IsComplete reports true only when this and readStatus are both set.
    /// </summary>
    private Ext4DirectoryIssue? issue;
    private Ext4MetadataReadStatus? readStatus;
    /// <summary>
    /// Position in blockSet.Nodes of the only token BeginBlock will accept next; it advances even
    /// for a block that ends with an issue.
    /// </summary>
    private int nodeIndex;
    /// <summary>
    /// Counts only blocks whose entries were accepted; Attach and the session's validator compare
    /// it with blockSet.Nodes.Count.
    /// </summary>
    private int acceptedBlockCount;
    /// <summary>
    /// Includes blocks that ended with an issue, so failure metrics still count the block that
    /// failed.
    /// </summary>
    private int completedBlockCount;
    private long byteCount;
    private int recordCount;
    private int entryCount;
    private long nameByteCount;
    private int indexBlockCount;
    private readonly InodeReadHandle handle;
    private readonly DirectoryReader reader;
    private readonly DirectoryBlockSet blockSet;
    private readonly List<Ext4DirectoryEntry> entries = [];
    /// <summary>
    /// Name bytes of every accepted block, so a name repeated in a later block is rejected.
    /// </summary>
    private readonly HashSet<ByteSequenceKey> completedNameKeys = [];

    private DirectoryReadState(
        InodeReadHandle handle,
        Ext4DirectoryReadOptions options,
        DirectoryReader reader,
        DirectoryBlockSet blockSet)
    {
        this.handle = handle;
        this.reader = reader;
        this.blockSet = blockSet;
        this.options = options;
        // Counters resume from the totals carried by the block set, so the limits in BeginBlock
        // apply to the whole read; entryCount and acceptedBlockCount still start at zero.
        completedBlockCount = blockSet.Ordinal;
        byteCount = blockSet.Span;
        recordCount = blockSet.Level;
        nameByteCount = blockSet.Extent;
        indexBlockCount = blockSet.Limit;
    }

    internal static DirectoryReadState Create(
        InodeReadHandle handle,
        Ext4DirectoryReadOptions options,
        DirectoryReader reader,
        DirectoryBlockSet blockSet)
    {
        ArgumentNullException.ThrowIfNull(handle, Resources.Messages.BhS());
        ArgumentNullException.ThrowIfNull(options, Resources.Messages.Cg());
        ArgumentNullException.ThrowIfNull(reader, Resources.Messages.BiO());
        ArgumentNullException.ThrowIfNull(blockSet, Resources.Messages.Bp());
        // All four objects must be the exact instances the reader was built with, so counters and
        // limits from different reads cannot be mixed.
        if (!ReferenceEquals(handle, reader.GetVolume()) || !ReferenceEquals(options, reader.GetOptions()) ||
            !ReferenceEquals(blockSet.Volume, handle) || !blockSet.IsOwnedBy(reader))
        {
            throw new ArgumentException(Resources.Messages.bJl(), Resources.Messages.Bp());
        }
        if (options.MaximumBlocks < 0 || options.MaximumBytes < 0L || options.MaximumRecords < 0 ||
            options.MaximumEntries < 0 || options.MaximumNameBytes < 0L)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.Cg());
        }
        // The seeded totals must already fit within the limits; entries have no seed to compare.
        if (blockSet.Ordinal > options.MaximumBlocks || blockSet.Span > options.MaximumBytes ||
            blockSet.Level > options.MaximumRecords || blockSet.Extent > options.MaximumNameBytes)
        {
            throw new ArgumentException(Resources.Messages.bJM(), Resources.Messages.Bp());
        }

        return new DirectoryReadState(handle, options, reader, blockSet);
    }

    internal InodeReadHandle CountEntries() => handle;
    internal DirectoryReader OpenDirectory() => reader;
    internal DirectoryBlockSet IsComplete() => blockSet;
    internal int ReadEntries() => completedBlockCount;
    internal long GetByteCount() => byteCount;
    internal int GetRecordCount() => recordCount;
    internal int GetEntryCount() => entryCount;
    internal long GetNameByteCount() => nameByteCount;
    internal int GetIndexBlockCount() => indexBlockCount;

    /// <summary>
    /// Example of the returned budget: MaximumRecords 100 with 40 records counted gives 60.
    /// Counters can pass a limit after CompleteBlock, so each value is clamped at zero.
    /// </summary>
    internal BlockSpan BeginBlock(DirectoryReadToken token)
    {
        ArgumentNullException.ThrowIfNull(token, Resources.Messages.BiZ());
        if (issue is not null)
        {
            throw new InvalidOperationException(Resources.Messages.bJm());
        }
        if (pendingToken is not null || pendingSpan is not null)
        {
            throw new InvalidOperationException(Resources.Messages.bJN());
        }
        // The token must be the very instance at nodeIndex, so nodes are read strictly in
        // block-set order and none is skipped or repeated.
        if (nodeIndex >= blockSet.Nodes.Count || !ReferenceEquals(token, blockSet.Nodes[nodeIndex]) ||
            !token.MatchesContext(reader))
        {
            throw new ArgumentException(Resources.Messages.bJn(), Resources.Messages.BiZ());
        }

        pendingToken = token;
        pendingSpan = new BlockSpan(
            Math.Max(0, options.MaximumRecords - recordCount),
            Math.Max(0, options.MaximumEntries - entryCount),
            Math.Max(0L, options.MaximumNameBytes - nameByteCount));
        return pendingSpan;
    }

    /// <summary>
    /// The binding must carry the pending token and span by reference, and the cursor must wrap
    /// this binding and a scan result whose inode is this handle.
    /// </summary>
    internal Ext4DirectoryIssue? CompleteBlock(DirectoryBinding binding, DirectoryCursor cursor)
    {
        ArgumentNullException.ThrowIfNull(binding, Resources.Messages.BHn());
        ArgumentNullException.ThrowIfNull(cursor, Resources.Messages.BKz());
        if (issue is not null)
        {
            throw new InvalidOperationException(Resources.Messages.bJO());
        }
        if (pendingToken is null || pendingSpan is null ||
            !ReferenceEquals(binding.Inode, pendingToken) || !ReferenceEquals(binding.ReadContext, pendingSpan))
        {
            throw new ArgumentException(Resources.Messages.bJo(), Resources.Messages.BHn());
        }
        if (!cursor.Matches(global::Acquisition.DirectoryReader.Instance, binding) ||
            !ReferenceEquals(cursor.Directory, binding) ||
            !ReferenceEquals(cursor.Descriptor.GetInode(), handle))
        {
            throw new ArgumentException(Resources.Messages.bJP(), Resources.Messages.BKz());
        }
        if (!ReferenceEquals(binding.ReadContext, pendingSpan))
        {
            throw new ArgumentException(Resources.Messages.bJp(), Resources.Messages.BHn());
        }

        DirectoryScanResult scan = cursor.Descriptor;
        // Counters advance before the status check, so a failed block still shows in the totals
        // that a failure result reports.
        pendingToken = null;
        pendingSpan = null;
        nodeIndex = checked(nodeIndex + 1);
        completedBlockCount = checked(completedBlockCount + 1);
        // Each block adds one full block size whatever its content; for example, three blocks of
        // 4096 bytes add 12288.
        byteCount = checked(byteCount + handle.Volume.BlockSize);
        recordCount = checked(recordCount + scan.GetInnerOffset());
        nameByteCount = checked(nameByteCount + scan.GetTailOffset());
        // A block whose scan reports GetIsEncrypted raises indexBlockCount, which
        // DirectoryReadResult2 passes on as the verified block count.
        if (scan.GetIsEncrypted())
        {
            indexBlockCount = checked(indexBlockCount + 1);
        }

        // A failed scan must come with its issue and a successful one must come without one;
        // either mismatch throws instead of being stored.
        if (scan.GetReadStatus() != Ext4MetadataReadStatus.Success)
        {
            readStatus = scan.GetReadStatus();
            issue = scan.Issue ?? throw new ArgumentException(Resources.Messages.bJQ(), Resources.Messages.BKz());
            return issue;
        }
        if (scan.Issue is not null)
        {
            throw new ArgumentException(Resources.Messages.bJq(), Resources.Messages.BKz());
        }

        DirectoryReadToken token = binding.Inode;
        // The first pass only validates, so a rejected block leaves entries and completedNameKeys
        // as they were; the second pass commits.
        var blockNames = new HashSet<ByteSequenceKey>();
        foreach (Ext4DirectoryEntry entry in scan.GetEntries())
        {
            // The name is hashed with binding.Kind and the volume context, and the hash's first
            // word must fall in the token's range. For example, an exclusive range from 0x1000 to
            // 0x2000 rejects 0x2000.
            DigestPair digest = DigestCalculator.ComputeDigest(
                CopyBytes(entry.NameBytes), binding.Kind, handle.Volume.GetContext());
            if (!token.GetRange().Contains(digest.GetFirstWord()))
            {
                readStatus = Ext4MetadataReadStatus.Rejected;
                issue = new Ext4DirectoryIssue(
                    Ext4DirectoryIssueCode.HtreeInvalidHashRange,
                    handle.GetInodeNumber(),
                    entry.LogicalOffset,
                    null)
                {
                    ReferencedInodeNumber = entry.InodeNumber
                };
                return issue;
            }

            var key = new ByteSequenceKey(entry.NameBytes);
            // completedNameKeys catches a repeat of an earlier accepted block, and blockNames
            // catches a repeat within this block.
            if (completedNameKeys.Contains(key) || !blockNames.Add(key))
            {
                readStatus = Ext4MetadataReadStatus.Rejected;
                issue = new Ext4DirectoryIssue(
                    Ext4DirectoryIssueCode.DuplicateDirectoryName,
                    handle.GetInodeNumber(),
                    entry.LogicalOffset,
                    null)
                {
                    ReferencedInodeNumber = entry.InodeNumber
                };
                return issue;
            }
        }

        foreach (Ext4DirectoryEntry entry in scan.GetEntries())
        {
            // The first pass already ruled out every repeat, so a failed Add here means that
            // invariant was broken.
            if (!completedNameKeys.Add(new ByteSequenceKey(entry.NameBytes)))
            {
                throw new InvalidOperationException(Resources.Messages.bJR());
            }

            entries.Add(entry);
        }

        // Entries are counted only for accepted blocks, matching what was added to the list.
        entryCount = checked(entryCount + scan.GetEntries().Count);
        acceptedBlockCount = checked(acceptedBlockCount + 1);
        return null;
    }

    internal DirectoryReadResult2 CreateReadResult()
    {
        // A failure result can only be built after an issue is stored; a successful read goes
        // through the session's commit instead.
        if (issue is null)
        {
            throw new InvalidOperationException(Resources.Messages.bJr());
        }

        return DirectoryReadResult2.CreateFromScan(this);
    }

    private static byte[] CopyBytes(IReadOnlyList<byte> source)
    {
        // Copies into a new array because the digest takes a byte[], whatever list type backs
        // NameBytes.
        byte[] copy = new byte[source.Count];
        for (int index = 0; index < source.Count; index++)
        {
            copy[index] = source[index];
        }

        return copy;
    }

    int IExt4DirectoryReader.CountEntries() => acceptedBlockCount;

    HtreeNodeReference? IExt4DirectoryReader.OpenDirectory() => attachedNode;

    bool IExt4DirectoryReader.IsComplete() => readStatus.HasValue && issue is not null;

    bool IExt4DirectoryReader.TryValidateDirectory(Ext4MetadataReadStatus status, Ext4DirectoryIssue expectedIssue) =>
        readStatus == status && ReferenceEquals(issue, expectedIssue);

    IReadOnlyList<Ext4DirectoryEntry> IExt4DirectoryReader.ReadEntries() =>
        new ReadOnlyCollection<Ext4DirectoryEntry>(new List<Ext4DirectoryEntry>(entries));

    void IExt4DirectoryReader.Attach(HtreeNodeReference node)
    {
        ArgumentNullException.ThrowIfNull(node, Resources.Messages.bJS());
        // A node attaches once, only after every node's block was accepted, and it must match this
        // handle, block set and state.
        if (attachedNode is not null || acceptedBlockCount != blockSet.Nodes.Count ||
            !node.Matches(handle, blockSet, this))
        {
            throw new ArgumentException(Resources.Messages.bJs(), Resources.Messages.bJS());
        }

        attachedNode = node;
    }
}
