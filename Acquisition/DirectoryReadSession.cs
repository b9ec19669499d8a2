/*
 * Opens a directory inode through the extent file reader, builds a guard and a session bound to
 * each other, and then either reads the whole directory or reads and parses only its first block.
 * Every observation and result is created through the guard. The guard records exactly one of each
 * and later confirms that a presented object is that recorded one, tied to the same image source,
 * read outcome, inode number and read kind. Results can only be built while the session state is
 * open (1). OpenAsync closes the state to 0 in its finally block, so objects can no longer be
 * produced once it returns or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.NtfsStreams;
using Ext4Directories;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

/// <summary>Binds one directory inode read to its image source, extent map and produced evidence.</summary>
internal sealed class DirectoryReadSession
{
    /// <summary>
    /// Bit mask tested against the inode's raw flags: when set, the first block is parsed as an
    /// indexed (htree) root, otherwise it is scanned as a linear block.
    /// </summary>
    private const uint IndexedDirectoryFlag = 4096u;

    /// <summary>
    /// Shared all-zero, structural-only metrics used for failures that happen before any block is
    /// read.
    /// </summary>
    private static readonly Ext4DirectoryReadMetrics EmptyMetrics =
        new Ext4DirectoryReadMetrics(0, 0L, 0, 0, 0L, 0, Ext4MetadataIntegrityLevel.StructuralOnly);

    /// <summary>
    /// Built for this session only; it records the single observation and result and decides which
    /// of them are still current.
    /// </summary>
    private readonly ReadSessionGuard guard;
    private readonly DirectoryReadSession self;
    /// <summary>
    /// Evidence handed in through AttachEvidence during an Entries read; it is set at most once and
    /// starts null.
    /// </summary>
    private object? evidence;
    /// <summary>
    /// Session state: 1 while OpenAsync is running, and 0 after it finishes. AttachEvidence,
    /// ObserveEvidence and CreateResult throw unless it is 1.
    /// </summary>
    private int state;
    private readonly IRandomAccessImageSource imageSource;
    private readonly uint inodeNumber;
    private readonly DirectoryReadKind readKind;
    private readonly FileReadOutcome blockGroup;
    private readonly InodeReadHandle inodeContext;

    /// <summary>
    /// Private so that only OpenAsync creates sessions. It rejects inode 0, an undefined read kind,
    /// a handle that does not reference this read outcome, and a handle whose inode number differs.
    /// </summary>
    private DirectoryReadSession(
        ReadSessionGuard guard,
        IRandomAccessImageSource imageSource,
        uint inodeNumber,
        DirectoryReadKind readKind,
        FileReadOutcome blockGroup,
        InodeReadHandle inodeContext)
    {
        ArgumentNullException.ThrowIfNull(guard, Resources.Messages.GuardParameter());
        ArgumentNullException.ThrowIfNull(imageSource, Resources.Messages.ImageSourceParameter());
        ArgumentNullException.ThrowIfNull(blockGroup, Resources.Messages.ReadOutcomeParameter());
        ArgumentNullException.ThrowIfNull(inodeContext, Resources.Messages.InodeHandleParameter());
        if (inodeNumber == 0u
            || !Enum.IsDefined(readKind)
            || !ReferenceEquals(inodeContext.GetReadSession(), blockGroup)
            || inodeContext.GetInodeNumber() != inodeNumber)
        {
            throw new ArgumentException(Resources.Messages.InconsistentSessionArguments());
        }

        this.guard = guard;
        this.imageSource = imageSource;
        this.inodeNumber = inodeNumber;
        this.readKind = readKind;
        this.blockGroup = blockGroup;
        this.inodeContext = inodeContext;
        // Holds a reference to the session itself; IsCurrentFor compares it with this.
        self = this;
        state = 1;
    }

    internal IRandomAccessImageSource ImageSource => imageSource;

    internal uint InodeNumber => inodeNumber;

    internal DirectoryReadKind ReadKind => readKind;

    internal FileReadOutcome BlockGroup => blockGroup;

    internal InodeReadHandle InodeContext => inodeContext;

    /// <summary>
    /// Runs the whole read in order: it validates the arguments, opens the directory's extent data,
    /// creates and binds the guard, dispatches on the read kind, and then checks that the image
    /// source is unchanged before returning. Arguments are checked before any I/O, so a zero inode
    /// or an undefined kind throws without touching the image.
    /// </summary>
    internal static async ValueTask<DirectoryReadResult> OpenAsync(
        IRandomAccessImageSource imageSource,
        uint inodeNumber,
        DirectoryReadKind readKind,
        Ext4DirectoryReadOptions options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(imageSource, Resources.Messages.ImageSourceParameter());
        if (inodeNumber == 0u)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.InodeNumberOutOfRange());
        }

        if (!Enum.IsDefined(readKind))
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.ReadKindOutOfRange());
        }

        ArgumentNullException.ThrowIfNull(options, Resources.Messages.OptionsParameter());
        Ext4DirectoryReader.EnsureValidOptions(options);

        // Opens the inode as a directory; the resulting outcome supplies the extent tree result,
        // the extent map and the reader used later.
        FileReadOutcome outcome = await ExtentFileReader.OpenAsync(
            imageSource,
            inodeNumber,
            Ext4FileType.Directory,
            ExtentPayloadKind.Directory2,
            options.TreeOptions,
            cancellationToken).ConfigureAwait(false);
        // The guard is created before the session because the session's constructor takes it. Bind
        // then completes the pairing, and it throws if the guard is already bound.
        ReadSessionGuard guard = ReadSessionGuard.Create(imageSource, outcome, inodeNumber, readKind);
        InodeReadHandle handle = InodeReadHandle.CreateValidated(inodeNumber, outcome);
        DirectoryReadSession session = new DirectoryReadSession(guard, imageSource, inodeNumber, readKind, outcome, handle);
        guard.Bind(session);

        // Whatever path leaves this block, success or exception, the finally step closes the
        // session.
        try
        {
            DirectoryReadResult result;
            switch (readKind)
            {
                case DirectoryReadKind.Entries:
                    result = await session.ReadEntriesAsync(options, cancellationToken).ConfigureAwait(false);
                    break;
                case DirectoryReadKind.RootBlock:
                    result = await session.ReadBlockAsync(options, cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(Resources.Messages.ReadKindOutOfRange());
            }

            // Checks cancellation and image integrity after the result is already committed in the
            // guard. If either check fails, the caller gets an exception instead of the result.
            cancellationToken.ThrowIfCancellationRequested();
            imageSource.VerifyUnchanged();
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }
        finally
        {
            // Once the state is 0, later AttachEvidence, ObserveEvidence or CreateResult calls on
            // this session throw. Confirm calls still work, because they depend only on the guard.
            Volatile.Write(ref session.state, 0);
        }
    }

    /// <summary>
    /// Returns true only when the guard is bound to this session and was created with exactly these
    /// references, this inode number and this read kind.
    /// </summary>
    internal bool IsCurrentFor(IRandomAccessImageSource imageSource, FileReadOutcome blockGroup, uint inodeNumber, DirectoryReadKind readKind)
    {
        return ReferenceEquals(self, this) && guard.Matches(this, imageSource, blockGroup, inodeNumber, readKind);
    }

    /// <summary>
    /// Null returns false. Otherwise the observation must be the one recorded in the guard and must
    /// match this session and the guard's sync object.
    /// </summary>
    internal bool ConfirmObservation(DirectoryObservation observation)
    {
        return observation != null && guard.IsObservationCurrent(observation);
    }

    internal bool ConfirmResult(DirectoryReadResult result)
    {
        return result != null && guard.IsResultCurrent(result);
    }

    /// <summary>
    /// Accepted only while the session is open, only for an Entries read, only from this session's
    /// own handle, and only when the evidence passes MatchesEvidence. A second attachment throws
    /// even if it is the same object.
    /// </summary>
    internal void AttachEvidence(InodeReadHandle handle, object evidence)
    {
        ArgumentNullException.ThrowIfNull(handle, Resources.Messages.OwnerParameter());
        ArgumentNullException.ThrowIfNull(evidence, Resources.Messages.EvidenceParameter());
        if (Volatile.Read(ref state) != 1)
        {
            throw new InvalidOperationException(Resources.Messages.SessionClosedForEvidence());
        }

        if (ReadKind != DirectoryReadKind.Entries || !ReferenceEquals(InodeContext, handle) || !MatchesEvidence(evidence, null))
        {
            throw new ArgumentException(Resources.Messages.EvidenceMismatch());
        }

        if (Interlocked.CompareExchange(ref this.evidence, evidence, null) != null)
        {
            throw new InvalidOperationException(Resources.Messages.EvidenceAlreadyAttached());
        }
    }

    /// <summary>
    /// Delegates the directory walk to the directory reader and passes this session along. On
    /// success, the evidence must already be attached by then, or the method throws.
    /// </summary>
    private async ValueTask<DirectoryReadResult> ReadEntriesAsync(Ext4DirectoryReadOptions options, CancellationToken cancellationToken)
    {
        DirectoryReadSnapshot snapshot = await Ext4DirectoryReader.ReadDirectoryNode(
            ImageSource,
            InodeContext,
            options,
            this,
            cancellationToken).ConfigureAwait(false);
        // A failed walk is still committed as a result, carrying the walk's issues and metrics and
        // no view or observation.
        if (snapshot.GetStatus() != Ext4MetadataReadStatus.Success)
        {
            return CreateResult(
                snapshot.GetStatus(),
                snapshot.GetPayload().ExtentTreeResult,
                null,
                null,
                snapshot.GetIssues(),
                snapshot.GetMetrics());
        }

        // After a successful walk, a missing view, missing attached evidence or missing parent
        // evidence is treated as an internal inconsistency and throws rather than producing a
        // result.
        IExt4InodeView view = snapshot.Continuation
            ?? throw new InvalidOperationException(Resources.Messages.MissingDirectoryView());
        object attached = Volatile.Read(ref evidence)
            ?? throw new InvalidOperationException(Resources.Messages.MissingAttachedEvidence());
        ExtentEvidence parentEvidence = GetParentEvidence(attached)
            ?? throw new InvalidOperationException(Resources.Messages.MissingParentEvidence());
        DirectoryObservation observation = ObserveEvidence(attached, parentEvidence);
        return CreateResult(
            Ext4MetadataReadStatus.Success,
            snapshot.GetPayload().ExtentTreeResult,
            view,
            observation,
            Array.Empty<Ext4DirectoryIssue>(),
            snapshot.GetMetrics());
    }

    /// <summary>
    /// Reads only logical block 0. It applies the inode check and the block and byte limits,
    /// requires block 0 to be mapped, reads exactly one block, and parses it as an htree root or a
    /// linear block depending on the inode flag.
    /// </summary>
    private async ValueTask<DirectoryReadResult> ReadBlockAsync(Ext4DirectoryReadOptions options, CancellationToken cancellationToken)
    {
        // A true return means the inode was rejected for a root-block read. The reported issue is
        // included only when it is non-null.
        if (Ext4DirectoryReader.TryValidateInode(
                InodeContext,
                DirectoryReadKind.RootBlock,
                out Ext4MetadataReadStatus rejectedStatus,
                out Ext4DirectoryIssue rejectedIssue))
        {
            return CreateResult(
                rejectedStatus,
                BlockGroup.ExtentTreeResult,
                null,
                null,
                rejectedIssue == null ? Array.Empty<Ext4DirectoryIssue>() : new[] { rejectedIssue },
                EmptyMetrics);
        }

        Ext4InodeRecord inode = InodeContext.Inode;
        Ext4VolumeDescriptor volume = InodeContext.Volume;
        // A block limit of zero leaves no room even for the single block, so the read is reported
        // as Unsupported.
        if (options.MaximumBlocks == 0)
        {
            return CreateFailure(
                Ext4MetadataReadStatus.Unsupported,
                new Ext4DirectoryIssue(Ext4DirectoryIssueCode.DirectoryMaximumBlocksExceeded, InodeNumber, 0ul, null),
                EmptyMetrics);
        }

        // Example: with a 4096-byte block and MaximumBytes of 1024, the block would exceed the
        // byte budget, so the read is reported as Unsupported with a block-size issue.
        if (volume.BlockSize > options.MaximumBytes)
        {
            return CreateFailure(
                Ext4MetadataReadStatus.Unsupported,
                new Ext4DirectoryIssue(Ext4DirectoryIssueCode.DirectoryBlockSizeExceeded, InodeNumber, 0ul, null),
                EmptyMetrics);
        }

        // Finds the extent segment that covers logical block 0. The extent map is expected always
        // to have one, so its absence throws.
        Ext4ExtentSegment segment = ExtentSegmentLookup.FindSegment(BlockGroup.ExtentTreeResult.ExtentMap.Segments, 0ul)
            ?? throw new InvalidOperationException(Resources.Messages.MissingFirstSegment());
        if (segment.Kind == Ext4ExtentSegmentKind.Hole)
        {
            return CreateFailure(
                Ext4MetadataReadStatus.Unreadable,
                new Ext4DirectoryIssue(Ext4DirectoryIssueCode.SparseDirectoryBlock, InodeNumber, 0ul, null),
                EmptyMetrics);
        }

        if (segment.Kind == Ext4ExtentSegmentKind.Unwritten)
        {
            return CreateFailure(
                Ext4MetadataReadStatus.Unreadable,
                new Ext4DirectoryIssue(Ext4DirectoryIssueCode.UnwrittenDirectoryBlock, InodeNumber, 0ul, null),
                EmptyMetrics);
        }

        // Hole and unwritten segments were already reported above. Any other non-mapped kind, or a
        // mapped segment without a source offset, throws.
        if (segment.Kind != Ext4ExtentSegmentKind.Mapped || !segment.SourceOffset.HasValue)
        {
            throw new InvalidOperationException(Resources.Messages.UnexpectedFirstSegment());
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The buffer is exactly one block. A short read throws EndOfStreamException instead of
        // parsing a partial block.
        byte[] block = new byte[volume.BlockSize];
        ExtentFileReader reader = BlockGroup.Reader
            ?? throw new InvalidOperationException(Resources.Messages.MissingFileReader());
        int read = await reader.ReadAsync(0ul, block, cancellationToken).ConfigureAwait(false);
        if (read != block.Length)
        {
            throw new EndOfStreamException(Resources.Messages.ShortDirectoryBlockRead());
        }

        object blockEvidence;
        Ext4MetadataReadStatus status;
        Ext4DirectoryIssue issue;
        bool crossChecked;
        int entryCount;
        long bytesScanned;
        // Both branches fill the same five values from their evidence, so the code after them does
        // not depend on which parser ran.
        if ((inode.FlagsRaw & IndexedDirectoryFlag) != 0u)
        {
            Ext4Directories.DirectoryReader directoryReader = Ext4Directories.DirectoryReader.Create(InodeContext, options);
            DirectoryReadToken token = directoryReader.CreateRootRequest()
                ?? throw new InvalidOperationException(Resources.Messages.MissingRootRequest());
            // The reader must accept the root request for the full block length before the htree
            // parser opens a cursor on the block.
            directoryReader.AcceptRequest(token, block.Length);
            MetadataProof proof = HtreeBlockParser.GetInstance().OpenBlockCursor(block, token, this);
            blockEvidence = proof;
            status = proof.Evidence().Status;
            issue = proof.Evidence().Issue;
            crossChecked = proof.Evidence().IsComplete;
            entryCount = proof.Evidence().Children.Count;
            bytesScanned = proof.Evidence().Size;
        }
        else
        {
            // Carries the record, entry and name-byte limits from the options into the linear
            // scan.
            BlockSpan limits = new BlockSpan(options.MaximumRecords, options.MaximumEntries, options.MaximumNameBytes);
            BlockEvidence scan = DirectoryScanner.ScanVerified(block, 0ul, InodeContext, true, limits, this);
            blockEvidence = scan;
            status = scan.ExtentNode().GetReadStatus();
            issue = scan.ExtentNode().Issue;
            crossChecked = scan.ExtentNode().GetHasTail();
            entryCount = scan.ExtentNode().GetEntries().Count;
            bytesScanned = scan.ExtentNode().GetInnerOffset();
        }

        // Example: a cross-checked scan of 12 entries over 4096 bytes in a 4096-byte block gives
        // metrics of 1 block, 4096, 12, 0, the scanned byte count and 1, at the CrossChecked
        // level. Without cross-checking, the count is 0 and the level is StructuralOnly.
        Ext4MetadataIntegrityLevel integrityLevel = crossChecked
            ? Ext4MetadataIntegrityLevel.CrossChecked
            : Ext4MetadataIntegrityLevel.StructuralOnly;
        Ext4DirectoryReadMetrics metrics = new Ext4DirectoryReadMetrics(
            1,
            volume.BlockSize,
            entryCount,
            0,
            bytesScanned,
            crossChecked ? 1 : 0,
            integrityLevel);
        // A failed parse must carry an issue. The metrics already computed are kept, so they show
        // how far the parse got.
        if (status != Ext4MetadataReadStatus.Success)
        {
            return CreateFailure(
                status,
                issue ?? throw new InvalidOperationException(Resources.Messages.MissingFailureIssue()),
                metrics);
        }

        // The block evidence becomes the observation for a successful root-block result. That
        // result carries no inode view.
        ExtentEvidence parentEvidence = GetParentEvidence(blockEvidence)
            ?? throw new InvalidOperationException(Resources.Messages.MissingBlockEvidence());
        DirectoryObservation observation = ObserveEvidence(blockEvidence, parentEvidence);
        return CreateResult(
            Ext4MetadataReadStatus.Success,
            BlockGroup.ExtentTreeResult,
            null,
            observation,
            Array.Empty<Ext4DirectoryIssue>(),
            metrics);
    }

    /// <summary>
    /// Wraps a single issue with no view or observation. It goes through CreateResult, so it is
    /// committed and needs the open state.
    /// </summary>
    private DirectoryReadResult CreateFailure(Ext4MetadataReadStatus status, Ext4DirectoryIssue issue, Ext4DirectoryReadMetrics metrics)
    {
        return CreateResult(status, BlockGroup.ExtentTreeResult, null, null, new[] { issue }, metrics);
    }

    /// <summary>
    /// Observations are created only through the guard, which accepts one per session and requires
    /// the evidence to match this session.
    /// </summary>
    private DirectoryObservation ObserveEvidence(object evidence, ExtentEvidence parentEvidence)
    {
        if (Volatile.Read(ref state) != 1)
        {
            throw new InvalidOperationException(Resources.Messages.SessionClosedForObservation());
        }

        return guard.Observe(this, evidence, parentEvidence);
    }

    /// <summary>
    /// Builds a result linked to this session and the guard's sync object, then commits it. The
    /// guard keeps the first result and throws on any later one, so each session yields at most one
    /// result.
    /// </summary>
    private DirectoryReadResult CreateResult(
        Ext4MetadataReadStatus status,
        Ext4ExtentTreeReadResult extentTreeResult,
        IExt4InodeView? snapshot,
        DirectoryObservation? parentObservation,
        IEnumerable<Ext4DirectoryIssue> issues,
        Ext4DirectoryReadMetrics metrics)
    {
        if (Volatile.Read(ref state) != 1)
        {
            throw new InvalidOperationException(Resources.Messages.SessionClosedForResult());
        }

        DirectoryReadResult result = new DirectoryReadResult(
            this,
            guard.SyncRoot,
            status,
            extentTreeResult,
            snapshot,
            parentObservation,
            issues,
            metrics);
        return guard.Commit(result);
    }

    /// <summary>
    /// Evidence is valid when its type matches the directory layout, it checks out against this
    /// session, and it has parent evidence. When expectedParent is given, the parent must be that
    /// same object.
    /// </summary>
    private bool MatchesEvidence(object evidence, ExtentEvidence? expectedParent)
    {
        Ext4InodeRecord inode = InodeContext.Inode;
        // A null inode record is treated as indexed, so only htree proof evidence is accepted in
        // that case.
        bool indexed = inode == null || (inode.FlagsRaw & IndexedDirectoryFlag) != 0u;

        bool valid;
        ExtentEvidence? parentEvidence;
        if (indexed)
        {
            MetadataProof? proof = evidence as MetadataProof;
            valid = proof != null && proof.Matches(this);
            parentEvidence = proof?.ParentEvidence;
        }
        else
        {
            BlockEvidence? scan = evidence as BlockEvidence;
            valid = scan != null && scan.IsValidFor(this);
            parentEvidence = scan?.ParentEvidence;
        }

        return valid
            && parentEvidence != null
            && (expectedParent == null || ReferenceEquals(parentEvidence, expectedParent));
    }

    /// <summary>
    /// Extracts the parent evidence from either evidence type; any other object yields null, which
    /// callers turn into an exception.
    /// </summary>
    private static ExtentEvidence? GetParentEvidence(object evidence)
    {
        return evidence switch
        {
            MetadataProof proof => proof.ParentEvidence,
            BlockEvidence scan => scan.ParentEvidence,
            _ => null
        };
    }

    /// <summary>
    /// Pins the identity of one read and acts as the single place where its observation and result
    /// are recorded and later verified.
    /// </summary>
    private sealed class ReadSessionGuard
    {
        private readonly IRandomAccessImageSource imageSource;
        private readonly FileReadOutcome blockGroup;
        private readonly uint inodeNumber;
        private readonly DirectoryReadKind readKind;
        /// <summary>
        /// Set only by Create; Bind and Matches fail for a guard where it is false.
        /// </summary>
        private bool created;
        private DirectoryReadSession? session;
        private DirectoryObservation? observation;
        private DirectoryReadResult? result;

        /// <summary>
        /// Passed into observations and results so that they can be matched back to this specific
        /// guard.
        /// </summary>
        internal readonly object SyncRoot = new object();

        private ReadSessionGuard(IRandomAccessImageSource imageSource, FileReadOutcome blockGroup, uint inodeNumber, DirectoryReadKind readKind)
        {
            this.imageSource = imageSource;
            this.blockGroup = blockGroup;
            this.inodeNumber = inodeNumber;
            this.readKind = readKind;
        }

        internal static ReadSessionGuard Create(IRandomAccessImageSource imageSource, FileReadOutcome blockGroup, uint inodeNumber, DirectoryReadKind readKind)
        {
            return new ReadSessionGuard(imageSource, blockGroup, inodeNumber, readKind) { created = true };
        }

        internal void Bind(DirectoryReadSession session)
        {
            ArgumentNullException.ThrowIfNull(session, Resources.Messages.OwnerParameter());
            if (!created || Interlocked.CompareExchange(ref this.session, session, null) != null)
            {
                throw new InvalidOperationException(Resources.Messages.SessionAlreadyBound());
            }
        }

        /// <summary>
        /// Identity is compared by reference for the image source, the read outcome and the
        /// session. The inode number and read kind are compared by value.
        /// </summary>
        internal bool Matches(
            DirectoryReadSession session,
            IRandomAccessImageSource imageSource,
            FileReadOutcome blockGroup,
            uint inodeNumber,
            DirectoryReadKind readKind)
        {
            return created
                && ReferenceEquals(Volatile.Read(ref this.session), session)
                && ReferenceEquals(this.imageSource, imageSource)
                && ReferenceEquals(this.blockGroup, blockGroup)
                && this.inodeNumber == inodeNumber
                && this.readKind == readKind;
        }

        /// <summary>
        /// Records the first observation only. The guard must match the session's own properties,
        /// and the evidence must match the given parent, before anything is stored.
        /// </summary>
        internal DirectoryObservation Observe(DirectoryReadSession session, object evidence, ExtentEvidence parentEvidence)
        {
            if (!Matches(session, session.ImageSource, session.BlockGroup, session.InodeNumber, session.ReadKind)
                || !session.MatchesEvidence(evidence, parentEvidence))
            {
                throw new ArgumentException(Resources.Messages.ObservationMismatch());
            }

            DirectoryObservation created = new DirectoryObservation(session, SyncRoot, evidence, parentEvidence);
            if (Interlocked.CompareExchange(ref observation, created, null) != null)
            {
                throw new InvalidOperationException(Resources.Messages.ObservationAlreadyRecorded());
            }

            return created;
        }

        /// <summary>
        /// Accepts a result only if it names the bound session as its volume, matches the session
        /// and the sync object, and no result was committed before. Otherwise it throws.
        /// </summary>
        internal DirectoryReadResult Commit(DirectoryReadResult result)
        {
            ArgumentNullException.ThrowIfNull(result, Resources.Messages.ResultParameter());
            if (!ReferenceEquals(result.Volume, session)
                || session == null
                || !result.Matches(session, SyncRoot)
                || Interlocked.CompareExchange(ref this.result, result, null) != null)
            {
                throw new InvalidOperationException(Resources.Messages.ResultCommitRejected());
            }

            return result;
        }

        /// <summary>
        /// Current means it is the exact recorded observation and it still matches the bound
        /// session and the sync object.
        /// </summary>
        internal bool IsObservationCurrent(DirectoryObservation candidate)
        {
            return ReferenceEquals(Volatile.Read(ref observation), candidate)
                && session != null
                && candidate.Matches(session, SyncRoot);
        }

        /// <summary>
        /// Beyond being the recorded result, the result must point at the bound session and match
        /// the guard's identity, and its extent tree result must be the outcome's own instance.
        /// </summary>
        internal bool IsResultCurrent(DirectoryReadResult candidate)
        {
            if (ReferenceEquals(Volatile.Read(ref result), candidate)
                && ReferenceEquals(candidate.Volume, session)
                && session != null
                && candidate.Matches(session, SyncRoot)
                && Matches(session, imageSource, candidate.Volume().BlockGroup, candidate.Volume().InodeNumber, candidate.Volume().ReadKind)
                && ReferenceEquals(candidate.ExtentTreeResult, candidate.Volume().BlockGroup.ExtentTreeResult))
            {
                // A view, when present, must belong to the session's inode handle. An attached
                // observation must itself be current, so one stale part makes the whole result not
                // current.
                if (candidate.Snapshot == null || ReferenceEquals(candidate.Snapshot.GetHandle(), candidate.Volume().InodeContext))
                {
                    return candidate.ParentObservation == null || IsObservationCurrent(candidate.ParentObservation);
                }
            }

            return false;
        }
    }
}
