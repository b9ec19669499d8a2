/*
 * Enforces a per-lookup work budget for resolving a path inside an ext4 image. The constructor
 * fixes the limits from the options, filling in a missing directory or extent-tree budget with
 * built-in defaults. It also records the input path's byte length and component count, which
 * CheckPathLimits compares against those limits up front. Each inode or directory read must first
 * be reserved with TryBeginInodeRead or TryBeginDirectoryRead, then settled with
 * CompleteExtentTreeRead or CompleteDirectoryRead. Settling validates the returned result, adds
 * its metrics to running totals, and rejects anything over budget or already counted.
 * RemainingBudget hands the unused share of those totals to the next read, and SnapshotMetrics
 * reports what has been spent.
 */
namespace Acquisition;

/// <summary>
/// Holds mutable counters with no locking, so one instance serves one lookup at a time. Totals only
/// grow; the two pending counts rise on reservation and fall on completion.
/// </summary>
internal sealed class Ext4PathBudget
{
    /// <summary>
    /// Directory limits, built in the constructor around this.treeOptions so that both fields
    /// describe the same extent-tree budget.
    /// </summary>
    private readonly WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4DirectoryReadOptions directoryOptions;

    private readonly WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentTreeReadOptions
        treeOptions;

    /// <summary>
    /// Limits copied from the path options after being checked non-negative. A zero limit is valid
    /// and admits no use of that resource.
    /// </summary>
    private readonly int maximumPathBytes;

    private readonly int maximumComponents;

    private readonly int maximumInodeReads;

    private readonly int maximumDirectoryReads;

    private readonly int maximumSymlinkTargetBytes;

    /// <summary>
    /// Size of the path being resolved, fixed at construction. CheckPathLimits tests it against the
    /// limits, and CountComponent uses inputComponents as a hard ceiling.
    /// </summary>
    private readonly int inputPathBytes;

    private readonly int inputComponents;

    /// <summary>
    /// Components actually walked so far, never above inputComponents.
    /// </summary>
    private int componentsConsumed;

    /// <summary>
    /// Reservation counts. A directory read also adds to inodeReads, so maximumInodeReads caps both
    /// kinds together.
    /// </summary>
    private int inodeReads;

    private int directoryReads;

    /// <summary>
    /// Reservations not yet completed. The Complete methods throw when the matching count is zero,
    /// so every completion needs an earlier successful reservation.
    /// </summary>
    private int pendingInodeReads;

    private int pendingDirectoryReads;

    /// <summary>
    /// Running directory totals summed from completed directory reads. They are written only after
    /// a whole result has passed EnsureWithinBudget.
    /// </summary>
    private int directoryBlocksRead;

    private long directoryBytesRead;

    private int recordsValidated;

    private int entriesValidated;

    private long liveNameBytes;

    private int checksummedBlocks;

    /// <summary>
    /// Extent-tree totals fed by both completion methods, so inode reads and directory reads draw
    /// from one shared tree budget.
    /// </summary>
    private int externalNodesRead;

    private long externalBytesRead;

    private int validatedLeafExtents;

    private int checksummedNodes;

    private int symlinkTargetBytes;

    /// <summary>
    /// Results are tracked by reference identity: passing the same object twice is refused, while
    /// two distinct objects with equal contents are each counted.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<DirectoryReadResult>
        countedDirectoryReads = new(System.Collections.Generic
            .ReferenceEqualityComparer.Instance);

    private readonly
        System.Collections.Generic
            .HashSet<WeChatDecrypt.Recovery.Core.DiskImages.Ext4
                .Ext4ExtentTreeReadResult>
        countedTreeReads = new(
            System.Collections.Generic.ReferenceEqualityComparer
                .Instance);

    /// <summary>
    /// Inode reads and extent maps are tracked separately, so a tree result is refused if its inode
    /// read or map was already counted through another tree result.
    /// </summary>
    private readonly
        System.Collections.Generic.HashSet<WeChatDecrypt.Recovery.Core
            .DiskImages.Ext4.Ext4InodeReadResult>
        countedInodeReads = new(System.Collections.Generic.ReferenceEqualityComparer
            .Instance);

    private readonly
        System.Collections.Generic.HashSet<WeChatDecrypt.Recovery.Core
            .DiskImages.Ext4.Ext4ExtentMapResult>
        countedExtentMaps = new(System.Collections.Generic.ReferenceEqualityComparer
            .Instance);

    /// <summary>
    /// Argument checks run in order: options, then the two input sizes, then each limit. A negative
    /// value throws ArgumentOutOfRangeException before any field is set.
    /// </summary>
    internal Ext4PathBudget(
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4PathResolveOptions
            options, int pathBytes, int componentCount)
    {
        System.ArgumentNullException.ThrowIfNull(
            options,
            Resources.Messages.Cg());
        if (pathBytes < 0)
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.BKv());
        if (componentCount < 0)
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.BKW());
        this.EnsureNonNegative(options.MaximumPathBytes, Resources.Messages.BKw());
        this.EnsureNonNegative(options.MaximumComponents, Resources.Messages.BKX());
        this.EnsureNonNegative(options.MaximumInodeReads, Resources.Messages.BKx());
        this.EnsureNonNegative(options.MaximumDirectoryReads, Resources.Messages.BKY());
        this.EnsureNonNegative(options.MaximumSymlinkTargetBytes,
            Resources.Messages.BKy());
        // A default directory budget has null tree options, so the next statement then also falls
        // back to the default tree budget. The positional limits follow the order of the rebuild
        // below: tree options, blocks, bytes, records, entries, name bytes.
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4DirectoryReadOptions directoryBudget = options.DirectoryBudget ??
                                           new WeChatDecrypt.Recovery
                                               .Core.DiskImages.Ext4
                                               .Ext4DirectoryReadOptions(
                                               null, 4096, 67108864L,
                                               262144, 262144,
                                               33554432L);
        // Fallback arguments follow the order probe options, external nodes, external bytes,
        // extents, as in the rebuild below.
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentTreeReadOptions treeBudget = directoryBudget.TreeOptions ?? new WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentTreeReadOptions(null, 4096, 67108864L, 262144);
        // Limits are checked on the resolved budgets, so a negative field in a caller-supplied
        // budget throws here.
        this.EnsureNonNegative(directoryBudget.MaximumBlocks, Resources.Messages.BIc());
        this.EnsureNonNegative(directoryBudget.MaximumBytes, Resources.Messages.BID());
        this.EnsureNonNegative(directoryBudget.MaximumRecords, Resources.Messages.BId());
        this.EnsureNonNegative(directoryBudget.MaximumEntries, Resources.Messages.BIE());
        this.EnsureNonNegative(directoryBudget.MaximumNameBytes, Resources.Messages.BIe());
        this.EnsureNonNegative(treeBudget.MaximumExternalNodes, Resources.Messages.Bib());
        this.EnsureNonNegative(treeBudget.MaximumExternalBytes, Resources.Messages.BiC());
        this.EnsureNonNegative(treeBudget.MaximumExtents, Resources.Messages.Bic());
        // The rebuilt tree options are passed into the rebuilt directory options. RemainingBudget
        // and EnsureWithinBudget read limits from these two fields.
        this.treeOptions = new WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentTreeReadOptions(
            treeBudget.ProbeOptions, treeBudget.MaximumExternalNodes,
            treeBudget.MaximumExternalBytes, treeBudget.MaximumExtents);
        this.directoryOptions = new WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4DirectoryReadOptions(
            this.treeOptions, directoryBudget.MaximumBlocks, directoryBudget.MaximumBytes,
            directoryBudget.MaximumRecords, directoryBudget.MaximumEntries, directoryBudget.MaximumNameBytes);
        this.maximumPathBytes = options.MaximumPathBytes;
        this.maximumComponents = options.MaximumComponents;
        this.maximumInodeReads = options.MaximumInodeReads;
        this.maximumDirectoryReads = options.MaximumDirectoryReads;
        this.maximumSymlinkTargetBytes = options.MaximumSymlinkTargetBytes;
        this.inputPathBytes = pathBytes;
        this.inputComponents = componentCount;
    }

    /// <summary>
    /// Checks only the sizes fixed at construction, using a strict comparison, so a value equal to
    /// its limit passes. Bytes are tested before components, so an input over both limits reports
    /// InputBytes.
    /// </summary>
    internal bool CheckPathLimits(
        out WeChatDecrypt.Recovery.Core.DiskImages.Ext4.
            Ext4PathBudgetDimension dimension)
    {
        if (this.inputPathBytes > maximumPathBytes)
        {
            dimension = WeChatDecrypt.Recovery.Core.DiskImages.Ext4
                .Ext4PathBudgetDimension.InputBytes;
            return false;
        }

        if (this.inputComponents > maximumComponents)
        {
            dimension = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4PathBudgetDimension.Components;
            return false;
        }

        dimension = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4PathBudgetDimension.None;
        return true;
    }

    /// <summary>
    /// Reserves one inode read, to be settled by CompleteExtentTreeRead. The test is &gt;=, so a
    /// limit of N allows exactly N calls: with 3, counts 0, 1 and 2 pass and the fourth call
    /// returns false. A limit of 0 refuses the first call. A refusal leaves every counter
    /// untouched.
    /// </summary>
    internal bool TryBeginInodeRead(
        out WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4PathBudgetDimension
            dimension)
    {
        if (this.inodeReads >= maximumInodeReads)
        {
            dimension = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4PathBudgetDimension
                .InodeReads;
            return false;
        }

        // Both increments are computed before either field is written, so an overflow exception
        // leaves the counters consistent.
        int nextInodeReads = checked(this.inodeReads + 1);
        int nextPendingInodeReads = checked(this.pendingInodeReads + 1);
        this.inodeReads = nextInodeReads;
        this.pendingInodeReads = nextPendingInodeReads;
        dimension = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4PathBudgetDimension.None;
        return true;
    }

    /// <summary>
    /// A directory read also costs an inode read. The inode limit is tested first, then the
    /// directory limit, and both counters grow. Only pendingDirectoryReads is raised, so this
    /// reservation must be settled by CompleteDirectoryRead, not CompleteExtentTreeRead.
    /// </summary>
    internal bool TryBeginDirectoryRead(
        out WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4PathBudgetDimension
            dimension)
    {
        if (this.inodeReads >= maximumInodeReads)
        {
            dimension = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4PathBudgetDimension
                .InodeReads;
            return false;
        }

        if (this.directoryReads >= maximumDirectoryReads)
        {
            dimension = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4PathBudgetDimension
                .DirectoryReads;
            return false;
        }

        int nextInodeReads = checked(this.inodeReads + 1);
        int nextDirectoryReads = checked(this.directoryReads + 1);
        int nextPendingDirectoryReads = checked(this.pendingDirectoryReads + 1);
        this.inodeReads = nextInodeReads;
        this.directoryReads = nextDirectoryReads;
        this.pendingDirectoryReads = nextPendingDirectoryReads;
        dimension = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4PathBudgetDimension.None;
        return true;
    }

    /// <summary>
    /// Components are checked against the input count, not maximumComponents, which CheckPathLimits
    /// applies once to the whole input. The throw happens before the field changes.
    /// </summary>
    internal void CountComponent()
    {
        int nextComponents = checked(this.componentsConsumed + 1);
        if (nextComponents > this.inputComponents)
            throw new System.InvalidOperationException(
                Resources.Messages.BKZ());
        this.componentsConsumed = nextComponents;
    }

    /// <summary>
    /// Each limit is the configured maximum minus what completed reads have used, including tree
    /// usage from inode reads. For example, a 4096-block limit with 100 blocks read leaves 3996.
    /// Completions never commit totals above the maxima, so every difference is non-negative.
    /// Reservations still pending are not deducted, and checksum counts have no limit to reduce.
    /// Probe options pass through unchanged.
    /// </summary>
    internal
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4DirectoryReadOptions
        RemainingBudget()
    {
        return checked(
            new WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4DirectoryReadOptions(
                new WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentTreeReadOptions(
                    this.treeOptions.ProbeOptions,
                    this.treeOptions.MaximumExternalNodes - this.externalNodesRead,
                    this.treeOptions.MaximumExternalBytes - externalBytesRead,
                    this.treeOptions.MaximumExtents - this.validatedLeafExtents),
                this.directoryOptions.MaximumBlocks - this.directoryBlocksRead,
                this.directoryOptions.MaximumBytes - directoryBytesRead,
                this.directoryOptions.MaximumRecords - this.recordsValidated,
                this.directoryOptions.MaximumEntries - this.entriesValidated,
                this.directoryOptions.MaximumNameBytes - liveNameBytes));
    }

    /// <summary>
    /// Settles one directory reservation in the order validate, reservation and duplicate checks,
    /// compute totals, budget check, then commit. Any exception, including overflow in the sums,
    /// leaves the instance unchanged. An invalid result throws ArgumentException even when nothing
    /// is pending.
    /// </summary>
    internal void CompleteDirectoryRead(DirectoryReadResult result)
    {
        System.ArgumentNullException.ThrowIfNull(
            result,
            Resources.Messages.BKz());
        this.ValidateDirectoryResult(result);
        // ValidateDirectoryResult has already confirmed this is the same tree object the session's
        // BlockGroup() holds.
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentTreeReadResult treeResult = result.ExtentTreeResult();
        if (this.pendingDirectoryReads == 0)
            throw new System.InvalidOperationException(
                Resources.Messages.BkA());
        // Neither the directory result nor its tree may have been counted before, by either
        // completion method. The tree check also covers the tree's inode read and extent map.
        if (this.countedDirectoryReads.Contains(result))
            throw new System.InvalidOperationException(
                Resources.Messages.Bka());
        if (this.IsAlreadyCounted(treeResult))
            throw new System.InvalidOperationException(
                Resources.Messages.BkB());
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4DirectoryReadMetrics directoryMetrics = result.Metrics();
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentTreeReadMetrics treeMetrics = treeResult.Metrics;
        int blocks = checked(this.directoryBlocksRead + directoryMetrics.BlocksRead);
        long bytes = checked(this.directoryBytesRead + directoryMetrics.BytesRead);
        int records = checked(this.recordsValidated + directoryMetrics.RecordsValidated);
        int entries = checked(this.entriesValidated + directoryMetrics.EntriesValidated);
        long nameBytes = checked(this.liveNameBytes + directoryMetrics.LiveNameBytes);
        int checksummed = checked(this.checksummedBlocks + directoryMetrics.ChecksummedBlocks);
        int externalNodes = checked(this.externalNodesRead + treeMetrics.ExternalNodesRead);
        long externalBytes = checked(this.externalBytesRead + treeMetrics.ExternalBytesRead);
        int extents = checked(this.validatedLeafExtents + treeMetrics.ValidatedLeafExtentCount);
        int nodesChecksummed = checked(this.checksummedNodes + treeMetrics.ChecksummedNodeCount);
        // Pending is at least one at this point, so this cannot go negative.
        int remainingPending = checked(this.pendingDirectoryReads - 1);
        // Cumulative totals are passed, not the result's own metrics. With 4000 blocks already
        // counted and a 4096 limit, a result reporting 100 blocks gives 4100 and is rejected.
        this.EnsureWithinBudget(
            result, blocks, bytes, records, entries, nameBytes, checksummed, externalNodes, externalBytes, extents,
            nodesChecksummed);
        // Marking happens only after the budget check, so a rejected result can be passed in again
        // later.
        this.countedDirectoryReads.Add(result);
        this.MarkCounted(treeResult);
        this.pendingDirectoryReads = remainingPending;
        this.directoryBlocksRead = blocks;
        this.directoryBytesRead = bytes;
        this.recordsValidated = records;
        this.entriesValidated = entries;
        this.liveNameBytes = nameBytes;
        this.checksummedBlocks = checksummed;
        this.externalNodesRead = externalNodes;
        this.externalBytesRead = externalBytes;
        this.validatedLeafExtents = extents;
        this.checksummedNodes = nodesChecksummed;
    }

    /// <summary>
    /// Settles one inode reservation with the extent-tree read for that inode. Only tree metrics
    /// are added, in the same validate, check, then commit order as CompleteDirectoryRead.
    /// </summary>
    internal void CompleteExtentTreeRead(
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentTreeReadResult treeResult)
    {
        System.ArgumentNullException.ThrowIfNull(
            treeResult,
            Resources.Messages.BKz());
        this.ValidateTreeResult(treeResult);
        if (this.pendingInodeReads == 0)
            throw new System.InvalidOperationException(
                Resources.Messages.Bkb());
        // A tree already counted here or inside an earlier directory read is refused, so the same
        // metadata is never charged twice.
        if (this.IsAlreadyCounted(treeResult))
            throw new System.InvalidOperationException(
                Resources.Messages.BkC());
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentTreeReadMetrics metrics = treeResult.Metrics;
        int externalNodes = checked(this.externalNodesRead + metrics.ExternalNodesRead);
        long externalBytes = checked(this.externalBytesRead + metrics.ExternalBytesRead);
        int extents = checked(this.validatedLeafExtents + metrics.ValidatedLeafExtentCount);
        int nodesChecksummed = checked(this.checksummedNodes + metrics.ChecksummedNodeCount);
        int remainingPending = checked(this.pendingInodeReads - 1);
        this.EnsureWithinBudget(treeResult, externalNodes, externalBytes, extents, nodesChecksummed);
        this.MarkCounted(treeResult);
        this.pendingInodeReads = remainingPending;
        this.externalNodesRead = externalNodes;
        this.externalBytesRead = externalBytes;
        this.validatedLeafExtents = extents;
        this.checksummedNodes = nodesChecksummed;
    }

    /// <summary>
    /// Symlink target bytes accumulate across the whole lookup. With a 1024 limit, consuming 600
    /// and then 500 gives 1100, which throws and leaves the total at 600. Zero is accepted.
    /// </summary>
    internal void ConsumeSymlinkTargetBytes(int byteCount)
    {
        if (byteCount < 0)
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.BIS());
        int total = checked(this.symlinkTargetBytes + byteCount);
        if (total > this.maximumSymlinkTargetBytes)
            throw new System.ArgumentException(
                Resources.Messages.Bkc(),
                Resources.Messages.BIS());
        this.symlinkTargetBytes = total;
    }

    /// <summary>
    /// Reports the current totals, including checksum counts. Pending reservation counts are not
    /// included.
    /// </summary>
    internal
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
        .Ext4PathResolveMetrics SnapshotMetrics()
    {
        return new WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4PathResolveMetrics(
            this.inputPathBytes,
            this.inputComponents, this.componentsConsumed, this.inodeReads, this.directoryReads, this.directoryBlocksRead,
            this.directoryBytesRead, this.recordsValidated, this.entriesValidated, this.liveNameBytes,
            this.checksummedBlocks, this.externalNodesRead, this.externalBytesRead, this.validatedLeafExtents, this.checksummedNodes,
            this.symlinkTargetBytes);
    }

    /// <summary>
    /// Zero passes. Only negative values throw, naming the given parameter.
    /// </summary>
    private void EnsureNonNegative(int value, string paramName)
    {
        if (value < 0)
            throw new System.ArgumentOutOfRangeException(paramName);
    }

    private void EnsureNonNegative(long value, string paramName)
    {
        if (value < 0L)
            throw new System.ArgumentOutOfRangeException(paramName);
    }

    /// <summary>
    /// Before anything is counted, a directory result must have a defined status and be current for
    /// the session it came from. Its tree must also be the same object the session's BlockGroup()
    /// holds; that tree is then validated in full.
    /// </summary>
    private void ValidateDirectoryResult(DirectoryReadResult result)
    {
        if (!System.Enum.IsDefined(result.Status()) ||
            !result.IsCurrentFor(result.Volume()) ||
            !object.ReferenceEquals(result.ExtentTreeResult(), result.Volume().BlockGroup.ExtentTreeResult))
            throw new System.ArgumentException(
                Resources.Messages.BkD(),
                Resources.Messages.BKz());
        this.ValidateTreeResult(result.ExtentTreeResult());
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4DirectoryReadMetrics metrics = result.Metrics() ?? throw new System.ArgumentException(Resources.Messages.Bkd(),
                Resources.Messages.BKz());
        // Counts must be non-negative, entries never exceed records, and checksummed blocks never
        // exceed blocks read. Integrity must be one of the two listed levels. A read of zero
        // blocks must also report zero bytes and zero checksummed blocks.
        if (metrics.BlocksRead < 0 || metrics.BytesRead < 0L ||
            metrics.RecordsValidated < 0 ||
            metrics.EntriesValidated < 0 ||
            metrics.EntriesValidated > metrics.RecordsValidated ||
            metrics.LiveNameBytes < 0L ||
            metrics.ChecksummedBlocks < 0 ||
            metrics.ChecksummedBlocks > metrics.BlocksRead ||
            ((metrics.IntegrityLevel !=
              WeChatDecrypt.Recovery.Core.DiskImages.Ext4
              .Ext4MetadataIntegrityLevel.Unverified) &&
             (metrics.IntegrityLevel !=
              WeChatDecrypt.Recovery.Core.DiskImages.Ext4
              .Ext4MetadataIntegrityLevel
              .MetadataChecksumVerified)) ||
            (metrics.BlocksRead == 0 &&
             (metrics.BytesRead != 0L ||
              metrics.ChecksummedBlocks != 0)))
            throw new System.ArgumentException(
                Resources.Messages.BkE(),
                Resources.Messages.BKz());
    }

    /// <summary>
    /// Checks a tree result's internal consistency and its agreement with the inode read it was
    /// built from. Any mismatch throws ArgumentException.
    /// </summary>
    private void ValidateTreeResult(
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentTreeReadResult treeResult)
    {
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4InodeReadResult inodeResult = treeResult.InodeReadResult ?? throw new System.ArgumentException(Resources.Messages.Bke(),
                Resources.Messages.BKz());
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentTreeReadMetrics metrics = treeResult.Metrics ??
                                            throw new System.ArgumentException(
                                                Resources.Messages.BkF(),
                                                Resources.Messages.BKz());
        // Status and integrity must be defined enum values, counts non-negative, and checksummed
        // nodes cannot exceed external nodes read.
        if (!System.Enum.IsDefined(treeResult.Status) ||
            metrics.ExternalNodesRead < 0 ||
            metrics.ExternalBytesRead < 0L ||
            metrics.ValidatedLeafExtentCount < 0 ||
            metrics.ChecksummedNodeCount < 0 ||
            metrics.ChecksummedNodeCount > metrics.ExternalNodesRead ||
            !System.Enum.IsDefined(metrics.IntegrityLevel))
            throw new System.ArgumentException(
                Resources.Messages.Bkf(),
                Resources.Messages.BKz());
        // A failed inode read must leave the tree read empty: the same status as the inode read,
        // no extent map, zero counts and Unverified integrity.
        if (inodeResult.Status !=
            WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4MetadataReadStatus.Success)
        {
            if (treeResult.Status != inodeResult.Status ||
                treeResult.ExtentMap != null ||
                metrics.ExternalNodesRead != 0 ||
                metrics.ExternalBytesRead != 0L ||
                metrics.ValidatedLeafExtentCount != 0 ||
                metrics.ChecksummedNodeCount != 0 ||
                metrics.IntegrityLevel !=
                WeChatDecrypt.Recovery.Core.DiskImages.Ext4
                .Ext4MetadataIntegrityLevel.Unverified)
                throw new System.ArgumentException(
                    Resources.Messages.BkG(),
                    Resources.Messages.BKz());
        }
        else
        {
            // After a successful inode read, the map must describe that inode, with the same inode
            // number and file size. Its status must translate through ToReadStatus to the tree
            // status. A Success map may carry no issues, and any other map no segments.
            WeChatDecrypt.Recovery.Core.DiskImages.Ext4
                .Ext4InodeRecord inode = inodeResult.Inode;
            WeChatDecrypt.Recovery.Core.DiskImages.Ext4
                .Ext4ExtentMapResult extentMap = treeResult.ExtentMap;
            if (inode == null ||
                extentMap == null ||
                extentMap.InodeNumber != inode.InodeNumber ||
                extentMap.FileSize != inode.Size ||
                treeResult.Status != this.ToReadStatus(extentMap.Status) ||
                (extentMap.Status ==
                 WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentMapStatus.Success &&
                 extentMap.Issues.Count != 0) ||
                (extentMap.Status !=
                 WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentMapStatus.Success &&
                 extentMap.Segments.Count != 0))
                throw new System.ArgumentException(
                    Resources.Messages.Bkg(),
                    Resources.Messages.BKz());
        }
    }

    /// <summary>
    /// Compares candidate cumulative totals with the stored limits. It also keeps cumulative
    /// checksummed blocks within blocks read and checksummed nodes within external nodes.
    /// </summary>
    private void EnsureWithinBudget(DirectoryReadResult result, int blocks, long bytes, int records, int entries,
        long nameBytes, int checksummed, int externalNodes,
        long externalBytes, int extents, int nodesChecksummed)
    {
        if (blocks > this.directoryOptions.MaximumBlocks ||
            bytes > this.directoryOptions.MaximumBytes ||
            records > this.directoryOptions.MaximumRecords ||
            entries > this.directoryOptions.MaximumEntries ||
            nameBytes > this.directoryOptions.MaximumNameBytes ||
            checksummed > blocks ||
            externalNodes > this.treeOptions.MaximumExternalNodes ||
            externalBytes > this.treeOptions.MaximumExternalBytes ||
            extents > this.treeOptions.MaximumExtents || nodesChecksummed > externalNodes)
            throw new System.ArgumentException(
                Resources.Messages.BkH(),
                Resources.Messages.BKz());
    }

    /// <summary>
    /// Tree-only variant of the budget check, used for inode reads.
    /// </summary>
    private void EnsureWithinBudget(
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentTreeReadResult treeResult, int externalNodes, long externalBytes, int extents,
        int nodesChecksummed)
    {
        if (externalNodes > this.treeOptions.MaximumExternalNodes ||
            externalBytes > this.treeOptions.MaximumExternalBytes ||
            extents > this.treeOptions.MaximumExtents || nodesChecksummed > externalNodes)
            throw new System.ArgumentException(
                Resources.Messages.Bkh(),
                Resources.Messages.BKz());
    }

    /// <summary>
    /// A tree counts as seen if it, its inode read, or its extent map is already in a set. A null
    /// map is not looked up.
    /// </summary>
    private bool IsAlreadyCounted(
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentTreeReadResult treeResult)
    {
        return this.countedTreeReads.Contains(treeResult) ||
               this.countedInodeReads.Contains(treeResult.InodeReadResult) ||
               treeResult.ExtentMap != null &&
               this.countedExtentMaps.Contains(treeResult.ExtentMap);
    }

    /// <summary>
    /// Records all three parts, so a later tree that shares any one of them is refused by
    /// IsAlreadyCounted.
    /// </summary>
    private void MarkCounted(
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4
            .Ext4ExtentTreeReadResult treeResult)
    {
        this.countedTreeReads.Add(treeResult);
        this.countedInodeReads.Add(treeResult.InodeReadResult);
        if (treeResult.ExtentMap != null)
            this.countedExtentMaps.Add(treeResult.ExtentMap);
    }

                /// <summary>
                /// Maps each extent-map status to the read status of the same name. Any other value
                /// throws ArgumentOutOfRangeException, which escapes ValidateTreeResult instead of
                /// its usual ArgumentException.
                /// </summary>
                private WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus ToReadStatus(WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentMapStatus status)
                {
                    WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus readStatus;
                    switch (status)
                    {
                        case WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentMapStatus.Success:
                            readStatus = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus.Success;
                            break;
                        case WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentMapStatus.Pending:
                            readStatus = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus.Pending;
                            break;
                        case WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentMapStatus.Rejected:
                            readStatus = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus.Rejected;
                            break;
                        default:
                            throw new System.ArgumentOutOfRangeException(Resources.Messages.Bhq());
                    }
                    return readStatus;
    }
}
