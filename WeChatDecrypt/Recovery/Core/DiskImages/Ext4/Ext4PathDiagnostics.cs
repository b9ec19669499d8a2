/*
 * Holds two immutable, validated result types for ext4 path lookups: a single integrity finding,
 * and the counters of reading work done while resolving one path. Both have internal constructors
 * that run every check before any property is set, so a caller outside the assembly only ever sees
 * instances that passed validation. A finding's code decides which optional fields must be present
 * or absent. The counters must be non-negative and keep a few pairwise bounds.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// Describes one integrity fact observed while resolving an ext4 path: either a directory entry
/// whose file type conflicts with its inode, or a directory whose ".." entry points elsewhere.
/// </summary>
public sealed class Ext4PathDiagnostic
{
    /// <exception cref="ArgumentOutOfRangeException">
    /// Throws when an enum is undefined, a present index is negative or an inode number is zero.
    /// The field combination must also have the fixed shape of its code.
    /// </exception>
    internal Ext4PathDiagnostic(
        Ext4PathDiagnosticCode code,
        int? componentIndex,
        uint directoryInodeNumber,
        uint? referencedInodeNumber,
        uint? expectedParentInodeNumber,
        uint? observedParentInodeNumber,
        Ext4DirectoryEntryFileType? directoryEntryFileType,
        Ext4FileType? authenticatedInodeFileType,
        ulong? logicalOffset,
        long? sourceOffset)
    {
        // The generic Enum.IsDefined rejects numeric values cast into the enum, and None is
        // refused explicitly, so every finding carries a real code.
        if (!Enum.IsDefined(code) || code == Ext4PathDiagnosticCode.None)
            throw new ArgumentOutOfRangeException(nameof(code));

        // The relational pattern does not match null, so an absent index passes; only a present
        // negative index throws.
        if (componentIndex is < 0)
            throw new ArgumentOutOfRangeException(nameof(componentIndex));
        // Only the directory inode is checked for zero; the referenced and parent inode numbers
        // are limited only by the shape checks below.
        if (directoryInodeNumber == 0)
            throw new ArgumentOutOfRangeException(nameof(directoryInodeNumber));
        // This runs before the shape check, so an out-of-range entry type fails under its own
        // parameter name rather than under code.
        if (directoryEntryFileType.HasValue && !Enum.IsDefined(directoryEntryFileType.Value))
            throw new ArgumentOutOfRangeException(nameof(directoryEntryFileType));
        if (authenticatedInodeFileType.HasValue && !Enum.IsDefined(authenticatedInodeFileType.Value))
            throw new ArgumentOutOfRangeException(nameof(authenticatedInodeFileType));

        // Example: entry type Directory with inode type RegularFile passes, because
        // ExpectedFileType gives Directory; an inode type of Directory would be no conflict and
        // fails. Unknown is refused explicitly, since ExpectedFileType also maps unlisted values
        // to Unknown.
        if (code == Ext4PathDiagnosticCode.DirectoryEntryTypeMismatch)
        {
            // A known directory entry type must conflict with the inode's file type. Parent
            // state must be absent; both byte offsets must be present.
            Ext4PathComponentResult.Require(
                componentIndex.HasValue &&
                referencedInodeNumber.HasValue &&
                directoryEntryFileType.HasValue &&
                directoryEntryFileType.Value != Ext4DirectoryEntryFileType.Unknown &&
                authenticatedInodeFileType.HasValue &&
                !expectedParentInodeNumber.HasValue &&
                !observedParentInodeNumber.HasValue &&
                logicalOffset.HasValue &&
                sourceOffset.HasValue &&
                authenticatedInodeFileType.Value != ExpectedFileType(directoryEntryFileType.Value),
                nameof(code));
        }
        else
        {
            // Every defined code other than None and the mismatch code takes this branch. Example:
            // expected 12, observed 40, referenced 40 passes; observed 12 fails because it equals
            // expected, and observed 41 fails because it differs from referenced.
            Ext4PathComponentResult.Require(
                componentIndex.HasValue &&
                referencedInodeNumber.HasValue &&
                expectedParentInodeNumber.HasValue &&
                observedParentInodeNumber.HasValue &&
                directoryEntryFileType == Ext4DirectoryEntryFileType.Directory &&
                !authenticatedInodeFileType.HasValue &&
                logicalOffset.HasValue &&
                sourceOffset.HasValue &&
                expectedParentInodeNumber.Value != observedParentInodeNumber.Value &&
                observedParentInodeNumber.Value == referencedInodeNumber.Value,
                nameof(code));
        }

        // Properties are assigned only after all checks have passed, so no instance exists with a
        // partly valid field set.
        Code = code;
        ComponentIndex = componentIndex;
        DirectoryInodeNumber = directoryInodeNumber;
        ReferencedInodeNumber = referencedInodeNumber;
        ExpectedParentInodeNumber = expectedParentInodeNumber;
        ObservedParentInodeNumber = observedParentInodeNumber;
        DirectoryEntryFileType = directoryEntryFileType;
        AuthenticatedInodeFileType = authenticatedInodeFileType;
        LogicalOffset = logicalOffset;
        SourceOffset = sourceOffset;
    }

    public Ext4PathDiagnosticCode Code { get; }
    /// <summary>
    /// Both shape branches require an index, so for any constructed instance this is present and at
    /// least zero.
    /// </summary>
    public int? ComponentIndex { get; }
    /// <summary>
    /// Never zero, whatever the code.
    /// </summary>
    public uint DirectoryInodeNumber { get; }
    /// <summary>
    /// Both branches require it, so it is never null on a constructed instance; it is not checked
    /// against zero.
    /// </summary>
    public uint? ReferencedInodeNumber { get; }
    /// <summary>
    /// Present only for the path-containment codes, where it differs from
    /// <see cref="ObservedParentInodeNumber"/>.
    /// </summary>
    public uint? ExpectedParentInodeNumber { get; }
    /// <summary>
    /// Present only for the path-containment codes, where it matches ReferencedInodeNumber.
    /// </summary>
    public uint? ObservedParentInodeNumber { get; }
    /// <summary>
    /// The file type copied from the directory entry; always Directory for the path-containment codes.
    /// </summary>
    public Ext4DirectoryEntryFileType? DirectoryEntryFileType { get; }
    /// <summary>
    /// Present only together with <see cref="DirectoryEntryFileType"/> for
    /// <see cref="Ext4PathDiagnosticCode.DirectoryEntryTypeMismatch"/>.
    /// </summary>
    public Ext4FileType? AuthenticatedInodeFileType { get; }
    /// <summary>
    /// Required by both branches, like SourceOffset, so it is always present; its value is not
    /// range-checked.
    /// </summary>
    public ulong? LogicalOffset { get; }
    /// <summary>
    /// Byte offset in the underlying source image.
    /// </summary>
    public long? SourceOffset { get; }

    /// <summary>
    /// Maps a directory entry file type to the inode file type it implies; anything else maps to Unknown.
    /// </summary>
    private static Ext4FileType ExpectedFileType(Ext4DirectoryEntryFileType dirType)
        => dirType switch
        {
            Ext4DirectoryEntryFileType.RegularFile => Ext4FileType.RegularFile,
            Ext4DirectoryEntryFileType.Directory => Ext4FileType.Directory,
            Ext4DirectoryEntryFileType.CharacterDevice => Ext4FileType.CharacterDevice,
            Ext4DirectoryEntryFileType.BlockDevice => Ext4FileType.BlockDevice,
            Ext4DirectoryEntryFileType.Fifo => Ext4FileType.Fifo,
            Ext4DirectoryEntryFileType.Socket => Ext4FileType.Socket,
            Ext4DirectoryEntryFileType.SymbolicLink => Ext4FileType.SymbolicLink,
            _ => Ext4FileType.Unknown,
        };
}

/// <summary>
/// Counters of parser work performed while resolving an ext4 path.
/// </summary>
public sealed class Ext4PathResolveMetrics
{
    /// <summary>
    /// Every counter must be non-negative. Each of four sub-counts must not exceed its total:
    /// processed components, validated entries, checksummed directory blocks and checksummed extent
    /// nodes.
    /// </summary>
    internal Ext4PathResolveMetrics(
        int inputBytes,
        int componentsDeclared,
        int componentsProcessed,
        int inodeReads,
        int directoryReads,
        int directoryBlocksRead,
        long directoryBytesRead,
        int directoryRecordsValidated,
        int directoryEntriesValidated,
        long directoryNameBytes,
        int directoryChecksummedBlocks,
        int extentExternalNodesRead,
        long extentExternalBytesRead,
        int validatedExtents,
        int extentChecksummedNodes,
        int symlinkTargetBytesRead)
    {
        // The array mixes int and long arguments, so its element type is inferred as long and the
        // int counters are widened before comparison. One array is allocated per construction.
        if (new[] {
            inputBytes, componentsDeclared, componentsProcessed, inodeReads, directoryReads,
            directoryBlocksRead, directoryBytesRead, directoryRecordsValidated,
            directoryEntriesValidated, directoryNameBytes, directoryChecksummedBlocks,
            extentExternalNodesRead, extentExternalBytesRead, validatedExtents,
            extentChecksummedNodes, symlinkTargetBytesRead,
        }.Any(static value => value < 0))
        {
            // The same parameter name is reported whichever counter was negative, so the exception
            // does not say which value failed.
            throw new ArgumentOutOfRangeException(nameof(inputBytes));
        }
        // Example: 3 components declared with 4 processed throws; equal counts pass. Byte totals
        // such as DirectoryBytesRead are not compared against block counts.
        if (componentsProcessed > componentsDeclared ||
            directoryEntriesValidated > directoryRecordsValidated ||
            directoryChecksummedBlocks > directoryBlocksRead ||
            extentChecksummedNodes > extentExternalNodesRead)
        {
            // A broken bound raises ArgumentException rather than ArgumentOutOfRangeException,
            // which sets it apart from a negative counter.
            throw new ArgumentException("ext4 resolve metrics are internally inconsistent.");
        }

        InputBytes = inputBytes;
        ComponentsDeclared = componentsDeclared;
        ComponentsProcessed = componentsProcessed;
        InodeReads = inodeReads;
        DirectoryReads = directoryReads;
        DirectoryBlocksRead = directoryBlocksRead;
        DirectoryBytesRead = directoryBytesRead;
        DirectoryRecordsValidated = directoryRecordsValidated;
        DirectoryEntriesValidated = directoryEntriesValidated;
        DirectoryNameBytes = directoryNameBytes;
        DirectoryChecksummedBlocks = directoryChecksummedBlocks;
        ExtentExternalNodesRead = extentExternalNodesRead;
        ExtentExternalBytesRead = extentExternalBytesRead;
        ValidatedExtents = validatedExtents;
        ExtentChecksummedNodes = extentChecksummedNodes;
        SymlinkTargetBytesRead = symlinkTargetBytesRead;
    }

    /// <summary>
    /// Every counter below is zero or more on any constructed instance, and together they keep the
    /// four bounds checked in the constructor.
    /// </summary>
    public int InputBytes { get; }
    public int ComponentsDeclared { get; }
    public int ComponentsProcessed { get; }
    public int InodeReads { get; }
    public int DirectoryReads { get; }
    /// <summary>
    /// At least DirectoryChecksummedBlocks.
    /// </summary>
    public int DirectoryBlocksRead { get; }
    public long DirectoryBytesRead { get; }
    public int DirectoryRecordsValidated { get; }
    /// <summary>
    /// Never more than DirectoryRecordsValidated.
    /// </summary>
    public int DirectoryEntriesValidated { get; }
    public long DirectoryNameBytes { get; }
    public int DirectoryChecksummedBlocks { get; }
    /// <summary>
    /// At least ExtentChecksummedNodes.
    /// </summary>
    public int ExtentExternalNodesRead { get; }
    public long ExtentExternalBytesRead { get; }
    public int ValidatedExtents { get; }
    public int ExtentChecksummedNodes { get; }
    public int SymlinkTargetBytesRead { get; }
}
