/*
 * Records the outcome of scanning one directory node, bound to the htree parser that did the scan
 * and carrying the EntryReference children it found. A shared Validate ties the status to the
 * issue and the children, the issue to the token's directory inode, and every child to this same
 * token. Each Create overload adds rules on the token mode and on the flags, extra and inode
 * values before the private constructor checks them again. A block-parser result on a Primary
 * token may carry a successful directory with typed children. A node-parser result on a Secondary
 * token never carries flags, extra or inode.
 */
using Ext4DirectoryIssue = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4DirectoryIssue;
using Ext4MetadataReadStatus = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus;

namespace App.NtfsStreams;

internal sealed class DirectoryScanResult
{
    /// <summary>
    /// The producing parser, stored as object and matched back to its type in IsOwnedBy.
    /// </summary>
    private readonly object requestObject;
    private readonly object instanceObject;
    private readonly DirectoryReadToken node;
    private readonly Ext4MetadataReadStatus status;
    private readonly IReadOnlyList<EntryReference> children;
    /// <summary>
    /// Null exactly when status is Success; for any other status it must name the token volume's
    /// inode.
    /// </summary>
    private readonly Ext4DirectoryIssue? issue;
    /// <summary>
    /// Stored as given; no check ties it to status or to the children.
    /// </summary>
    private readonly bool isComplete;
    private readonly int index;
    private readonly long size;
    /// <summary>
    /// Inode, flags and extra are set only for a successful block-parser scan; every other case
    /// requires all three to be null.
    /// </summary>
    private readonly uint? inode;
    private readonly byte? flags;
    private readonly byte? extra;
    private DirectoryScanResult(object owner, DirectoryReadToken token, Ext4MetadataReadStatus readStatus, IReadOnlyList<EntryReference> validatedChildren, Ext4DirectoryIssue? directoryIssue, bool complete, int scanIndex, long scanSize, uint? directoryInode, byte? scanFlags, byte? scanExtra, object instance)
    {
        ArgumentNullException.ThrowIfNull(owner, Resources.Messages.OwnerParamName());
        ArgumentNullException.ThrowIfNull(instance, Resources.Messages.InstanceParamName());
        Validate(token, readStatus, validatedChildren, directoryIssue, scanIndex, scanSize);
        // For Success, the pattern "is <= 2" fails on null, so flags and extra must both be
        // present and in 0 to 2, the inode must be set and there must be at least one child of the
        // expected kind. For Pending or Rejected, all three values must be null.
        bool blockOrder = owner is HtreeBlockParser blockParser && blockParser.IsOwner(instance) && token.GetMode() == Ext4InodeKind.Primary
            && (readStatus == Ext4MetadataReadStatus.Success
                ? scanFlags is <= 2 && scanExtra is <= 2 && directoryInode.HasValue && validatedChildren.Count > 0 && AllChildrenMatch(validatedChildren, scanExtra.Value)
                : !scanFlags.HasValue && !scanExtra.HasValue && !directoryInode.HasValue);
        // A node-parser result needs a Secondary token and no flags, extra or inode, whatever the
        // status; Validate alone limits its children.
        bool nodeOrder = owner is HtreeNodeParser nodeParser && nodeParser.OwnsToken(instance) && token.GetMode() == Ext4InodeKind.Secondary && !scanFlags.HasValue && !scanExtra.HasValue && !directoryInode.HasValue;
        if (!blockOrder && !nodeOrder)
        {
            throw new ArgumentException(Resources.Messages.ScanResultOwnerInvalid());
        }
        requestObject = owner;
        node = token;
        status = readStatus;
        // Copied into a new list so later changes to the caller's list do not show through
        // Children.
        children = new System.Collections.ObjectModel.ReadOnlyCollection<EntryReference>(new List<EntryReference>(validatedChildren));
        issue = directoryIssue;
        isComplete = complete;
        index = scanIndex;
        size = scanSize;
        inode = directoryInode;
        flags = scanFlags;
        extra = scanExtra;
        instanceObject = instance;
    }
    internal DirectoryReadToken Node => node;
    internal Ext4MetadataReadStatus Status => status;
    internal IReadOnlyList<EntryReference> Children => children;
    internal Ext4DirectoryIssue? Issue => issue;
    internal bool IsComplete => isComplete;
    internal int Index => index;
    internal long Size => size;
    internal uint? Inode => inode;
    internal byte? Flags => flags;
    internal byte? Extra => extra;

    /// <summary>
    /// Instance ownership is checked before Validate, so a mismatched instance reports that error
    /// even when other arguments are also bad.
    /// </summary>
    internal static DirectoryScanResult Create(HtreeBlockParser parser, DirectoryReadToken token, Ext4MetadataReadStatus readStatus, IReadOnlyList<EntryReference> validatedChildren, Ext4DirectoryIssue? directoryIssue, bool complete, int scanIndex, long scanSize, uint? directoryInode, byte? scanFlags, byte? scanExtra, object instance)
    {
        ArgumentNullException.ThrowIfNull(parser, Resources.Messages.ParserParamName());
        if (!parser.IsOwner(instance))
        {
            throw new ArgumentException(Resources.Messages.ScanResultBlockParserInstanceMismatch(), Resources.Messages.InstanceParamName());
        }

        Validate(token, readStatus, validatedChildren, directoryIssue, scanIndex, scanSize);
        // "is not <= 2" is true for null or for values above 2; for example, a Success with flags
        // 3 or with extra missing is rejected.
        bool invalid = token.GetMode() != Ext4InodeKind.Primary
            || (readStatus == Ext4MetadataReadStatus.Success
                ? scanFlags is not <= 2 || scanExtra is not <= 2 || !directoryInode.HasValue || validatedChildren.Count == 0 || !AllChildrenMatch(validatedChildren, scanExtra.Value)
                : scanFlags.HasValue || scanExtra.HasValue || directoryInode.HasValue);
        if (invalid)
        {
            throw new ArgumentException(Resources.Messages.ScanResultBlockParserStateInvalid(), Resources.Messages.ScanStateParamName());
        }

        return new DirectoryScanResult(parser, token, readStatus, validatedChildren, directoryIssue, complete, scanIndex, scanSize, directoryInode, scanFlags, scanExtra, instance);
    }

    internal static DirectoryScanResult Create(HtreeNodeParser parser, DirectoryReadToken token, Ext4MetadataReadStatus readStatus, IReadOnlyList<EntryReference> validatedChildren, Ext4DirectoryIssue? directoryIssue, bool complete, int scanIndex, long scanSize, uint? directoryInode, byte? scanFlags, byte? scanExtra, object instance)
    {
        ArgumentNullException.ThrowIfNull(parser, Resources.Messages.ParserParamName());
        if (!parser.OwnsToken(instance))
        {
            throw new ArgumentException(Resources.Messages.ScanResultNodeParserInstanceMismatch(), Resources.Messages.InstanceParamName());
        }

        Validate(token, readStatus, validatedChildren, directoryIssue, scanIndex, scanSize);
        // Any inode, flags or extra value is rejected, as is a non-Secondary token.
        if (token.GetMode() != Ext4InodeKind.Secondary || directoryInode.HasValue || scanFlags.HasValue || scanExtra.HasValue)
        {
            throw new ArgumentException(Resources.Messages.ScanResultNodeParserStateInvalid(), Resources.Messages.ScanStateParamName());
        }

        return new DirectoryScanResult(parser, token, readStatus, validatedChildren, directoryIssue, complete, scanIndex, scanSize, directoryInode, scanFlags, scanExtra, instance);
    }

    /// <summary>
    /// True only for this exact token object, and only while the stored parser still owns the
    /// stored instance.
    /// </summary>
    internal bool IsOwnedBy(DirectoryReadToken token)
    {
        if (!ReferenceEquals(Node, token))
        {
            return false;
        }

        return requestObject is HtreeBlockParser blockParser && blockParser.IsOwner(instanceObject)
            || requestObject is HtreeNodeParser nodeParser && nodeParser.OwnsToken(instanceObject);
    }

    private static void Validate(DirectoryReadToken token, Ext4MetadataReadStatus readStatus, IReadOnlyList<EntryReference> validatedChildren, Ext4DirectoryIssue? inspectedIssue, int scanIndex, long scanSize)
    {
        ArgumentNullException.ThrowIfNull(token, Resources.Messages.NodeParamName());
        ArgumentNullException.ThrowIfNull(validatedChildren, Resources.Messages.ChildrenParamName());
        // Only these three statuses are accepted; any other value throws
        // ArgumentOutOfRangeException.
        switch (readStatus)
        {
            case Ext4MetadataReadStatus.Success:
            case Ext4MetadataReadStatus.Pending:
            case Ext4MetadataReadStatus.Rejected:
                break;
            default:
                throw new ArgumentOutOfRangeException(Resources.Messages.StatusParamName());
        }

        // Zero is allowed for both index and size.
        if (scanIndex < 0 || scanSize < 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.SizeParamName());
        }

        // Success must have no issue. Pending or Rejected must have an issue and no children, so a
        // failed scan never carries entries.
        if (readStatus == Ext4MetadataReadStatus.Success && inspectedIssue is not null
            || readStatus != Ext4MetadataReadStatus.Success && (inspectedIssue is null || validatedChildren.Count != 0))
        {
            throw new ArgumentException(Resources.Messages.StatusIssueMismatch(), Resources.Messages.IssueParamName());
        }

        // An issue must refer to the inode of the token's volume.
        if (inspectedIssue is not null && inspectedIssue.DirectoryInodeNumber != token.GetVolume().GetInodeNumber())
        {
            throw new ArgumentException(Resources.Messages.IssueInodeMismatch(), Resources.Messages.IssueParamName());
        }

        // Every child must have been made with this same token object and still be owned by its
        // parser.
        foreach (EntryReference child in validatedChildren)
        {
            if (!child.IsOwnedBy(token))
            {
                throw new ArgumentException(Resources.Messages.ChildOwnerMismatch(), Resources.Messages.ChildrenParamName());
            }
        }
    }

    /// <summary>
    /// With extra 0, every child must be Tertiary; with 1 or 2, every child must be Secondary. An
    /// empty list returns true, but the success path has already required at least one child.
    /// </summary>
    private static bool AllChildrenMatch(IReadOnlyList<EntryReference> validatedChildren, byte scanExtra)
    {
        Ext4InodeKind expectedKind = scanExtra == 0 ? Ext4InodeKind.Tertiary : Ext4InodeKind.Secondary;
        foreach (EntryReference child in validatedChildren)
        {
            if (child.Kind != expectedKind)
            {
                return false;
            }
        }

        return true;
    }
}
