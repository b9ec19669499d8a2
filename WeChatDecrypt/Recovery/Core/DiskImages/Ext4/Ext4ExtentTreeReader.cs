/*
 * Turns an ext4 inode's block map into a checked list of extents, or into a Pending or Rejected
 * result that carries a single issue. ReadAsync reads the inode and parses the extent root stored
 * in it. If the root points to on-disk index blocks, ReadExternalAsync walks them depth first,
 * using a linked list as a stack of work items. EnqueueIndexEntries checks each index node's
 * entries and pushes its children, trimming the queue so that nodes already read plus children
 * still queued never exceed the node budget. Leaf nodes go to ExtentMapper, which collects
 * extents, checks overlaps and builds the final map.
 */
using System.Buffers.Binary;
using Acquisition;
using App.NtfsStreams;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// Read-only resolver that expands ext4 inline and external extent B-trees into a validated logical map.
/// </summary>
public static class Ext4ExtentTreeReader
{
    /// <summary>
    /// Resolves an inode into file extents or a parsed storage map; a terminal status is returned atomically in its result.
    /// </summary>
    /// <param name="source">Live random-access ext4 image source. It is verified unchanged before a result is returned.</param>
    /// <param name="inodeNumber">One-based inode number to resolve.</param>
    /// <param name="options">Optional limits; each must be non-negative.</param>
    /// <param name="cancellationToken">Observed before and after the work and at every extent-tree work-item iteration.</param>
    /// <returns>Typed result carrying accepted file facts, malformed excluded facts, fail-closed extent rejection, or storage-map extent rejection.</returns>
    /// <exception cref="ArgumentNullException">The source is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The inode is zero or an option is negative.</exception>
    /// <exception cref="OperationCanceledException">Cancellation was observed; no partial result is returned.</exception>
    public static async ValueTask<Ext4ExtentTreeReadResult> ReadAsync(
        IRandomAccessImageSource? source,
        uint inodeNumber,
        Ext4ExtentTreeReadOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before argument validation, so a request that is already
        // cancelled throws OperationCanceledException even when its arguments are invalid.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(source);
        if (inodeNumber == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inodeNumber));
        }

        // Used when no options are given; every limit still goes through ValidateOptions, so
        // options supplied by the caller are checked the same way.
        Ext4ExtentTreeReadOptions effectiveOptions = options ?? new Ext4ExtentTreeReadOptions(null, 4096, 67108864L, 262144);
        ValidateOptions(effectiveOptions);
        Ext4InodeReadResult inode = await Ext4InodeReader.ReadAsync(
            source,
            inodeNumber,
            effectiveOptions.ProbeOptions,
            cancellationToken).ConfigureAwait(false);
        // An inode that could not be read is passed on with its own status, no extent map and
        // all-zero metrics.
        if (inode.Status != Ext4MetadataReadStatus.Success)
        {
            return FinishTerminal(
                source,
                cancellationToken,
                new Ext4ExtentTreeReadResult(inode.Status, inode, null, Metrics()));
        }

        // The inline parse runs for every inode. Its one-issue Pending state is the only signal
        // that an external tree exists and needs walking.
        Ext4ExtentMapResult inline = Ext4ExtentMapParser.Parse(inode, effectiveOptions.MaximumExtents);
        Ext4InodeRecord record = inode.Inode;
        Ext4ExtentRoot? root = record.ExtentRoot;
        // The walk starts only when the inline parser stopped for the sole reason that the tree
        // continues on disk and the root depth confirms it. Any other Pending or Rejected inline
        // state is returned unchanged below.
        if (inline.Status == Ext4ExtentMapStatus.Pending
            && inline.Issues.Count == 1
            && inline.Issues[0].Code == Ext4ExtentMapIssueCode.ExternalExtentTreePending
            && root?.Depth > 0)
        {
            return await ReadExternalAsync(source, inode, effectiveOptions, cancellationToken).ConfigureAwait(false);
        }

        // With no external nodes read, the extent-count slot of the metrics reports how many
        // inline entries were consumed before the map succeeded or stopped.
        int rejectedEntriesRead = InlineEntriesReadBeforeIssue(inline, root);
        // A root with depth above zero that was not walked has nothing checksummed below it, so
        // only structural integrity is claimed. A depth-0 root keeps the integrity level the inode
        // read already established.
        Ext4MetadataIntegrityLevel inlineIntegrity = root?.Depth > 0
            ? Ext4MetadataIntegrityLevel.StructuralOnly
            : record.IntegrityLevel;
        return FinishTerminal(
            source,
            cancellationToken,
            new Ext4ExtentTreeReadResult(
                MetadataStatus(inline.Status),
                inode,
                inline,
                new Ext4ExtentTreeReadMetrics(0, 0, rejectedEntriesRead, 0, inlineIntegrity)));
    }

    /// <summary>
    /// Counts the inline leaf entries processed: all of them on success, or the index of the single
    /// reported issue on failure. Example: a Rejected map whose one issue has EntryIndex 2 yields
    /// 2.
    /// </summary>
    private static int InlineEntriesReadBeforeIssue(Ext4ExtentMapResult inline, Ext4ExtentRoot? root)
    {
        // A null root also takes this branch, because root?.Depth is then null and so not equal to
        // 0. After this check root is known to be non-null.
        if (root?.Depth != 0)
        {
            return 0;
        }
        if (inline.Status == Ext4ExtentMapStatus.Success)
        {
            return root.Entries;
        }
        // Zero or several issues give no single stopping point, so the count falls back to 0.
        Ext4ExtentMapIssue? issue = inline.Issues.Count == 1 ? inline.Issues[0] : null;
        return issue?.EntryIndex ?? 0;
    }

    /// <summary>
    /// One pending step of the depth-first walk. Child items name a node to read, together with the
    /// depth and half-open logical range its header must match. The other kinds are markers that
    /// carry only what their handling reads.
    /// </summary>
    private readonly record struct ExtentWorkItem(
        WorkItemKind Kind,
        ulong PhysicalBlock,
        ushort Depth,
        uint LogicalStart,
        ulong? LogicalEnd,
        long ReferenceOffset,
        int? EntryIndex)
    {
        internal static ExtentWorkItem CreateChild(
            ulong physicalBlock,
            ushort depth,
            uint logicalStart,
            ulong? logicalEnd,
            long referenceOffset,
            int entryIndex)
        {
            return new ExtentWorkItem(
                WorkItemKind.Child,
                physicalBlock,
                depth,
                logicalStart,
                logicalEnd,
                referenceOffset,
                entryIndex);
        }

        /// <summary>
        /// Pushed in front of a node's children, so it is popped only after that node's whole
        /// subtree has been handled. This is what takes the node off the active-ancestor set.
        /// </summary>
        internal static ExtentWorkItem CreateCompletion(ulong physicalBlock)
        {
            return new ExtentWorkItem(
                WorkItemKind.Completion,
                physicalBlock,
                0,
                0,
                null,
                0,
                null);
        }

        /// <summary>
        /// Marks the first child that the node budget could not cover. Reaching it ends the walk as
        /// Pending rather than dropping the subtree without notice.
        /// </summary>
        internal static ExtentWorkItem CreateDeferred(
            ulong physicalBlock,
            ushort depth,
            uint logicalStart,
            ulong? logicalEnd,
            long referenceOffset,
            int entryIndex)
        {
            return new ExtentWorkItem(
                WorkItemKind.Deferred,
                physicalBlock,
                depth,
                logicalStart,
                logicalEnd,
                referenceOffset,
                entryIndex);
        }

        /// <summary>
        /// Keeps every field, so the Pending issue still reports the skipped child's block, depth
        /// and referencing entry.
        /// </summary>
        internal ExtentWorkItem AsDeferred()
        {
            return this with { Kind = WorkItemKind.Deferred };
        }
    }

    private enum WorkItemKind
    {
        Child = 0,
        Completion = 1,
        Deferred = 2,
    }

    /// <summary>
    /// Mutable running totals shared across the walk. A snapshot is taken into the metrics of
    /// whichever result ends it.
    /// </summary>
    private sealed class TraversalCounters
    {
        internal int NodeCount { get; set; }

        internal long BytesRead { get; set; }

        internal int ExtentCount { get; set; }

        internal int VerifiedCount { get; set; }

        internal Ext4ExtentTreeReadMetrics CreateMetrics(Ext4MetadataIntegrityLevel level)
        {
            return new Ext4ExtentTreeReadMetrics(
                NodeCount,
                BytesRead,
                ExtentCount,
                VerifiedCount,
                level);
        }
    }

    /// <summary>
    /// Walks the on-disk extent tree depth first. Each Child item is range-checked, checked for
    /// cycles and duplicates, checked against the budget, read one block long, parsed and matched
    /// to its parent's logical start. Its children or extents are then handled and its Completion
    /// marker follows its subtree. The first problem returns at once. Otherwise, overlap checks and
    /// result building run after the queue drains.
    /// </summary>
    private static async ValueTask<Ext4ExtentTreeReadResult> ReadExternalAsync(
        IRandomAccessImageSource source,
        Ext4InodeReadResult inodeResult,
        Ext4ExtentTreeReadOptions options,
        CancellationToken cancellationToken)
    {
        Ext4VolumeDescriptor volume = inodeResult.Volume; Ext4InodeRecord record = inodeResult.Inode; Ext4ExtentRoot root = record.ExtentRoot!;
        // Absolute image offset of the inline root. Issues raised against root entries report
        // positions from here.
        long rootEntriesOffset = checked(record.SourceOffset + Ext4Layout.ExtentTreeRootOffset);
        var atomicIo = new Ext4PartitionReader(source, volume, cancellationToken);
        var metrics = new TraversalCounters();
        var policy = new ExtentMapper(record, volume, options.MaximumExtents);
        // Front-of-list pushes make this a stack. Children are pushed in reverse, so entry 0 comes
        // first and logical order is kept.
        var work = new LinkedList<ExtentWorkItem>();
        // activeExternalNodes holds the blocks on the current root-to-node path, which is how a
        // cycle is found. completedExternalNodes holds every block ever read, which finds a block
        // shared by two parents and is also handed to the overlap check.
        HashSet<ulong> activeExternalNodes = new(), completedExternalNodes = new();
        // Number of Child items still waiting in the work list. EnqueueIndexEntries adds this to
        // the nodes already read when it enforces the budget.
        int externalWorkFrames = 0;
        // The node budget is the tighter of the node cap and the byte cap in whole blocks.
        // Example: 10 nodes and 16384 bytes with 4096-byte blocks give min(10, 4) = 4.
        int externalNodeBudget = checked(
            (int)Math.Min(
                options.MaximumExternalNodes,
                options.MaximumExternalBytes / volume.BlockSize));
        // The root is inline, so no node block or upper logical bound is passed, and no external
        // nodes have been read yet.
        Ext4ExtentMapIssue? enqueueSliceRejection = EnqueueIndexEntries(record.RawFork.Span, root.Entries, root.Depth, rootEntriesOffset,
            null, null, record.InodeNumber, metrics.NodeCount, externalNodeBudget, work, ref externalWorkFrames,
            cancellationToken);
        if (enqueueSliceRejection is not null)
        {
            return atomicIo.Observe(IssueResult(inodeResult, Ext4MetadataReadStatus.Rejected,
                enqueueSliceRejection, metrics.CreateMetrics(Ext4MetadataIntegrityLevel.StructuralOnly)));
        }

        // One block-sized buffer is reused for every node. EnqueueIndexEntries copies each entry's
        // values into work items before the next read overwrites it, and anything that keeps node
        // bytes past one iteration must copy them. Checksums are verified only when the volume
        // declares the metadata-checksum read-only-compatible feature.
        byte[] externalNode = new byte[volume.BlockSize]; bool verifyExternalChecksum = (volume.FeatureReadOnlyCompatible & Ext4Layout.ReadOnlyCompatibleMetadataChecksum) != 0;
        while (work.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ExtentWorkItem item = work.First!.Value;
            work.RemoveFirst();

            // Every Completion matches an earlier Add to the active set. A missing block means the
            // work list's order invariant broke, which is reported as an internal error rather
            // than as damage in the image.
            if (item.Kind == WorkItemKind.Completion)
            {
                if (!activeExternalNodes.Remove(item.PhysicalBlock))
                {
                    throw new InvalidOperationException("The resource-tree index worker retained cleanup window state");
                }
                continue;
            }
            // The walk ends here only after every child queued ahead of the deferred one has been
            // handled.
            if (item.Kind == WorkItemKind.Deferred)
            {
                return atomicIo.Observe(IssueResult(inodeResult,
                    Ext4MetadataReadStatus.Pending,
                    CreateIssue(Ext4ExtentMapIssueCode.ExternalNodeBudgetExceeded, item, record.InodeNumber,
                        item.ReferenceOffset, default), metrics.CreateMetrics(Ext4MetadataIntegrityLevel.StructuralOnly)));
            }

            // A Child item is now leaving the queue, so the pending count drops even if the checks
            // below reject it.
            externalWorkFrames--;
            if (!TryGetNodeOffset(source, volume, item.PhysicalBlock, out long externalOffset)) {
                return atomicIo.Observe(IssueResult(inodeResult,
                    Ext4MetadataReadStatus.Rejected,
                    CreateIssue(Ext4ExtentMapIssueCode.ExternalNodeRangeOutsideVolume, item, record.InodeNumber,
                        item.ReferenceOffset, default), metrics.CreateMetrics(Ext4MetadataIntegrityLevel.StructuralOnly)));
            }
            // The active set is checked first, so a block that is both an ancestor and already
            // completed is reported as a cycle, not as a duplicate.
            if (activeExternalNodes.Contains(item.PhysicalBlock)) {
                return atomicIo.Observe(IssueResult(inodeResult, Ext4MetadataReadStatus.Rejected,
                    CreateIssue(Ext4ExtentMapIssueCode.ExternalNodeCycle, item,
                        record.InodeNumber, item.ReferenceOffset, default), metrics.CreateMetrics(Ext4MetadataIntegrityLevel.StructuralOnly)));
            }
            if (completedExternalNodes.Contains(item.PhysicalBlock)) {
                return atomicIo.Observe(IssueResult(inodeResult, Ext4MetadataReadStatus.Rejected,
                    CreateIssue(Ext4ExtentMapIssueCode.DuplicateExternalNode, item,
                        record.InodeNumber, item.ReferenceOffset, default), metrics.CreateMetrics(Ext4MetadataIntegrityLevel.StructuralOnly)));
            }
            if (policy.ExtentCount >= options.MaximumExtents) {
                return atomicIo.Observe(IssueResult(inodeResult, Ext4MetadataReadStatus.Pending,
                    CreateIssue(Ext4ExtentMapIssueCode.ExtentBudgetExceeded, item,
                        record.InodeNumber, item.ReferenceOffset, default), metrics.CreateMetrics(Ext4MetadataIntegrityLevel.StructuralOnly)));
            }
            // Written as a subtraction so that BytesRead plus a block cannot overflow. Example:
            // cap 8192, block 4096: after one node 4096 > 4096 is false, so a second node is read;
            // after two, 8192 > 4096 stops the walk. A cap smaller than one block makes the right
            // side negative and stops before the first read.
            if (metrics.NodeCount >= options.MaximumExternalNodes || metrics.BytesRead > options.MaximumExternalBytes - volume.BlockSize) {
                return atomicIo.Observe(IssueResult(inodeResult, Ext4MetadataReadStatus.Pending,
                    CreateIssue(Ext4ExtentMapIssueCode.ExternalNodeBudgetExceeded, item,
                        record.InodeNumber, item.ReferenceOffset, default), metrics.CreateMetrics(Ext4MetadataIntegrityLevel.StructuralOnly)));
            }
            // The block is marked before the read, so a short or malformed read still counts it as
            // visited and active.
            completedExternalNodes.Add(item.PhysicalBlock);
            activeExternalNodes.Add(item.PhysicalBlock);
            // A short read still counts toward the node and byte totals, so the metrics reflect
            // the I/O actually done.
            int bytesRead = await atomicIo.ReadAsync(externalOffset, externalNode).ConfigureAwait(false);
            metrics.NodeCount++;
            metrics.BytesRead = checked(metrics.BytesRead + bytesRead);

            // The issue offset is where the data stopped: the node start plus the bytes actually
            // returned.
            if (bytesRead != externalNode.Length) {
                return atomicIo.Observe(IssueResult(inodeResult,
                    Ext4MetadataReadStatus.Rejected,
                    CreateIssue(Ext4ExtentMapIssueCode.TruncatedExternalNode, item, record.InodeNumber,
                        checked(externalOffset + bytesRead), default), metrics.CreateMetrics(Ext4MetadataIntegrityLevel.StructuralOnly)));
            }

            ExtentNodeParseResult view = ExtentNodeParser.Parse(externalNode, volume, record, externalOffset, item.PhysicalBlock,
                item.Depth, item.ReferenceOffset, verifyExternalChecksum);
            if (view.Issue is not null)
            {
                return atomicIo.Observe(IssueResult(inodeResult,
                    Ext4MetadataReadStatus.Rejected, view.Issue, metrics.CreateMetrics(Ext4MetadataIntegrityLevel.StructuralOnly)));
            }
            ExtentNodeHeader table = view.Header;
            if (table.IsChecksumVerified)
            {
                metrics.VerifiedCount++;
            }
            // Checksum-verified integrity is claimed only while the feature is on and every node
            // read so far verified. One unverified node lowers it for the rest of the walk.
            Ext4MetadataIntegrityLevel level = verifyExternalChecksum
                && metrics.VerifiedCount == metrics.NodeCount
                ? Ext4MetadataIntegrityLevel.ChecksumVerified
                : Ext4MetadataIntegrityLevel.StructuralOnly;
            // A child's first key must equal the key its parent's index entry gave it. The issue
            // points 12 bytes past the node start, where the first entry's logical block follows
            // the node header.
            if (table.FirstLogicalBlock != item.LogicalStart) {
                return atomicIo.Observe(IssueResult(inodeResult, Ext4MetadataReadStatus.Rejected, CreateIssue(Ext4ExtentMapIssueCode.ChildLogicalStartMismatch, item,
                        record.InodeNumber, checked(externalOffset + 12L), table.Depth), metrics.CreateMetrics(level)));
            }

            // Pushed before any children, so the children added with AddFirst come ahead of it.
            // For a leaf it is popped on the very next iteration.
            work.AddFirst(ExtentWorkItem.CreateCompletion(item.PhysicalBlock));
            if (table.Depth == 0) {
                Ext4ExtentMapResult? mapped = policy.CollectNodeExtents(
                    new ChunkRecord(externalNode, table.EntryCount, externalOffset, item.PhysicalBlock, item.Depth, table.Depth,
                        item.ReferenceOffset, item.LogicalEnd), cancellationToken);
                metrics.ExtentCount = policy.ExtentCount;
                // A non-null map from the mapper ends the walk with that map. Null means keep
                // going.
                if (mapped is not null)
                {
                    return atomicIo.Observe(new Ext4ExtentTreeReadResult(MetadataStatus(mapped.Status),
                        inodeResult, mapped, metrics.CreateMetrics(level)));
                }
            } else {
                // The node's own block and the logical end inherited from its parent bound its
                // entries. The nodes read so far are subtracted from the budget inside.
                enqueueSliceRejection = EnqueueIndexEntries(externalNode, table.EntryCount, table.Depth, externalOffset, item.PhysicalBlock, item.LogicalEnd, record.InodeNumber, metrics.NodeCount,
                    externalNodeBudget, work, ref externalWorkFrames, cancellationToken);
                if (enqueueSliceRejection is not null) {
                    return atomicIo.Observe(IssueResult(inodeResult,
                        Ext4MetadataReadStatus.Rejected, enqueueSliceRejection, metrics.CreateMetrics(level)));
                }
            }
        }

        // Unlike the per-node level, an empty walk (no nodes read) never claims checksum
        // verification.
        Ext4MetadataIntegrityLevel resultLevel = verifyExternalChecksum
            && metrics.NodeCount > 0
            && metrics.VerifiedCount == metrics.NodeCount
            ? Ext4MetadataIntegrityLevel.ChecksumVerified
            : Ext4MetadataIntegrityLevel.StructuralOnly;
        // Runs only after the whole tree is read. It needs every visited block to check nodes
        // against mapped extents.
        Ext4ExtentMapResult? final = policy.CheckNodeOverlaps(completedExternalNodes, cancellationToken);
        if (final is not null) {
            return atomicIo.Observe(new Ext4ExtentTreeReadResult(MetadataStatus(final.Status), inodeResult, final,
                metrics.CreateMetrics(resultLevel)));
        }
        Ext4ExtentMapResult finalized = policy.BuildResult(cancellationToken);
        return atomicIo.Observe(new Ext4ExtentTreeReadResult(
            MetadataStatus(finalized.Status),
            inodeResult,
            finalized,
            metrics.CreateMetrics(resultLevel)));
    }

    /// <summary>
    /// Checks one index node's entries, then queues its children. The invariant kept is that nodes
    /// already read (passed in rejectedEntriesRead) plus Child items waiting in the work list never
    /// exceed availableActualNodes. When all children fit, they are simply pushed. Otherwise the
    /// walk is cut short at one Deferred marker. Returns an issue only for bad ordering or range;
    /// budget shortfalls become Deferred items instead.
    /// </summary>
    private static Ext4ExtentMapIssue? EnqueueIndexEntries(
        ReadOnlySpan<byte> entries,
        ushort pairCount,
        ushort expectedDepth,
        long entriesOffset,
        ulong? nodePhysicalBlock,
        ulong? coverageEnd,
        uint inode,
        int rejectedEntriesRead,
        int availableActualNodes,
        LinkedList<ExtentWorkItem> work,
        ref int externalFunctionFrames,
        CancellationToken cancellationToken)
    {
        // Entries are located from the start of the node buffer, whose header comes first, at a
        // fixed stride. The inline root fork and an external block share this layout.
        uint previous = 0;
        for (int index = 0; index < pairCount; index++) {
            cancellationToken.ThrowIfCancellationRequested();
            int offset = checked(Ext4Layout.ExtentTreeEntriesOffset + (index * Ext4Layout.ExtentTreeEntrySize));
            uint logical = BinaryPrimitives.ReadUInt32LittleEndian(entries.Slice(offset, sizeof(uint)));
            ulong childBlock = ReadIndexLeaf(entries, offset);
            long entryOffset = checked(entriesOffset + offset + 4);
            // Keys must rise strictly. Equal keys would give a child an empty range, and falling
            // keys would overlap a sibling.
            if (index != 0 && logical <= previous) {
                return new(Ext4ExtentMapIssueCode.IndexEntriesOutOfOrder,
                    checked(entriesOffset + offset), inode, index) { NodePhysicalBlock = nodePhysicalBlock ?? childBlock, ExpectedDepth = checked((ushort)(expectedDepth - 1)), ActualDepth = nodePhysicalBlock is null ? default(ushort?) : expectedDepth,
                    ReferencedFromOffset = entryOffset };
            }
            // coverageEnd is the next sibling's key in the parent, so any key at or beyond it
            // would spill into that sibling's range.
            if (coverageEnd is not null && logical >= coverageEnd.Value) {
                return new(Ext4ExtentMapIssueCode.ChildLogicalRangeViolation,
                    checked(entriesOffset + offset), inode, index) { NodePhysicalBlock = nodePhysicalBlock ?? childBlock, ExpectedDepth = checked((ushort)(expectedDepth - 1)), ActualDepth = nodePhysicalBlock is null ? default(ushort?) : expectedDepth,
                    ReferencedFromOffset = entryOffset };
            }
            previous = logical;
        }

        // Budget left after the nodes already read. It is clamped so a walk that has gone over the
        // budget cannot yield a negative count.
        int sourceAvailableActualNodes = Math.Max(0, availableActualNodes - rejectedEntriesRead);
        long requiredFutureActualNodes = (long)pairCount + externalFunctionFrames;
        // Everything fits: all children are queued and added to the pending count. Example: budget
        // 4, one node read, 2 children and 1 pending: 3 <= 3.
        if (requiredFutureActualNodes <= sourceAvailableActualNodes) {
            for (int offset = pairCount - 1; offset >= 0; offset--) {
                cancellationToken.ThrowIfCancellationRequested();
                work.AddFirst(CreateChildItem(entries, pairCount, offset, expectedDepth, entriesOffset, coverageEnd));
            }
            externalFunctionFrames = checked(externalFunctionFrames + pairCount);
            return null;
        }
        // This node alone has more children than the budget allows. Every queued item is dropped,
        // including siblings and Completion markers, because the Deferred added here ends the walk
        // before they would be needed. Example: 3 nodes left and 5 children queue children 0–2 and
        // then a Deferred for child 3; with 0 left only the Deferred remains.
        if (pairCount > sourceAvailableActualNodes) {
            work.Clear();
            externalFunctionFrames = 0;
            int firstIndex = sourceAvailableActualNodes;
            work.AddLast(CreateChildItem(entries, pairCount, firstIndex, expectedDepth, entriesOffset, coverageEnd).AsDeferred());
            for (int offset = sourceAvailableActualNodes - 1; offset >= 0; offset--) {
                cancellationToken.ThrowIfCancellationRequested();
                work.AddFirst(CreateChildItem(entries, pairCount, offset, expectedDepth, entriesOffset, coverageEnd));
            }
            externalFunctionFrames = sourceAvailableActualNodes;
            return null;
        }
        // The children fit but the already-queued work does not. Items are removed from the tail,
        // which holds the parts of the tree visited last, until the pending count fits in what
        // this node leaves over.
        int remaining = sourceAvailableActualNodes - pairCount;
        if (externalFunctionFrames > remaining) {
            ExtentWorkItem? cleanup = null;
            while (externalFunctionFrames > remaining) {
                cancellationToken.ThrowIfCancellationRequested();
                LinkedListNode<ExtentWorkItem>? node = work.Last ?? throw new InvalidOperationException("The actual-node worker empty while cleanup frame was required");
                ExtentWorkItem candidate = node.Value;
                work.RemoveLast();
                // Only Child items count toward the budget. Completion or older Deferred items at
                // the tail are removed without changing the count.
                if (candidate.Kind == WorkItemKind.Child) {
                    externalFunctionFrames = externalFunctionFrames - 1;
                    cleanup = candidate;
                }
            }
            if (cleanup is null) {
                throw new InvalidOperationException("The actual-node worker was insufficient while removing cleanup residual");
            }
            // The last Child removed is the earliest in visiting order among those cut, so the
            // walk stops exactly where coverage ends. Example: 4 left, 3 children, 2 pending:
            // remaining is 1, one tail child becomes Deferred, and the pending count ends at 4.
            work.AddLast(cleanup.Value.AsDeferred());
        }
        for (int offset = pairCount - 1; offset >= 0; offset--) {
            cancellationToken.ThrowIfCancellationRequested();
            work.AddFirst(CreateChildItem(entries, pairCount, offset, expectedDepth, entriesOffset, coverageEnd));
        }
        externalFunctionFrames = checked(externalFunctionFrames + pairCount);
        return null;
    }

    /// <summary>
    /// offset is an entry index, not a byte offset. Builds the work item for one child, whose depth
    /// is one less than this node's.
    /// </summary>
    private static ExtentWorkItem CreateChildItem(ReadOnlySpan<byte> entries, ushort pairCount, int offset,
        ushort expectedDepth, long entriesOffset, ulong? coverageEnd)
    {
        int byteOffset = checked(Ext4Layout.ExtentTreeEntriesOffset + (offset * Ext4Layout.ExtentTreeEntrySize));
        uint minimumLogicalBlock = BinaryPrimitives.ReadUInt32LittleEndian(entries.Slice(byteOffset, sizeof(uint)));
        // A child covers from its own key up to the next entry's key, read 12 bytes on at the next
        // ext4 index entry. The last child inherits its parent's bound, which is null (no bound)
        // under the root.
        ulong? childCoverageEnd = offset + 1 < pairCount
            ? BinaryPrimitives.ReadUInt32LittleEndian(entries.Slice(byteOffset + 12, sizeof(uint)))
            : coverageEnd;
        ulong physicalBlock = ReadIndexLeaf(entries, byteOffset);
        // Points 4 bytes into the entry, past the logical block field, so issues cite the entry's
        // child pointer.
        long referenceOffset = checked(entriesOffset + byteOffset + 4);
        return ExtentWorkItem.CreateChild(physicalBlock, checked((ushort)(expectedDepth - 1)),
            minimumLogicalBlock, childCoverageEnd, referenceOffset, offset);
    }

    /// <summary>
    /// Joins the 16-bit high half and the 32-bit low half of an index entry's child block into a
    /// 48-bit block number. Example: high 1, low 16 gives 4294967312.
    /// </summary>
    private static ulong ReadIndexLeaf(ReadOnlySpan<byte> entries, int offset)
    {
        return (ulong)BinaryPrimitives.ReadUInt16LittleEndian(entries.Slice(offset + 8, sizeof(ushort))) << 32 |
            BinaryPrimitives.ReadUInt32LittleEndian(entries.Slice(offset + Ext4Layout.ExtentTreeIndexLeafLowOffset, sizeof(uint)));
    }

    /// <summary>
    /// Issues for a work item record the block it named, the depth expected of it and the parent
    /// entry that referenced it.
    /// </summary>
    private static Ext4ExtentMapIssue CreateIssue(
        Ext4ExtentMapIssueCode code,
        ExtentWorkItem item,
        uint inode,
        long sourceOffset,
        ushort? actualDepth = default)
    {
        return new(code, sourceOffset, inode, item.EntryIndex) { NodePhysicalBlock = item.PhysicalBlock, ExpectedDepth = item.Depth, ActualDepth = actualDepth, ReferencedFromOffset = item.ReferenceOffset };
    }

    /// <summary>
    /// Turns a block number into an absolute image offset. It returns false for anything outside
    /// the volume, the partition or the source, or anything that overflows 64-bit arithmetic.
    /// </summary>
    private static bool TryGetNodeOffset(
        IRandomAccessImageSource source,
        Ext4VolumeDescriptor volume,
        ulong physicalBlock,
        out long offset)
    {
        offset = 0;
        // Blocks at or below the first data block and at or beyond the block count are never
        // accepted as tree nodes.
        if (physicalBlock <= volume.FirstDataBlock || physicalBlock >= volume.BlocksCount)
        {
            return false;
        }

        try
        {
            // Example: 4096-byte blocks, partition offset 1048576, block 10: block offset 40960,
            // absolute offset 1089536, and the read must end by 1093632.
            ulong blockOffset = checked(physicalBlock * (ulong)volume.BlockSize);
            ulong blockEnd = checked(blockOffset + (ulong)volume.BlockSize);
            ulong absoluteOffset = checked((ulong)volume.PartitionOffset + blockOffset);
            ulong absoluteEnd = checked(absoluteOffset + (ulong)volume.BlockSize);
            ulong partitionEnd = checked((ulong)volume.PartitionOffset + (ulong)volume.PartitionLength);
            if (blockEnd > volume.VolumeLength ||
                blockEnd > (ulong)volume.PartitionLength ||
                absoluteEnd > partitionEnd ||
                absoluteEnd > (ulong)source.Length ||
                absoluteEnd > long.MaxValue)
            {
                return false;
            }
            offset = unchecked((long)absoluteOffset);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Wraps one issue into a map with no segments. Any status other than Pending is recorded as
    /// Rejected in the map, while the outer result keeps the status it was given.
    /// </summary>
    private static Ext4ExtentTreeReadResult IssueResult(
        Ext4InodeReadResult inode,
        Ext4MetadataReadStatus status,
        Ext4ExtentMapIssue issue,
        Ext4ExtentTreeReadMetrics metrics)
    {
        Ext4InodeRecord record = inode.Inode;
        Ext4ExtentMapResult map = new Ext4ExtentMapResult(
            status == Ext4MetadataReadStatus.Pending
                ? Ext4ExtentMapStatus.Pending
                : Ext4ExtentMapStatus.Rejected,
            record.InodeNumber,
            record.Size,
            Array.Empty<Ext4ExtentSegment>(),
            new[] { issue });
        return new Ext4ExtentTreeReadResult(status, inode, map, metrics);
    }

    /// <summary>
    /// Zero is allowed for every limit. A zero node budget turns the first external child into a
    /// Deferred item, so the walk ends Pending without reading.
    /// </summary>
    private static void ValidateOptions(Ext4ExtentTreeReadOptions options)
    {
        if (options.MaximumExternalNodes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
        if (options.MaximumExternalBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
        if (options.MaximumExtents < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
    }

    private static Ext4ExtentTreeReadMetrics Metrics()
    {
        return new Ext4ExtentTreeReadMetrics(0, 0, 0, 0, Ext4MetadataIntegrityLevel.StructuralOnly);
    }

    /// <summary>
    /// Any map status without a matching read status throws rather than being quietly mapped to
    /// another.
    /// </summary>
    private static Ext4MetadataReadStatus MetadataStatus(Ext4ExtentMapStatus status)
    {
        return status switch
        {
            Ext4ExtentMapStatus.Success => Ext4MetadataReadStatus.Success,
            Ext4ExtentMapStatus.Pending => Ext4MetadataReadStatus.Pending,
            Ext4ExtentMapStatus.Rejected => Ext4MetadataReadStatus.Rejected,
            _ => throw new ArgumentOutOfRangeException(nameof(status)),
        };
    }

    /// <summary>
    /// Used on the inline and inode-failure paths. The result is handed back only if the source
    /// checks unchanged and no cancellation came before or after that check.
    /// </summary>
    private static T FinishTerminal<T>(IRandomAccessImageSource source, CancellationToken cancellationToken, T result) {
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }
}
