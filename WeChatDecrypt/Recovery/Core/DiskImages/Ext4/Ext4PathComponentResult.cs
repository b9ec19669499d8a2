/*
 * Builds immutable records of a single step in a path walk, and refuses any record whose state
 * does not match the evidence attached to it. The constructor first checks enum ranges, copies the
 * name bytes and checks them against the component kind. It then checks that evidence pairs are
 * consistent. Last, a switch fixes which optional fields each state must carry or must leave null.
 * Any failed check throws, so no partly valid instance can exist. The static helpers do the byte
 * copy, the integrity-level range check and the shared state-or-evidence failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// Lifecycle of one ordered path component.
/// </summary>
public enum Ext4PathComponentState : byte
{
    /// <summary>
    /// The only state that allows no evidence at all: not authenticated, and every optional field
    /// is null.
    /// </summary>
    NotProcessed = 0,
    /// <summary>
    /// Used only for a Dot component whose authenticated inode is the parent inode itself.
    /// </summary>
    DotNoOp = 1,
    /// <summary>
    /// Both DotDot states need the same evidence: both inode numbers and a Directory entry type.
    /// </summary>
    DotDotPopped = 2,
    DotDotAtRoot = 3,
    /// <summary>
    /// This state and the five after it in the switch group all carry full authenticated evidence,
    /// even the states that end the walk.
    /// </summary>
    Resolved = 4,
    IntermediateNotDirectory = 5,
    /// <summary>
    /// The states from here down, except DirectoryPending/DirectoryRejected's DotDot allowance, are
    /// unauthenticated and carry no inode record.
    /// </summary>
    NotFound = 6,
    ChildInodeNotAllocated = 7,
    ChildInodePending = 8,
    ChildInodeRejected = 9,
    DirectoryPending = 10,
    DirectoryRejected = 11,
    InlineDirectoryPending = 12,
    SymlinkTargetPending = 13,
    SymlinkTargetRejected = 14,
    TrailingSlashRequiresDirectory = 15
}

/// <summary>
/// Immutable classified component with producer-owned bytes and optional authenticated inode evidence.
/// </summary>
public sealed class Ext4PathComponentResult
{
    /// <summary>
    /// Checks run in a fixed order and throw ArgumentException or ArgumentOutOfRangeException on
    /// the first failure.
    /// </summary>
    internal Ext4PathComponentResult(
        int index,
        int inputByteOffset,
        IEnumerable<byte> nameBytes,
        Ext4PathComponentKind kind,
        Ext4PathComponentState state,
        bool authenticated,
        uint? parentInodeNumber,
        uint? referencedInodeNumber,
        Ext4DirectoryEntryFileType? directoryEntryFileType,
        Ext4InodeRecord? authenticatedInode,
        bool? parentDirectoryIndexed,
        bool? parentDirectoryCasefolded,
        Ext4MetadataIntegrityLevel? parentDirectoryIntegrityLevel,
        Ext4MetadataIntegrityLevel? childInodeIntegrityLevel)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        if (inputByteOffset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inputByteOffset));
        }
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        if (!Enum.IsDefined(state))
        {
            throw new ArgumentOutOfRangeException(nameof(state));
        }
        // The entry file type is range-checked only when it is supplied; null passes here and is
        // judged by the state switch.
        if (directoryEntryFileType is { } rawFileType
            && !Enum.IsDefined(rawFileType))
        {
            throw new ArgumentOutOfRangeException(nameof(directoryEntryFileType));
        }

        ValidateIntegrityLevel(parentDirectoryIntegrityLevel, nameof(parentDirectoryIntegrityLevel));
        ValidateIntegrityLevel(childInodeIntegrityLevel, nameof(childInodeIntegrityLevel));
        // The bytes are copied before the identity check, so a lazily produced sequence is
        // enumerated once, and the bytes that are checked are the bytes that are stored.
        byte[] ownedNameBytes = CopyNameBytes(nameBytes, nameof(nameBytes));
        ValidateComponentIdentity(kind, ownedNameBytes, nameof(nameBytes));
        // Indexed and casefolded flags must both be null or both set; indexed true with casefolded
        // null throws.
        if (parentDirectoryIndexed.HasValue != parentDirectoryCasefolded.HasValue)
        {
            throw new ArgumentException(
                "Parent directory indexed and casefolded evidence must be supplied together.",
                nameof(parentDirectoryCasefolded));
        }
        // Lifted comparison: a null number is not equal to 0, so absent numbers pass and only an
        // explicit zero is rejected. If both are zero, the parent parameter is named.
        if (parentInodeNumber == 0 || referencedInodeNumber == 0)
        {
            throw new ArgumentOutOfRangeException(
                parentInodeNumber == 0 ? nameof(parentInodeNumber) : nameof(referencedInodeNumber));
        }
        // Levels are compared only when both are present; whether each must be present is decided
        // by the switch below.
        if (authenticatedInode is not null
            && childInodeIntegrityLevel is { } childLevel
            && authenticatedInode.IntegrityLevel != childLevel)
        {
            throw new ArgumentException(
                "Child inode integrity level does not match the authenticated inode.",
                nameof(childInodeIntegrityLevel));
        }

        // Each arm lists the exact presence or absence of every optional field for its states. Any
        // other combination throws through Require.
        switch (state)
        {
            case Ext4PathComponentState.NotProcessed:
                Require(
                    !authenticated
                    && !parentInodeNumber.HasValue
                    && !referencedInodeNumber.HasValue
                    && !directoryEntryFileType.HasValue
                    && authenticatedInode is null
                    && !parentDirectoryIndexed.HasValue
                    && !parentDirectoryCasefolded.HasValue
                    && !parentDirectoryIntegrityLevel.HasValue
                    && !childInodeIntegrityLevel.HasValue,
                    nameof(state));
                break;
            // A Dot step records no referenced inode, no entry type and no parent integrity level.
            // Its inode must be the parent: for example, parent 2 needs
            // AuthenticatedInode.InodeNumber 2.
            case Ext4PathComponentState.DotNoOp:
                Require(
                    kind == Ext4PathComponentKind.Dot
                    && authenticated
                    && parentInodeNumber.HasValue
                    && !referencedInodeNumber.HasValue
                    && !directoryEntryFileType.HasValue
                    && authenticatedInode is not null
                    && parentDirectoryIndexed.HasValue
                    && !parentDirectoryIntegrityLevel.HasValue
                    && childInodeIntegrityLevel.HasValue
                    && authenticatedInode.InodeNumber == parentInodeNumber,
                    nameof(state));
                break;
            // Unlike the Dot and Normal arms, this arm does not compare the authenticated inode
            // number with either inode number.
            case Ext4PathComponentState.DotDotPopped:
            case Ext4PathComponentState.DotDotAtRoot:
                Require(
                    kind == Ext4PathComponentKind.DotDot
                    && authenticated
                    && parentInodeNumber.HasValue
                    && referencedInodeNumber.HasValue
                    && directoryEntryFileType == Ext4DirectoryEntryFileType.Directory
                    && authenticatedInode is not null
                    && parentDirectoryIndexed.HasValue
                    && parentDirectoryIntegrityLevel.HasValue
                    && childInodeIntegrityLevel.HasValue,
                    nameof(state));
                break;
            // The authenticated inode must be the one the entry points to: with referenced inode
            // 12, an inode numbered 12 passes and 13 throws.
            case Ext4PathComponentState.Resolved:
            case Ext4PathComponentState.IntermediateNotDirectory:
            case Ext4PathComponentState.InlineDirectoryPending:
            case Ext4PathComponentState.SymlinkTargetPending:
            case Ext4PathComponentState.SymlinkTargetRejected:
            case Ext4PathComponentState.TrailingSlashRequiresDirectory:
                Require(
                    kind == Ext4PathComponentKind.Normal
                    && authenticated
                    && parentInodeNumber.HasValue
                    && referencedInodeNumber.HasValue
                    && directoryEntryFileType.HasValue
                    && authenticatedInode is not null
                    && parentDirectoryIndexed.HasValue
                    && parentDirectoryIntegrityLevel.HasValue
                    && childInodeIntegrityLevel.HasValue
                    && authenticatedInode.InodeNumber == referencedInodeNumber,
                    nameof(state));
                break;
            // The parent directory was read, with its integrity level recorded, but no entry or
            // child inode exists.
            case Ext4PathComponentState.NotFound:
                Require(
                    kind == Ext4PathComponentKind.Normal
                    && !authenticated
                    && parentInodeNumber.HasValue
                    && !referencedInodeNumber.HasValue
                    && !directoryEntryFileType.HasValue
                    && authenticatedInode is null
                    && parentDirectoryIndexed.HasValue
                    && parentDirectoryIntegrityLevel.HasValue
                    && !childInodeIntegrityLevel.HasValue,
                    nameof(state));
                break;
            // Also allowed for DotDot. Neither integrity level may be present, and only the parent
            // number and the indexed/casefolded flags are kept.
            case Ext4PathComponentState.DirectoryPending:
            case Ext4PathComponentState.DirectoryRejected:
                Require(
                    (kind == Ext4PathComponentKind.Normal || kind == Ext4PathComponentKind.DotDot)
                    && !authenticated
                    && parentInodeNumber.HasValue
                    && !referencedInodeNumber.HasValue
                    && !directoryEntryFileType.HasValue
                    && authenticatedInode is null
                    && parentDirectoryIndexed.HasValue
                    && !parentDirectoryIntegrityLevel.HasValue
                    && !childInodeIntegrityLevel.HasValue,
                    nameof(state));
                break;
            // The entry was found, so it has a number and a type, but no inode record or child
            // integrity level is attached.
            case Ext4PathComponentState.ChildInodeNotAllocated:
            case Ext4PathComponentState.ChildInodePending:
            case Ext4PathComponentState.ChildInodeRejected:
                Require(
                    kind == Ext4PathComponentKind.Normal
                    && !authenticated
                    && parentInodeNumber.HasValue
                    && referencedInodeNumber.HasValue
                    && directoryEntryFileType.HasValue
                    && authenticatedInode is null
                    && parentDirectoryIndexed.HasValue
                    && parentDirectoryIntegrityLevel.HasValue
                    && !childInodeIntegrityLevel.HasValue,
                    nameof(state));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(state));
        }

        Index = index;
        InputByteOffset = inputByteOffset;
        // The owned array is exposed only through this read-only wrapper, so later changes to the
        // caller's sequence cannot alter the component.
        NameBytes = new System.Collections.ObjectModel.ReadOnlyCollection<byte>(ownedNameBytes);
        Kind = kind;
        State = state;
        Authenticated = authenticated;
        ParentInodeNumber = parentInodeNumber;
        ReferencedInodeNumber = referencedInodeNumber;
        DirectoryEntryFileType = directoryEntryFileType;
        AuthenticatedInode = authenticatedInode;
        ParentDirectoryIndexed = parentDirectoryIndexed;
        ParentDirectoryCasefolded = parentDirectoryCasefolded;
        ParentDirectoryIntegrityLevel = parentDirectoryIntegrityLevel;
        ChildInodeIntegrityLevel = childInodeIntegrityLevel;
    }

    /// <summary>Separator-delimited token index.</summary>
    public int Index { get; }

    /// <summary>Input-relative UTF-8 byte offset before normalizing empty tokens.</summary>
    public int InputByteOffset { get; }

    /// <summary>Exact decoded directory-entry bytes in input order.</summary>
    public IReadOnlyList<byte> NameBytes { get; }

    public Ext4PathComponentKind Kind { get; }
    public Ext4PathComponentState State { get; }

    /// <summary>
    /// Per the switch, this is true exactly for DotNoOp, the two DotDot states and the Resolved
    /// group.
    /// </summary>
    public bool Authenticated { get; }

    /// <summary>
    /// Each of these is non-null only when the state's arm above requires it. The inode numbers are
    /// never 0.
    /// </summary>
    public uint? ParentInodeNumber { get; }
    public uint? ReferencedInodeNumber { get; }
    public Ext4DirectoryEntryFileType? DirectoryEntryFileType { get; }
    public Ext4InodeRecord? AuthenticatedInode { get; }
    public bool? ParentDirectoryIndexed { get; }
    public bool? ParentDirectoryCasefolded { get; }
    public Ext4MetadataIntegrityLevel? ParentDirectoryIntegrityLevel { get; }
    public Ext4MetadataIntegrityLevel? ChildInodeIntegrityLevel { get; }

    /// <summary>
    /// Dot and DotDot must be exactly "." and "..". Normal names need 1 to 255 bytes with no NUL or
    /// '/' and cannot equal "." or "..": "..." passes, "a/b" throws.
    /// </summary>
    private static void ValidateComponentIdentity(
        Ext4PathComponentKind kind,
        byte[] nameBytes,
        string argumentName)
    {
        bool valid = kind switch
        {
            Ext4PathComponentKind.Dot => nameBytes.AsSpan().SequenceEqual("."u8),
            Ext4PathComponentKind.DotDot => nameBytes.AsSpan().SequenceEqual(".."u8),
            Ext4PathComponentKind.Normal => nameBytes.Length is >= 1 and <= 255
                && !nameBytes.Contains((byte)0)
                && !nameBytes.Contains((byte)'/')
                && !nameBytes.AsSpan().SequenceEqual("."u8)
                && !nameBytes.AsSpan().SequenceEqual(".."u8),
            _ => false
        };
        if (!valid)
        {
            throw new ArgumentException("Path component bytes do not match its exact adversarial kind.", argumentName);
        }
    }

    /// <summary>
    /// ToArray takes a snapshot of the sequence, so later changes to the source do not reach the
    /// stored bytes.
    /// </summary>
    internal static byte[] CopyNameBytes(IEnumerable<byte> nameBytes, string argumentName)
    {
        ArgumentNullException.ThrowIfNull(nameBytes);
        return nameBytes.ToArray();
    }

    /// <summary>
    /// Null passes; only a non-null value outside the defined enum members throws.
    /// </summary>
    internal static void ValidateIntegrityLevel(Ext4MetadataIntegrityLevel? level, string argumentName)
    {
        if (level is { } raw && !Enum.IsDefined(raw))
        {
            throw new ArgumentOutOfRangeException(argumentName);
        }
    }

    /// <summary>
    /// Every state and evidence mismatch gives the same message. Only the parameter name tells
    /// which check failed.
    /// </summary>
    internal static void Require(bool condition, string argumentName)
    {
        if (!condition)
        {
            throw new ArgumentException("Path component state and optional evidence combination is invalid.", argumentName);
        }
    }
}
