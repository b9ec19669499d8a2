/*
 * Records the outcome of the directory extent-tree stage. It holds a status limited to Success,
 * Pending or Rejected, an issue that is present exactly when the status is not Success, and
 * optionally the inode read handle it was produced for. It follows a record-style pattern: value
 * equality over all four fields, a copy constructor behind Clone, and a ToString that prints a
 * fixed label. DirectoryReadSnapshot relies on the issue invariant and on MatchesOperation to tie
 * an outcome to its handle.
 */
namespace App.NtfsStreams;

using System;

using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

internal sealed class DirectoryReadOutcome : System.IEquatable<DirectoryReadOutcome> {
    /// <summary>
    /// This path leaves the handle null, so such an outcome never passes MatchesOperation against a
    /// non-null handle.
    /// </summary>
    internal DirectoryReadOutcome(Ext4MetadataReadStatus status, Ext4DirectoryIssue issue)
        : this(status, issue, null) {
    }

    private DirectoryReadOutcome(Ext4MetadataReadStatus status, Ext4DirectoryIssue issue,
        global::Ext4Storage.InodeReadHandle operation) {
        // Any value outside the three read states is rejected, including integers cast to the
        // enum.
        switch (status) {
        case Ext4MetadataReadStatus.Success:
        case Ext4MetadataReadStatus.Pending:
        case Ext4MetadataReadStatus.Rejected:
            break;
        default:
            throw new global::System.ArgumentOutOfRangeException("status");
        }
        // Issue presence must agree with status: Success carries no issue, and Pending or Rejected
        // carries one.
        if ((status == Ext4MetadataReadStatus.Success && issue is not null) ||
            (status != Ext4MetadataReadStatus.Success && issue is null))
            throw new global::System.ArgumentException("Extent result state and issue presence must agree.", "issue");
        // A present issue must carry a defined code other than None, so a failed outcome always
        // exposes a real diagnostic.
        if (issue is not null)
            if (!global::System.Enum.IsDefined(typeof(Ext4DirectoryIssueCode), issue.Code) ||
                issue.Code == Ext4DirectoryIssueCode.None)
                throw new global::System.ArgumentOutOfRangeException("issue");
        _status = status;
        _isSuccess = status == Ext4MetadataReadStatus.Success;
        _issue = issue;
        _operation = operation;
    }

    internal static DirectoryReadOutcome Create(Ext4MetadataReadStatus status, Ext4DirectoryIssue issue,
        global::Ext4Storage.InodeReadHandle operation) {
        // Unlike the assembly-internal constructor, this factory requires a handle, which
        // MatchesOperation later compares by reference.
        global::System.ArgumentNullException.ThrowIfNull(operation, "operation");
        return new DirectoryReadOutcome(status, issue, operation);
    }

    internal Ext4MetadataReadStatus GetReadStatus() => _status;
    internal bool IsSuccess() => _isSuccess;
    internal Ext4DirectoryIssue GetIssue() => _issue;
    internal global::Ext4Storage.InodeReadHandle GetOperation() => _operation;

    internal bool MatchesOperation(global::Ext4Storage.InodeReadHandle operation) {
        // This returns true only for the very handle object stored here, and only if that handle
        // still matches its own inode number and session.
        return ReferenceEquals(GetOperation(), operation) && operation.Matches(operation.GetInodeNumber(), operation.GetReadSession());
    }

    public override string ToString() {
        var builder = new global::System.Text.StringBuilder();
        // The label differs from this type's name, and PrintMembers adds nothing, so every
        // instance prints "Ext4ExtentTreeReadResult { }".
        builder.Append("Ext4ExtentTreeReadResult");
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(global::System.Text.StringBuilder builder) => false;

    public static bool operator !=(DirectoryReadOutcome a, DirectoryReadOutcome b) => !(a == b);

    public static bool operator ==(DirectoryReadOutcome a, DirectoryReadOutcome b) => ReferenceEquals(a, b) || (a is not null && a.Equals(b));

    public override int GetHashCode() {
        // The type and all four fields are folded in with the multiplier -1521134295. The issue
        // and handle contribute through their own default hash codes.
        return ((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) +
            EqualityComparer<Ext4MetadataReadStatus>.Default.GetHashCode(_status)) * -1521134295) +
            EqualityComparer<bool>.Default.GetHashCode(_isSuccess)) * -1521134295) +
            EqualityComparer<Ext4DirectoryIssue>.Default.GetHashCode(_issue)) * -1521134295 +
            EqualityComparer<global::Ext4Storage.InodeReadHandle>.Default.GetHashCode(_operation);
    }

    public override bool Equals(object obj) {
        return Equals(obj as DirectoryReadOutcome);
    }

    /// <summary>
    /// Two outcomes are equal when they share the same equality contract and have equal status,
    /// success flag, issue and handle under default comparers.
    /// </summary>
    public bool Equals(DirectoryReadOutcome other) {
        return ReferenceEquals(this, other) ||
            (other is not null && EqualityContract == other.EqualityContract &&
            EqualityComparer<Ext4MetadataReadStatus>.Default.Equals(_status, other._status) &&
            EqualityComparer<bool>.Default.Equals(_isSuccess, other._isSuccess) &&
            EqualityComparer<Ext4DirectoryIssue>.Default.Equals(_issue, other._issue) &&
            EqualityComparer<global::Ext4Storage.InodeReadHandle>.Default.Equals(_operation, other._operation));
    }

    public DirectoryReadOutcome Clone() {
        return new DirectoryReadOutcome(this);
    }

    /// <summary>
    /// Fields are copied directly without the main constructor's checks, because the source
    /// instance already passed them.
    /// </summary>
    private DirectoryReadOutcome(DirectoryReadOutcome original) {
        _status = original._status;
        _isSuccess = original._isSuccess;
        _issue = original._issue;
        _operation = original._operation;
    }

    private readonly Ext4MetadataReadStatus _status;

    private readonly bool _isSuccess;

    private readonly Ext4DirectoryIssue _issue;

    private readonly global::Ext4Storage.InodeReadHandle _operation;

    private global::System.Type EqualityContract {
        get {
            return typeof(DirectoryReadOutcome);
        }
    }
}
