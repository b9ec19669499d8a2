/*
 * Turns one directory block into a DirectoryScanResult through DirectoryBlockReader.ParseBlock,
 * either directly with both trailing flags false, or in ScanVerified after checking a
 * DirectoryReadSession. ScanVerified then wraps the session, a shared marker object, the result
 * and optional extent evidence into BlockEvidence. IsSentinel lets other code recognise a scope as
 * this marker by reference.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

/// <summary>
/// Entry points for scanning one directory block of an inode, either on its own or checked against a current read session
/// and turned into block evidence.
/// </summary>
internal static class DirectoryScanner
{
    /// <summary>
    /// A single private instance used only as an identity marker; since IsSentinel compares by
    /// reference, no other object matches it.
    /// </summary>
    private static readonly object Sentinel = new object();

    internal static DirectoryScanResult Scan(
        ReadOnlySpan<byte> block,
        ulong blockOffset,
        InodeReadHandle inode,
        bool requireDotEntries,
        BlockSpan bounds
    )
    {
        return DirectoryBlockReader.ParseBlock(
            block,
            blockOffset,
            inode,
            requireDotEntries,
            bounds,
            DirectoryEntryOrigin.Primary,
            false,
            false
        );
    }

    /// <summary>
    /// The session must hold this exact inode handle by reference and report itself current for its
    /// own image, group, inode number and read kind; the call must also use block offset 0 with
    /// requireDotEntries set. Any failed condition throws before parsing.
    /// </summary>
    internal static BlockEvidence ScanVerified(
        ReadOnlySpan<byte> block,
        ulong blockOffset,
        InodeReadHandle inode,
        bool requireDotEntries,
        BlockSpan bounds,
        DirectoryReadSession root
    )
    {
        ArgumentNullException.ThrowIfNull(root);
        if (
            !object.ReferenceEquals(root.InodeContext, inode)
            || !root.IsCurrentFor(root.ImageSource, root.BlockGroup, root.InodeNumber, root.ReadKind)
            || blockOffset != 0UL
            || !requireDotEntries
        )
        {
            throw new ArgumentException(string.Empty, nameof(root));
        }
        // The last argument is true only when the session's read kind is Recovering.
        DirectoryScanResult result = DirectoryBlockReader.ParseBlock(
            block,
            blockOffset,
            inode,
            requireDotEntries,
            bounds,
            DirectoryEntryOrigin.Primary,
            true,
            root.ReadKind == DirectoryReadKind.Entries
        );
        // Extent evidence is built only for a successful parse, from the parsed hash value and the
        // record length decoded from the little-endian 16-bit field at bytes 4 and 5 of the block,
        // using the volume's block size; other statuses give null.
        ExtentEvidence? identity = (
            result.GetReadStatus() == Ext4MetadataReadStatus.Success
                ? ExtentEvidence.Create(
                    inode,
                    result.GetHashValue().Value,
                    DirectoryBlockReader.DecodeRecordLength(
                        BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(4, 2)),
                        inode.Volume.BlockSize
                    )
                )
                : null
        );
        return new BlockEvidence(root, Sentinel, result, identity);
    }

    internal static bool IsSentinel(object scope)
    {
        return object.ReferenceEquals(Sentinel, scope);
    }
}
