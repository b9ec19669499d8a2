/*
 * Validates and packages the evidence gathered while reading one ext4 directory, so that any
 * object that exists has already passed its consistency checks. BlockEvidence links a scan result
 * at directory offset zero to the parent extent evidence. DirectoryObservation copies four values
 * from extent evidence and later derives them again from its source to confirm them.
 * DirectoryReadResult accepts only certain combinations of status, issues and metrics, tied to the
 * session's extent tree result. Every constructor throws ArgumentException on a mismatch, and the
 * IsCurrentFor and Matches methods check the stored objects again by reference against a candidate
 * session and token.
 */
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition
{
internal sealed class BlockEvidence
{
    private readonly BlockEvidence self;
    private readonly object token;
    private readonly DirectoryReadSession session;
    private readonly DirectoryScanResult scanResult;
    private readonly ExtentEvidence parentEvidence;
    internal BlockEvidence(DirectoryReadSession session, object token, DirectoryScanResult scanResult, ExtentEvidence parentEvidence)
    {
        System.ArgumentNullException.ThrowIfNull(session, Resources.Messages.BhS());
        System.ArgumentNullException.ThrowIfNull(token, Resources.Messages.BiR());
        System.ArgumentNullException.ThrowIfNull(scanResult, Resources.Messages.BKz());
        // The token must be the scanner sentinel, and the scan result must use the session's own
        // inode object, offset zero and an indexed layout. Parent evidence must be given exactly
        // when the read status is Success. When it is given, a hash is required, Matches must
        // hold, and its FileOffset must fall inside the first block: with a block size of 4096,
        // offsets 0 to 4095 pass and 4096 throws.
        if (!DirectoryScanner.IsSentinel(token) || !ReferenceEquals(scanResult.GetInode(), session.InodeContext) || scanResult.GetDirectoryOffset() != 0UL || !scanResult.GetIsIndexed() || (scanResult.GetReadStatus() == Ext4MetadataReadStatus.Success) != (parentEvidence != null) || (parentEvidence != null && (!scanResult.GetHashValue().HasValue || !parentEvidence.Matches(session.InodeContext, scanResult.GetHashValue()!.Value, parentEvidence.FileOffset()) || parentEvidence.FileOffset() < scanResult.GetDirectoryOffset() || parentEvidence.FileOffset() >= checked(scanResult.GetDirectoryOffset() + (ulong)session.InodeContext.Volume.BlockSize))))
            throw new System.ArgumentException(Resources.Messages.Bkn());
        this.session = session;
        this.token = token;
        this.scanResult = scanResult;
        this.parentEvidence = parentEvidence;
        this.self = this;
    }

    internal DirectoryReadSession Volume()
    => session;

    internal DirectoryScanResult ExtentNode()
    => scanResult;

    internal ExtentEvidence ParentEvidence
    => parentEvidence;

    /// <summary>
    /// Repeats the constructor's checks against the candidate session, except the FileOffset range
    /// check, and also requires that the candidate is the stored session object.
    /// </summary>
    internal bool IsValidFor(DirectoryReadSession candidate)
    => ReferenceEquals(self, this) && ReferenceEquals(Volume(), candidate) && DirectoryScanner.IsSentinel(token) && ReferenceEquals(ExtentNode().GetInode(), candidate.InodeContext) && ExtentNode().GetDirectoryOffset() == 0UL && ExtentNode().GetIsIndexed() && (ExtentNode().GetReadStatus() == Ext4MetadataReadStatus.Success) == (ParentEvidence != null) &&
       (ParentEvidence == null || (ExtentNode().GetHashValue().HasValue && ParentEvidence.Matches(candidate.InodeContext, ExtentNode().GetHashValue()!.Value, ParentEvidence.FileOffset())));
}

internal sealed class DirectoryObservation
{
    private readonly DirectoryReadSession session;
    private readonly object token;
    private readonly object source;
    private readonly uint inodeNumber;
    private readonly uint generation;
    private readonly ulong blockOffset;
    private readonly long size;
    /// <summary>
    /// Source is not type-checked here, but Matches later returns false unless it is a
    /// MetadataProof or a BlockEvidence that is still valid for the session.
    /// </summary>
    internal DirectoryObservation(DirectoryReadSession session, object token, object source, ExtentEvidence evidence)
    {
        System.ArgumentNullException.ThrowIfNull(session, Resources.Messages.BhS());
        System.ArgumentNullException.ThrowIfNull(token, Resources.Messages.BkO());
        System.ArgumentNullException.ThrowIfNull(source, Resources.Messages.Bko());
        System.ArgumentNullException.ThrowIfNull(evidence, Resources.Messages.BkP());
        // Rejects evidence that belongs to a different inode than the session, so InodeNumber
        // always equals the session's inode number.
        if (evidence.InodeNumber() != session.InodeNumber)
            throw new System.ArgumentException(Resources.Messages.Bkp(), Resources.Messages.BkP());
        this.session = session;
        this.token = token;
        this.source = source;
        this.inodeNumber = evidence.InodeNumber();
        // Generation stores the evidence's BlockSize value and Size stores its SourceOffset value;
        // Matches compares the same pairs, so both places must keep this mapping.
        this.generation = evidence.BlockSize();
        this.blockOffset = evidence.FileOffset();
        this.size = evidence.SourceOffset();
    }

    internal uint InodeNumber()
    => inodeNumber;

    internal uint Generation()
    => generation;

    internal ulong BlockOffset()
    => blockOffset;

    internal long Size()
    => size;

    /// <summary>
    /// After the reference check, the session decides through ConfirmObservation whether this
    /// observation is still current.
    /// </summary>
    internal bool IsCurrentFor(DirectoryReadSession candidate)
    => ReferenceEquals(session, candidate) && candidate.ConfirmObservation(this);

    internal bool Matches(DirectoryReadSession candidate, object candidateToken)
    {
        if (!ReferenceEquals(session, candidate) || !ReferenceEquals(token, candidateToken))
            return false;
        // Recovers the parent extent evidence from the source, but only while that source still
        // validates against the candidate; any other source type gives null.
        ExtentEvidence? evidence = source switch
        {
            MetadataProof proof when proof.Matches(candidate) => proof.ParentEvidence,
            BlockEvidence block when block.IsValidFor(candidate) => block.ParentEvidence,
            _ => null
        };
        // All four copied values must equal the freshly recovered evidence, so evidence that
        // changed since construction makes the match fail.
        return evidence != null && evidence.InodeNumber() == InodeNumber() && evidence.BlockSize() == Generation() && evidence.FileOffset() == BlockOffset() && evidence.SourceOffset() == Size();
    }
}

internal sealed class DirectoryReadResult
{
    /// <summary>
    /// One shared empty list serves every result that has no issues.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyList<Ext4DirectoryIssue> noIssues = System.Array.Empty<Ext4DirectoryIssue>();
    private readonly object token;
    private readonly DirectoryReadSession session;
    private readonly Ext4MetadataReadStatus status;
    private readonly Ext4ExtentTreeReadResult extentTreeResult;
    private readonly global::App.NtfsStreams.IExt4InodeView snapshot;
    private readonly DirectoryObservation parentObservation;
    private readonly System.Collections.Generic.IReadOnlyList<Ext4DirectoryIssue> issueList;
    private readonly Ext4DirectoryReadMetrics metrics;
    internal DirectoryReadResult(DirectoryReadSession session, object token, Ext4MetadataReadStatus status, Ext4ExtentTreeReadResult extentTreeResult, global::App.NtfsStreams.IExt4InodeView? snapshot, DirectoryObservation? parentObservation, System.Collections.Generic.IEnumerable<Ext4DirectoryIssue> reportedIssues, Ext4DirectoryReadMetrics metrics)
    {
        System.ArgumentNullException.ThrowIfNull(session, Resources.Messages.BhS());
        System.ArgumentNullException.ThrowIfNull(token, Resources.Messages.BkO());
        System.ArgumentNullException.ThrowIfNull(extentTreeResult, Resources.Messages.BjM());
        System.ArgumentNullException.ThrowIfNull(reportedIssues, Resources.Messages.BIk());
        System.ArgumentNullException.ThrowIfNull(metrics, Resources.Messages.BIX());
        // Enum.IsDefined rejects out-of-range casted values, and the extent tree result must be
        // the very object that the session's BlockGroup().a() returns.
        if (!System.Enum.IsDefined(status) || !ReferenceEquals(extentTreeResult, session.BlockGroup.ExtentTreeResult))
            throw new System.ArgumentException(Resources.Messages.BkQ());
        // Copies the issues once, so later changes to the caller's sequence have no effect. The
        // first null issue, None code or issue for another inode throws, while duplicates are
        // kept.
        var issues = new System.Collections.Generic.List<Ext4DirectoryIssue>();
        foreach (var issue in reportedIssues)
        {
            if (issue == null || issue.Code == Ext4DirectoryIssueCode.None || issue.DirectoryInodeNumber != session.InodeNumber)
                throw new System.ArgumentException(Resources.Messages.Bkq(), Resources.Messages.BIk());
            issues.Add(issue);
        }
        var dataDone = status == Ext4MetadataReadStatus.Success;
        var validatedEmpty = session.ReadKind == DirectoryReadKind.FullListing;
        var resultSuccess = extentTreeResult.Status == Ext4MetadataReadStatus.Success;
        // If the extent tree read failed, the status must repeat its status, with no issues and
        // empty metrics.
        if (!resultSuccess && (status != extentTreeResult.Status || issues.Count != 0 || !IsEmpty(metrics)))
            throw new System.ArgumentException(Resources.Messages.BkR());

        // If the tree succeeded but BlockGroup().A() did not, the status must repeat A(), with
        // exactly one issue and empty metrics.
        if (resultSuccess && session.BlockGroup.Status != Ext4MetadataReadStatus.Success && (status != session.BlockGroup.Status || issues.Count != 1 || !IsEmpty(metrics)))
            throw new System.ArgumentException(Resources.Messages.Bkr());

        // If both earlier steps succeeded but this read did not, only Pending or Rejected are
        // allowed, each with exactly one issue.
        if (resultSuccess && session.BlockGroup.Status == Ext4MetadataReadStatus.Success && !dataDone && ((status != Ext4MetadataReadStatus.Pending && status != Ext4MetadataReadStatus.Rejected) || issues.Count != 1))
            throw new System.ArgumentException(Resources.Messages.BkS());

        if (dataDone)
        {
            // Success requires both earlier successes, no issues and a current parent observation.
            // A snapshot must be present exactly when ReadKind is FullListing, and it must hold the
            // session's inode, bind to it, share this metrics object and report Generation as its
            // parent inode.
            if (!resultSuccess || session.BlockGroup.Status != Ext4MetadataReadStatus.Success || issues.Count != 0 || parentObservation == null || !parentObservation.IsCurrentFor(session) || validatedEmpty != (snapshot != null) ||
                snapshot != null && (!snapshot.HasInode() || !ReferenceEquals(snapshot.GetHandle(), session.InodeContext) || !snapshot.BindHandle(session.InodeContext) || !ReferenceEquals(snapshot.GetReadMetrics(), metrics) || snapshot.GetParentInode() != parentObservation.Generation()))
                throw new System.ArgumentException(Resources.Messages.Bks());
            // Otherwise the metrics must describe exactly one block: 1 block, 2 records, 0 entries
            // and 3 live name bytes. Checksum fields follow HasMetadataChecksum: with a 4096-byte
            // block and checksums, BytesRead must be 4096, ChecksummedBlocks 1 and the integrity
            // level ChecksumVerified.
            if (!validatedEmpty && (metrics.BlocksRead != 1 || metrics.BytesRead != session.InodeContext.Volume.BlockSize || metrics.RecordsValidated != 2 || metrics.EntriesValidated != 0 || metrics.LiveNameBytes != 3 || metrics.ChecksummedBlocks != (session.InodeContext.Volume.HasMetadataChecksum ? 1 : 0) || metrics.IntegrityLevel != (session.InodeContext.Volume.HasMetadataChecksum ? Ext4MetadataIntegrityLevel.ChecksumVerified : Ext4MetadataIntegrityLevel.StructuralOnly)))
                throw new System.ArgumentException(Resources.Messages.Bks());
        }
        else if (snapshot != null || parentObservation != null || (resultSuccess && issues.Count != 1) || (!resultSuccess && issues.Count != 0))
            throw new System.ArgumentException(Resources.Messages.BkT());

        this.session = session;
        this.token = token;
        this.status = status;
        this.extentTreeResult = extentTreeResult;
        this.snapshot = snapshot;
        this.parentObservation = parentObservation;
        // An empty list reuses the shared instance; otherwise the copy is wrapped as read-only so
        // callers cannot change it.
        this.issueList = issues.Count == 0 ? noIssues : new System.Collections.ObjectModel.ReadOnlyCollection<Ext4DirectoryIssue>(issues);
        this.metrics = metrics;
    }

    /// <summary>
    /// Metrics count as empty only when every counter is zero and the integrity level is
    /// StructuralOnly; a failed read needs all of this.
    /// </summary>
    private static bool IsEmpty(Ext4DirectoryReadMetrics metrics)
    => metrics.BlocksRead == 0 && metrics.BytesRead == 0 && metrics.RecordsValidated == 0 && metrics.EntriesValidated == 0 && metrics.LiveNameBytes == 0 && metrics.ChecksummedBlocks == 0 && metrics.IntegrityLevel == Ext4MetadataIntegrityLevel.StructuralOnly;

    internal DirectoryReadSession Volume()
    => session;

    internal Ext4MetadataReadStatus Status()
    => status;

    internal Ext4ExtentTreeReadResult ExtentTreeResult()
    => extentTreeResult;

    internal global::App.NtfsStreams.IExt4InodeView? Snapshot
    => snapshot;

    internal DirectoryObservation? ParentObservation
    => parentObservation;

    internal System.Collections.Generic.IReadOnlyList<Ext4DirectoryIssue> Issues()
    => issueList;

    internal Ext4DirectoryReadMetrics Metrics()
    => metrics;

    /// <summary>
    /// The session has the final word, through ConfirmResult, on whether this result is still
    /// current.
    /// </summary>
    internal bool IsCurrentFor(DirectoryReadSession candidate)
    => ReferenceEquals(Volume(), candidate) && candidate.ConfirmResult(this);

    /// <summary>
    /// The token is compared as an object reference. The extent tree result must still be the
    /// session's current one, and any snapshot and parent observation must also pass against the
    /// candidate, which calls BindHandle again.
    /// </summary>
    internal bool Matches(DirectoryReadSession candidate, object candidateToken)
    => ReferenceEquals(Volume(), candidate) && token == candidateToken && ReferenceEquals(ExtentTreeResult(), candidate.BlockGroup.ExtentTreeResult) && (Snapshot == null || (ReferenceEquals(Snapshot.GetHandle(), candidate.InodeContext) && Snapshot.BindHandle(candidate.InodeContext))) && (ParentObservation == null || ParentObservation.Matches(candidate, candidateToken));
}
}
