/*
 * The contracts the ext4 directory parts check each other through: a finished directory view, the
 * state of one directory read, the entry scanner, the block-group validator and the handle that
 * admits one active reader.
 */
using Ext4Directories;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace App.NtfsStreams;

/// <summary>The entries, parent and cost of one directory read, bound to the inode handle it read.</summary>
internal interface IExt4InodeView
{
    InodeReadHandle GetHandle();

    Ext4InodeRecord GetInode();

    bool HasInode();

    uint? GetParentInode();

    IReadOnlyList<Ext4DirectoryEntry> GetEntries();

    Ext4DirectoryReadMetrics GetReadMetrics();

    bool BindHandle(InodeReadHandle handle);
}

/// <summary>The state of one directory read: the node attached to it and the entries accepted so far.</summary>
internal interface IExt4DirectoryReader
{
    int CountEntries();

    HtreeNodeReference? OpenDirectory();

    bool IsComplete();

    bool TryValidateDirectory(Ext4MetadataReadStatus status, Ext4DirectoryIssue expectedIssue);

    IReadOnlyList<Ext4DirectoryEntry> ReadEntries();

    void Attach(HtreeNodeReference node);
}

/// <summary>Reports each block request's layout and confirms a scanner's final totals.</summary>
internal interface IExt4EntryScanner
{
    int GetBlockCount(DirectoryReadToken request);

    long GetBlockOffset(DirectoryReadToken request);

    int GetFlags(DirectoryReadToken request);

    int GetLength(DirectoryReadToken request);

    bool TryScanRange(
        Ext4MetadataReadStatus status,
        int emittedBlocks,
        long emittedBytes,
        int recordCount,
        long nameBytes,
        int completedBlocks,
        Ext4DirectoryIssue issue);

    bool TryScanDirectory(
        uint rootInode,
        IReadOnlyList<DirectoryReadToken> requests,
        IReadOnlyDictionary<uint, Ext4InodeKind> blockTypes,
        int emittedBlocks,
        long emittedBytes,
        int recordCount,
        long nameBytes,
        int completedBlocks,
        byte hashVersion,
        byte depth);
}

/// <summary>Decides whether a block set may be attached to a directory read.</summary>
internal interface IExt4Validator
{
    bool IsValidGroup(DirectoryBlockSet blockSet, DirectoryReadState state, int count);
}

/// <summary>Admits the first reader that claims a handle.</summary>
internal interface IExt4ChunkVisitor
{
    void Consume(Ext4Directories.DirectoryReader reader);

    bool TryConsume(Ext4Directories.DirectoryReader reader);
}
