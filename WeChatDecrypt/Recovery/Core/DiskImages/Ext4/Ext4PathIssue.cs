/*
 * Validates and stores one failure from resolving a path in an ext4 image, and turns its nested
 * lower-level issues into one read status. The internal constructor is the only way in. It checks
 * the code and budget enums and copies the four nested lists into read-only snapshots. It then
 * requires that codes backed by nested failures map to one agreed status, and checks per code
 * which of the index, inode numbers and offsets must be set or null. TryGetReadStatus later
 * replays the same mapping on an issue that already passed these checks.
 */
using System.Collections.ObjectModel;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// Immutable once built: every property is get-only and is assigned only after all checks pass, so
/// a half-validated instance never leaves the constructor.
/// </summary>
public sealed class Ext4PathIssue
{
    /// <summary>
    /// Read-only snapshots made by CopyNonNull. The public list properties hand out these same
    /// wrappers, so callers can read nested issues but not add or remove them.
    /// </summary>
    private readonly IReadOnlyList<Ext4MetadataIssue> _metadataIssues;
    private readonly IReadOnlyList<Ext4DirectoryIssue> _directoryIssues;
    private readonly IReadOnlyList<Ext4ExtentMapIssue> _extentMapIssues;
    private readonly IReadOnlyList<Ext4FilePayloadIssue> _filePayloadIssues;

    /// <summary>
    /// Each nullable argument is a fact that may or may not apply to the code. The switch below
    /// decides per code which facts must be null and which must be set, so a caller has to pass
    /// exactly the facts its failure kind allows.
    /// </summary>
    internal Ext4PathIssue(
        Ext4PathIssueCode code,
        int? componentIndex,
        uint? currentDirectoryInodeNumber,
        uint? referencedInodeNumber,
        long? sourceOffset,
        ulong? logicalOffset,
        Ext4PathBudgetDimension? budgetDimension,
        IEnumerable<Ext4MetadataIssue> metadataIssues,
        IEnumerable<Ext4DirectoryIssue> directoryIssues,
        IEnumerable<Ext4ExtentMapIssue> extentMapIssues,
        IEnumerable<Ext4FilePayloadIssue> filePayloadIssues)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no declared member. None is
        // declared but means no failure, so it is refused too.
        if (!Enum.IsDefined(code)
            || code == Ext4PathIssueCode.None)
        {
            throw new ArgumentOutOfRangeException(nameof(code));
        }

        // Only a negative index is refused here; null passes and is checked per code below.
        if (componentIndex is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(componentIndex));
        }

        // A null dimension passes this check, while a set one must be a declared member other than
        // None. Whether a dimension may be set at all depends on the code and is checked after the
        // lists are copied.
        if (budgetDimension is { } configuredBudgetDimension
            && (!Enum.IsDefined(configuredBudgetDimension)
                || configuredBudgetDimension == Ext4PathBudgetDimension.None))
        {
            throw new ArgumentOutOfRangeException(nameof(budgetDimension));
        }

        // The copies are taken before any rule reads the lists. Every check below and the stored
        // state therefore see the same items, even if the caller's sequences change or yield
        // different items on a second pass.
        _metadataIssues = CopyNonNull(
            metadataIssues,
            nameof(metadataIssues));
        _directoryIssues = CopyNonNull(
            directoryIssues,
            nameof(directoryIssues));
        _extentMapIssues = CopyNonNull(
            extentMapIssues,
            nameof(extentMapIssues));
        _filePayloadIssues = CopyNonNull(
            filePayloadIssues,
            nameof(filePayloadIssues));
        // True when any of the four lists holds an item; most codes below use it to demand that no
        // nested issue is attached.
        var hasNestedIssue = _metadataIssues.Count != 0
                             || _directoryIssues.Count != 0
                             || _extentMapIssues.Count != 0
                             || _filePayloadIssues.Count != 0;
        // For the four codes that wrap a lower-level failure, at least one nested issue must be
        // present, every one must map to a read status, and all statuses must agree. For example,
        // one TruncatedMetadata metadata issue maps to Rejected and passes, but adding a Pending
        // directory issue makes the mapping fail. Because the lists are immutable,
        // TryGetReadStatus never meets a mixed or empty set for these codes.
        if (MapsNestedIssue(code))
        {
            Require(MapNestedIssue(
                _metadataIssues,
                _directoryIssues,
                _extentMapIssues,
                _filePayloadIssues,
                out _));
        }

        // Budget facts depend on the exceeded dimension, not just on the code, so they get their
        // own switch; every other code must leave the dimension null.
        if (code == Ext4PathIssueCode.BudgetExceeded)
        {
            ValidateBudgetFacts(
                componentIndex,
                currentDirectoryInodeNumber,
                referencedInodeNumber,
                sourceOffset,
                logicalOffset,
                budgetDimension,
                _metadataIssues,
                _directoryIssues,
                _extentMapIssues,
                _filePayloadIssues);
        }
        else
        {
            Ext4PathComponentResult.Require(
                budgetDimension is null,
                nameof(budgetDimension));
        }

        // Each case states which facts its code allows. A positional fact that a case leaves out,
        // such as logicalOffset for InvalidSymlinkEncoding, may be either null or set.
        switch (code)
        {
            // Problems in the path text itself carry no position, inode, offset or nested issue.
            case Ext4PathIssueCode.EmptyPath:
            case Ext4PathIssueCode.RelativePath:
            case Ext4PathIssueCode.PathContainsNul:
            case Ext4PathIssueCode.ComponentTooLong:
                Require(componentIndex is null
                        && currentDirectoryInodeNumber is null
                        && referencedInodeNumber is null
                        && sourceOffset is null
                        && logicalOffset is null
                        && !hasNestedIssue);
                break;
            // Only the offset of the failed root read is kept, and it must equal the Offset of the
            // first metadata issue. Further metadata issues may follow, but no nested issue of any
            // other kind.
            case Ext4PathIssueCode.RootInodeReadFailed:
                Require(componentIndex is null
                        && currentDirectoryInodeNumber is null
                        && referencedInodeNumber is null
                        && sourceOffset is { } rootReadHeaderOffset
                        && logicalOffset is null
                        && _metadataIssues.Count >= 1
                        && rootReadHeaderOffset
                            == _metadataIssues[0].Offset
                        && _directoryIssues.Count == 0
                        && _extentMapIssues.Count == 0
                        && _filePayloadIssues.Count == 0);
                break;
            // The current directory must be the root inode number from ProtectedInodePolicy, and
            // an offset is required with nothing nested.
            case Ext4PathIssueCode.RootInodeNotLive:
            case Ext4PathIssueCode.RootInodeNotDirectory:
                Require(componentIndex is null &&
                        currentDirectoryInodeNumber
                            is ProtectedInodePolicy.RootInodeNumber &&
                        referencedInodeNumber is null &&
                        sourceOffset is not null &&
                        logicalOffset is null &&
                        !hasNestedIssue);
                break;
            // Duplicate-name and budget directory issues, and budget extent issues, are refused
            // here. Both offsets are derived from the nested issues rather than chosen freely. For
            // example, a metadata issue at Offset 4096 fixes sourceOffset at 4096 even when a
            // directory issue has its own source offset. logicalOffset must be the first non-null
            // one among the directory issues, or null if none has one.
            case Ext4PathIssueCode.DirectoryReadFailed:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is null &&
                        hasNestedIssue &&
                        !_directoryIssues.Any(
                            issue => IsDuplicateOrBudgetIssue(issue.Code)) &&
                        !_extentMapIssues.Any(
                            issue => IsBudgetIssue(issue.Code)) &&
                        sourceOffset == NestedSourceOffset(
                            _metadataIssues,
                            _directoryIssues,
                            _extentMapIssues,
                            _filePayloadIssues) &&
                        logicalOffset == NestedLogicalOffset(
                            _directoryIssues));
                break;
            // A missing name is recorded only by the component and the directory searched, with no
            // offset and nothing nested.
            case Ext4PathIssueCode.DirectoryEntryNotFound:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is null &&
                        sourceOffset is null &&
                        logicalOffset is null &&
                        !hasNestedIssue);
                break;
            // Exactly one nested directory issue is allowed, carrying the directory
            // DuplicateDirectoryName code, and both offsets must be copied from it.
            case Ext4PathIssueCode.DuplicateDirectoryName:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is null &&
                        _metadataIssues.Count == 0 &&
                        _directoryIssues.Count == 1 &&
                        _extentMapIssues.Count == 0 &&
                        _filePayloadIssues.Count == 0 &&
                        _directoryIssues[0].Code
                            == Ext4DirectoryIssueCode.DuplicateDirectoryName &&
                        sourceOffset
                            == _directoryIssues[0].SourceOffset &&
                        logicalOffset
                            == _directoryIssues[0].LogicalOffset);
                break;
            // Same shape as the root read failure, but the component, the directory and the
            // referenced inode are all required.
            case Ext4PathIssueCode.ChildInodeReadFailed:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is not null &&
                        sourceOffset
                            is { } childReadHeaderOffset &&
                        logicalOffset is null &&
                        _metadataIssues.Count >= 1 &&
                        childReadHeaderOffset
                            == _metadataIssues[0].Offset &&
                        _directoryIssues.Count == 0 &&
                        _extentMapIssues.Count == 0 &&
                        _filePayloadIssues.Count == 0);
                break;
            // The child's offset is required, but there is no logical offset and no nested issue.
            case Ext4PathIssueCode.ChildInodeNotLive:
            case Ext4PathIssueCode.InvalidChildInodeType:
            case Ext4PathIssueCode.IntermediateComponentNotDirectory:
            case Ext4PathIssueCode.TrailingSlashRequiresDirectory:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is not null &&
                        sourceOffset is not null &&
                        logicalOffset is null &&
                        !hasNestedIssue);
                break;
            // Unlike the group above, the logical offset is required as well, so both offsets are
            // kept.
            case Ext4PathIssueCode.ReservedChildInode:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is not null &&
                        sourceOffset is not null &&
                        logicalOffset is not null &&
                        !hasNestedIssue);
                break;
            // The current and referenced inode numbers must be equal. Since the current one is
            // non-null here, the equality also forces the referenced one to be non-null.
            case Ext4PathIssueCode.SelfReferentialDirectoryEntry:
                Require(componentIndex is not null
                        && currentDirectoryInodeNumber is not null
                        && currentDirectoryInodeNumber
                            == referencedInodeNumber
                        && sourceOffset is not null
                        && logicalOffset is not null
                        && !hasNestedIssue);
                break;
            // Two shapes are allowed. One is the root itself, with no index, no referenced inode
            // and the root inode number as the current directory. The other is a child component
            // with both index and referenced inode set. A mix, such as an index without a
            // referenced inode, fails. && binds tighter than ||, so each shape is one group.
            case Ext4PathIssueCode.InlineDirectoryPending:
                Require(currentDirectoryInodeNumber is not null
                        && sourceOffset is not null
                        && logicalOffset is null
                        && !hasNestedIssue
                        && (componentIndex is null
                            && referencedInodeNumber is null
                            && currentDirectoryInodeNumber
                                is ProtectedInodePolicy.RootInodeNumber
                            || componentIndex is not null
                            && referencedInodeNumber is not null));
                break;
            // Only the directory is recorded: the referenced inode must be null, and an offset is
            // required with nothing nested.
            case Ext4PathIssueCode.CasefoldedDirectoryLookupPending:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is null &&
                        sourceOffset is not null &&
                        logicalOffset is null &&
                        !hasNestedIssue);
                break;
            // These codes carry the symlink inode and its offset, with nothing nested.
            case Ext4PathIssueCode.InvalidSymlinkShape:
            case Ext4PathIssueCode.SymlinkTargetForkPending:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is not null &&
                        sourceOffset is not null &&
                        logicalOffset is null &&
                        !hasNestedIssue);
                break;
            // The logical offset is not checked here, so it may be null or set.
            case Ext4PathIssueCode.InvalidSymlinkEncoding:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is not null &&
                        sourceOffset is not null &&
                        !hasNestedIssue);
                break;
            // Exactly one nested file payload issue is allowed, and sourceOffset must equal its
            // Offset. This code is not in MapsNestedIssue, so that payload issue never yields a
            // read status.
            case Ext4PathIssueCode.SymlinkTargetPolicyPending:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is not null &&
                        sourceOffset is not null &&
                        logicalOffset is null &&
                        _metadataIssues.Count == 0 &&
                        _directoryIssues.Count == 0 &&
                        _extentMapIssues.Count == 0 &&
                        _filePayloadIssues.Count == 1 &&
                        sourceOffset == _filePayloadIssues[0].Offset);
                break;
            // At least one metadata or extent issue must be present, and no directory or payload
            // issue; extent budget issues are refused. sourceOffset comes from NestedSourceOffset,
            // so a metadata issue's offset wins over an extent issue's.
            case Ext4PathIssueCode.SymlinkTargetOpenFailed:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is not null &&
                        _directoryIssues.Count == 0 &&
                        _filePayloadIssues.Count == 0 &&
                        (_metadataIssues.Count != 0
                         || _extentMapIssues.Count != 0) &&
                        !_extentMapIssues.Any(
                            issue => IsBudgetIssue(issue.Code)) &&
                        sourceOffset == NestedSourceOffset(
                            _metadataIssues,
                            _directoryIssues,
                            _extentMapIssues,
                            _filePayloadIssues) &&
                        logicalOffset is null);
                break;
            // Only the logical offset is kept; the byte offset must be null and nothing nested may
            // be attached.
            case Ext4PathIssueCode.SymlinkTargetReadFailed:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is not null &&
                        sourceOffset is null &&
                        logicalOffset is not null &&
                        !hasNestedIssue);
                break;
            // Already fully checked by ValidateBudgetFacts above.
            case Ext4PathIssueCode.BudgetExceeded:
                break;
            // Catches declared codes that this switch does not list, which the IsDefined check
            // lets through.
            default:
                throw new ArgumentOutOfRangeException(nameof(code));
        }

        // Assigned only after every check has passed.
        Code = code;
        ComponentIndex = componentIndex;
        CurrentDirectoryInodeNumber = currentDirectoryInodeNumber;
        ReferencedInodeNumber = referencedInodeNumber;
        SourceOffset = sourceOffset;
        LogicalOffset = logicalOffset;
        BudgetDimension = budgetDimension;
    }

    public Ext4PathIssueCode Code { get; }

    /// <summary>
    /// Non-negative when set, as the constructor enforces.
    /// </summary>
    public int? ComponentIndex { get; }

    public uint? CurrentDirectoryInodeNumber { get; }

    public uint? ReferencedInodeNumber { get; }

    public long? SourceOffset { get; }

    /// <summary>
    /// Unsigned, unlike SourceOffset. For codes tied to directory issues it equals the matching
    /// nested issue's logical offset.
    /// </summary>
    public ulong? LogicalOffset { get; }

    public Ext4PathBudgetDimension? BudgetDimension { get; }

    /// <summary>
    /// Returns the snapshot taken in the constructor, not the caller's sequence.
    /// </summary>
    public IReadOnlyList<Ext4MetadataIssue> MetadataIssues
        => _metadataIssues;

    public IReadOnlyList<Ext4DirectoryIssue> DirectoryIssues
        => _directoryIssues;

    public IReadOnlyList<Ext4ExtentMapIssue> ExtentMapIssues
        => _extentMapIssues;

    public IReadOnlyList<Ext4FilePayloadIssue> FilePayloadIssues
        => _filePayloadIssues;

    /// <summary>
    /// Enumerates the source exactly once into a new list and wraps it read-only; an empty source
    /// gives an empty list. A null sequence fails through ThrowIfNull. A null item fails with the
    /// given parameter name, so the error points at the argument that held it.
    /// </summary>
    private static IReadOnlyList<T> CopyNonNull<T>(
        IEnumerable<T> source,
        string parameterName)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(source);

        var copy = new List<T>();
        foreach (var item in source)
        {
            if (item is null)
            {
                throw new ArgumentException(
                    "The copied issue collection must not contain null values.",
                    parameterName);
            }

            copy.Add(item);
        }

        return new ReadOnlyCollection<T>(copy);
    }

    /// <summary>
    /// Reports every shape mismatch against the code parameter, since the code decides which facts
    /// are allowed.
    /// </summary>
    private static void Require(bool condition)
        => Ext4PathComponentResult.Require(condition, "code");

    /// <summary>
    /// Called only for BudgetExceeded. The dimension must be set and file payload issues are never
    /// allowed. Each dimension then fixes which facts, and which single nested issue if any, may
    /// appear.
    /// </summary>
    private static void ValidateBudgetFacts(
        int? componentIndex,
        uint? currentDirectoryInodeNumber,
        uint? referencedInodeNumber,
        long? sourceOffset,
        ulong? logicalOffset,
        Ext4PathBudgetDimension? budgetDimension,
        IReadOnlyList<Ext4MetadataIssue> metadataIssues,
        IReadOnlyList<Ext4DirectoryIssue> directoryIssues,
        IReadOnlyList<Ext4ExtentMapIssue> extentMapIssues,
        IReadOnlyList<Ext4FilePayloadIssue> filePayloadIssues)
    {

        Ext4PathComponentResult.Require(budgetDimension is not null
                && filePayloadIssues.Count == 0,
            nameof(budgetDimension));
        // Payload issues are left out because the check above already demands there are none.
        var noNestedIssues = metadataIssues.Count == 0
                             && directoryIssues.Count == 0
                             && extentMapIssues.Count == 0;

        switch (budgetDimension)
        {
            // No positional fact or nested issue may accompany these two dimensions.
            case Ext4PathBudgetDimension.InputBytes:
            case Ext4PathBudgetDimension.Components:
                Require(componentIndex is null
                        && currentDirectoryInodeNumber is null
                        && referencedInodeNumber is null
                        && sourceOffset is null
                        && logicalOffset is null
                        && noNestedIssues);
                break;
            // Four shapes are accepted, all without nested issues: no facts at all; all five
            // facts; index and both inodes without offsets; or index and current directory only.
            // Any other mix fails, such as a byte offset without a logical offset.
            case Ext4PathBudgetDimension.InodeReads:
                Require(noNestedIssues
                        && ((componentIndex is null
                              && currentDirectoryInodeNumber is null
                              && referencedInodeNumber is null
                              && sourceOffset is null
                              && logicalOffset is null)
                             || (componentIndex is not null
                                 && currentDirectoryInodeNumber is not null
                                 && referencedInodeNumber is not null
                                 && sourceOffset is not null
                                 && logicalOffset is not null)
                             || (componentIndex is not null
                                       && currentDirectoryInodeNumber
                                           is not null
                                       && referencedInodeNumber is not null
                                       && sourceOffset is null
                                       && logicalOffset is null)
                             || (componentIndex is not null
                                 && currentDirectoryInodeNumber is not null
                                 && referencedInodeNumber is null
                                 && sourceOffset is null
                                 && logicalOffset is null)));
                break;
            // Only the component and the directory are recorded; offsets and nested issues are
            // refused.
            case Ext4PathBudgetDimension.DirectoryReads:
                Require(componentIndex is not null
                        && currentDirectoryInodeNumber is not null
                        && referencedInodeNumber is null
                        && sourceOffset is null
                        && logicalOffset is null
                        && noNestedIssues);
                break;
            // Each of these dimensions needs exactly one directory issue whose code matches it
            // through DirectoryBudgetCode, and both offsets are copied from that issue. For
            // example, DirectoryEntries requires EntryBudgetExceeded.
            case Ext4PathBudgetDimension.DirectoryBlocks:
            case Ext4PathBudgetDimension.DirectoryBytes:
            case Ext4PathBudgetDimension.DirectoryRecords:
            case Ext4PathBudgetDimension.DirectoryEntries:
            case Ext4PathBudgetDimension.DirectoryNameBytes:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is null &&
                        metadataIssues.Count == 0 &&
                        directoryIssues.Count == 1 &&
                        extentMapIssues.Count == 0 &&
                        directoryIssues[0].Code
                            == DirectoryBudgetCode(budgetDimension.Value) &&
                        sourceOffset
                            == directoryIssues[0].SourceOffset &&
                        logicalOffset
                            == directoryIssues[0].LogicalOffset);
                break;
            // One extent map issue with the code from ExtentBudgetCode is required, and
            // sourceOffset must equal its Offset.
            case Ext4PathBudgetDimension.ExtentExternalNodes:
            case Ext4PathBudgetDimension.ExtentExternalBytes:
            case Ext4PathBudgetDimension.Extents:
                Require(componentIndex is not null
                        && currentDirectoryInodeNumber is not null
                        && metadataIssues.Count == 0
                        && directoryIssues.Count == 0
                        && extentMapIssues.Count == 1
                        && extentMapIssues[0].Code
                            == ExtentBudgetCode(budgetDimension.Value)
                        && sourceOffset == extentMapIssues[0].Offset
                        && logicalOffset is null);
                break;
            // The symlink inode and an offset are required, with no logical offset and nothing
            // nested.
            case Ext4PathBudgetDimension.SymlinkTargetBytes:
                Require(componentIndex is not null &&
                        currentDirectoryInodeNumber is not null &&
                        referencedInodeNumber is not null &&
                        sourceOffset is not null &&
                        logicalOffset is null &&
                        noNestedIssues);
                break;
            // A null dimension was refused above, so this catches only declared dimensions not
            // listed here.
            default:
                throw new ArgumentOutOfRangeException(nameof(budgetDimension));
        }
    }

    /// <summary>
    /// Maps each directory budget dimension to the code its nested directory issue must carry. It
    /// is called only from the directory case, so the throw guards against other dimensions.
    /// </summary>
    private static Ext4DirectoryIssueCode DirectoryBudgetCode(
        Ext4PathBudgetDimension dimension)
        => dimension switch
        {
            Ext4PathBudgetDimension.DirectoryBlocks =>
                Ext4DirectoryIssueCode.BlockBudgetExceeded,
            Ext4PathBudgetDimension.DirectoryBytes =>
                Ext4DirectoryIssueCode.ByteBudgetExceeded,
            Ext4PathBudgetDimension.DirectoryRecords =>
                Ext4DirectoryIssueCode.RecordBudgetExceeded,
            Ext4PathBudgetDimension.DirectoryEntries =>
                Ext4DirectoryIssueCode.EntryBudgetExceeded,
            Ext4PathBudgetDimension.DirectoryNameBytes =>
                Ext4DirectoryIssueCode.NameByteBudgetExceeded,
            _ => throw new ArgumentOutOfRangeException(nameof(dimension))
        };

    /// <summary>
    /// The range test relies on the budget codes being declared in one run from BlockBudgetExceeded
    /// to NameByteBudgetExceeded; any member declared between them would also match.
    /// </summary>
    private static bool IsDuplicateOrBudgetIssue(
        Ext4DirectoryIssueCode code)
        => code == Ext4DirectoryIssueCode.DuplicateDirectoryName
           || code is >= Ext4DirectoryIssueCode.BlockBudgetExceeded
               and <= Ext4DirectoryIssueCode.NameByteBudgetExceeded;

    /// <summary>
    /// Both external node dimensions map to ExternalNodeBudgetExceeded, so the nested extent issue
    /// alone does not tell which of those two limits was hit; the path issue's dimension records
    /// it.
    /// </summary>
    private static Ext4ExtentMapIssueCode ExtentBudgetCode(
        Ext4PathBudgetDimension dimension)
        => dimension switch
        {
            Ext4PathBudgetDimension.ExtentExternalNodes
            or Ext4PathBudgetDimension.ExtentExternalBytes =>
                Ext4ExtentMapIssueCode.ExternalNodeBudgetExceeded,
            Ext4PathBudgetDimension.Extents =>
                Ext4ExtentMapIssueCode.ExtentBudgetExceeded,
            _ => throw new ArgumentOutOfRangeException(nameof(dimension))
        };

    /// <summary>
    /// Used to keep extent budget failures out of the read-failure codes, which leaves them to
    /// BudgetExceeded.
    /// </summary>
    private static bool IsBudgetIssue(
        Ext4ExtentMapIssueCode code)
        => code == Ext4ExtentMapIssueCode.ExternalNodeBudgetExceeded
           || code == Ext4ExtentMapIssueCode.ExtentBudgetExceeded;

    /// <summary>
    /// Returns false with Success for codes that do not wrap nested failures, such as
    /// BudgetExceeded or DuplicateDirectoryName. For the four wrapping codes, the constructor has
    /// already proved that the mapping succeeds, so this returns true with the agreed status.
    /// </summary>
    internal static bool TryGetReadStatus(
        Ext4PathIssue issue,
        out Ext4MetadataReadStatus status)
    {
        ArgumentNullException.ThrowIfNull(issue);

        if (!MapsNestedIssue(issue.Code))
        {
            status = Ext4MetadataReadStatus.Success;
            return false;
        }

        return MapNestedIssue(
            issue.MetadataIssues,
            issue.DirectoryIssues,
            issue.ExtentMapIssues,
            issue.FilePayloadIssues,
            out status);
    }

    /// <summary>
    /// The constructor and TryGetReadStatus both use this list, so adding a code here also makes
    /// its nested issues subject to the mapping check.
    /// </summary>
    private static bool MapsNestedIssue(
        Ext4PathIssueCode code)
        => code
            is Ext4PathIssueCode.RootInodeReadFailed
            or Ext4PathIssueCode.DirectoryReadFailed
            or Ext4PathIssueCode.ChildInodeReadFailed
            or Ext4PathIssueCode.SymlinkTargetOpenFailed;

    /// <summary>
    /// Maps every nested issue in list order, metadata first, and stops at the first one that has
    /// no mapping or disagrees with the status found so far. It returns true only when at least one
    /// issue was seen and all mapped to the same status; empty lists give false with Success.
    /// Example: two Rejected directory issues give Rejected and true, but a following Pending
    /// extent issue returns false.
    /// </summary>
    private static bool MapNestedIssue(
        IReadOnlyList<Ext4MetadataIssue> metadataIssues,
        IReadOnlyList<Ext4DirectoryIssue> directoryIssues,
        IReadOnlyList<Ext4ExtentMapIssue> extentMapIssues,
        IReadOnlyList<Ext4FilePayloadIssue> filePayloadIssues,
        out Ext4MetadataReadStatus status)
    {
        // Set before any early return, so the out parameter is assigned on every path.
        status = Ext4MetadataReadStatus.Success;
        // HasStatus starts false, so the first mapped issue is accepted whatever its status.
        var replayed = new ReadStatusAccumulator
        {
            Status = Ext4MetadataReadStatus.Success,
            HasStatus = false
        };

        foreach (var issue in metadataIssues)
        {
            if (!MapMetadataIssue(issue.Code, out var issueStatus)
                || !Include(issueStatus, ref replayed))
            {
                return false;
            }
        }

        foreach (var issue in directoryIssues)
        {
            if (!MapDirectoryIssue(issue.Code, out var issueStatus)
                || !Include(issueStatus, ref replayed))
            {
                return false;
            }
        }

        foreach (var issue in extentMapIssues)
        {
            if (!MapExtentIssue(issue.Code, out var issueStatus)
                || !Include(issueStatus, ref replayed))
            {
                return false;
            }
        }

        foreach (var issue in filePayloadIssues)
        {
            if (!MapFilePayloadIssue(issue.Code, out var issueStatus)
                || !Include(issueStatus, ref replayed))
            {
                return false;
            }
        }

        // If no issue was seen, Status is still Success and false is returned.
        status = replayed.Status;
        return replayed.HasStatus;
    }

    /// <summary>
    /// Sorts metadata codes into four outcomes: a missing volume is NotFound, and an unallocated
    /// inode or uninitialized group is NotAllocated. Unready or unsupported volumes are Pending,
    /// and damaged structures are Rejected. Any unlisted code returns false, which makes
    /// MapNestedIssue fail.
    /// </summary>
    private static bool MapMetadataIssue(
        Ext4MetadataIssueCode code,
        out Ext4MetadataReadStatus status)
    {
        switch (code)
        {
            case Ext4MetadataIssueCode.VolumeNotFound:
                status = Ext4MetadataReadStatus.NotFound;
                return true;

            case Ext4MetadataIssueCode.InodeNotAllocated:
            case Ext4MetadataIssueCode.InodeGroupUninitialized:
                status = Ext4MetadataReadStatus.NotAllocated;
                return true;

            case Ext4MetadataIssueCode.VolumeNotTraversalReady:
            case Ext4MetadataIssueCode.UnsupportedCreatorOperatingSystem:
                status = Ext4MetadataReadStatus.Pending;
                return true;

            case Ext4MetadataIssueCode.VolumeProbeRejected:
            case Ext4MetadataIssueCode.ArithmeticOverflow:
            case Ext4MetadataIssueCode.RangeOutsidePartition:
            case Ext4MetadataIssueCode.TruncatedMetadata:
            case Ext4MetadataIssueCode.InvalidGroupDescriptor:
            case Ext4MetadataIssueCode.GroupDescriptorChecksumMismatch:
            case Ext4MetadataIssueCode.InvalidGroupFlags:
            case Ext4MetadataIssueCode.MetadataOverlap:
            case Ext4MetadataIssueCode.InodeBitmapChecksumMismatch:
            case Ext4MetadataIssueCode.InodeFreeCountMismatch:
            case Ext4MetadataIssueCode.InvalidInodeTable:
            case Ext4MetadataIssueCode.InvalidExtraInodeSize:
            case Ext4MetadataIssueCode.InodeChecksumMismatch:
            case Ext4MetadataIssueCode.InvalidInodeFlags:
            case Ext4MetadataIssueCode.InvalidExtentRoot:
            case Ext4MetadataIssueCode.InvalidInodeSizeHigh:
            case Ext4MetadataIssueCode.InvalidFileAclBlock:
                status = Ext4MetadataReadStatus.Rejected;
                return true;

            default:
                status = Ext4MetadataReadStatus.Success;
                return false;
        }
    }

    /// <summary>
    /// Directory features listed first map to Pending, and malformed or checksum-failing structures
    /// map to Rejected. Duplicate-name and budget codes are not listed, so they reach the default
    /// and return false.
    /// </summary>
    private static bool MapDirectoryIssue(
        Ext4DirectoryIssueCode code,
        out Ext4MetadataReadStatus status)
    {
        switch (code)
        {
            case Ext4DirectoryIssueCode.UnsupportedFileType:
            case Ext4DirectoryIssueCode.EncryptedDirectory:
            case Ext4DirectoryIssueCode.CompressedDirectory:
            case Ext4DirectoryIssueCode.VerityDirectoryUnverified:
            case Ext4DirectoryIssueCode.ExtendedAttributeValueInode:
            case Ext4DirectoryIssueCode.IndexedDirectoryPending:
            case Ext4DirectoryIssueCode.CasefoldedDirectoryPending:
            case Ext4DirectoryIssueCode.LegacyDirectoryEntryFormatPending:
            case Ext4DirectoryIssueCode.HtreeDepthPending:
            case Ext4DirectoryIssueCode.HtreeSipHashPending:
            case Ext4DirectoryIssueCode.HtreeLargeDirPending:
            case Ext4DirectoryIssueCode.HtreeHashFlagsPending:
                status = Ext4MetadataReadStatus.Pending;
                return true;

            case Ext4DirectoryIssueCode.InvalidDirectorySize:
            case Ext4DirectoryIssueCode.DirectoryHole:
            case Ext4DirectoryIssueCode.UnwrittenDirectoryBlock:
            case Ext4DirectoryIssueCode.MissingDirectoryChecksumTail:
            case Ext4DirectoryIssueCode.InvalidDirectoryChecksumTail:
            case Ext4DirectoryIssueCode.DirectoryChecksumMismatch:
            case Ext4DirectoryIssueCode.InvalidDirectoryRecordLength:
            case Ext4DirectoryIssueCode.InvalidDirectoryNameLength:
            case Ext4DirectoryIssueCode.InvalidDirectoryName:
            case Ext4DirectoryIssueCode.InvalidDirectoryFileType:
            case Ext4DirectoryIssueCode.InvalidReferencedInode:
            case Ext4DirectoryIssueCode.InvalidDotEntry:
            case Ext4DirectoryIssueCode.InvalidDotDotEntry:
            case Ext4DirectoryIssueCode.HtreeInvalidDotEntry:
            case Ext4DirectoryIssueCode.HtreeInvalidDxRootInfo:
            case Ext4DirectoryIssueCode.HtreeInvalidCountLimit:
            case Ext4DirectoryIssueCode.HtreeInvalidHashOrder:
            case Ext4DirectoryIssueCode.HtreeHashCollision:
            case Ext4DirectoryIssueCode.HtreeInvalidLeafBlockPointer:
            case Ext4DirectoryIssueCode.HtreeDuplicateLeafBlockPointer:
            case Ext4DirectoryIssueCode.HtreeUnreferencedBlock:
            case Ext4DirectoryIssueCode.HtreeMissingIndexChecksum:
            case Ext4DirectoryIssueCode.HtreeInvalidIndexChecksum:
            case Ext4DirectoryIssueCode.HtreeIndexChecksumMismatch:
            case Ext4DirectoryIssueCode.HtreeInvalidNodeBlock:
            case Ext4DirectoryIssueCode.HtreeInvalidNodeCountLimit:
            case Ext4DirectoryIssueCode.HtreeCycleDetected:
            case Ext4DirectoryIssueCode.HtreeInvalidNodeBlockPointer:
            case Ext4DirectoryIssueCode.HtreeDuplicateNodeBlockPointer:
            case Ext4DirectoryIssueCode.HtreeNodeChecksumMismatch:
            case Ext4DirectoryIssueCode.HtreeInvalidDotDotEntry:
            case Ext4DirectoryIssueCode.HtreeInvalidHashFlags:
            case Ext4DirectoryIssueCode.HtreeInvalidDepth:
            case Ext4DirectoryIssueCode.HtreeInvalidHashRange:
                status = Ext4MetadataReadStatus.Rejected;
                return true;

            default:
                status = Ext4MetadataReadStatus.Success;
                return false;
        }
    }

    /// <summary>
    /// Unsupported forks and external trees map to Pending, and malformed extents and tree nodes
    /// map to Rejected. Budget codes reach the default and return false.
    /// </summary>
    private static bool MapExtentIssue(
        Ext4ExtentMapIssueCode code,
        out Ext4MetadataReadStatus status)
    {
        switch (code)
        {
            case Ext4ExtentMapIssueCode.UnsupportedInodeFork:
            case Ext4ExtentMapIssueCode.ExternalExtentTreePending:
                status = Ext4MetadataReadStatus.Pending;
                return true;

            case Ext4ExtentMapIssueCode.InvalidExtentRoot:
            case Ext4ExtentMapIssueCode.InvalidExtentLength:
            case Ext4ExtentMapIssueCode.LogicalAddressOverflow:
            case Ext4ExtentMapIssueCode.ExtentEntriesOutOfOrder:
            case Ext4ExtentMapIssueCode.ExtentLogicalOverlap:
            case Ext4ExtentMapIssueCode.PhysicalRangeOutsideVolume:
            case Ext4ExtentMapIssueCode.ExternalNodeRangeOutsideVolume:
            case Ext4ExtentMapIssueCode.TruncatedExternalNode:
            case Ext4ExtentMapIssueCode.InvalidExternalNodeMagic:
            case Ext4ExtentMapIssueCode.InvalidExternalNodeCapacity:
            case Ext4ExtentMapIssueCode.InvalidExternalNodeEntryCount:
            case Ext4ExtentMapIssueCode.UnexpectedExternalNodeDepth:
            case Ext4ExtentMapIssueCode.EmptyExternalLeaf:
            case Ext4ExtentMapIssueCode.ExternalNodeChecksumMismatch:
            case Ext4ExtentMapIssueCode.IndexEntriesOutOfOrder:
            case Ext4ExtentMapIssueCode.ChildLogicalStartMismatch:
            case Ext4ExtentMapIssueCode.ChildLogicalRangeViolation:
            case Ext4ExtentMapIssueCode.ExternalNodeCycle:
            case Ext4ExtentMapIssueCode.DuplicateExternalNode:
            case Ext4ExtentMapIssueCode.ExtentOverlapsTreeNode:
                status = Ext4MetadataReadStatus.Rejected;
                return true;

            default:
                status = Ext4MetadataReadStatus.Success;
                return false;
        }
    }

    /// <summary>
    /// Every payload code from SegmentReadPending through StreamDisposed counts as Pending, which
    /// relies on their declaration order; codes outside that range return false.
    /// </summary>
    private static bool MapFilePayloadIssue(
        Ext4FilePayloadIssueCode code,
        out Ext4MetadataReadStatus status)
    {
        if (code is >= Ext4FilePayloadIssueCode.SegmentReadPending
            and <= Ext4FilePayloadIssueCode.StreamDisposed)
        {
            status = Ext4MetadataReadStatus.Pending;
            return true;
        }

        status = Ext4MetadataReadStatus.Success;
        return false;
    }

    /// <summary>
    /// Picks the offset a read-failure issue must report, by fixed priority. The first metadata
    /// issue's Offset comes first, then the first directory issue that has a source offset, then
    /// the first extent issue's Offset, then the first payload issue's Offset, and null if none
    /// applies. For example, with no metadata issue, directory issues with source offsets null and
    /// 8192 give 8192.
    /// </summary>
    private static long? NestedSourceOffset(
        IReadOnlyList<Ext4MetadataIssue> metadataIssues,
        IReadOnlyList<Ext4DirectoryIssue> directoryIssues,
        IReadOnlyList<Ext4ExtentMapIssue> extentMapIssues,
        IReadOnlyList<Ext4FilePayloadIssue> filePayloadIssues)
    {
        if (metadataIssues.Count != 0)
        {
            return metadataIssues[0].Offset;
        }

        // A directory issue without a source offset is skipped rather than ending the search.
        foreach (var issue in directoryIssues)
        {
            if (issue.SourceOffset is { } sourceOffset)
            {
                return sourceOffset;
            }
        }

        if (extentMapIssues.Count != 0)
        {
            return extentMapIssues[0].Offset;
        }

        if (filePayloadIssues.Count != 0)
        {
            return filePayloadIssues[0].Offset;
        }

        return null;
    }

    /// <summary>
    /// Returns the first non-null logical offset among the directory issues, or null when none has
    /// one or the list is empty.
    /// </summary>
    private static ulong? NestedLogicalOffset(
        IReadOnlyList<Ext4DirectoryIssue> issues)
    {
        foreach (var issue in issues)
        {
            if (issue.LogicalOffset is { } logicalOffset)
            {
                return logicalOffset;
            }
        }

        return null;
    }


    /// <summary>
    /// Accepts the status when none is held yet or when it matches the held one. A different status
    /// returns false and leaves the accumulator unchanged.
    /// </summary>
    private static bool Include(
        Ext4MetadataReadStatus status,
        ref ReadStatusAccumulator replayed)
    {
        if (replayed.HasStatus && replayed.Status != status)
        {
            return false;
        }

        replayed.Status = status;
        replayed.HasStatus = true;
        return true;
    }

    /// <summary>
    /// A mutable struct passed by ref, so Include updates the caller's local. HasStatus separates
    /// nothing seen yet from a real Success.
    /// </summary>
    private struct ReadStatusAccumulator
    {
        public Ext4MetadataReadStatus Status;
        public bool HasStatus;
    }
}
