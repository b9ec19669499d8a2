/*
 * Guards a single symbolic-link target read so that each step runs once, in order, against the
 * exact image, volume, inode, limit and resolver the reader was created with. Ext4PathReader is a
 * thin handle, and everything it records lives in the private ReaderState, which checks ownership
 * through IsActiveFor before it changes anything. The expected sequence is Create, then
 * SetCancellationToken, TryGetPathBudget, GetTreeOptions and ReadSymlinkTargetAsync, and finally
 * one issue and one result through the Create methods. Issues, results and extent-tree reads are
 * each recorded at most once. The Is…Current methods later confirm that a given object is the one
 * this reader recorded.
 */
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;
namespace Acquisition;
/// <summary>One-shot reader of a symbolic link target, bound to one image, volume, inode and budget.</summary>
internal sealed class Ext4PathReader
{
    /// <summary>
    /// Holds everything this reader records. Issues and results identify their reader by comparing
    /// its SyncRoot with the state's own lock object.
    /// </summary>
    private readonly ReaderState state;
    private readonly Ext4PathReader self;
    /// <summary>
    /// Set only by SetCancellationToken and later used by VerifyImageAndCreateTargetTooLongResult.
    /// cancellationTokenSet makes the binding one-time, and both ReadSymlinkTargetAsync and
    /// VerifyImageAndCreateTargetTooLongResult require it.
    /// </summary>
    private CancellationToken boundCancellationToken;
    private bool cancellationTokenSet;

    /// <summary>
    /// Reachable only through Create. The factory check rejects a ReaderState built without the
    /// private FactoryToken, and SetOwner throws if the state already has a reader, so one state
    /// never backs two readers.
    /// </summary>
    private Ext4PathReader(ReaderState state)
    {
        if (!state.IsCreatedByFactory)
        {
            throw new InvalidOperationException(Resources.Messages.BMB());
        }

        this.state = state;
        self = this;
        state.SetOwner(this);
    }

    private bool IsOriginal => ReferenceEquals(self, this);

    private object SyncRoot => state.SyncRoot;

    /// <exception cref="ArgumentOutOfRangeException"><paramref name="limit"/> is negative.</exception>
    internal static Ext4PathReader Create(
        IRandomAccessImageSource imageSource,
        Ext4VolumeDescriptor volumeDescriptor,
        Ext4InodeRecord inode,
        int limit,
        Ext4PathBudget resolver)
    {
        // Null arguments and a negative limit are rejected before any state exists. A limit of
        // zero is accepted.
        ArgumentNullException.ThrowIfNull(imageSource, Resources.Messages.Km());
        ArgumentNullException.ThrowIfNull(volumeDescriptor, Resources.Messages.Bge());
        ArgumentNullException.ThrowIfNull(inode, Resources.Messages.Bij());
        ArgumentNullException.ThrowIfNull(resolver, Resources.Messages.BMb());
        if (limit < 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.BMC());
        }

        // In the code shown, limit is used only in the IsActiveFor identity comparison.
        return new Ext4PathReader(new ReaderState(imageSource, volumeDescriptor, inode, limit, resolver, Token));
    }

    /// <summary>
    /// Returns true only while this reader still owns its state and every argument is the same
    /// instance it was created with, with limit compared by value. A new but equal volume
    /// descriptor returns false.
    /// </summary>
    internal bool IsCurrent(
        IRandomAccessImageSource imageSource,
        Ext4VolumeDescriptor volumeDescriptor,
        Ext4InodeRecord inode,
        int limit,
        Ext4PathBudget resolver) =>
        state.IsActiveFor(this, imageSource, volumeDescriptor, inode, limit, resolver);

    /// <summary>
    /// Must run once, with a decision that matches this inode, before IsIssueCurrent or
    /// IsResultCurrent can return true. A second call or a decision for another inode throws.
    /// </summary>
    internal void SetInodeValidator(FilePayloadDecision decision)
    {
        state.SetInodeValidator(this, decision);
    }

    /// <summary>
    /// One-time binding: a second call throws even when it passes the same token.
    /// </summary>
    internal void SetCancellationToken(CancellationToken cancellationToken)
    {
        if (!IsOriginal || cancellationTokenSet)
        {
            throw new InvalidOperationException(Resources.Messages.BMc());
        }

        boundCancellationToken = cancellationToken;
        cancellationTokenSet = true;
    }

    /// <summary>
    /// Asks the resolver to begin an inode read. This may be called once per reader, and a false
    /// result leaves GetTreeOptions unusable. On refusal, dimension names the budget that was
    /// refused, which CreateBudgetResult can report.
    /// </summary>
    internal bool TryGetPathBudget(out Ext4PathBudgetDimension dimension) =>
        state.TryGetBudget(this, out dimension);

    /// <summary>
    /// Throws unless the budget was granted and no extent-tree read has been recorded yet.
    /// </summary>
    internal Ext4ExtentTreeReadOptions GetTreeOptions() => state.GetTreeOptions(this);

    internal async ValueTask<FileReadOutcome> ReadSymlinkTargetAsync(
        Ext4ExtentTreeReadOptions treeOptions,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(treeOptions, Resources.Messages.Cg());
        // Requires SetCancellationToken to have run first.
        if (!IsOriginal || !cancellationTokenSet)
        {
            throw new InvalidOperationException(Resources.Messages.bKN());
        }

        // The image is checked on both sides of the await, so the outcome is recorded only when
        // both checks complete without throwing.
        SymlinkTargetReader.VerifyImageUnchanged(state.Source, cancellationToken);
        FileReadOutcome outcome = await ExtentFileReader.OpenAsync(
            state.Source,
            state.Inode.InodeNumber,
            Ext4FileType.SymbolicLink,
            ExtentPayloadKind.SymbolicLink,
            treeOptions,
            cancellationToken).ConfigureAwait(false);
        SymlinkTargetReader.VerifyImageUnchanged(state.Source, cancellationToken);
        // Hands the outcome to the resolver and stores it. A second read through this reader
        // throws here, because a tree result is already set.
        state.SetExtentTreeRead(this, outcome);
        return outcome;
    }

    internal bool IsExtentTreeResultCurrent(Ext4ExtentTreeReadResult extentTreeReadResult) =>
        state.IsExtentTreeCurrent(this, extentTreeReadResult);

    /// <summary>
    /// Charges byteCount to the resolver's symlink-target budget. There is no once-only guard, so
    /// each call is charged again.
    /// </summary>
    internal void SetBudgetLimit(int byteCount)
    {
        state.SetBudget(this, byteCount);
    }

    /// <summary>
    /// Builds the issue, whose constructor enforces the shape allowed for its code, and records it
    /// as this reader's only issue. A second call throws in SetIssue, even if the first issue never
    /// reached a result. Missing evidence lists become empty arrays.
    /// </summary>
    internal Ext4PathReadIssue CreateIssue(
        Ext4PathIssueCode code,
        long? offset,
        ulong? byteCount = null,
        Ext4PathBudgetDimension? budget = null,
        IEnumerable<Ext4MetadataIssue>? metadataIssues = null,
        IEnumerable<Ext4ExtentMapIssue>? extentMapIssues = null,
        IEnumerable<Ext4FilePayloadIssue>? filePayloadIssues = null)
    {
        Ext4PathReadIssue issue = new(
            this,
            code,
            offset,
            byteCount,
            budget,
            metadataIssues ?? Array.Empty<Ext4MetadataIssue>(),
            extentMapIssues ?? Array.Empty<Ext4ExtentMapIssue>(),
            filePayloadIssues ?? Array.Empty<Ext4FilePayloadIssue>());
        state.SetIssue(issue);
        return issue;
    }

    /// <summary>
    /// Records a success result that carries data and no issue. As with CreateResult, a reader
    /// accepts only one result.
    /// </summary>
    internal Ext4ReadOutcome CreateSuccessResult(
        byte[] data,
        int dataLength,
        Ext4ExtentTreeReadResult extentTreeReadResult)
    {
        Ext4ReadOutcome result = new(
            this,
            Ext4MetadataReadStatus.Success,
            null,
            data,
            dataLength,
            extentTreeReadResult);
        state.SetResult(result);
        return result;
    }

    /// <summary>
    /// Used for failures, so data is always null. For IsResultCurrent to accept the result, the
    /// issue must be the one recorded by CreateIssue on this reader.
    /// </summary>
    internal Ext4ReadOutcome CreateResult(
        Ext4MetadataReadStatus status,
        Ext4PathReadIssue issue,
        int dataLength,
        Ext4ExtentTreeReadResult? extentTreeReadResult)
    {
        Ext4ReadOutcome result = new(
            this,
            status,
            issue,
            null,
            dataLength,
            extentTreeReadResult);
        state.SetResult(result);
        return result;
    }

    /// <summary>
    /// Checks the image using the token bound by SetCancellationToken, then builds the too-long
    /// result. Because that records both an issue and a result, this throws if either was already
    /// recorded.
    /// </summary>
    internal Ext4ReadOutcome VerifyImageAndCreateTargetTooLongResult()
    {
        if (!cancellationTokenSet)
        {
            throw new InvalidOperationException(Resources.Messages.BMD());
        }

        return SymlinkTargetReader.VerifyImageAndReturn(state.Source, boundCancellationToken, CreateTargetTooLongResult());
    }

    internal Ext4ReadOutcome CreateTargetTooLongResult()
    {
        // checked makes an overflow of SourceOffset + 4 throw OverflowException instead of
        // wrapping to a negative offset.
        long? offset = checked(state.Inode.SourceOffset + 4L);
        // Ext4PathReadIssue requires a budget dimension for BudgetExceeded, so the symlink-target
        // dimension is always supplied here.
        Ext4PathBudgetDimension? budget = Ext4PathBudgetDimension.SymlinkTargetBytes;
        return CreateResult(
            Ext4MetadataReadStatus.BudgetExceeded,
            CreateIssue(Ext4PathIssueCode.BudgetExceeded, offset, null, budget),
            0,
            null);
    }

    /// <summary>
    /// Reports the dimension returned by a refused TryGetPathBudget. The offset is left null, which
    /// the BudgetExceeded shape allows.
    /// </summary>
    internal Ext4ReadOutcome CreateBudgetResult(Ext4PathBudgetDimension dimension)
    {
        Ext4PathBudgetDimension? budget = dimension;
        return CreateResult(
            Ext4MetadataReadStatus.BudgetExceeded,
            CreateIssue(Ext4PathIssueCode.BudgetExceeded, null, null, budget),
            0,
            null);
    }

    internal bool IsIssueCurrent(Ext4PathReadIssue issue) => state.IsIssueFor(this, issue);

    internal bool IsResultCurrent(Ext4ReadOutcome result) => state.IsResultFor(this, result);

    /// <summary>
    /// Static sentinel that only this class can create. ReaderState compares against it by
    /// reference to mark states built by the factory.
    /// </summary>
    private static readonly FactoryToken Token = new();

    private sealed class FactoryToken
    {
        internal FactoryToken()
        {
        }
    }

    /// <summary>
    /// Mutable record of one read: the fixed bindings, one-shot slots for the issue, result,
    /// validator and tree read, and the budget flags. Slots filled with Interlocked.CompareExchange
    /// keep only the first value offered.
    /// </summary>
    private sealed class ReaderState
    {
        private readonly IRandomAccessImageSource source;
        private readonly Ext4VolumeDescriptor volume;
        private readonly Ext4InodeRecord inode;
        private readonly int limit;
        private readonly Ext4PathBudget resolver;
        private Ext4PathReader? owner;
        private Ext4PathReadIssue? issue;
        private Ext4ReadOutcome? result;
        private FilePayloadDecision? inodeValidator;
        private FileReadOutcome? extentTreeRead;
        private Ext4ExtentTreeReadResult? extentTreeResult;
        /// <summary>
        /// budgetChecked makes TryGetBudget single-use. budgetGranted keeps its answer and gates
        /// GetTreeOptions and SetExtentTreeRead.
        /// </summary>
        private bool budgetChecked;
        private bool budgetGranted;
        private readonly bool createdByFactory;
        private readonly object syncRoot = new();

        internal ReaderState(
            IRandomAccessImageSource source,
            Ext4VolumeDescriptor volume,
            Ext4InodeRecord inode,
            int limit,
            Ext4PathBudget resolver,
            FactoryToken factoryToken)
        {
            this.source = source;
            this.volume = volume;
            this.inode = inode;
            this.limit = limit;
            this.resolver = resolver;
            createdByFactory = ReferenceEquals(factoryToken, Token);
        }

        internal object SyncRoot => syncRoot;

        internal Ext4InodeRecord Inode => inode;

        internal IRandomAccessImageSource Source => source;

        internal bool IsCreatedByFactory => createdByFactory;

        /// <summary>
        /// Attaches the first reader and refuses any later one.
        /// </summary>
        internal void SetOwner(Ext4PathReader reader)
        {
            if (Interlocked.CompareExchange(ref owner, reader, null) is not null)
            {
                throw new InvalidOperationException(Resources.Messages.bKi());
            }
        }

        /// <summary>
        /// The methods that change state pass in the state's own bindings, so for them only the
        /// reader checks can fail: factory-built, owner and shared SyncRoot. IsCurrent passes the
        /// caller's values, which must match by reference.
        /// </summary>
        internal bool IsActiveFor(
            Ext4PathReader reader,
            IRandomAccessImageSource actualSource,
            Ext4VolumeDescriptor actualVolume,
            Ext4InodeRecord actualInode,
            int actualLimit,
            Ext4PathBudget actualResolver) =>
            createdByFactory
            && reader.IsOriginal
            && ReferenceEquals(owner, reader)
            && ReferenceEquals(reader.SyncRoot, syncRoot)
            && ReferenceEquals(source, actualSource)
            && ReferenceEquals(volume, actualVolume)
            && ReferenceEquals(inode, actualInode)
            && limit == actualLimit
            && ReferenceEquals(resolver, actualResolver);

        internal void SetInodeValidator(Ext4PathReader reader, FilePayloadDecision decision)
        {
            if (!IsActiveFor(reader, source, volume, inode, limit, resolver)
                || !decision.MatchesInode(inode)
                || Interlocked.CompareExchange(ref inodeValidator, decision, null) is not null)
            {
                throw new InvalidOperationException(Resources.Messages.bKJ());
            }
        }

        /// <summary>
        /// budgetChecked is set before the resolver is asked. If TryBeginInodeRead throws, the call
        /// still cannot be retried and budgetGranted stays false.
        /// </summary>
        internal bool TryGetBudget(Ext4PathReader reader, out Ext4PathBudgetDimension dimension)
        {
            if (!IsActiveFor(reader, source, volume, inode, limit, resolver) || budgetChecked)
            {
                throw new InvalidOperationException(Resources.Messages.bKj());
            }

            budgetChecked = true;
            budgetGranted = resolver.TryBeginInodeRead(out dimension);
            return budgetGranted;
        }

        internal Ext4ExtentTreeReadOptions GetTreeOptions(Ext4PathReader reader)
        {
            if (!IsActiveFor(reader, source, volume, inode, limit, resolver)
                || !budgetGranted
                || extentTreeResult is not null)
            {
                throw new InvalidOperationException(Resources.Messages.bKK());
            }

            // A null TreeOptions on the resolver's remaining budget becomes an
            // InvalidOperationException.
            return resolver.RemainingBudget().TreeOptions
                ?? throw new InvalidOperationException(Resources.Messages.bKk());
        }

        /// <summary>
        /// Requires a granted budget and no earlier tree read. The resolver is told about the tree
        /// result before it is stored, so if CompleteExtentTreeRead throws, nothing is recorded and
        /// both fields stay null.
        /// </summary>
        internal void SetExtentTreeRead(Ext4PathReader reader, FileReadOutcome outcome)
        {
            ArgumentNullException.ThrowIfNull(outcome, Resources.Messages.Bid());
            Ext4ExtentTreeReadResult treeResult = outcome.ExtentTreeResult;
            if (!IsActiveFor(reader, source, volume, inode, limit, resolver)
                || !budgetGranted
                || extentTreeRead is not null
                || extentTreeResult is not null
                || !ReferenceEquals(outcome.ExtentTreeResult, treeResult))
            {
                throw new InvalidOperationException(Resources.Messages.bKL());
            }

            resolver.CompleteExtentTreeRead(treeResult);
            extentTreeRead = outcome;
            extentTreeResult = treeResult;
        }

        /// <summary>
        /// A null tree result is never current.
        /// </summary>
        internal bool IsExtentTreeCurrent(Ext4PathReader reader, Ext4ExtentTreeReadResult? treeResult) =>
            IsActiveFor(reader, source, volume, inode, limit, resolver)
            && treeResult is not null
            && ReferenceEquals(extentTreeResult, treeResult);

        internal void SetBudget(Ext4PathReader reader, int byteCount)
        {
            if (!IsActiveFor(reader, source, volume, inode, limit, resolver))
            {
                throw new InvalidOperationException(Resources.Messages.bKl());
            }

            resolver.ConsumeSymlinkTargetBytes(byteCount);
        }

        /// <summary>
        /// Accepts only an issue whose owner shares this state's SyncRoot, which means this state's
        /// reader built it. The first issue accepted is the one kept.
        /// </summary>
        internal void SetIssue(Ext4PathReadIssue pathIssue)
        {
            if (!ReferenceEquals(pathIssue.Owner.SyncRoot, syncRoot)
                || !pathIssue.Owner.IsOriginal
                || Interlocked.CompareExchange(ref issue, pathIssue, null) is not null)
            {
                throw new InvalidOperationException(Resources.Messages.bKM());
            }
        }

        /// <summary>
        /// Same rule as SetIssue, applied through the result's Operation. Only the first result is
        /// kept.
        /// </summary>
        internal void SetResult(Ext4ReadOutcome readResult)
        {
            if (!ReferenceEquals(readResult.Operation.SyncRoot, syncRoot)
                || !readResult.Operation.IsOriginal
                || Interlocked.CompareExchange(ref result, readResult, null) is not null)
            {
                throw new InvalidOperationException(Resources.Messages.bKm());
            }
        }

        /// <summary>
        /// Beyond the identity checks, an issue counts as current only once SetInodeValidator has
        /// stored a decision that still matches the inode. Volatile.Read pairs with the
        /// CompareExchange in SetIssue.
        /// </summary>
        internal bool IsIssueFor(Ext4PathReader reader, Ext4PathReadIssue pathIssue) =>
            IsActiveFor(reader, source, volume, inode, limit, resolver)
            && inodeValidator is not null
            && inodeValidator.MatchesInode(inode)
            && ReferenceEquals(Volatile.Read(ref issue), pathIssue)
            && ReferenceEquals(pathIssue.Owner, reader);

        /// <summary>
        /// A result is current when it is the stored one, its issue (if any) is itself current, and
        /// its tree result agrees with what was recorded. For example, a result carrying tree
        /// result X needs SetExtentTreeRead to have stored X, while a result from
        /// CreateBudgetResult, which carries none, fails once any tree read was recorded.
        /// </summary>
        internal bool IsResultFor(Ext4PathReader reader, Ext4ReadOutcome readResult)
        {
            if (IsActiveFor(reader, source, volume, inode, limit, resolver)
                && (inodeValidator?.MatchesInode(inode) ?? false)
                && ReferenceEquals(Volatile.Read(ref result), readResult)
                && ReferenceEquals(readResult.Operation, reader)
                && (readResult.Source() is null || IsIssueFor(reader, readResult.Source())))
            {
                if (readResult.ExtentTreeResult() is not null)
                {
                    return IsExtentTreeCurrent(reader, readResult.ExtentTreeResult());
                }

                return extentTreeResult is null;
            }

            return false;
        }
    }
}
/// <summary>Ensures a path issue has exactly the evidence shape that its code allows.</summary>
internal sealed class Ext4PathReadIssue
{
    private const Ext4PathIssueCode SymlinkTargetReadFailed =
        Ext4PathIssueCode.SymlinkTargetReadFailed;

    private const Ext4PathIssueCode SymlinkTargetOpenFailed =
        Ext4PathIssueCode.SymlinkTargetOpenFailed;

    /// <summary>
    /// Rejects an undefined or default code or budget dimension, takes a snapshot of the evidence,
    /// and then checks the whole combination in ValidateShape.
    /// </summary>
    internal Ext4PathReadIssue(
        Ext4PathReader owner,
        Ext4PathIssueCode code,
        long? offset,
        ulong? byteCount,
        Ext4PathBudgetDimension? budget,
        IEnumerable<Ext4MetadataIssue> metadataIssues,
        IEnumerable<Ext4ExtentMapIssue> extentMapIssues,
        IEnumerable<Ext4FilePayloadIssue> filePayloadIssues)
    {
        ArgumentNullException.ThrowIfNull(owner, Resources.Messages.BhS());
        if (!Enum.IsDefined(code) || code == default)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.aUk());
        }

        if (budget is { } dimension)
        {
            if (!Enum.IsDefined(dimension) || dimension == default)
            {
                throw new ArgumentOutOfRangeException(Resources.Messages.BLh());
            }
        }

        Owner = owner;
        Code = code;
        Offset = offset;
        ByteCount = byteCount;
        Budget = budget;
        MetadataIssues = EvidenceCopy(
            metadataIssues,
            Resources.Messages.BLI());
        ExtentMapIssues = EvidenceCopy(
            extentMapIssues,
            Resources.Messages.BLJ());
        FilePayloadIssues = EvidenceCopy(
            filePayloadIssues,
            Resources.Messages.BLj());
        ValidateShape();
    }
    internal Ext4PathReader Owner { get; }
    internal Ext4PathIssueCode Code { get; }
    internal long? Offset { get; }
    internal ulong? ByteCount { get; }
    internal Ext4PathBudgetDimension? Budget { get; }
    internal IReadOnlyList<Ext4MetadataIssue> MetadataIssues { get; }
    internal IReadOnlyList<Ext4ExtentMapIssue> ExtentMapIssues { get; }
    internal IReadOnlyList<Ext4FilePayloadIssue> FilePayloadIssues { get; }

    /// <summary>
    /// Requires both that this reader created the issue and that its state still treats it as
    /// current. That in turn needs SetInodeValidator to have run.
    /// </summary>
    internal bool IsOwnedBy(Ext4PathReader reader) =>
        ReferenceEquals(Owner, reader) && reader.IsIssueCurrent(this);

    /// <summary>
    /// Each code fixes which fields may be present. BudgetExceeded needs a budget and no
    /// file-payload issues. Shape and fork-pending need only an offset, and encoding also allows a
    /// byte count. Policy-pending needs exactly one file-payload issue at the same offset.
    /// Open-failed needs metadata or extent-map evidence. Read-failed needs a byte count and no
    /// offset. Any other code fails.
    /// </summary>
    private void ValidateShape()
    {
        bool hasNoIssues = MetadataIssues.Count == 0
            && ExtentMapIssues.Count == 0
            && FilePayloadIssues.Count == 0;
        // For example, SymlinkTargetReadFailed with Offset 0 fails because that code forbids an
        // offset, and BudgetExceeded with a null Budget fails its HasValue test.
        bool valid = Code switch
        {
            Ext4PathIssueCode.BudgetExceeded =>
                Budget.HasValue && FilePayloadIssues.Count == 0,
            Ext4PathIssueCode.InvalidSymlinkShape
                or Ext4PathIssueCode.SymlinkTargetForkPending =>
                Offset.HasValue
                && !ByteCount.HasValue
                && Budget is null
                && hasNoIssues,
            Ext4PathIssueCode.InvalidSymlinkEncoding =>
                Offset.HasValue
                && Budget is null
                && hasNoIssues,
            Ext4PathIssueCode.SymlinkTargetPolicyPending =>
                Offset.HasValue
                && !ByteCount.HasValue
                && Budget is null
                && MetadataIssues.Count == 0
                && ExtentMapIssues.Count == 0
                && FilePayloadIssues.Count == 1
                && Offset.Value == FilePayloadIssues[0].Offset,
            SymlinkTargetOpenFailed =>
                !ByteCount.HasValue
                && Budget is null
                && FilePayloadIssues.Count == 0
                && (MetadataIssues.Count != 0
                    || ExtentMapIssues.Count != 0),
            SymlinkTargetReadFailed =>
                !Offset.HasValue
                && ByteCount.HasValue
                && Budget is null
                && hasNoIssues,
            _ => false,
        };
        if (!valid)
        {
            throw new ArgumentException(
                Resources.Messages.BMd());
        }
    }

    /// <summary>
    /// Copies the issues into a new list wrapped as read-only, so later changes to the caller's
    /// collection cannot alter the issue. The sequence is enumerated once, and a null element
    /// throws, naming parameterName.
    /// </summary>
    private static IReadOnlyList<TIssue> EvidenceCopy<TIssue>(
        IEnumerable<TIssue> issues,
        string parameterName)
        where TIssue : class
    {
        ArgumentNullException.ThrowIfNull(issues, Resources.Messages.Ch());
        List<TIssue> copy = new();
        foreach (TIssue issue in issues)
        {
            if (issue is null)
            {
                throw new ArgumentException(
                    Resources.Messages.BME(),
                    parameterName);
            }

            copy.Add(issue);
        }

        return new System.Collections.ObjectModel.ReadOnlyCollection<TIssue>(copy);
    }
}
