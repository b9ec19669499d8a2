/*
 * Checks that an inode read handle, its read session, the directory's extent-tree outcome and an
 * optional parsed payload all describe the same directory. It then fixes the status, parent inode,
 * entries, issues and metrics in readonly fields. The constructor resolves to one of four shapes.
 * In the first, the descriptor stage is incomplete and only the session status is kept. In the
 * second, the session is Pending with one canonically matching issue. In the third, the extent
 * tree succeeded with a full payload. In the fourth, the extent tree is Pending or Rejected with
 * its single issue and any partial metrics. Every other combination throws ArgumentException, and
 * the getters only return the stored values.
 */
namespace App.NtfsStreams;

using System;

using global::Acquisition;

using global::Ext4Directories;

using global::Ext4Storage;

using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

internal sealed class DirectoryReadSnapshot {
    internal DirectoryReadSnapshot(InodeReadHandle operation, DirectoryReadOutcome extentTreeReadResult, IExt4InodeView payload) {
        ArgumentNullException.ThrowIfNull(operation, "operation");
        // Matches is given values taken from the handle itself. It can therefore fail only on
        // state it compares beyond these two arguments.
        if (!operation.Matches(operation.GetInodeNumber(), operation.GetReadSession()))
            throw new ArgumentException("The composed directory operation was created for a later mode version or a different mode configuration.", "operation");
        _operation = operation;
        _readSession = operation.GetReadSession();
        _inodeNumber = operation.GetInodeNumber();
        _priorRead = extentTreeReadResult;
        _continuation = payload;
        // In the first shape the session's extent-tree stage did not succeed. No extent result or
        // payload may be supplied, and everything except the session status stays empty.
        if (GetPayload().ExtentTreeResult.Status != Ext4MetadataReadStatus.Success) {
            if (extentTreeReadResult is not null || payload is not null)
                throw new ArgumentException("An incomplete descriptor-level directory operation must not carry root extent or payload records.", "extentTreeReadResult");
            _status = GetPayload().Status;
            _parentInodeNumber = null;
            _entries = EmptyEntries;
            _issues = EmptyIssues;
            _metrics = EmptyMetrics;
            return;
        }
        // From here on the extent-tree stage has succeeded, so the handle must carry both its
        // Inode and its Volume.
        if (operation.Inode is null || operation.Volume is null)
            throw new ArgumentException("The complete directory operation is missing its bounded descriptor or payload report.", "operation");
        // MatchesOperation compares by reference, so the outcome must have been created for this
        // exact handle object, not merely an equal one.
        if (extentTreeReadResult is null || !extentTreeReadResult.MatchesOperation(operation))
            throw new ArgumentException("The root extent result does not belong to the composed directory operation.", "extentTreeReadResult");
        // DirectoryReadOutcome only holds an issue when it is not Success, so this inode
        // cross-check applies only to Pending or Rejected outcomes.
        if (extentTreeReadResult.GetIssue() is not null &&
            extentTreeReadResult.GetIssue()!.DirectoryInodeNumber != GetInodeNumber())
            throw new ArgumentException("The extent-tree result belongs to a different directory inode.", "extentTreeReadResult");
        // A payload is optional. When one is present it must reference this same handle and accept
        // binding to it. If it is a DirectoryReadResult2, it must also match the extent result.
        if (payload is not null) {
            if (!ReferenceEquals(payload.GetHandle(), operation))
                throw new ArgumentException("The directory payload does not belong to the composed operation.", "payload");
            if (!payload.BindHandle(operation))
                throw new ArgumentException("The directory payload was produced by an incomplete or different operation.", "payload");
            if (payload is DirectoryReadResult2 typedPayload && !typedPayload.Matches(extentTreeReadResult))
                throw new ArgumentException("The directory payload content does not belong to the supplied extent result.", "payload");
        }
        // The session failed although the extent stage succeeded. This is accepted only when the
        // session is Pending, the extent outcome has the same status, no payload is given, and the
        // single issue maps canonically. For example, a session issue EncryptedPayload on inode 12
        // at offset X needs an extent issue EncryptedDirectory for directory 12 at source offset
        // X.
        if (GetPayload().Status is not Ext4MetadataReadStatus.Success) {
            if (GetPayload().Status is not Ext4MetadataReadStatus.Pending ||
                extentTreeReadResult.GetReadStatus() != GetPayload().Status ||
                payload is not null ||
                !IsCanonicalPayloadIssue(operation, GetPayload(), extentTreeReadResult.GetIssue()))
                throw new ArgumentException("The composed operation carries noncanonical directory status or extent-tree state.", "extentTreeReadResult");
            _status = extentTreeReadResult.GetReadStatus();
            _parentInodeNumber = null;
            _entries = EmptyEntries;
            // The Pending status equals the extent status here, so the outcome's invariant
            // guarantees a non-null issue.
            _issues = ToIssueList(extentTreeReadResult.GetIssue());
            _metrics = EmptyMetrics;
            return;
        }
        // A complete read needs a payload whose inode is the handle's Inode object and whose
        // parent inode was parsed. The pattern match binds parsedParentInode, which is stored
        // below.
        if (extentTreeReadResult.IsSuccess()) {
            if (payload is null ||
                !payload.HasInode() ||
                payload.GetParentInode() is not uint parsedParentInode ||
                !ReferenceEquals(payload.GetInode(), operation.Inode))
                throw new ArgumentException("A terminal directory operation does not match its verified payload.", "payload");
            _status = Ext4MetadataReadStatus.Success;
            _parentInodeNumber = parsedParentInode;
            _entries = payload.GetEntries();
            _issues = EmptyIssues;
            _metrics = payload.GetReadMetrics();
            return;
        }
        // In the remaining shape the session succeeded but the extent tree did not. Only Pending
        // or Rejected with an issue is allowed, and a payload, if supplied, must hold no inode.
        if (extentTreeReadResult.GetReadStatus() is not (Ext4MetadataReadStatus.Pending or Ext4MetadataReadStatus.Rejected) ||
            extentTreeReadResult.GetIssue() is null ||
            (payload is not null && payload.HasInode()))
            throw new ArgumentException("A non-terminal directory operation carries unsound extent-tree state.", "extentTreeReadResult");
        _status = extentTreeReadResult.GetReadStatus();
        _parentInodeNumber = null;
        _entries = EmptyEntries;
        _issues = ToIssueList(extentTreeReadResult.GetIssue());
        // Metrics from a partial payload are kept to record how far traversal got. Without a
        // payload they fall back to zeros.
        _metrics = payload?.GetReadMetrics() ?? EmptyMetrics;
    }

    internal InodeReadHandle GetOperation() {
        return _operation;
    }
    internal uint GetInodeNumber() {
        return _inodeNumber;
    }
    internal Ext4MetadataReadStatus GetStatus() {
        return _status;
    }
    /// <summary>
    /// This returns the read session object, not a parsed payload. The public result reaches the
    /// extent-tree stage through it.
    /// </summary>
    internal FileReadOutcome GetPayload() {
        return _readSession;
    }
    internal DirectoryReadOutcome PriorRead => _priorRead;
    internal IExt4InodeView Continuation => _continuation;
    internal uint? GetParentInodeNumber() {
        return _parentInodeNumber;
    }
    internal IReadOnlyList<Ext4DirectoryEntry> GetEntries() {
        return _entries;
    }
    internal IReadOnlyList<Ext4DirectoryIssue> GetIssues() {
        return _issues;
    }
    internal Ext4DirectoryReadMetrics GetMetrics() {
        return _metrics;
    }

    /// <summary>
    /// Every caller passes an issue it has already shown to be non-null. The result is a read-only
    /// list with exactly one element.
    /// </summary>
    private static IReadOnlyList<Ext4DirectoryIssue> ToIssueList(Ext4DirectoryIssue issue) {
        return new global::System.Collections.ObjectModel.ReadOnlyCollection<Ext4DirectoryIssue>(new[] { issue });
    }

    /// <summary>
    /// Only a session with exactly one issue whose code maps to a directory code qualifies; any
    /// other session code maps to None and fails. The directory issue must then have that mapped
    /// code and the same inode as both the handle and the session issue. It must also have the same
    /// source offset and no logical offset or referenced inode.
    /// </summary>
    private static bool IsCanonicalPayloadIssue(InodeReadHandle operation, FileReadOutcome readSession, Ext4DirectoryIssue issue) {
        if (readSession.Issues.Count != 1)
            return false;
        Ext4DirectoryIssueCode direct = readSession.Issues[0].Code switch {
            Ext4FilePayloadIssueCode.UnsupportedFileType => Ext4DirectoryIssueCode.UnsupportedFileType,
            Ext4FilePayloadIssueCode.EncryptedPayload => Ext4DirectoryIssueCode.EncryptedDirectory,
            Ext4FilePayloadIssueCode.CompressedPayload => Ext4DirectoryIssueCode.CompressedDirectory,
            Ext4FilePayloadIssueCode.VerityPayloadUnverified => Ext4DirectoryIssueCode.VerityDirectoryUnverified,
            Ext4FilePayloadIssueCode.ExtendedAttributeValueInode => Ext4DirectoryIssueCode.ExtendedAttributeValueInode,
            _ => Ext4DirectoryIssueCode.None
        };
        var payload = readSession.Issues[0];
        return direct != Ext4DirectoryIssueCode.None &&
            issue.Code == direct &&
            payload.InodeNumber == operation.GetInodeNumber() && issue.DirectoryInodeNumber == operation.GetInodeNumber() &&
            issue.DirectoryInodeNumber == payload.InodeNumber &&
            issue.SourceOffset == payload.Offset &&
            !issue.LogicalOffset.HasValue &&
            !issue.ReferencedInodeNumber.HasValue;
    }

    private readonly InodeReadHandle _operation;
    private readonly uint _inodeNumber;
    private readonly Ext4MetadataReadStatus _status;
    private readonly FileReadOutcome _readSession;
    private readonly DirectoryReadOutcome _priorRead;
    private readonly IExt4InodeView _continuation;
    private readonly uint? _parentInodeNumber;
    private readonly IReadOnlyList<Ext4DirectoryEntry> _entries;
    private readonly IReadOnlyList<Ext4DirectoryIssue> _issues;
    private readonly Ext4DirectoryReadMetrics _metrics;

    /// <summary>
    /// These shared empty instances are returned by every shape that read no directory blocks.
    /// </summary>
    private static readonly IReadOnlyList<Ext4DirectoryEntry> EmptyEntries = Array.Empty<Ext4DirectoryEntry>();
    private static readonly IReadOnlyList<Ext4DirectoryIssue> EmptyIssues = Array.Empty<Ext4DirectoryIssue>();
    /// <summary>
    /// All counters are zero at StructuralOnly integrity. Both the early-return shapes and the
    /// payload-less fourth shape use this value.
    /// </summary>
    private static readonly Ext4DirectoryReadMetrics EmptyMetrics = new(0, 0, 0, 0, 0, 0, Ext4MetadataIntegrityLevel.StructuralOnly);
}
