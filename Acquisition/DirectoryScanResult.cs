/*
 * Holds the outcome of scanning one directory block for one inode as an immutable object whose
 * values have all been checked against the span and the read status. The internal constructor
 * fixes the origin to Primary, while Create lets the caller pass any defined origin; both go
 * through the same private constructor, so every instance passes the same checks. The entries are
 * copied into a private list and exposed read-only, so later changes to the caller's sequence do
 * not reach the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ext4Storage;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

/// <summary>
/// Result of reading one directory block for one inode. The entries never contain null and never exceed the span's second index;
/// an issue is present exactly when the status is not `Success`, and a non-successful result holds no entries.
/// </summary>
internal sealed class DirectoryScanResult
{
    private readonly InodeReadHandle inode;
    private readonly ulong directoryOffset;
    private readonly bool isIndexed;
    private readonly BlockSpan span;
    private readonly Ext4MetadataReadStatus readStatus;
    /// <summary>
    /// A read-only wrapper over the private list copied from the constructor's entries.
    /// </summary>
    private readonly IReadOnlyList<Ext4DirectoryEntry> entries;
    private readonly Ext4DirectoryIssue? issue;
    private readonly int innerOffset;
    private readonly long tailOffset;
    private readonly bool hasTail;
    private readonly bool hasHashSeed;
    /// <summary>
    /// Non-null only when hasHashSeed is true; the constructor rejects a value without a seed.
    /// </summary>
    private readonly uint? hashValue;
    private readonly bool isEncrypted;
    private readonly DirectoryEntryOrigin kind;

    internal DirectoryScanResult(InodeReadHandle inode, ulong directoryOffset, bool isIndexed, BlockSpan span, Ext4MetadataReadStatus readStatus, IEnumerable<Ext4DirectoryEntry> entries, Ext4DirectoryIssue? issue, int innerOffset, long tailOffset, bool hasTail, bool hasHashSeed, uint? hashValue, bool isEncrypted)
        : this(inode, directoryOffset, isIndexed, span, readStatus, entries, issue, innerOffset, tailOffset, hasTail, hasHashSeed, hashValue, isEncrypted, DirectoryEntryOrigin.Primary)
    {
    }

    /// <summary>
    /// The checks run in this order and the first failure throws before any field is assigned, so a
    /// rejected call never yields an object.
    /// </summary>
    private DirectoryScanResult(InodeReadHandle inode, ulong directoryOffset, bool isIndexed, BlockSpan span, Ext4MetadataReadStatus readStatus, IEnumerable<Ext4DirectoryEntry> entries, Ext4DirectoryIssue? issue, int innerOffset, long tailOffset, bool hasTail, bool hasHashSeed, uint? hashValue, bool isEncrypted, DirectoryEntryOrigin kind)
    {
        ArgumentNullException.ThrowIfNull(inode);
        ArgumentNullException.ThrowIfNull(span);
        ArgumentNullException.ThrowIfNull(entries);
        // Only Success, Pending and Rejected are accepted; any other value, including an undefined
        // number cast to the enum, throws.
        switch (readStatus)
        {
            case Ext4MetadataReadStatus.Success:
            case Ext4MetadataReadStatus.Pending:
            case Ext4MetadataReadStatus.Rejected:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(readStatus));
        }
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        // innerOffset must lie in 0 to the span's first index inclusive, and tailOffset in 0 to
        // the span's length inclusive; with a span of (8, 4, 4096), innerOffset 8 and tailOffset
        // 4096 pass, while 9 or 4097 throw.
        if (innerOffset < 0 || innerOffset > span.GetFirstIndex())
        {
            throw new ArgumentOutOfRangeException(nameof(innerOffset));
        }
        if (tailOffset < 0L || tailOffset > span.GetLength())
        {
            throw new ArgumentOutOfRangeException(nameof(tailOffset));
        }
        // The sequence is enumerated exactly once here, so the null check, the count limit and the
        // stored collection all see the same items; with a second index of 4, five entries throw.
        List<Ext4DirectoryEntry> list = new List<Ext4DirectoryEntry>(entries);
        if (list.Any((Ext4DirectoryEntry entry) => entry is null) || list.Count > span.GetSecondIndex())
        {
            throw new ArgumentException(string.Empty, nameof(entries));
        }
        // Success requires no issue; Pending or Rejected require an issue and zero entries, so
        // Rejected with one entry throws even when an issue is given.
        if (readStatus == Ext4MetadataReadStatus.Success && issue != null || readStatus != Ext4MetadataReadStatus.Success && (issue == null || list.Count != 0))
        {
            throw new ArgumentException(string.Empty, nameof(issue));
        }
        // An issue must carry a defined code other than None and name the same inode number as the
        // handle.
        if (issue != null && (!Enum.IsDefined(issue.Code) || issue.Code == Ext4DirectoryIssueCode.None || issue.DirectoryInodeNumber != inode.GetInodeNumber()))
        {
            throw new ArgumentException(string.Empty, nameof(issue));
        }
        // A hash value is only allowed when hasHashSeed is true; null passes whatever the seed
        // flag is.
        if (hashValue.HasValue && !hasHashSeed)
        {
            throw new ArgumentException(string.Empty, nameof(innerOffset));
        }
        this.inode = inode;
        this.directoryOffset = directoryOffset;
        this.isIndexed = isIndexed;
        this.span = span;
        this.readStatus = readStatus;
        this.entries = new System.Collections.ObjectModel.ReadOnlyCollection<Ext4DirectoryEntry>(list);
        this.issue = issue;
        this.innerOffset = innerOffset;
        this.tailOffset = tailOffset;
        this.hasTail = hasTail;
        this.hasHashSeed = hasHashSeed;
        this.hashValue = hashValue;
        this.isEncrypted = isEncrypted;
        this.kind = kind;
    }

    /// <summary>
    /// Behaves like the internal constructor except that the caller chooses the origin, which must
    /// be a defined DirectoryEntryOrigin value.
    /// </summary>
    internal static DirectoryScanResult Create(InodeReadHandle inode, ulong directoryOffset, bool isIndexed, BlockSpan span, Ext4MetadataReadStatus readStatus, IEnumerable<Ext4DirectoryEntry> entries, Ext4DirectoryIssue? issue, int innerOffset, long tailOffset, bool hasTail, bool hasHashSeed, uint? hashValue, bool isEncrypted, DirectoryEntryOrigin kind)
    {
        return new DirectoryScanResult(inode, directoryOffset, isIndexed, span, readStatus, entries, issue, innerOffset, tailOffset, hasTail, hasHashSeed, hashValue, isEncrypted, kind);
    }

    internal InodeReadHandle GetInode()
    {
        return this.inode;
    }
    internal ulong GetDirectoryOffset()
    {
        return this.directoryOffset;
    }
    internal bool GetIsIndexed()
    {
        return this.isIndexed;
    }
    internal BlockSpan GetSpan()
    {
        return this.span;
    }
    internal Ext4MetadataReadStatus GetReadStatus()
    {
        return this.readStatus;
    }
    internal IReadOnlyList<Ext4DirectoryEntry> GetEntries()
    {
        return this.entries;
    }
    /// <summary>
    /// Null exactly when the read status is Success, as the constructor enforces.
    /// </summary>
    internal Ext4DirectoryIssue? Issue
    {
        get
        {
            return this.issue;
        }
    }
    internal int GetInnerOffset()
    {
        return this.innerOffset;
    }
    internal long GetTailOffset()
    {
        return this.tailOffset;
    }
    internal bool GetHasTail()
    {
        return this.hasTail;
    }
    internal bool GetHasHashSeed()
    {
        return this.hasHashSeed;
    }
    internal uint? GetHashValue()
    {
        return this.hashValue;
    }
    internal bool GetIsEncrypted()
    {
        return this.isEncrypted;
    }
    internal DirectoryEntryOrigin GetKind()
    {
        return this.kind;
    }
}
