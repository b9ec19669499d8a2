/*
 * Drives a depth-first walk of an ext4 hashed directory tree one block at a time, while the caller
 * performs the actual reads. The caller takes the root token, accepts it with the read length and
 * reports the scanned block through CompleteResponse. It then requests each child entry of the
 * newest frame in order through RequestIndexedBlock. An index child must be accepted and completed
 * before its siblings continue, while a leaf child is recorded at once. Block and byte budget is
 * reserved per child when a parent completes and drawn down as index blocks are accepted. Any
 * violation sets a single terminal issue that BuildFailure reports; otherwise BuildResult
 * cross-checks the collected blocks against the extent map.
 */
using System.Collections.ObjectModel;
using App.NtfsStreams;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Ext4Directories;

/// <summary>
/// Holds all walk state for one directory inode; every token and result it creates carries
/// _instance so ownership can be checked by reference.
/// </summary>
internal sealed class DirectoryReader : IExt4EntryScanner
{
    /// <summary>
    /// Private identity object passed to every token and result built here; IsOwner compares
    /// against it by reference, so tokens from another reader fail.
    /// </summary>
    private readonly object _instance = new();
    private readonly InodeReadHandle _rawReader;
    private readonly Ext4DirectoryReadOptions _options;
    private readonly int _blockSize;
    private readonly ulong _totalBlocks;
    /// <summary>
    /// Every block number ever planned, mapped to its role: Primary for the root, Secondary for
    /// index blocks, Tertiary for leaves. The keys serve as the duplicate check and as the list
    /// BuildResult matches against the extent map.
    /// </summary>
    private readonly Dictionary<uint, Ext4InodeKind> _blockTypes = [];
    /// <summary>
    /// Index blocks on the current path from the root, with block 0 present from construction. A
    /// child pointing into this set is a cycle, and PopCompletedFrames removes entries as their
    /// frames finish.
    /// </summary>
    private readonly HashSet<uint> _pendingIndexBlocks = [];
    /// <summary>
    /// GetLevel values of tokens already accepted, so the same token cannot be accepted twice.
    /// </summary>
    private readonly HashSet<int> _attemptedRequests = [];
    /// <summary>
    /// Leaf tokens in the order they were planned; these become the result's request list.
    /// </summary>
    private readonly List<DirectoryReadToken> _validatedBlocks = [];
    /// <summary>
    /// One frame per completed root or index block whose children are still being requested;
    /// RequestIndexedBlock works only on the top frame.
    /// </summary>
    private readonly Stack<DirectoryFrame> _pendingStack = [];
    /// <summary>
    /// Ordinal for the next child token; the root token is created with 0 and children start at 1.
    /// </summary>
    private int _nextPlanOrdinal = 1;
    private DirectoryReadToken? _rootRequest;
    private DirectoryReadToken? _activeRequest;
    /// <summary>
    /// The index child that is planned but not yet completed; while it is set, no sibling may be
    /// requested.
    /// </summary>
    private DirectoryReadToken? _pendingIndexRequest;
    private DirectoryScanResult? _rootResult;
    /// <summary>
    /// Set together with _terminalIssue, either by SetTerminalIssue or by a failed
    /// CompleteResponse. Once the issue is non-null the walk stops and only BuildFailure has work
    /// left.
    /// </summary>
    private Ext4MetadataReadStatus _terminalStatus;
    private Ext4DirectoryIssue? _terminalIssue;
    private uint? _rootInode;
    /// <summary>
    /// Taken from the root result's Flags and Extra; both stay null until the root block completes
    /// and must be at most 2.
    /// </summary>
    private byte? _htreeHashVersion;
    private byte? _htreeDepth;
    /// <summary>
    /// The _emitted counters cover blocks accepted for reading, and the _reserved counters hold
    /// budget set aside for children not yet accepted. Remaining budget is always computed from
    /// emitted plus reserved.
    /// </summary>
    private int _emittedBlocks;
    private long _emittedBytes;
    /// <summary>
    /// Running totals of records, name bytes and complete blocks, summed from every scan result,
    /// failed ones included.
    /// </summary>
    private int _recordCount;
    private long _nameBytes;
    private int _completedBlocks;
    /// <summary>
    /// Leaf reservations are never drawn down, so at a clean finish _reservedBlocks equals the
    /// number of leaf tokens, which BuildResult checks.
    /// </summary>
    private int _reservedBlocks;
    private long _reservedBytes;
    /// <summary>
    /// The building flags are true only for the duration of the matching Create call and gate
    /// TryScanRange and TryScanDirectory; the built flags make each build a one-time step.
    /// </summary>
    private bool _failureBuilt;
    private bool _buildingFailure;
    private bool _resultBuilt;
    private bool _buildingResult;

    private DirectoryReader(
        InodeReadHandle rawReader,
        Ext4DirectoryReadOptions options)
    {
        _rawReader = rawReader;
        _options = options;
        _blockSize = rawReader.Volume.BlockSize;
        // Integer division drops a partial final block, so a child block number is valid only
        // below this count. The checked cast makes a negative block size throw rather than wrap.
        _totalBlocks = rawReader.Inode.Size / checked((ulong)_blockSize);
        // Block 0 is the root; registering it here includes it in the extent cross-check and keeps
        // it at the bottom of the pending path until the root frame pops.
        _blockTypes.Add(0, Ext4InodeKind.Primary);
        _pendingIndexBlocks.Add(0);
    }

    internal static DirectoryReader Create(
        InodeReadHandle rawReader,
        Ext4DirectoryReadOptions options)
    {
        ArgumentNullException.ThrowIfNull(rawReader, nameof(rawReader));
        ArgumentNullException.ThrowIfNull(options, nameof(options));
        // The handle must still match its own inode number and session, that session must have
        // ended with Complete status, and the inode and volume must be loaded, since the
        // constructor reads both.
        if (!rawReader.Matches(rawReader.GetInodeNumber(), rawReader.GetReadSession())
            || rawReader.GetReadSession().Status != Ext4MetadataReadStatus.Complete
            || rawReader.Inode is null
            || rawReader.Volume is null)
        {
            throw new ArgumentException(
                Resources.Messages.Ext4DirectoryRequiresValidMetadata(),
                nameof(rawReader));
        }

        // Negative limits are refused. A zero block or byte limit is accepted and makes
        // CreateRootRequest record a budget issue instead of returning a token.
        if (options.MaximumBlocks < 0
            || options.MaximumBytes < 0
            || options.MaximumRecords < 0
            || options.MaximumEntries < 0
            || options.MaximumNameBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }

        var reader = new DirectoryReader(rawReader, options);
        ((IExt4ChunkVisitor)rawReader).Consume(reader);
        return reader;
    }

    internal InodeReadHandle GetVolume() => _rawReader;

    internal Ext4DirectoryReadOptions GetOptions() => _options;

    internal byte? GetRootHashVersion() => _htreeHashVersion;

    /// <summary>
    /// Returns the root depth stored from the root result's Extra, which RequestIndexedBlock uses
    /// as the remaining depth below the root.
    /// </summary>
    internal byte? GetDefaultHashVersion() => _htreeDepth;

    internal bool IsOwner(object owner) => ReferenceEquals(_instance, owner);

    /// <summary>
    /// Plans the read of block 0 over the full file offset range and may run only once. A budget
    /// shortfall is recorded as a Pending issue and returns null instead of a token. Example:
    /// MaximumBytes 0 with 4096-byte blocks makes 4096 &gt; 0 true, giving ByteBudgetExceeded.
    /// </summary>
    internal DirectoryReadToken? CreateRootRequest()
    {
        int blockSize = _blockSize;
        if (_rootRequest is not null || _terminalIssue is not null)
        {
            throw new InvalidOperationException(
                Resources.Messages.Ext4DirectoryActiveRequestAlreadyExists());
        }

        if (_emittedBlocks >= GetOptions().MaximumBlocks)
        {
            SetTerminalIssue(
                Ext4MetadataReadStatus.Pending,
                Ext4DirectoryIssueCode.BlockBudgetExceeded,
                0);
            return null;
        }

        // Written as a subtraction from the limit, so the comparison needs no addition to the
        // emitted total.
        if (blockSize > GetOptions().MaximumBytes - _emittedBytes)
        {
            SetTerminalIssue(
                Ext4MetadataReadStatus.Pending,
                Ext4DirectoryIssueCode.ByteBudgetExceeded,
                0);
            return null;
        }

        _rootRequest = DirectoryReadToken.Create(
            this,
            GetVolume(),
            0u,
            Ext4InodeKind.Primary,
            0,
            FileOffsetRange.Create(0u, 0xffff_fffeu, true),
            0,
            _instance);

        return _rootRequest;
    }

    /// <summary>
    /// Plans the next child of the top frame, and the caller must pass exactly the entry at the
    /// frame's cursor. The cursor advances first; then the block number is checked for range,
    /// extent state, cycles, duplicates and depth. A leaf child is recorded immediately and may
    /// finish frames, while an index child becomes the pending request that must be accepted and
    /// completed next. Problems found in the image set a Rejected issue and return null; misuse by
    /// the caller throws.
    /// </summary>
    internal DirectoryReadToken? RequestIndexedBlock(EntryReference entry)
    {
        ArgumentNullException.ThrowIfNull(entry, nameof(entry));
        if (_terminalIssue is not null)
        {
            return null;
        }

        // A child can be requested only when a frame exists and no index read is planned or in
        // flight.
        if (_pendingStack.Count == 0
            || _pendingIndexRequest is not null
            || _activeRequest is not null)
        {
            throw new InvalidOperationException(
                Resources.Messages.Ext4DirectoryNoPendingIndexBlock());
        }

        var frame = _pendingStack.Peek();
        if (frame.GetNextIndex() >= frame.GetBlock().Children.Count)
        {
            throw new InvalidOperationException(
                Resources.Messages.Ext4DirectoryChildIndexOutOfRange());
        }

        var expectedEntry = frame.GetBlock().Children[frame.GetNextIndex()];
        if (!ReferenceEquals(entry, expectedEntry)
            || !entry.IsOwnedBy(frame.GetRequest())
            || !ReferenceEquals(entry.Node, frame.GetRequest()))
        {
            throw new ArgumentException(
                Resources.Messages.Ext4DirectoryEntryDoesNotBelongToReader(),
                nameof(entry));
        }

        // Advanced before any image check, so a rejected child still counts as consumed; after a
        // terminal issue, further calls return null.
        frame.SetNextIndex(checked(frame.GetNextIndex() + 1));

        // Length carries the child block number and must equal the masked Offset; a mismatch
        // throws.
        uint childBlock = entry.Length;
        if (childBlock != (entry.Offset & 0x0fff_ffffu))
        {
            throw new ArgumentException(
                Resources.Messages.Ext4DirectoryEntryBlockMismatch(),
                nameof(entry));
        }

        // Block 0 is the root, and blocks at or past _totalBlocks lie beyond the directory's size.
        // Example: with 4096-byte blocks and a 16384-byte inode, only blocks 1 to 3 pass. This
        // check reports the parent block's offset, while the later checks report the child's.
        if (childBlock == 0u || childBlock >= _totalBlocks)
        {
            SetTerminalIssue(
                Ext4MetadataReadStatus.Rejected,
                entry.Kind == Ext4InodeKind.Tertiary
                    ? Ext4DirectoryIssueCode.HtreeInvalidLeafBlockPointer
                    : Ext4DirectoryIssueCode.HtreeInvalidIndexBlockPointer,
                checked(entry.Node.GetInode() * (ulong)_blockSize));
            return null;
        }

        // The child must map to an extent segment that is neither a hole nor unwritten.
        Ext4ExtentSegment? segment = FileSegment(childBlock);
        if (segment is null)
        {
            SetTerminalIssue(
                Ext4MetadataReadStatus.Rejected,
                entry.Kind == Ext4InodeKind.Tertiary
                    ? Ext4DirectoryIssueCode.HtreeInvalidLeafBlockPointer
                    : Ext4DirectoryIssueCode.HtreeInvalidIndexBlockPointer,
                checked(childBlock * (ulong)_blockSize));
            return null;
        }

        if (segment.Kind == Ext4ExtentSegmentKind.Hole)
        {
            SetTerminalIssue(
                Ext4MetadataReadStatus.Rejected,
                Ext4DirectoryIssueCode.DirectoryHole,
                checked(childBlock * (ulong)_blockSize));
            return null;
        }

        if (segment.Kind == Ext4ExtentSegmentKind.Unwritten)
        {
            SetTerminalIssue(
                Ext4MetadataReadStatus.Rejected,
                Ext4DirectoryIssueCode.UnwrittenDirectoryBlock,
                checked(childBlock * (ulong)_blockSize));
            return null;
        }

        uint physicalBlock = childBlock;
        Ext4InodeKind expectedType = entry.Kind;
        // A block still on the pending path is an ancestor of this entry, so pointing at it would
        // loop.
        if (_pendingIndexBlocks.Contains(physicalBlock))
        {
            return CycleForPlanning(physicalBlock);
        }

        // Any earlier sighting of the block, whether with the same role or a different one, is
        // rejected as a duplicate; both helpers pick the issue code from the expected role.
        if (_blockTypes.TryGetValue(physicalBlock, out var knownType)
            && knownType != expectedType)
        {
            return RejectKnownTypeMismatch(physicalBlock, expectedType);
        }

        if (_blockTypes.ContainsKey(physicalBlock))
        {
            return RejectDuplicateBlock(physicalBlock, expectedType);
        }

        // When the parent is the root, the depth left below it is the stored root depth; otherwise
        // it is the parent token's depth minus one. A non-root parent already at depth 0 cannot
        // have children and throws.
        if (entry.Node.GetMode() == Ext4InodeKind.Primary)
        {
            if (_htreeDepth is null or > 2)
            {
                throw new InvalidOperationException(
                    Resources.Messages.Ext4DirectoryRootDepthUnavailable());
            }
        }
        else if (entry.Node.GetFlags() == 0)
        {
            throw new ArgumentException(
                Resources.Messages.Ext4DirectoryParentDepthExhausted(),
                nameof(entry));
        }

        // Example: root depth 1 gives the root's children remaining depth 1, so they are index
        // blocks; their children get 1 - 1 = 0 and are leaves. With root depth 0, the root's
        // children are leaves directly.
        byte remainingDepth = entry.Node.GetMode() != Ext4InodeKind.Primary
            ? checked((byte)(entry.Node.GetFlags() - 1))
            : GetDefaultHashVersion().Value;
        Ext4InodeKind childKind = remainingDepth == 0
            ? Ext4InodeKind.Tertiary
            : Ext4InodeKind.Secondary;
        // The entry's declared kind must agree with the kind the depth implies.
        if (expectedType != childKind)
        {
            throw new ArgumentException(
                Resources.Messages.Ext4DirectoryEntryKindMismatch(),
                nameof(entry));
        }

        // CompleteResponse reserved one block and one block's worth of bytes per child of the
        // parent, so a missing reservation means the parent was not completed through this reader.
        if (_reservedBlocks <= 0 || _reservedBytes < _blockSize)
        {
            throw new InvalidOperationException(
                Resources.Messages.Ext4DirectoryBudgetReservationMissing());
        }

        _blockTypes.Add(physicalBlock, expectedType);
        var request = DirectoryReadToken.Create(
            this,
            GetVolume(),
            childBlock,
            expectedType,
            remainingDepth,
            entry.Layout,
            _nextPlanOrdinal++,
            _instance);
        // Leaves are not read by this walk, so their tokens go straight into the result and their
        // reservation stays in place; finishing a frame's last child may pop several frames.
        if (expectedType == Ext4InodeKind.Tertiary)
        {
            _validatedBlocks.Add(request);
            PopCompletedFrames();
        }
        else
        {
            _pendingIndexBlocks.Add(physicalBlock);
            _pendingIndexRequest = request;
        }

        return request;
    }

    /// <summary>
    /// Starts the read of a planned token. Only the root token before its result, or the pending
    /// index token with a registered Secondary role, qualifies, and only once per GetLevel value.
    /// The length must equal exactly one block. An index read turns one block of reservation into
    /// emitted budget; the root read has no reservation and is counted directly, as
    /// CreateRootRequest's budget check allowed.
    /// </summary>
    internal void AcceptRequest(
        DirectoryReadToken request,
        int actualLength)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        bool isRoot = ReferenceEquals(request, _rootRequest) && _rootResult is null;
        bool isIndex = ReferenceEquals(request, _pendingIndexRequest)
            && request.GetMode() == Ext4InodeKind.Secondary
            && _rootResult is not null
            && _blockTypes.TryGetValue(request.GetInode(), out var registeredType)
            && registeredType == Ext4InodeKind.Secondary;
        if (!request.MatchesContext(this)
            || (!isRoot && !isIndex)
            || _activeRequest is not null
            || _terminalIssue is not null
            || _resultBuilt
            || _attemptedRequests.Contains(request.GetLevel()))
        {
            throw new ArgumentException(
                Resources.Messages.Ext4DirectoryPlanDoesNotBelongReader(),
                nameof(request));
        }

        if (actualLength != _blockSize)
        {
            throw new ArgumentOutOfRangeException(nameof(actualLength));
        }

        // Example: with 4096-byte blocks, a reservation of 4 blocks and 16384 bytes drops to 3 and
        // 12288, while the emitted totals rise by 1 and 4096.
        if (isIndex)
        {
            if (_reservedBlocks <= 0 || _reservedBytes < _blockSize)
            {
                throw new InvalidOperationException(
                    Resources.Messages.Ext4DirectoryReservedBudgetExhausted());
            }

            _reservedBlocks--;
            _reservedBytes = checked(_reservedBytes - _blockSize);
        }

        _activeRequest = request;
        _attemptedRequests.Add(request.GetLevel());
        _emittedBlocks = checked(_emittedBlocks + 1);
        _emittedBytes = checked(_emittedBytes + actualLength);
    }

    /// <summary>
    /// Takes the scanned content of the active root or index block. A complete result must list
    /// children of the expected kind in nondecreasing masked hash order, and the child count must
    /// fit both the block and byte budgets, which are then reserved for those children. A failed
    /// result must carry an issue and no children, and that issue becomes the terminal issue.
    /// Totals are always added and the active request cleared; a successful block is pushed as a
    /// new frame. Returns the terminal issue, or null when the walk can continue.
    /// </summary>
    internal Ext4DirectoryIssue? CompleteResponse(DirectoryScanResult result)
    {
        ArgumentNullException.ThrowIfNull(result, nameof(result));
        if (_activeRequest is null
            || !ReferenceEquals(result.Node, _activeRequest)
            || !result.IsOwnedBy(_activeRequest))
        {
            throw new ArgumentException(
                Resources.Messages.Ext4DirectoryResultDoesNotMatchRequest(),
                nameof(result));
        }

        bool isRoot = result.Node.GetMode() == Ext4InodeKind.Primary;
        bool isIndex = result.Node.GetMode() == Ext4InodeKind.Secondary;
        if (!isRoot && !isIndex)
        {
            throw new ArgumentException(
                Resources.Messages.Ext4DirectoryUnsupportedBlockKind(),
                nameof(result));
        }

        if (result.Status == Ext4MetadataReadStatus.Complete)
        {
            if (result.Issue is not null || result.Children.Count == 0)
            {
                throw new ArgumentException(
                    Resources.Messages.Ext4DirectoryCompleteResultInvalid(),
                    nameof(result));
            }

            if (isRoot)
            {
                // Only the root result supplies the root inode, hash version and depth, each
                // bounded by 2, and they may be set only once.
                if (!ReferenceEquals(result.Node, _rootRequest)
                    || !result.Inode.HasValue
                    || result.Flags is null or > 2
                    || result.Extra is null or > 2
                    || _htreeHashVersion.HasValue
                    || _htreeDepth.HasValue
                    || _rootResult is not null)
                {
                    throw new ArgumentException(
                        Resources.Messages.Ext4DirectoryRootResultInvalid(),
                        nameof(result));
                }
            }
            else if (!ReferenceEquals(result.Node, _pendingIndexRequest)
                || result.Inode.HasValue
                || result.Flags.HasValue
                || result.Extra.HasValue
                || result.Node.GetFlags() == 0)
            {
                throw new ArgumentException(
                    Resources.Messages.Ext4DirectoryIndexResultInvalid(),
                    nameof(result));
            }

            // Children of the root use the root's Extra as their remaining depth, and children of
            // an index block use its depth minus one; a value of 0 makes them leaves.
            byte remainingDepth = !isRoot
                ? checked((byte)(result.Node.GetFlags() - 1))
                : result.Extra.Value;
            Ext4InodeKind childKind = remainingDepth == 0
                ? Ext4InodeKind.Tertiary
                : Ext4InodeKind.Secondary;
            uint previousHash = 0u;
            for (int index = 0; index < result.Children.Count; index++)
            {
                var child = result.Children[index];
                if (!child.IsOwnedBy(result.Node)
                    || child.Kind != childKind
                    || !child.Layout.IsWithin(result.Node.GetRange()))
                {
                    throw new ArgumentException(
                        Resources.Messages.Ext4DirectoryChildEntryInvalid(),
                        nameof(result));
                }

                // Hashes must not decrease. Example: masked hashes 10, 20, 16 fail at index 2,
                // reporting the parent block's offset, and the loop stops at the first failure.
                uint hash = child.Handle & 0xffff_fffeu;
                if (index > 0 && hash < previousHash)
                {
                    SetTerminalIssue(
                        Ext4MetadataReadStatus.Rejected,
                        Ext4DirectoryIssueCode.HtreeInvalidHashOrder,
                        checked(result.Node.GetInode() * (ulong)_blockSize));
                    break;
                }

                previousHash = hash;
            }

            if (_terminalIssue is null)
            {
                // Remaining budget already excludes earlier reservations. Example: MaximumBlocks
                // 10 with one block emitted and nothing reserved leaves 9. Twelve children then
                // fail at Children[9], whose block offset is reported, while four children reserve
                // 4 blocks and 4 times the block size in bytes.
                int remainingBlocks = GetRemainingBlocks();
                if (result.Children.Count > remainingBlocks)
                {
                    var overflow = result.Children[remainingBlocks];
                    SetTerminalIssue(
                        Ext4MetadataReadStatus.Pending,
                        Ext4DirectoryIssueCode.BlockBudgetExceeded,
                        checked(overflow.Length * (ulong)_blockSize));
                }
                else
                {
                    // The byte check counts the whole blocks that still fit and reports the first
                    // child past that count.
                    int remainingByteBlocks = GetRemainingByteBlocks();
                    if (result.Children.Count > remainingByteBlocks)
                    {
                        var overflow = result.Children[remainingByteBlocks];
                        SetTerminalIssue(
                            Ext4MetadataReadStatus.Pending,
                            Ext4DirectoryIssueCode.ByteBudgetExceeded,
                            checked(overflow.Length * (ulong)_blockSize));
                    }
                    else
                    {
                        _reservedBlocks = checked(_reservedBlocks + result.Children.Count);
                        _reservedBytes = checked(_reservedBytes
                            + (long)result.Children.Count * _blockSize);
                    }
                }
            }
        }
        else if (result.Issue is null || result.Children.Count != 0)
        {
            throw new ArgumentException(
                Resources.Messages.Ext4DirectoryFailedResultInvalid(),
                nameof(result));
        }

        _activeRequest = null;
        if (isIndex)
        {
            _pendingIndexRequest = null;
        }

        // Added even for failed or hash-rejected results, so the reported totals include
        // everything scanned.
        _recordCount = checked(_recordCount + result.Index);
        _nameBytes = checked(_nameBytes + result.Size);
        if (result.IsComplete)
        {
            _completedBlocks = checked(_completedBlocks + 1);
        }

        if (result.Status != Ext4MetadataReadStatus.Complete)
        {
            _terminalStatus = result.Status;
            _terminalIssue = result.Issue ?? throw new ArgumentException(
                Resources.Messages.Ext4DirectoryFailedResultInvalid(),
                nameof(result));
            return _terminalIssue;
        }

        // A hash-order or budget problem found above ends the walk here, so no frame is pushed.
        if (_terminalIssue is not null)
        {
            return _terminalIssue;
        }

        if (isRoot)
        {
            _rootResult = result;
            _rootInode = result.Inode;
            _htreeHashVersion = result.Flags;
            _htreeDepth = result.Extra;
        }

        // Root and index blocks both become frames; the next call must be RequestIndexedBlock for
        // the first child.
        _pendingStack.Push(new DirectoryFrame(result.Node, result));
        return null;
    }

    /// <summary>
    /// Produces the final block set once the walk has finished with no terminal issue. It checks
    /// that every frame has popped and that only the leaves' reservations remain. It then walks the
    /// extent segments against the sorted registered blocks: each materialized segment must be
    /// fully registered, and no registered block may sit outside segments or inside a hole.
    /// Unwritten segments, and holes on a volume without sparse directories, are rejected. Returns
    /// null when such a check sets an issue.
    /// </summary>
    internal DirectoryBlockSet? BuildResult()
    {
        if (_resultBuilt)
        {
            throw new InvalidOperationException(
                Resources.Messages.Ext4DirectoryResultAlreadyBuilt());
        }

        if (_terminalIssue is not null)
        {
            return null;
        }

        // Each pending index block leaves the set when its frame pops, and leaf reservations equal
        // the leaf count, so any mismatch means the walk was not carried to its end.
        if (_rootResult is null
            || !_rootInode.HasValue
            || _pendingStack.Count != 0
            || _pendingIndexRequest is not null
            || _activeRequest is not null
            || _pendingIndexBlocks.Count != 0
            || _reservedBlocks != _validatedBlocks.Count
            || _reservedBytes != checked((long)_validatedBlocks.Count * _blockSize))
        {
            throw new InvalidOperationException(
                Resources.Messages.Ext4DirectoryTraversalIncomplete());
        }

        // An indexed directory whose blocks the walk registered may hold no hole.
        bool holesAllowed = false;
        var sortedBlocks = _blockTypes.Keys.ToArray();
        Array.Sort(sortedBlocks);
        int blockIndex = 0;
        foreach (var segment in GetVolume().GetReadSession().ExtentTreeResult.ExtentMap.Segments)
        {
            ulong blockSize = checked((ulong)_blockSize);
            if (segment.FileOffset % blockSize != 0
                || segment.Length == 0
                || segment.Length % blockSize != 0)
            {
                throw new InvalidOperationException(
                    Resources.Messages.Ext4DirectoryMalformedExtentSegment());
            }

            // Segment bounds in blocks, with the end exclusive; an 8192-byte segment at offset
            // 4096 with 4096-byte blocks covers blocks 1 and 2, so the end is 3.
            ulong firstBlock = segment.FileOffset / blockSize;
            ulong endBlock = checked(segment.FileOffset + segment.Length)
                / blockSize;
            if (segment.Kind == Ext4ExtentSegmentKind.Hole)
            {
                if (!holesAllowed)
                {
                    SetTerminalIssue(
                        Ext4MetadataReadStatus.Rejected,
                        Ext4DirectoryIssueCode.DirectoryHole,
                        segment.FileOffset);
                    return null;
                }

                // A hole is skipped only when the next registered block is not inside it; a
                // registered block inside a hole is rejected as unreachable.
                if (blockIndex >= sortedBlocks.Length
                    || sortedBlocks[blockIndex] < firstBlock
                    || sortedBlocks[blockIndex] >= endBlock)
                {
                    continue;
                }

                return RejectUnreachableBlock(sortedBlocks[blockIndex]);
            }

            if (segment.Kind == Ext4ExtentSegmentKind.Unwritten)
            {
                SetTerminalIssue(
                    Ext4MetadataReadStatus.Rejected,
                    Ext4DirectoryIssueCode.UnwrittenDirectoryBlock,
                    segment.FileOffset);
                return null;
            }

            if (segment.Kind != Ext4ExtentSegmentKind.Materialized)
            {
                throw new InvalidOperationException(
                    Resources.Messages.Ext4DirectoryInvalidExtentKind());
            }

            // A registered block below this segment's start fell into no earlier materialized
            // segment.
            if (blockIndex < sortedBlocks.Length
                && sortedBlocks[blockIndex] < firstBlock)
            {
                return RejectUnreachableBlock(sortedBlocks[blockIndex]);
            }

            // Registered blocks must cover the segment without gaps. Example: for a segment of
            // blocks 1 to 4, registered blocks 1, 2, 4 stop at 4 and report block 3 as
            // unreferenced. Blocks 1 and 2 alone leave nextExpected at 3, below the end of 5,
            // which also reports 3.
            ulong nextExpected = firstBlock;
            for (; blockIndex < sortedBlocks.Length
                && sortedBlocks[blockIndex] < endBlock; blockIndex++)
            {
                if (sortedBlocks[blockIndex] != nextExpected)
                {
                    return RejectUnreferencedBlock(nextExpected);
                }

                nextExpected++;
            }

            if (nextExpected != endBlock)
            {
                return RejectUnreferencedBlock(nextExpected);
            }
        }

        // Registered blocks left over lie past the last segment.
        if (blockIndex != sortedBlocks.Length)
        {
            return RejectUnreachableBlock(sortedBlocks[blockIndex]);
        }

        if (_htreeHashVersion is null or > 2 || _htreeDepth is null or > 2)
        {
            throw new InvalidOperationException(
                Resources.Messages.Ext4DirectoryHtreeParametersInvalid());
        }

        // Copies, so the returned set does not change if this reader's collections do.
        var requests = new ReadOnlyCollection<DirectoryReadToken>(
            new List<DirectoryReadToken>(_validatedBlocks));
        var blockTypes = new ReadOnlyDictionary<uint, Ext4InodeKind>(
            new Dictionary<uint, Ext4InodeKind>(_blockTypes));
        DirectoryBlockSet result;
        // TryScanDirectory accepts values only while this flag is set. The finally clears it even
        // if Create throws, and _resultBuilt is set only after Create succeeds.
        _buildingResult = true;
        try
        {
            result = DirectoryBlockSet.Create(
                this,
                GetVolume(),
                _rootInode.Value,
                requests,
                blockTypes,
                _emittedBlocks,
                _emittedBytes,
                _recordCount,
                _nameBytes,
                _completedBlocks,
                _htreeHashVersion.Value,
                _htreeDepth.Value,
                _instance);
        }
        finally
        {
            _buildingResult = false;
        }

        _resultBuilt = true;
        return result;
    }

    /// <summary>
    /// Packages the terminal issue with the totals reached, and only once, after an issue whose
    /// status is not Complete. _failureBuilt is set before Create, so a throwing Create still
    /// blocks a retry. _buildingFailure opens TryScanRange for the duration of the call.
    /// </summary>
    internal DirectoryBlockRead BuildFailure()
    {
        if (_terminalIssue is null
            || _terminalStatus == Ext4MetadataReadStatus.Complete
            || _failureBuilt)
        {
            throw new InvalidOperationException(
                Resources.Messages.Ext4DirectoryNoFailureToReport());
        }

        _failureBuilt = true;
        _buildingFailure = true;
        try
        {
            return DirectoryBlockRead.Create(
                this,
                GetVolume(),
                _terminalStatus,
                _emittedBlocks,
                _emittedBytes,
                _recordCount,
                _nameBytes,
                _completedBlocks,
                _terminalIssue,
                _instance);
        }
        finally
        {
            _buildingFailure = false;
        }
    }

    /// <summary>
    /// The four scanner callbacks answer only for the active request and report what is left:
    /// records and name bytes against their limits, floored at 0, then whole blocks under the block
    /// budget and under the byte budget.
    /// </summary>
    int IExt4EntryScanner.GetBlockCount(DirectoryReadToken request)
    {
        EnsureActiveRequest(request);
        return Math.Max(0, GetOptions().MaximumRecords - _recordCount);
    }

    long IExt4EntryScanner.GetBlockOffset(DirectoryReadToken request)
    {
        EnsureActiveRequest(request);
        return Math.Max(0L, GetOptions().MaximumNameBytes - _nameBytes);
    }

    int IExt4EntryScanner.GetFlags(DirectoryReadToken request)
    {
        EnsureActiveRequest(request);
        return GetRemainingBlocks();
    }

    int IExt4EntryScanner.GetLength(DirectoryReadToken request)
    {
        EnsureActiveRequest(request);
        return GetRemainingByteBlocks();
    }

    /// <summary>
    /// Blocks remaining after emitted and reserved ones; never negative.
    /// </summary>
    private int GetRemainingBlocks()
    {
        int committedBlocks = checked(_emittedBlocks + _reservedBlocks);
        if (committedBlocks >= GetOptions().MaximumBlocks)
        {
            return 0;
        }

        return checked(GetOptions().MaximumBlocks - committedBlocks);
    }

    /// <summary>
    /// Remaining bytes expressed in whole blocks, rounded down and capped at int.MaxValue. Example:
    /// MaximumBytes 40960, 4096 emitted and 8192 reserved with 4096-byte blocks gives 28672 / 4096
    /// = 7.
    /// </summary>
    private int GetRemainingByteBlocks()
    {
        long committedBytes = checked(_emittedBytes + _reservedBytes);
        if (committedBytes >= GetOptions().MaximumBytes)
        {
            return 0;
        }

        long remainingBlocks = (GetOptions().MaximumBytes - committedBytes) / _blockSize;
        return checked((int)Math.Min(int.MaxValue, remainingBlocks));
    }

    /// <summary>
    /// Scanner callbacks are valid only between AcceptRequest and CompleteResponse for the same
    /// token, before any terminal issue or build.
    /// </summary>
    private void EnsureActiveRequest(DirectoryReadToken request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        if (!ReferenceEquals(request, _activeRequest)
            || !request.MatchesContext(this)
            || _terminalIssue is not null
            || _resultBuilt)
        {
            throw new ArgumentException(
                Resources.Messages.Ext4DirectoryRequestNotActive(),
                nameof(request));
        }
    }

    /// <summary>
    /// Pops every frame whose children have all been requested and removes each frame's block from
    /// the pending path, stopping at the first frame with children left; popping the root frame
    /// removes block 0.
    /// </summary>
    private void PopCompletedFrames()
    {
        while (_pendingStack.Count > 0)
        {
            var frame = _pendingStack.Peek();
            if (frame.GetNextIndex() != frame.GetBlock().Children.Count)
            {
                return;
            }

            _pendingStack.Pop();
            if (!_pendingIndexBlocks.Remove(frame.GetRequest().GetInode()))
            {
                throw new InvalidOperationException(
                    Resources.Messages.Ext4DirectoryPendingBlockMissing());
            }
        }
    }

    private Ext4ExtentSegment? FileSegment(uint blockNumber)
    {
        return ExtentSegmentLookup.GetExtentSegment(GetVolume(), blockNumber);
    }

    /// <summary>
    /// Each call replaces any earlier status and issue; the offset passed in is stored as the
    /// issue's first digested raw offset.
    /// </summary>
    private void SetTerminalIssue(
        Ext4MetadataReadStatus status,
        Ext4DirectoryIssueCode kind,
        ulong firstDigestedRawOffset)
    {
        _terminalStatus = status;
        _terminalIssue = new Ext4DirectoryIssue(
            kind,
            GetVolume().GetInodeNumber(),
            firstDigestedRawOffset,
            SourceOffset: null);
    }

    private DirectoryReadToken? CycleForPlanning(uint physicalBlock)
    {
        SetTerminalIssue(
            Ext4MetadataReadStatus.Rejected,
            Ext4DirectoryIssueCode.HtreeCycleDetected,
            checked(physicalBlock * (ulong)_blockSize));
        return null;
    }

    private DirectoryReadToken? RejectDuplicateBlock(
        uint physicalBlock,
        Ext4InodeKind expectedType)
    {
        SetTerminalIssue(
            Ext4MetadataReadStatus.Rejected,
            expectedType == Ext4InodeKind.Secondary
                ? Ext4DirectoryIssueCode.HtreeDuplicateIndexBlock
                : Ext4DirectoryIssueCode.HtreeDuplicateLeafBlock,
            checked(physicalBlock * (ulong)_blockSize));
        return null;
    }

    private DirectoryReadToken? RejectKnownTypeMismatch(
        uint physicalBlock,
        Ext4InodeKind expectedType)
    {
        SetTerminalIssue(
            Ext4MetadataReadStatus.Rejected,
            expectedType == Ext4InodeKind.Secondary
                ? Ext4DirectoryIssueCode.HtreeDuplicateIndexBlock
                : Ext4DirectoryIssueCode.HtreeDuplicateLeafBlock,
            checked(physicalBlock * (ulong)_blockSize));
        return null;
    }

    /// <summary>
    /// Picks the pointer issue code from the block's registered role; every value taken from
    /// sortedBlocks is a key of _blockTypes, so the lookup succeeds.
    /// </summary>
    private DirectoryBlockSet? RejectUnreachableBlock(uint physicalBlock)
    {
        Ext4InodeKind registeredType = _blockTypes[physicalBlock];
        SetTerminalIssue(
            Ext4MetadataReadStatus.Rejected,
            registeredType == Ext4InodeKind.Secondary
                ? Ext4DirectoryIssueCode.HtreeInvalidIndexBlockPointer
                : Ext4DirectoryIssueCode.HtreeInvalidLeafBlockPointer,
            checked(physicalBlock * (ulong)_blockSize));
        return null;
    }

    /// <summary>
    /// Reports a block inside a materialized segment that no entry pointed to, at that block's byte
    /// offset.
    /// </summary>
    private DirectoryBlockSet? RejectUnreferencedBlock(ulong logicalBlock)
    {
        SetTerminalIssue(
            Ext4MetadataReadStatus.Rejected,
            Ext4DirectoryIssueCode.HtreeUnreferencedBlock,
            checked(logicalBlock * (ulong)_blockSize));
        return null;
    }

    /// <summary>
    /// Confirms a failure report's values. Returns true only while BuildFailure is inside its
    /// Create call and every value matches this reader's state, with the issue compared by
    /// reference.
    /// </summary>
    bool IExt4EntryScanner.TryScanRange(
        Ext4MetadataReadStatus status,
        int emittedBlocks,
        long emittedBytes,
        int recordCount,
        long nameBytes,
        int completedBlocks,
        Ext4DirectoryIssue issue)
    {
        return _terminalIssue is not null
            && _buildingFailure
            && ReferenceEquals(_terminalIssue, issue)
            && _terminalStatus == status
            && _emittedBlocks == emittedBlocks
            && _emittedBytes == emittedBytes
            && _recordCount == recordCount
            && _nameBytes == nameBytes
            && _completedBlocks == completedBlocks;
    }

    /// <summary>
    /// Confirms a block set's values in the same way for BuildResult: the token list must hold the
    /// same instances in the same order, and the role map must hold the same pairs.
    /// </summary>
    bool IExt4EntryScanner.TryScanDirectory(
        uint rootInode,
        IReadOnlyList<DirectoryReadToken> requests,
        IReadOnlyDictionary<uint, Ext4InodeKind> blockTypes,
        int emittedBlocks,
        long emittedBytes,
        int recordCount,
        long nameBytes,
        int completedBlocks,
        byte hashVersion,
        byte depth)
    {
        if (!_buildingResult
            || _resultBuilt
            || _terminalIssue is not null
            || _rootInode != rootInode
            || _htreeHashVersion != hashVersion
            || _htreeDepth != depth
            || emittedBlocks != _emittedBlocks
            || emittedBytes != _emittedBytes
            || recordCount != _recordCount
            || nameBytes != _nameBytes
            || completedBlocks != _completedBlocks
            || requests.Count != _validatedBlocks.Count
            || blockTypes.Count != _blockTypes.Count)
        {
            return false;
        }

        for (int index = 0; index < requests.Count; index++)
        {
            if (!ReferenceEquals(requests[index], _validatedBlocks[index]))
            {
                return false;
            }
        }

        foreach (var (blockNumber, blockType) in blockTypes)
        {
            if (!_blockTypes.TryGetValue(blockNumber, out var registeredType)
                || registeredType != blockType)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Cursor over one completed block's children; _nextIndex is the next child RequestIndexedBlock
    /// will accept.
    /// </summary>
    private sealed class DirectoryFrame
    {
        private readonly DirectoryReadToken _request;
        private readonly DirectoryScanResult _block;
        private int _nextIndex;

        internal DirectoryFrame(
            DirectoryReadToken request,
            DirectoryScanResult block)
        {
            _request = request;
            _block = block;
        }

        internal DirectoryReadToken GetRequest() => _request;

        internal DirectoryScanResult GetBlock() => _block;

        internal int GetNextIndex() => _nextIndex;

        internal void SetNextIndex(int nextIndex) => _nextIndex = nextIndex;
    }
}
