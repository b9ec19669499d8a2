/*
 * Reads an ext4 directory's entries for a one-based inode. ReadAsync fills in default budgets,
 * opens the inode's extent-mapped logical contents and passes the resulting handle to
 * ReadDirectoryNode. ReadDirectoryNode first runs TryValidateInode, which turns metadata or
 * feature problems into an early incomplete snapshot. It then sends hash-indexed directories to
 * ReadIndexedAsync, and linear ones through an extent-segment check and up-front budget checks
 * into ReadResolvedAsync. Both readers reuse one block-sized buffer and stop with a partial
 * listing plus one issue when a budget or block parse fails. Every snapshot leaves through
 * Complete<T>, and ValueTasks that finish synchronously are unwrapped without an extra async hop.
 */
using Acquisition;
using App.NtfsStreams;
using Ext4Directories;
using Ext4Storage;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>Reads ext4 directories from a random-access disk image.</summary>
public static class Ext4DirectoryReader
{
    /// <summary>
    /// Inode flag bit marking a hash-indexed directory; when set, the read goes through the index
    /// walk instead of the linear block scan.
    /// </summary>
    private const uint IndexedDirectoryFlag = 0x0000_1000;
    /// <summary>
    /// Inode flag bit checked only for non-root directories; when set, the read stops as Pending.
    /// </summary>
    private const uint CaseFoldFlag = 0x4000_0000;
    /// <summary>
    /// Superblock incompatible-feature bit that must be set; if it is clear, every directory read
    /// stops as Pending.
    /// </summary>
    private const uint FeatureIncompatFileType = 0x0000_0002;
    /// <summary>
    /// Byte offsets of fields inside the inode, added to the inode's source offset so an issue
    /// points at the exact field that caused it.
    /// </summary>
    private const int InodeFlagsOffset = 32;
    private const int InodeSizeLowOffset = 4;
    /// <summary>
    /// Byte offsets of fields inside the superblock, added to the superblock's source offset so a
    /// feature or hash issue points at the field it came from.
    /// </summary>
    private const int SuperblockFeatureCompatOffset = 92;
    private const int SuperblockFeatureIncompatOffset = 96;
    private const int SuperblockFlagsOffset = 352;

    /// <summary>Inspects a validated inode through its full logical EOF.</summary>
    /// <param name="source">Independently opened release image.</param>
    /// <param name="inodeNumber">One-based ext4 inode number.</param>
    /// <param name="options">Extent and finite iteration budget.</param>
    /// <param name="cancellationToken">Cancels the reader.</param>
    /// <returns>Standalone verified stream or structured incomplete result.</returns>
    public static ValueTask<Ext4DirectoryReadResult> ReadAsync(
        IRandomAccessImageSource source,
        uint inodeNumber,
        Ext4DirectoryReadOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before argument validation, so a cancelled token throws
        // OperationCanceledException even when the source is null.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(source);
        // Inode numbers are one-based, so zero can never name an inode and is rejected before any
        // I/O.
        if (inodeNumber == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inodeNumber));
        }

        // With no options supplied, a default set with no tree options and fixed finite limits is
        // used, so a standalone read still has block and byte budgets.
        var resolvedOptions = options ?? new Ext4DirectoryReadOptions(
            null,
            4096,
            64L * 1024 * 1024,
            262144,
            262144,
            32L * 1024 * 1024);
        // Validation runs on the resolved options, so caller-supplied and default options go
        // through the same non-negative checks.
        Validate(resolvedOptions);
        var mapped = ExtentFileReader.OpenAsync(
            source,
            inodeNumber,
            Ext4FileType.Directory,
            ExtentPayloadKind.LogicalContents,
            resolvedOptions.TreeOptions,
            cancellationToken);
        // When the extent mapping finished synchronously, its result is used directly and the
        // async Await path is skipped.
        if (mapped.IsCompletedSuccessfully)
        {
            return Complete(source, inodeNumber, resolvedOptions, mapped.Result, cancellationToken);
        }

        return Await(mapped, source, inodeNumber, resolvedOptions, cancellationToken);
    }

    /// <summary>
    /// Slow path for ReadAsync: awaits the pending extent mapping, then runs the same Complete step
    /// that the synchronous path uses.
    /// </summary>
    private static async ValueTask<Ext4DirectoryReadResult> Await(
        ValueTask<FileReadOutcome> mappedPending,
        IRandomAccessImageSource source,
        uint inodeNumber,
        Ext4DirectoryReadOptions options,
        CancellationToken cancellationToken)
    {
        var mapped = await mappedPending.ConfigureAwait(false);
        return await Complete(
                source,
                inodeNumber,
                options,
                mapped,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static ValueTask<Ext4DirectoryReadResult> Complete(
        IRandomAccessImageSource source,
        uint inodeNumber,
        Ext4DirectoryReadOptions options,
        FileReadOutcome mapped,
        CancellationToken cancellationToken)
    {
        // The handle built here from the inode number and the mapping outcome is the payload that
        // every later step reads from.
        var payload = InodeReadHandle.CreateValidated(inodeNumber, mapped);
        // pathOperation is null here, so standalone reads never take the verified first-block scan
        // and never attach evidence.
        var pending = ReadDirectoryNode(
            source,
            payload,
            options,
            pathOperation: null,
            cancellationToken);
        // A snapshot that finished synchronously is wrapped at once; otherwise ToReadResultAsync
        // awaits it and then wraps it.
        if (pending.IsCompletedSuccessfully)
        {
            return ValueTask.FromResult(
                new Ext4DirectoryReadResult(pending.Result));
        }

        return ToReadResultAsync(pending);
    }

    /// <summary>
    /// Shared entry point for standalone reads and path-resolution reads; it repeats the null and
    /// option checks because internal callers reach it without passing through ReadAsync.
    /// </summary>
    internal static ValueTask<DirectoryReadSnapshot> ReadDirectoryNode(
        IRandomAccessImageSource source,
        InodeReadHandle payload,
        Ext4DirectoryReadOptions options,
        global::Acquisition.DirectoryReadSession? pathOperation,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(options);
        Validate(options);
        // A supplied path operation must be a directory read bound to this exact handle instance,
        // and still current for this source, read session and inode; any mismatch throws instead
        // of attaching evidence to the wrong directory.
        if (pathOperation is not null
            && (pathOperation.ReadKind != DirectoryReadKind.Directory
                || !ReferenceEquals(pathOperation.InodeContext, payload)
                || !pathOperation.IsCurrentFor(
                    source,
                    payload.GetReadSession(),
                    payload.GetInodeNumber(),
                    DirectoryReadKind.Directory)))
        {
            throw new ArgumentException(
                "The supplied path operation does not exactly match the directory payload.",
                nameof(pathOperation));
        }

        // TryValidateInode returns true when the read must stop early; a null issue then means the
        // extent tree failed, so the snapshot carries a null outcome.
        if (TryValidateInode(
            payload,
            pathOperation?.ReadKind,
            out var metadataStatus,
            out var metadataIssue))
        {
            var metadataOutcome = metadataIssue is null
                ? null
                : DirectoryReadOutcome.Create(
                    metadataStatus,
                    metadataIssue,
                    payload);
            return ValueTask.FromResult(Complete(
                source,
                cancellationToken,
                new DirectoryReadSnapshot(payload, metadataOutcome, null)));
        }

        // The extent tree is known to have succeeded at this point, because TryValidateInode
        // returned false.
        var extents = payload.GetReadSession().ExtentTreeResult;
        var inode = payload.Inode;
        var volume = payload.Volume;
        // Indexed directories go to ReadIndexedAsync before the segment scan and the up-front
        // budget checks below run.
        if ((inode.FlagsRaw & IndexedDirectoryFlag) != 0)
        {
            return ReadIndexedAsync(source, cancellationToken, payload, options,
                pathOperation);
        }

        // Every extent segment must be written data with a source offset; the first hole or
        // unwritten segment ends the read as MalformedByteRange at that segment's file offset,
        // before any block is read.
        foreach (var segment in extents.ExtentMap.Segments)
        {
            if (segment.Kind == Ext4ExtentSegmentKind.Hole)
            {
                return ValueTask.FromResult(Incomplete(source, cancellationToken, payload,
                    Ext4MetadataReadStatus.MalformedByteRange,
                    new Ext4DirectoryIssue(
                        Ext4DirectoryIssueCode.InlineContentHolePlaceholder,
                        payload.GetInodeNumber(),
                        segment.FileOffset,
                        null)));
            }

            if (segment.Kind == Ext4ExtentSegmentKind.Unwritten)
            {
                return ValueTask.FromResult(Incomplete(source, cancellationToken, payload,
                    Ext4MetadataReadStatus.MalformedByteRange,
                    new Ext4DirectoryIssue(
                        Ext4DirectoryIssueCode.InlineContentDirectoryPlaceholder,
                        payload.GetInodeNumber(),
                        segment.FileOffset,
                        null)));
            }

            // A segment that is not Written, or has zero length or no source offset, is treated as
            // an impossible state and throws rather than becoming a directory issue.
            if (segment.Kind != Ext4ExtentSegmentKind.Written || segment.Length == 0
                || segment.SourceOffset is null)
            {
                throw new InvalidOperationException(
                    "The inline sparse-directory scan reached an impossible transitional extent segment.");
            }
        }

        // A zero block budget cannot cover even the first block, so the read stops at offset 0 as
        // ResourceLimited with no I/O.
        if (options.MaximumBlocks == 0)
        {
            return ValueTask.FromResult(Incomplete(
                source,
                cancellationToken,
                payload,
                Ext4MetadataReadStatus.ResourceLimited,
                new Ext4DirectoryIssue(
                    Ext4DirectoryIssueCode.BlockBudgetExceeded,
                    payload.GetInodeNumber(),
                    0UL,
                    null)));
        }

        // Likewise, a byte budget below one block stops at offset 0 before any read; for example,
        // a budget of 1024 with 4096-byte blocks stops here.
        if (volume.BlockSize > options.MaximumBytes)
        {
            return ValueTask.FromResult(Incomplete(
                source,
                cancellationToken,
                payload,
                Ext4MetadataReadStatus.ResourceLimited,
                new Ext4DirectoryIssue(
                    Ext4DirectoryIssueCode.ByteBudgetExceeded,
                    payload.GetInodeNumber(),
                    0UL,
                    null)));
        }

        return ReadResolvedAsync(source, cancellationToken, payload, options,
            pathOperation);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: extent tree status, payload status,
    /// index feature, case folding, file-type feature, hash algorithm, then size. Returns true with
    /// the failing status when the read must stop, and false with Success when block reading may go
    /// ahead.
    /// </summary>
    internal static bool TryValidateInode(
        InodeReadHandle payload,
        DirectoryReadKind? pathResult,
        out Ext4MetadataReadStatus metadataStatus,
        out Ext4DirectoryIssue? issue)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Undefined enum values are rejected, so an integer cast to DirectoryReadKind cannot change
        // the root test below.
        if (pathResult.HasValue
            && !Enum.IsDefined(typeof(DirectoryReadKind), pathResult.Value))
        {
            throw new ArgumentOutOfRangeException(nameof(pathResult));
        }

        // For the root directory, the case-fold and hash-algorithm checks below are skipped.
        var isRoot = pathResult.GetValueOrDefault() == DirectoryReadKind.Root;
        var extents = payload.GetReadSession().ExtentTreeResult;
        // An extent tree failure is returned with the tree's own status and no issue.
        if (extents.Status != Ext4MetadataReadStatus.Success)
        {
            metadataStatus = extents.Status;
            issue = null;
            return true;
        }
        // A payload that is not Success becomes Pending with its single payload issue translated
        // by CreatePayloadIssue, which throws unless the session is Pending with exactly one
        // issue.
        if (payload.GetReadSession().Status != Ext4MetadataReadStatus.Success)
        {
            metadataStatus = Ext4MetadataReadStatus.Pending;
            issue = CreatePayloadIssue(payload);
            return true;
        }

        var inode = payload.Inode;
        var volume = payload.Volume;
        var inodeNumber = payload.GetInodeNumber();
        var indexed = (inode.FlagsRaw & IndexedDirectoryFlag) != 0;
        var hasher = volume.GetContext();
        // An indexed inode on a volume whose context reports no directory index is rejected, with
        // the issue pointing at the superblock's compat-feature field.
        if (indexed && !hasher.HasDirIndex)
        {
            metadataStatus = Ext4MetadataReadStatus.Rejected;
            issue = new Ext4DirectoryIssue(
                Ext4DirectoryIssueCode.DirectoryIndexFeatureUnavailable,
                inodeNumber,
                null,
                checked(volume.SuperblockOffset + SuperblockFeatureCompatOffset));
            return true;
        }
        // The case-fold issue points at the inode's flags field.
        if (!isRoot && (inode.FlagsRaw & CaseFoldFlag) != 0)
        {
            metadataStatus = Ext4MetadataReadStatus.Pending;
            issue = new Ext4DirectoryIssue(
                Ext4DirectoryIssueCode.CaseFoldedDirectoryPending,
                inodeNumber,
                null,
                checked(inode.SourceOffset + InodeFlagsOffset));
            return true;
        }
        if ((volume.FeatureIncompat & FeatureIncompatFileType) == 0)
        {
            metadataStatus = Ext4MetadataReadStatus.Pending;
            issue = new Ext4DirectoryIssue(
                Ext4DirectoryIssueCode.FeatureMetadataPending,
                inodeNumber,
                null,
                checked(volume.SuperblockOffset + SuperblockFeatureIncompatOffset));
            return true;
        }
        // Hash algorithm, for non-root indexed directories only: Unresolved leaves the read
        // Pending, and Conflicting below rejects it; both issues point at the superblock flags
        // field.
        if (!isRoot && indexed && hasher.Algorithm == DirectoryHashSignedness.Unresolved)
        {
            metadataStatus = Ext4MetadataReadStatus.Pending;
            issue = new Ext4DirectoryIssue(
                Ext4DirectoryIssueCode.DirectoryHashAlgorithmPending,
                inodeNumber,
                null,
                checked(volume.SuperblockOffset + SuperblockFlagsOffset));
            return true;
        }
        if (!isRoot && indexed && hasher.Algorithm == DirectoryHashSignedness.Conflicting)
        {
            metadataStatus = Ext4MetadataReadStatus.Rejected;
            issue = new Ext4DirectoryIssue(
                Ext4DirectoryIssueCode.UnsupportedDirectoryHashAlgorithm,
                inodeNumber,
                null,
                checked(volume.SuperblockOffset + SuperblockFlagsOffset));
            return true;
        }
        // An empty directory and a size that is not a whole number of blocks share one issue code.
        // For example, with 4096-byte blocks a size of 8192 passes, while 6000 leaves a remainder
        // of 1904 and is rejected.
        if (inode.Size == 0)
        {
            metadataStatus = Ext4MetadataReadStatus.Rejected;
            issue = new Ext4DirectoryIssue(
                Ext4DirectoryIssueCode.DirectoryEndOfFileUnaligned,
                inodeNumber,
                null,
                checked(inode.SourceOffset + InodeSizeLowOffset));
            return true;
        }
        if (inode.Size % checked((uint)volume.BlockSize) != 0)
        {
            metadataStatus = Ext4MetadataReadStatus.Rejected;
            issue = new Ext4DirectoryIssue(
                Ext4DirectoryIssueCode.DirectoryEndOfFileUnaligned,
                inodeNumber,
                null,
                checked(inode.SourceOffset + InodeSizeLowOffset));
            return true;
        }

        metadataStatus = Ext4MetadataReadStatus.Success;
        issue = null;
        return false;
    }

    /// <summary>
    /// Linear scan: reads the directory one block at a time in logical order into a single reused
    /// buffer and feeds each parsed block to the DirectoryScanAccumulator. It returns either
    /// all entries, or the entries gathered so far together with the first issue.
    /// </summary>
    private static async ValueTask<DirectoryReadSnapshot> ReadResolvedAsync(
        IRandomAccessImageSource source,
        CancellationToken cancellationToken,
        InodeReadHandle payload,
        Ext4DirectoryReadOptions options,
        global::Acquisition.DirectoryReadSession? pathOperation)
    {
        // The session's reader maps logical directory offsets to image bytes; if it is absent, the
        // method throws rather than reporting a directory issue.
        var fileMap = payload.GetReadSession().Reader ?? throw new InvalidOperationException(
            "A resolved directory payload must retain its prepared logical fragment map.");
        var volume = payload.Volume;
        var inode = payload.Inode;
        var scanner = new DirectoryScanAccumulator(payload, options);
        var rentedBlock = new byte[volume.BlockSize];
        BlockEvidence? evidence = null;
        // Loop progress comes from the scanner's counters; blockOffset is both the read position
        // and the offset recorded in budget issues.
        while (scanner.BlocksRead < inode.Size)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var blockOffset = scanner.BlocksRead;
            // Budgets are checked before each read, so a stop returns the entries already
            // accepted, with status Pending and the offset of the block that was not read.
            if (scanner.RecordCount >= options.MaximumBlocks)
            {
                return Incomplete(
                    source,
                    cancellationToken,
                    payload,
                    Ext4MetadataReadStatus.Pending,
                    new Ext4DirectoryIssue(
                        Ext4DirectoryIssueCode.BlockBudgetExceeded,
                        inode.InodeNumber,
                        blockOffset,
                        null),
                    scanner.EnumerateEntries());
            }
            // The remaining budget is computed by subtracting from MaximumBytes instead of adding
            // to the running total. For example, a budget of 10000 with 8192 used leaves 1808, so
            // a 4096-byte block stops the read.
            if (volume.BlockSize > options.MaximumBytes - scanner.BytesRead)
            {
                return Incomplete(
                    source,
                    cancellationToken,
                    payload,
                    Ext4MetadataReadStatus.Pending,
                    new Ext4DirectoryIssue(
                        Ext4DirectoryIssueCode.ByteBudgetExceeded,
                        inode.InodeNumber,
                        blockOffset,
                        null),
                    scanner.EnumerateEntries());
            }

            // A per-block budget is taken from the scanner and passed to the parse of this block.
            var budget = scanner.CreateBudget();
            var bytesRead = await fileMap.ReadAsync(
                    blockOffset,
                    rentedBlock,
                    cancellationToken)
                .ConfigureAwait(false);
            // A short read throws EndOfStreamException instead of parsing a partly filled buffer.
            if (bytesRead != rentedBlock.Length)
            {
                throw new EndOfStreamException("A directory block byte read ended before its exact length.");
            }

            global::Acquisition.DirectoryScanResult block;
            // Only the first block of a path-resolution read is scanned in verified mode; its
            // evidence is kept for AttachEvidence after the loop, and all later blocks use the
            // plain scan.
            if (pathOperation is not null && blockOffset == 0)
            {
                evidence = DirectoryScanner.ScanVerified(
                    rentedBlock,
                    blockOffset,
                    payload,
                    true,
                    budget,
                    pathOperation);
                block = evidence.ExtentNode();
            }
            else
            {
                // The fourth argument is true only for the block at offset 0.
                block = DirectoryScanner.Scan(
                    rentedBlock,
                    blockOffset,
                    payload,
                    blockOffset == 0,
                    budget);
            }

            // AcceptBlock returns an issue when the block cannot be accepted; a Success parse
            // status paired with an issue becomes Rejected, and any other parse status is reported
            // as it is.
            var issue = scanner.AcceptBlock(block);
            if (issue is not null)
            {
                var status = block.GetReadStatus() == Ext4MetadataReadStatus.Success
                    ? Ext4MetadataReadStatus.Rejected
                    : block.GetReadStatus();
                return Incomplete(
                    source,
                    cancellationToken,
                    payload,
                    status,
                    issue,
                    scanner.EnumerateEntries());
            }
        }

        var entries = scanner.EnumerateAll();
        var outcome = DirectoryReadOutcome.Create(Ext4MetadataReadStatus.Success, null, payload);
        var result = new DirectoryReadSnapshot(payload, outcome, entries);
        // For path reads, the first-block evidence must exist; a missing value throws instead of
        // returning a snapshot without it.
        if (pathOperation is not null)
        {
            pathOperation.AttachEvidence(
                payload,
                evidence ?? throw new InvalidOperationException(
                    "A prepared directory parse lost its mandatory metadata or final namespace authorization."));
        }
        return Complete(source, cancellationToken, result);
    }

    /// <summary>
    /// Hash-indexed read in two phases. First, a depth-first walk from the root request reports
    /// each index block to the walker, which then builds a block set. Second, each node in that set
    /// is read into the shared buffer, parsed, and checked by a read session that commits the final
    /// entries.
    /// </summary>
    private static async ValueTask<DirectoryReadSnapshot> ReadIndexedAsync(
        IRandomAccessImageSource source,
        CancellationToken cancellationToken,
        InodeReadHandle payload,
        Ext4DirectoryReadOptions options,
        global::Acquisition.DirectoryReadSession? pathOperation)
    {
        var blockReader = payload.GetReadSession().Reader ?? throw new InvalidOperationException(
            "A resolved directory payload must retain its prepared logical fragment map.");
        var volume = payload.Volume;
        var blockBuffer = new byte[volume.BlockSize];
        var walker = Ext4Directories.DirectoryReader.Create(payload, options);
        MetadataProof? snapshot = null;

        var root = walker.CreateRootRequest();
        // A null root request, a failed walk and a null block set each end in BuildResult, which
        // reports the failure that the walker recorded.
        if (root is null)
        {
            return BuildResult();
        }
        if (!await VisitAsync(root).ConfigureAwait(false))
        {
            return BuildResult();
        }

        var blockSet = walker.BuildResult();
        if (blockSet is null)
        {
            return BuildResult();
        }

        var state = DirectoryReadState.Create(payload, options, walker, blockSet);
        var session = Ext4Directories.DirectoryReadSession.Create(payload, walker, blockSet, state);
        // Each node's binding from BeginRead is passed to the parser and then back to
        // CompleteRead, pairing the parse with that node.
        foreach (var node in blockSet.Nodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var binding = session.BeginRead(node);
            // VisitBlockAsync overwrites blockBuffer, so each node must be parsed before the next
            // node is read.
            await VisitBlockAsync(node).ConfigureAwait(false);
            var cursor = global::Acquisition.DirectoryReader.Instance.ReadDirectory(blockBuffer, binding);
            var issue = session.CompleteRead(binding, cursor);
            if (issue is not null)
            {
                // As in the linear scan, a Success parse status paired with an issue is reported
                // as Rejected, and any other status is passed through.
                var status = cursor.Descriptor.GetReadStatus() == Ext4MetadataReadStatus.Success
                    ? Ext4MetadataReadStatus.Rejected
                    : cursor.Descriptor.GetReadStatus();
                return Incomplete(
                    source,
                    cancellationToken,
                    payload,
                    status,
                    issue,
                    state.CreateReadResult());
            }
        }

        // Commit runs only after every node has completed without an issue.
        var commit = session.Commit();
        var entries = DirectoryReadResult2.CreateFromCommit(state, commit);
        var outcome = DirectoryReadOutcome.Create(Ext4MetadataReadStatus.Success, null, payload);
        var result = new DirectoryReadSnapshot(payload, outcome, entries);
        if (pathOperation is not null)
        {
            // snapshot is set only in VisitAsync's Primary branch when a path operation is
            // present; a path read that never reached that branch throws here.
            pathOperation.AttachEvidence(
                payload,
                snapshot ?? throw new InvalidOperationException(
                    "A prepared directory parse lost its mandatory metadata or final namespace authorization."));
        }
        return Complete(source, cancellationToken, result);

        // Builds the incomplete snapshot from the walker's recorded failure, using its status, its
        // issue and whatever it bound.
        DirectoryReadSnapshot BuildResult()
        {
            var failure = walker.BuildFailure();
            return Incomplete(
                source,
                cancellationToken,
                payload,
                failure.Status,
                failure.Issue,
                DirectoryReadResult2.BindHandle(failure));
        }

        // Reads one index block, parses it according to its mode, reports the result to the walker
        // and requests each child. Only Secondary children are visited recursively, so recursion
        // depth follows the index tree's depth. Returns false as soon as the walker records a
        // failure or refuses a child request.
        async ValueTask<bool> VisitAsync(DirectoryReadToken visit)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!await VisitBlockAsync(visit).ConfigureAwait(false))
            {
                return false;
            }

            App.NtfsStreams.DirectoryScanResult scanned;
            // Primary blocks use the block parser, which also produces evidence when a path
            // operation is present; Secondary blocks use the node parser, and any other mode
            // throws.
            switch (visit.GetMode())
            {
                case Ext4InodeKind.Primary:
                    if (pathOperation is not null)
                    {
                        snapshot = HtreeBlockParser.GetInstance().OpenBlockCursor(blockBuffer, visit, pathOperation);
                        scanned = snapshot.Evidence();
                    }
                    else
                    {
                        scanned = HtreeBlockParser.GetInstance().ReadDirectoryBlock(blockBuffer, visit);
                    }
                    break;
                case Ext4InodeKind.Secondary:
                    scanned = HtreeNodeParser.Instance.ReadNode(blockBuffer, visit);
                    break;
                default:
                    throw new InvalidOperationException(
                        "The directory index walk reached an unexpected node kind.");
            }

            // A non-null response from CompleteResponse means the walker recorded a failure, which
            // BuildResult later reads back.
            if (walker.CompleteResponse(scanned) is not null)
            {
                return false;
            }

            foreach (var child in scanned.Children)
            {
                var next = walker.RequestIndexedBlock(child);
                if (next is null)
                {
                    return false;
                }
                // Children in other modes are only requested here and are not read during the
                // walk.
                if (next.GetMode() == Ext4InodeKind.Secondary
                    && !await VisitAsync(next).ConfigureAwait(false))
                {
                    return false;
                }
            }

            return true;
        }

        async ValueTask<bool> VisitBlockAsync(DirectoryReadToken visit)
        {
            // The token value is a logical block number, turned into a byte offset by checked
            // multiplication. For example, block 3 with 4096-byte blocks reads at offset 12288,
            // and a product that overflows throws.
            var offset = checked(visit.GetInode() * (ulong)volume.BlockSize);
            var bytesRead = await ReadBlockAsync(offset, blockBuffer, cancellationToken).ConfigureAwait(false);
            if (bytesRead != blockBuffer.Length)
            {
                throw new EndOfStreamException("A directory block byte read ended before its exact length.");
            }
            // Tertiary reads are not reported to the walker; every other mode records the byte
            // count through AcceptRequest.
            if (visit.GetMode() != Ext4InodeKind.Tertiary)
            {
                walker.AcceptRequest(visit, bytesRead);
            }
            return true;
        }

        async ValueTask<int> ReadBlockAsync(ulong offset, Memory<byte> buffer, CancellationToken token) =>
            await blockReader.ReadAsync(offset, buffer, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Translates the session's single payload issue into the matching directory issue code and
    /// keeps its offset; any code not listed throws.
    /// </summary>
    private static Ext4DirectoryIssue CreatePayloadIssue(InodeReadHandle payload)
    {
        var readSession = payload.GetReadSession();
        if (readSession.Status != Ext4MetadataReadStatus.Pending || readSession.Issues.Count != 1)
        {
            throw new ArgumentException(
                "A pending directory payload must carry exactly one payload issue.",
                nameof(payload));
        }

        var payloadIssue = readSession.Issues[0];
        Ext4DirectoryIssueCode code;
        switch (payloadIssue.Code)
        {
            case Ext4FilePayloadIssueCode.UnsupportedFileType:
                code = Ext4DirectoryIssueCode.UnsupportedFileType;
                break;
            case Ext4FilePayloadIssueCode.EncryptedPayload:
                code = Ext4DirectoryIssueCode.EncryptedDirectory;
                break;
            case Ext4FilePayloadIssueCode.CompressedPayload:
                code = Ext4DirectoryIssueCode.CompressedDirectory;
                break;
            case Ext4FilePayloadIssueCode.VerityPayloadUnverified:
                code = Ext4DirectoryIssueCode.VerityDirectoryUnverified;
                break;
            case Ext4FilePayloadIssueCode.ExtendedAttributeValueInode:
                code = Ext4DirectoryIssueCode.ExtendedAttributeValueInode;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(payload));
        }

        return new Ext4DirectoryIssue(
            code,
            payload.GetInodeNumber(),
            null,
            payloadIssue.Offset);
    }

    /// <summary>
    /// Wraps a status, an issue and optional partial entries into a snapshot and sends it through
    /// Complete, so early stops get the same final checks as successful reads.
    /// </summary>
    private static DirectoryReadSnapshot Incomplete(
        IRandomAccessImageSource source,
        CancellationToken cancellationToken,
        InodeReadHandle payload,
        Ext4MetadataReadStatus status,
        Ext4DirectoryIssue issue,
        IExt4InodeView? snapshot = null)
    {
        var outcome = DirectoryReadOutcome.Create(status, issue, payload);
        return Complete(
            source,
            cancellationToken,
            new DirectoryReadSnapshot(payload, outcome, snapshot));
    }

    /// <summary>
    /// Rejects only negative limits; zero is allowed, and a zero block budget is later reported as
    /// a ResourceLimited read instead of being thrown here.
    /// </summary>
    private static void Validate(Ext4DirectoryReadOptions options)
    {
        if (options.MaximumBlocks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
        if (options.MaximumBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
        if (options.MaximumRecords < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
        if (options.MaximumEntries < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
        if (options.MaximumNameBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
    }

    /// <summary>
    /// Gives other internal callers the same checks, plus the null check that Validate itself does
    /// not make.
    /// </summary>
    internal static void EnsureValidOptions(Ext4DirectoryReadOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        Validate(options);
    }

    /// <summary>
    /// Every snapshot leaves through here; cancellation is checked before and after
    /// source.VerifyUnchanged(), so a cancellation that arrives during that check still throws
    /// before the result is returned.
    /// </summary>
    private static T Complete<T>(
        IRandomAccessImageSource source,
        CancellationToken cancellationToken,
        T result)
    {
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Awaits a pending snapshot and wraps it as the public result; used when ReadDirectoryNode did
    /// not finish synchronously.
    /// </summary>
    internal static async ValueTask<Ext4DirectoryReadResult> ToReadResultAsync(
        ValueTask<DirectoryReadSnapshot> statePending)
    {
        var result = await statePending.ConfigureAwait(false);
        return new Ext4DirectoryReadResult(result);
    }
}
