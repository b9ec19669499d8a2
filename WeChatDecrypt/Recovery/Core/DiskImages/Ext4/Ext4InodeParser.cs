/*
 * Holds the decoded facts of one ext4 inode as positional records: the extent-tree header read
 * from the inode's block area, and the full inode record that carries it with its raw fork bytes
 * and checksum outcome.
 */
using System.Buffers.Binary;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

public sealed record Ext4ExtentRoot(
    ushort Magic,
    ushort Entries,
    ushort MaximumEntries,
    ushort Depth,
    uint Generation);

public sealed record Ext4InodeRecord(
    uint InodeNumber,
    uint GroupNumber,
    uint IndexWithinGroup,
    long SourceOffset,
    ushort ModeRaw,
    Ext4FileType FileType,
    uint UserId,
    uint GroupId,
    ushort LinkCount,
    ulong Size,
    uint DeletionTime,
    uint FlagsRaw,
    uint Generation,
    ulong BlocksCountRaw,
    ushort ExtraInodeSize,
    bool IsEncrypted,
    Ext4InodeForkKind ForkKind,
    ReadOnlyMemory<byte> RawFork,
    Ext4ExtentRoot ExtentRoot,
    bool InodeChecksumPresent,
    bool InodeChecksumVerified,
    Ext4MetadataIntegrityLevel IntegrityLevel)
{
    /// <summary>
    /// Extra state beyond the positional values, reachable only inside the assembly through the
    /// accessor pairs below; record equality and with-copies include it.
    /// </summary>
    private ulong extendedFlags;
    private bool marked;

    internal ulong GetExtendedFlags() => extendedFlags;

    internal void SetExtendedFlags(ulong value) => extendedFlags = value;

    internal bool GetMarked() => marked;

    internal void SetMarked(bool value) => marked = value;
}
