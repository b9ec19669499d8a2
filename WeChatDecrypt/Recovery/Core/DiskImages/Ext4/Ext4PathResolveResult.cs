/*
 * Checks that every part of an ext4 path-resolution outcome agrees with the others, then stores a
 * read-only copy of it. The constructor snapshots the caller's sequences and re-parses the input
 * bytes with Ext4PathParser. A rejected parse must come with an otherwise empty result. A parsed
 * path must match the components one for one. The constructor then walks the processed components
 * from the root inode, rebuilding the chain of verified inodes. It dispatches to the success or
 * failure rules by status, and checks symbolic-link bytes and diagnostics against that chain. Any
 * disagreement is reported through ArgumentException or Ext4PathComponentResult.Require before a
 * field is assigned, so an instance exists only when every rule held.
 */
using System.Collections.ObjectModel;
using Acquisition;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// A root-scoped result of resolving one POSIX pathname inside one already-selected Ext4 inode space.
/// </summary>
public sealed partial class Ext4PathResolveResult
{
    /// <summary>
    /// Byte offsets relative to an inode's SourceOffset. The provenance checks add one of them to
    /// the inode's SourceOffset and compare the sum with the offset an issue reports.
    /// </summary>
    private const int ModeOffset = 0;
    private const int SymbolicLinkLengthOffset = 4;
    private const int BlockCountOffset = 28;
    private const int SymlinkFlagsOffset = 32;
    private const int InlineLinkTargetOffset = 40;
    private const int DirectoryIEntryHeaderOffset = 104;
    private const int BlockCountHighOffset = 116;
    private const int FileAclHighOffset = 118;

    private readonly Ext4MetadataReadStatus _status;
    private readonly IReadOnlyList<byte> _inputPathBytes;
    private readonly bool _requiresDirectory;
    private readonly Ext4InodeRecord? _rootInode;
    private readonly Ext4InodeRecord? _resolvedInode;
    private readonly IReadOnlyList<Ext4PathComponentResult> _components;
    /// <summary>
    /// Number of leading components whose Authenticated flag is set, counted from index 0 and
    /// stopping at the first unauthenticated one.
    /// </summary>
    private readonly int _authenticatedPrefixLength;
    /// <summary>
    /// Inode number at the end of the rebuilt component chain. It is null only when there is no
    /// root inode.
    /// </summary>
    private readonly uint? _lastAuthenticatedInodeNumber;
    private readonly IReadOnlyList<byte>? _symbolicLinkTargetBytes;
    private readonly IReadOnlyList<Ext4PathIssue> _issues;
    private readonly IReadOnlyList<Ext4PathDiagnostic> _diagnostics;
    private readonly Ext4PathResolveMetrics _metrics;
    /// <summary>
    /// Null exactly when there is no root inode. Otherwise it equals the root inode's
    /// InodeChecksumPresent.
    /// </summary>
    private readonly bool? _metadataChecksumPresent;

    /// <summary>
    /// All inputs are validated against each other before any field is set. The order matters:
    /// snapshots come first so later checks read stable lists, and the parse check comes before the
    /// offset and chain checks.
    /// </summary>
    internal Ext4PathResolveResult(
        Ext4MetadataReadStatus status,
        IEnumerable<byte> inputPathBytes,
        bool requiresDirectory,
        Ext4InodeRecord? rootInode,
        Ext4InodeRecord? resolvedInode,
        IEnumerable<Ext4PathComponentResult> components,
        int authenticatedPrefixLength,
        uint? lastAuthenticatedInodeNumber,
        IEnumerable<byte>? symbolicLinkTargetBytes,
        IEnumerable<Ext4PathIssue> issues,
        IEnumerable<Ext4PathDiagnostic> diagnostics,
        Ext4PathResolveMetrics metrics,
        bool? metadataChecksumPresent)
    {
        // Enum.IsDefined rejects integers cast to the enum type that have no named member.
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        ArgumentNullException.ThrowIfNull(metrics);
        // The result of CopyNameBytes is the byte array every offset, metric and re-parse check
        // below is measured against.
        var inputBytes = Ext4PathComponentResult.CopyNameBytes(inputPathBytes, nameof(inputPathBytes));
        var componentSnapshot = CopyElements(components, nameof(components));
        var issueSnapshot = CopyElements(issues, nameof(issues));
        var diagnosticSnapshot = CopyElements(diagnostics, nameof(diagnostics));
        // ToArray takes a private copy, so the stored target cannot change through the caller's
        // sequence.
        var symlinkTargetSnapshot = symbolicLinkTargetBytes is null
            ? null
            : symbolicLinkTargetBytes.ToArray();

        // The prefix may cover anywhere from none to all of the components. With 3 components,
        // values 0 to 3 pass and 4 is rejected; the exact value is checked again once the
        // Authenticated flags are counted.
        if (authenticatedPrefixLength < 0 || authenticatedPrefixLength > componentSnapshot.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(authenticatedPrefixLength));
        }

        // Metrics must describe this exact input. A 5-byte path with 2 components needs InputBytes
        // 5 and ComponentsDeclared 2.
        if (metrics.InputBytes != inputBytes.Length
            || metrics.ComponentsDeclared != componentSnapshot.Count)
        {
            throw new ArgumentException(
                "The path-resolution metrics do not describe the supplied components.",
                nameof(metrics));
        }

        // The input bytes are parsed again rather than taking the components on trust, so the
        // component list is tied to what the path actually says.
        var parse = Ext4PathParser.Parse(inputBytes);
        if (parse.ResultKind == PathParseStatus.Rejected)
        {
            ValidateRejectedParse(
                parse,
                status,
                requiresDirectory,
                rootInode,
                resolvedInode,
                componentSnapshot,
                authenticatedPrefixLength,
                lastAuthenticatedInodeNumber,
                issueSnapshot,
                diagnosticSnapshot,
                metrics,
                metadataChecksumPresent,
                symlinkTargetSnapshot);
        }
        else
        {
            // For a path that parsed, the trailing-slash flag and every component's index, offset,
            // kind and bytes must match the parser's output.
            ValidateParsedComponents(
                parse,
                requiresDirectory,
                componentSnapshot,
                issueSnapshot);
        }

        // Component source offsets are part of the path model. Assert their relationship to
        // the snapshotted input rather than trusting an offset value only structurally.
        for (var index = 0; index < componentSnapshot.Count; index++)
        {
            var component = componentSnapshot[index];
            // Example: for input "/ab/c", component 1 named "c" must have Index 1 and offset 4,
            // because Skip(4).Take(1) over the input yields "c". An offset at or past the input
            // length is refused before the bytes are compared.
            if (component.Index != index
                || component.InputByteOffset >= inputBytes.Length
                || component.InputByteOffset < 0
                || !component.NameBytes.SequenceEqual(inputBytes
                    .Skip(component.InputByteOffset)
                    .Take(component.NameBytes.Count)))
            {
                throw new ArgumentException(
                    "The component range does not match its input-byte offset.",
                    nameof(components));
            }
        }

        // ComponentsProcessed splits the list in two. Every component before the split has a state
        // other than NotProcessed, and every one at or after it is NotProcessed. With 3 components
        // and 2 processed, the states look like [X, Y, NotProcessed].
        var processedCount = metrics.ComponentsProcessed;
        Ext4PathComponentResult.Require(
            processedCount >= 0
            && processedCount <= componentSnapshot.Count
            && componentSnapshot.Take(processedCount).All(
                static component => component.State != Ext4PathComponentState.NotProcessed)
            && componentSnapshot.Skip(processedCount).All(
                static component => component.State == Ext4PathComponentState.NotProcessed),
            nameof(metrics));

        // Every processed component except the last must have finished in a passing state:
        // Resolved, a dot no-op or a dot-dot step. Only the last processed component may carry a
        // failure state.
        for (var index = 0; index < processedCount - 1; index++)
        {
            Ext4PathComponentResult.Require(
                IsProcessedState(componentSnapshot[index].State),
                nameof(components));
        }

        // Counts the leading run of authenticated components. Flags [true, true, false, true] give
        // 2, and that count must equal authenticatedPrefixLength.
        var authenticatedCount = componentSnapshot.TakeWhile(
            static component => component.Authenticated).Count();
        Ext4PathComponentResult.Require(
            authenticatedPrefixLength == authenticatedCount,
            nameof(authenticatedPrefixLength));

        // The root is checked before the chain walk, because the walk uses the root as its
        // starting point.
        ValidateRootInode(rootInode, metadataChecksumPresent);
        // The walk returns the inode reached after the processed components. On failure this is
        // the parent of the failing component, or the root when nothing was processed.
        var terminalFromComponents = ValidateComponentChain(
            rootInode,
            componentSnapshot,
            processedCount);
        // A null terminal, which happens only without a root, requires a null
        // lastAuthenticatedInodeNumber.
        Ext4PathComponentResult.Require(
            lastAuthenticatedInodeNumber == terminalFromComponents?.InodeNumber,
            nameof(lastAuthenticatedInodeNumber));

        if (status == Ext4MetadataReadStatus.Success)
        {
            ValidateSuccess(
                rootInode,
                resolvedInode,
                terminalFromComponents,
                componentSnapshot,
                issueSnapshot,
                processedCount,
                authenticatedPrefixLength,
                requiresDirectory);
        }
        else
        {
            // Every non-success result carries exactly one issue, no resolved inode and no
            // symbolic-link target. ValidateFailure can then read issueSnapshot[0] without further
            // checks.
            Ext4PathComponentResult.Require(
                issueSnapshot.Count == 1 &&
                resolvedInode is null &&
                symlinkTargetSnapshot is null,
                nameof(status));
            ValidateFailure(
                status,
                rootInode,
                componentSnapshot,
                processedCount,
                issueSnapshot[0],
                requiresDirectory);
        }

        // A target is present only when resolution succeeded on a symbolic link. A target with any
        // other outcome, or a successful symlink without one, is refused.
        if ((symlinkTargetSnapshot is not null)
            != (status == Ext4MetadataReadStatus.Success
                && resolvedInode?.FileType == Ext4FileType.SymbolicLink))
        {
            throw new ArgumentException(
                "Symbolic-link target metadata and inode type must agree.",
                nameof(symbolicLinkTargetBytes));
        }

        foreach (var diagnostic in diagnosticSnapshot)
        {
            // Each diagnostic must name a component that was processed. Because of this check, the
            // non-null assertion on ComponentIndex just below cannot fail.
            Ext4PathComponentResult.Require(
                diagnostic.ComponentIndex is { } diagnosticComponentIndex
                    && diagnosticComponentIndex >= 0
                    && diagnosticComponentIndex < processedCount,
                nameof(diagnostics));

            var component = componentSnapshot[diagnostic.ComponentIndex!.Value];
            // A type-mismatch diagnostic must repeat the component's parent inode, referenced
            // inode and directory-entry type, plus the file type of its authenticated inode. Only
            // Normal components qualify.
            if (diagnostic.Code == Ext4PathDiagnosticCode.DirectoryEntryTypeMismatch)
            {
                Ext4PathComponentResult.Require(
                    component.Kind == Ext4PathComponentKind.Normal
                    && component.ParentInodeNumber == diagnostic.DirectoryInodeNumber
                    && component.ReferencedInodeNumber == diagnostic.ReferencedInodeNumber
                    && component.DirectoryEntryFileType == diagnostic.DirectoryEntryFileType
                    && component.AuthenticatedInode?.FileType
                        == diagnostic.AuthenticatedInodeFileType,
                    nameof(diagnostics));

                continue;
            }

            // Other diagnostics may attach to Normal or DotDot components and must name the same
            // parent directory. The referenced inode is compared only for DotDot.
            Ext4PathComponentResult.Require(
                (component.Kind is Ext4PathComponentKind.Normal or Ext4PathComponentKind.DotDot)
                && component.ParentInodeNumber == diagnostic.DirectoryInodeNumber
                && (component.Kind != Ext4PathComponentKind.DotDot
                    || component.ReferencedInodeNumber == diagnostic.ReferencedInodeNumber),
                nameof(diagnostics));
        }

        // Fields are set only after every check has passed. The stored lists are the read-only
        // snapshots built above, not the caller's sequences.
        _status = status;
        _inputPathBytes = new ReadOnlyCollection<byte>(inputBytes);
        _requiresDirectory = requiresDirectory;
        _rootInode = rootInode;
        _resolvedInode = resolvedInode;
        _components = componentSnapshot;
        _authenticatedPrefixLength = authenticatedPrefixLength;
        _lastAuthenticatedInodeNumber = lastAuthenticatedInodeNumber;
        _symbolicLinkTargetBytes = symlinkTargetSnapshot is null
            ? null
            : new ReadOnlyCollection<byte>(symlinkTargetSnapshot);
        _issues = issueSnapshot;
        _diagnostics = diagnosticSnapshot;
        _metrics = metrics;
        _metadataChecksumPresent = metadataChecksumPresent;
    }

    /// <summary>
    /// The properties return the stored snapshots. The list-typed properties expose
    /// ReadOnlyCollection wrappers.
    /// </summary>
    public Ext4MetadataReadStatus Status => _status;

    public IReadOnlyList<byte> InputPathBytes => _inputPathBytes;

    public bool RequiresDirectory => _requiresDirectory;

    public Ext4InodeRecord? RootInode => _rootInode;

    public Ext4InodeRecord? ResolvedInode => _resolvedInode;

    public IReadOnlyList<Ext4PathComponentResult> Components => _components;

    public int AuthenticatedPrefixLength => _authenticatedPrefixLength;

    public uint? LastAuthenticatedInodeNumber => _lastAuthenticatedInodeNumber;

    public IReadOnlyList<byte>? SymbolicLinkTargetBytes => _symbolicLinkTargetBytes;

    public IReadOnlyList<Ext4PathIssue> Issues => _issues;

    public IReadOnlyList<Ext4PathDiagnostic> Diagnostics => _diagnostics;

    public Ext4PathResolveMetrics Metrics => _metrics;

    public bool? MetadataChecksumPresent => _metadataChecksumPresent;

    /// <summary>
    /// The issue codes that only a rejected parse may produce. ValidateParsedComponents refuses any
    /// of them on a path that parsed.
    /// </summary>
    private static bool IsRejectedParseIssue(Ext4PathIssueCode code) => code is
        Ext4PathIssueCode.EmptyPath or
        Ext4PathIssueCode.RelativePath or
        Ext4PathIssueCode.PathContainsNul or
        Ext4PathIssueCode.ComponentTooLong;

    /// <summary>
    /// The states a component may have if resolution continued past it.
    /// </summary>
    private static bool IsProcessedState(Ext4PathComponentState state) => state is
        Ext4PathComponentState.Resolved or
        Ext4PathComponentState.DotNoOp or
        Ext4PathComponentState.DotDotPopped or
        Ext4PathComponentState.DotDotAtRoot;

    /// <summary>
    /// Used by ValidateSuccess to require that the last component ended in a passing state.
    /// </summary>
    private static bool ValidateIntermediateState(Ext4PathComponentState state)
    {
        return IsProcessedState(state);
    }

    /// <summary>
    /// Without a root inode, the checksum flag must be null. With one, the root must be inode 2,
    /// live (links above zero, no deletion time), a directory, and checksum-verified whenever a
    /// checksum is present. Its InodeChecksumPresent must also equal the expected flag.
    /// </summary>
    private static void ValidateRootInode(Ext4InodeRecord? rootInode, bool? expectedChecksumPresent)
    {
        if (rootInode is null)
        {
            Ext4PathComponentResult.Require(
                expectedChecksumPresent is null,
                nameof(expectedChecksumPresent));
            return;
        }

        Ext4PathComponentResult.Require(
            rootInode.InodeNumber == 2 &&
            rootInode.LinkCount > 0 &&
            rootInode.DeletionTime == 0 &&
            rootInode.FileType == Ext4FileType.Directory &&
            (!rootInode.InodeChecksumPresent || rootInode.InodeChecksumVerified) &&
            expectedChecksumPresent == rootInode.InodeChecksumPresent,
            nameof(rootInode));
    }

    /// <summary>
    /// Replays the processed components from the root and keeps a stack of directory ancestors.
    /// Example for "/a/../b": a is Resolved, so the stack becomes [root, a]; ".." pops back to
    /// [root]; b becomes current. Each component's AuthenticatedInode must be the exact object the
    /// walk expects.
    /// </summary>
    private static Ext4InodeRecord? ValidateComponentChain(
        Ext4InodeRecord? root,
        IReadOnlyList<Ext4PathComponentResult> components,
        int processedCount)
    {
        if (root is null)
        {
            Ext4PathComponentResult.Require(processedCount == 0, nameof(components));
            return null;
        }

        // Index 0 of the stack is always the root. DotDotPopped needs at least two entries, and
        // DotDotAtRoot needs exactly one.
        var ancestors = new List<Ext4InodeRecord> { root };
        var current = root;
        for (var index = 0; index < processedCount; index++)
        {
            var component = components[index];
            // Every processed component must name the current inode as its parent, so the stored
            // parent numbers form an unbroken chain.
            Ext4PathComponentResult.Require(
                component.ParentInodeNumber == current.InodeNumber,
                nameof(components));
            switch (component.State)
            {
                // A dot component stays in place and must carry the current inode itself, compared
                // by reference.
                case Ext4PathComponentState.DotNoOp:
                    Ext4PathComponentResult.Require(
                        ReferenceEquals(component.AuthenticatedInode, current),
                        nameof(components));
                    break;
                // The top entry is removed, and the entry beneath it becomes current. The
                // component must carry that same inode object.
                case Ext4PathComponentState.DotDotPopped:
                    Ext4PathComponentResult.Require(ancestors.Count > 1, nameof(components));
                    ancestors.RemoveAt(ancestors.Count - 1);
                    current = ancestors[^1];
                    Ext4PathComponentResult.Require(
                        ReferenceEquals(component.AuthenticatedInode, current),
                        nameof(components));
                    break;
                // A dot-dot at the root stays at the root and must carry the root object.
                case Ext4PathComponentState.DotDotAtRoot:
                    Ext4PathComponentResult.Require(
                        ancestors.Count == 1 && ReferenceEquals(component.AuthenticatedInode, root),
                        nameof(components));
                    current = root;
                    break;
                default:
                    if (!component.Authenticated)
                    {
                        break;
                    }

                    // An authenticated child must be live, of a supported type, and
                    // checksum-verified whenever a checksum is present.
                    var childInode = component.AuthenticatedInode!;
                    Ext4PathComponentResult.Require(childInode.LinkCount > 0 &&
                        childInode.DeletionTime == 0 &&
                        childInode.FileType != Ext4FileType.Unsupported &&
                        (!childInode.InodeChecksumPresent || childInode.InodeChecksumVerified),
                        nameof(components));
                    current = childInode;
                    // Every component before the last must be a Resolved directory, since later
                    // components are looked up inside it. Only those intermediate directories are
                    // pushed; the last component never is, because nothing follows it.
                    if (index < processedCount - 1)
                    {
                        Ext4PathComponentResult.Require(component.State == Ext4PathComponentState.Resolved &&
                            childInode.FileType == Ext4FileType.Directory,
                            nameof(components));
                        ancestors.Add(childInode);
                    }
                    break;
            }
        }

        return current;
    }

    /// <summary>
    /// Success means there are no issues, both root and resolved inodes exist, every component was
    /// processed and authenticated, and the resolved inode is the same object the chain walk
    /// reached. A trailing slash demands a directory, except for a path with no components, such as
    /// "/".
    /// </summary>
    private static void ValidateSuccess(
        Ext4InodeRecord? root,
        Ext4InodeRecord? resolved,
        Ext4InodeRecord? terminal,
        IReadOnlyList<Ext4PathComponentResult> components,
        IReadOnlyList<Ext4PathIssue> issues,
        int processedCount,
        int authenticatedPrefixLength,
        bool requiresDirectory)
    {
        Ext4PathComponentResult.Require(issues.Count == 0 &&
            root is not null &&
            resolved is not null &&
            processedCount == components.Count &&
            authenticatedPrefixLength == components.Count &&
            (components.Count == 0 || ValidateIntermediateState(components[^1].State)) &&
            (!requiresDirectory || components.Count == 0 || resolved.FileType == Ext4FileType.Directory) &&
            ReferenceEquals(resolved, terminal),
            "status");
    }

    /// <summary>
    /// Matches the single failure issue against the last processed component. If nothing was
    /// processed, that component is null and the issue must be a root-level or parse failure.
    /// </summary>
    private static void ValidateFailure(
        Ext4MetadataReadStatus status,
        Ext4InodeRecord? root,
        IReadOnlyList<Ext4PathComponentResult> components,
        int processedCount,
        Ext4PathIssue issue,
        bool requiresDirectory)
    {
        var component = processedCount == 0 ? null : components[processedCount - 1];
        // An issue with no component index is allowed only before any component was processed. An
        // issue with an index must point at the last processed component and repeat its parent and
        // referenced inode numbers.
        if (issue.ComponentIndex is not { } componentIndex)
        {
            Ext4PathComponentResult.Require(processedCount == 0, nameof(issue));
        }
        else
        {
            Ext4PathComponentResult.Require(
                component is not null &&
                componentIndex == processedCount - 1 &&
                componentIndex >= 0 &&
                componentIndex < components.Count &&
                issue.CurrentDirectoryInodeNumber == component.ParentInodeNumber &&
                issue.ReferencedInodeNumber == component.ReferencedInodeNumber,
                nameof(issue));
        }

        // Each issue code allows only certain statuses and component states. For read failures,
        // the status must equal the one Ext4PathIssue.TryGetReadStatus derives from the issue. Any
        // code not listed makes the result invalid.
        var semanticallyValid = issue.Code switch
        {
            Ext4PathIssueCode.EmptyPath or
            Ext4PathIssueCode.RelativePath or
            Ext4PathIssueCode.PathContainsNul or
            Ext4PathIssueCode.ComponentTooLong =>
                root is null && component is null && status == Ext4MetadataReadStatus.Rejected,
            Ext4PathIssueCode.BudgetExceeded =>
                ValidateBudgetFailure(status, root, component, issue, processedCount, components.Count, requiresDirectory),
            Ext4PathIssueCode.RootInodeReadFailed =>
                root is null && component is null && ValidateFailureStatus(issue, status),
            Ext4PathIssueCode.RootInodeNotLive or Ext4PathIssueCode.RootInodeNotDirectory =>
                root is null && component is null && status == Ext4MetadataReadStatus.Rejected,
            Ext4PathIssueCode.DirectoryReadFailed =>
                component is not null && ValidateFailureStatus(issue, status) &&
                (status == Ext4MetadataReadStatus.Pending
                    ? component.State == Ext4PathComponentState.DirectoryPending
                    : component.State == Ext4PathComponentState.DirectoryRejected),
            Ext4PathIssueCode.DirectoryEntryNotFound =>
                status == Ext4MetadataReadStatus.NotFound && component?.State == Ext4PathComponentState.NotFound,
            Ext4PathIssueCode.DuplicateDirectoryName =>
                status == Ext4MetadataReadStatus.Rejected && component?.State == Ext4PathComponentState.DirectoryRejected,
            Ext4PathIssueCode.ChildInodeReadFailed =>
                ValidateFailureStatus(issue, status) && ValidateChildFailure(status, component),
            Ext4PathIssueCode.ChildInodeNotLive or
            Ext4PathIssueCode.InvalidChildInodeType or
            Ext4PathIssueCode.ReservedChildInode or
            Ext4PathIssueCode.SelfReferentialDirectoryEntry =>
                status == Ext4MetadataReadStatus.Rejected && component?.State == Ext4PathComponentState.ChildInodeRejected,
            Ext4PathIssueCode.IntermediateComponentNotDirectory =>
                status == Ext4MetadataReadStatus.Rejected &&
                component?.State == Ext4PathComponentState.IntermediateNotDirectory &&
                processedCount < components.Count &&
                component.AuthenticatedInode?.FileType != Ext4FileType.Directory,
            Ext4PathIssueCode.InlineDirectoryPending =>
                ValidateInlinePending(status, root, component, issue),
            Ext4PathIssueCode.CasefoldedDirectoryLookupPending =>
                status == Ext4MetadataReadStatus.Pending &&
                component?.State == Ext4PathComponentState.DirectoryPending &&
                component.Kind == Ext4PathComponentKind.Normal &&
                component.ParentDirectoryCasefolded == true,
            Ext4PathIssueCode.TrailingSlashRequiresDirectory =>
                status == Ext4MetadataReadStatus.Rejected &&
                component?.State == Ext4PathComponentState.TrailingSlashRequiresDirectory &&
                requiresDirectory &&
                processedCount == components.Count &&
                component.AuthenticatedInode?.FileType != Ext4FileType.Directory,
            Ext4PathIssueCode.InvalidSymlinkShape or Ext4PathIssueCode.InvalidSymlinkEncoding =>
                status == Ext4MetadataReadStatus.Rejected &&
                ValidateSymlinkState(component, Ext4PathComponentState.SymlinkTargetRejected, processedCount, components.Count, requiresDirectory),
            Ext4PathIssueCode.SymlinkTargetForkPending or Ext4PathIssueCode.SymlinkTargetPolicyPending =>
                status == Ext4MetadataReadStatus.Pending &&
                ValidateSymlinkState(component, Ext4PathComponentState.SymlinkTargetPending, processedCount, components.Count, requiresDirectory),
            Ext4PathIssueCode.SymlinkTargetOpenFailed =>
                component is not null && ValidateFailureStatus(issue, status) &&
                ((status == Ext4MetadataReadStatus.Pending &&
                    ValidateSymlinkState(component, Ext4PathComponentState.SymlinkTargetPending, processedCount, components.Count, requiresDirectory)) ||
                (status != Ext4MetadataReadStatus.Pending &&
                    ValidateSymlinkState(component, Ext4PathComponentState.SymlinkTargetRejected, processedCount, components.Count, requiresDirectory))),
            Ext4PathIssueCode.SymlinkTargetReadFailed =>
                status == Ext4MetadataReadStatus.Rejected &&
                ValidateSymlinkState(component, Ext4PathComponentState.SymlinkTargetRejected, processedCount, components.Count, requiresDirectory),
            _ => false,
        };

        // The code rules and the provenance rules must both hold. The failure is reported against
        // status.
        Ext4PathComponentResult.Require(semanticallyValid &&
            ValidateFailureProvenance(root, component, issue),
            nameof(status));
    }

    /// <summary>
    /// False when TryGetReadStatus returns false, and otherwise true only if the derived status
    /// equals the reported one.
    /// </summary>
    private static bool ValidateFailureStatus(
        Ext4PathIssue issue,
        Ext4MetadataReadStatus status)
    {
        return Ext4PathIssue.TryGetReadStatus(
                issue,
                out var expected) &&
            status == expected;
    }

    /// <summary>
    /// Checks where an issue says it found its evidence. For listed codes, SourceOffset must equal
    /// an inode's SourceOffset plus the fixed offset for that code. All other codes pass here, and
    /// their rules are enforced in ValidateFailure.
    /// </summary>
    private static bool ValidateFailureProvenance(
        Ext4InodeRecord? previousInode,
        Ext4PathComponentResult? component,
        Ext4PathIssue issue)
    {
        // Issues that need an offset fail here when the component has no authenticated inode,
        // because HasExpectedSource returns false for a null inode.
        var authenticatedComponentInode = component?.AuthenticatedInode;
        return issue.Code switch
        {
            Ext4PathIssueCode.InlineDirectoryPending =>
                HasExpectedSource(
                    issue.SourceOffset,
                    authenticatedComponentInode ?? previousInode,
                    SymlinkFlagsOffset),
            Ext4PathIssueCode.IntermediateComponentNotDirectory or
            Ext4PathIssueCode.TrailingSlashRequiresDirectory =>
                HasExpectedSource(issue.SourceOffset, authenticatedComponentInode, ModeOffset),
            Ext4PathIssueCode.InvalidSymlinkShape =>
                HasExpectedSource(
                    issue.SourceOffset,
                    authenticatedComponentInode,
                    SymbolicLinkLengthOffset),
            Ext4PathIssueCode.InvalidSymlinkEncoding =>
                HasValidatedSymlinkTargetProvenance(
                    authenticatedComponentInode,
                    issue),
            Ext4PathIssueCode.SymlinkTargetForkPending =>
                HasSymlinkTargetSource(
                    authenticatedComponentInode,
                    issue.SourceOffset),
            Ext4PathIssueCode.SymlinkTargetPolicyPending =>
                HasFilePayloadPolicyProvenance(
                    authenticatedComponentInode,
                    issue),
            Ext4PathIssueCode.BudgetExceeded when
                issue.BudgetDimension == Ext4PathBudgetDimension.SymlinkTargetBytes =>
                HasExpectedSource(
                    issue.SourceOffset,
                    authenticatedComponentInode,
                    SymbolicLinkLengthOffset),
            _ => true,
        };
    }

    /// <summary>
    /// Derives where an inline symbolic-link target ends and expects the issue's SourceOffset at
    /// that point. An issue that already carries a LogicalOffset is accepted as it stands.
    /// </summary>
    private static bool HasValidatedSymlinkTargetProvenance(
        Ext4InodeRecord? inode,
        Ext4PathIssue issue)
    {
        if (inode is null)
        {
            return false;
        }

        if (issue.LogicalOffset is not null)
        {
            return true;
        }

        // Only sizes 1 through 59 are examined. RawFork must hold at least Size + 1 bytes, because
        // the byte just past the logical length is read below.
        var count = inode.Size;
        if (count is < 1 or > 59 || inode.RawFork.Length <= (int)inode.Size)
        {
            return false;
        }

        var rawFork = inode.RawFork.Span;
        var logicalCount = checked((int)inode.Size);
        // The target ends at the first NUL within Size bytes, or at Size itself. Example: Size 5
        // with a fork starting "abc" followed by a NUL gives targetLength 3.
        var firstNul = rawFork[..logicalCount].IndexOf((byte)0);
        var targetLength = firstNul < 0 ? logicalCount : firstNul;
        // When there is no NUL within Size bytes, a zero byte just after them makes the check
        // fail.
        if (firstNul < 0 && rawFork[logicalCount] == 0)
        {
            return false;
        }

        // Continuing the example, an inode at SourceOffset 1000 expects the issue at 1000 +
        // InlineLinkTargetOffset + 3.
        return HasExpectedSource(
            issue.SourceOffset,
            inode,
            checked(InlineLinkTargetOffset + targetLength));
    }

    /// <summary>
    /// For an inline-data fork, only the inline target offset is accepted. For any other fork, the
    /// offset may be any of five fixed inode offsets.
    /// </summary>
    private static bool HasSymlinkTargetSource(
        Ext4InodeRecord? inode,
        long? sourceOffset)
    {
        if (inode is null)
        {
            return false;
        }

        if (inode.ForkKind == Ext4InodeForkKind.InlineData)
        {
            return HasExpectedSource(
                sourceOffset,
                inode,
                InlineLinkTargetOffset);
        }

        return HasExpectedSource(
                sourceOffset,
                inode,
                InlineLinkTargetOffset)
            || HasExpectedSource(
                sourceOffset,
                inode,
                BlockCountOffset)
            || HasExpectedSource(
                sourceOffset,
                inode,
                BlockCountHighOffset)
            || HasExpectedSource(
                sourceOffset,
                inode,
                DirectoryIEntryHeaderOffset)
            || HasExpectedSource(
                sourceOffset,
                inode,
                FileAclHighOffset);
    }

    /// <summary>
    /// Exactly one file-payload issue is required, and it must concern this inode. Its code must
    /// not be UnsupportedFileType, and its offset must sit at SymlinkFlagsOffset in the inode and
    /// equal the path issue's own SourceOffset.
    /// </summary>
    private static bool HasFilePayloadPolicyProvenance(
        Ext4InodeRecord? inode,
        Ext4PathIssue issue)
    {
        if (inode is null || issue.FilePayloadIssues.Count != 1)
        {
            return false;
        }

        var payloadIssue = issue.FilePayloadIssues[0];
        return payloadIssue.InodeNumber == inode.InodeNumber
            && payloadIssue.Code != Ext4FilePayloadIssueCode.UnsupportedFileType
            && HasExpectedSource(
                payloadIssue.Offset,
                inode,
                SymlinkFlagsOffset)
            && issue.SourceOffset == payloadIssue.Offset;
    }

    /// <summary>
    /// Example: an inode at SourceOffset 4096 with relativeOffset 4 expects exactly 4100. A missing
    /// offset or a missing inode gives false.
    /// </summary>
    private static bool HasExpectedSource(
        long? sourceOffset,
        Ext4InodeRecord? inode,
        int relativeOffset)
    {
        if (sourceOffset is null || inode is null)
        {
            return false;
        }

        // The checked addition turns an overflow near long.MaxValue into false instead of a
        // wrapped value.
        try
        {
            return sourceOffset == checked(inode.SourceOffset + relativeOffset);
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Maps the failure status to the child-inode state it must come with. Statuses not listed, and
    /// a null component, give false.
    /// </summary>
    private static bool ValidateChildFailure(
        Ext4MetadataReadStatus status,
        Ext4PathComponentResult? component)
    {
        return component is not null && status switch
        {
            Ext4MetadataReadStatus.NotAllocated =>
                component.State == Ext4PathComponentState.ChildInodeNotAllocated,
            Ext4MetadataReadStatus.Pending =>
                component.State == Ext4PathComponentState.ChildInodePending,
            Ext4MetadataReadStatus.NotFound or Ext4MetadataReadStatus.Rejected =>
                component.State == Ext4PathComponentState.ChildInodeRejected,
            _ => false,
        };
    }

    /// <summary>
    /// A budget stop is Pending and names the budget it ran out of. It comes either before any
    /// component was processed, or in the last processed component, left pending on its directory,
    /// its child inode or its symbolic-link target.
    /// </summary>
    private static bool ValidateBudgetFailure(
        Ext4MetadataReadStatus status,
        Ext4InodeRecord? previousInode,
        Ext4PathComponentResult? component,
        Ext4PathIssue issue,
        int processedCount,
        int componentCount,
        bool requiresDirectory)
    {
        if (status != Ext4MetadataReadStatus.Pending
            || issue.BudgetDimension is null or Ext4PathBudgetDimension.None
            || processedCount > componentCount)
        {
            return false;
        }

        return component is null
            ? processedCount == 0
            : component.State is Ext4PathComponentState.DirectoryPending
                or Ext4PathComponentState.ChildInodePending
                or Ext4PathComponentState.SymlinkTargetPending;
    }

    /// <summary>
    /// Inline-directory pending is valid only with Pending status. It may be raised either on the
    /// root itself or on an authenticated inline-data directory component.
    /// </summary>
    private static bool ValidateInlinePending(
        Ext4MetadataReadStatus status,
        Ext4InodeRecord? previousInode,
        Ext4PathComponentResult? component,
        Ext4PathIssue issue)
    {
        if (status != Ext4MetadataReadStatus.Pending)
        {
            return false;
        }

        // With no component, previousInode is the root passed in by ValidateFailureProvenance's
        // caller. The issue must describe directory 2 with no component index and no referenced
        // inode.
        if (component is null)
        {
            return previousInode?.ForkKind == Ext4InodeForkKind.InlineData
                && !issue.ComponentIndex.HasValue
                && issue.CurrentDirectoryInodeNumber == 2
                && !issue.ReferencedInodeNumber.HasValue;
        }

        return component.State == Ext4PathComponentState.InlineDirectoryPending
            && component.AuthenticatedInode?.FileType == Ext4FileType.Directory
            && component.AuthenticatedInode.ForkKind == Ext4InodeForkKind.InlineData;
    }

    /// <summary>
    /// Symbolic-link failures are allowed only on the final component, which must be Normal and an
    /// authenticated symbolic link, and only when no trailing slash demands a directory.
    /// </summary>
    private static bool ValidateSymlinkState(
        Ext4PathComponentResult? component,
        Ext4PathComponentState expectedState,
        int processedCount,
        int componentCount,
        bool requiresDirectory)
    {
        return component?.State == expectedState &&
            component.Kind == Ext4PathComponentKind.Normal &&
            component.AuthenticatedInode?.FileType == Ext4FileType.SymbolicLink &&
            processedCount == componentCount &&
            !requiresDirectory;
    }

    /// <summary>
    /// A rejected parse allows nothing else. Status must be Rejected, every inode, component,
    /// diagnostic, metric count and checksum flag must be empty or zero, and the one issue must
    /// carry the parser's own code.
    /// </summary>
    private static void ValidateRejectedParse(
        Ext4Path parse,
        Ext4MetadataReadStatus status,
        bool requiresDirectory,
        Ext4InodeRecord? rootInode,
        Ext4InodeRecord? resolvedInode,
        IReadOnlyList<Ext4PathComponentResult> components,
        int authenticatedPrefixLength,
        uint? lastAuthenticatedInodeNumber,
        IReadOnlyList<Ext4PathIssue> issues,
        IReadOnlyList<Ext4PathDiagnostic> diagnostics,
        Ext4PathResolveMetrics metrics,
        bool? metadataChecksumPresent,
        byte[]? symlinkTargetBytes)
    {
        Ext4PathComponentResult.Require(status == Ext4MetadataReadStatus.Rejected &&
            !requiresDirectory &&
            rootInode is null &&
            resolvedInode is null &&
            components.Count == 0 &&
            authenticatedPrefixLength == 0 &&
            lastAuthenticatedInodeNumber is null &&
            issues.Count == 1 &&
            issues[0].Code == parse.Issue &&
            diagnostics.Count == 0 &&
            metrics.ComponentsDeclared == 0 &&
            metrics.ComponentsProcessed == 0 &&
            metadataChecksumPresent is null &&
            symlinkTargetBytes is null,
            nameof(status));
    }

    private static void ValidateParsedComponents(
        Ext4Path parse,
        bool requiresDirectory,
        IReadOnlyList<Ext4PathComponentResult> components,
        IReadOnlyList<Ext4PathIssue> issues)
    {
        // A trailing slash in the input is what sets requiresDirectory. The component count must
        // equal the parser's count, so the indexed loop below stays within both lists.
        Ext4PathComponentResult.Require(requiresDirectory == parse.HasTrailingSlash &&
            components.Count == parse.Components.Count,
            nameof(requiresDirectory));
        for (var index = 0; index < parse.Components.Count; index++)
        {
            var parsed = parse.Components[index];
            var component = components[index];
            Ext4PathComponentResult.Require(component.Index == parsed.Index &&
                component.InputByteOffset == parsed.Offset &&
                component.Kind == parsed.Kind &&
                component.NameBytes.SequenceEqual(parsed.Bytes),
                nameof(components));
        }

        // Parse-rejection codes may appear only on the rejected-parse branch, never beside
        // components that parsed.
        Ext4PathComponentResult.Require(
            issues.All(static issue => !IsRejectedParseIssue(issue.Code)),
            nameof(issues));
    }

    /// <summary>
    /// Enumerates the items once into a private list and wraps it in a ReadOnlyCollection, so the
    /// caller keeps no handle that can change the stored list. A null sequence and a null element
    /// are both refused.
    /// </summary>
    private static IReadOnlyList<T> CopyElements<T>(IEnumerable<T> items, string parameterName)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(items);
        var copy = new List<T>();
        foreach (var item in items)
        {
            // A null element is reported against the caller's parameter name, not against items.
            if (item is null)
            {
                throw new ArgumentException(
                    "The collection must not contain null elements.",
                    parameterName);
            }

            copy.Add(item);
        }

        return new ReadOnlyCollection<T>(copy);
    }
}
