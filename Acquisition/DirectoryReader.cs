/*
 * Exposes one shared reader that parses a directory block for an inode binding. It hands back a
 * cursor tied to the reader's private owner token, which IsSameToken checks later.
 */
using System;
using App.NtfsStreams;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

internal sealed class DirectoryReader
{
    private static readonly DirectoryReader s_instance = new();

    private readonly object _owner = new();

    private DirectoryReader()
    {
    }

    internal static DirectoryReader Instance => s_instance;

    internal bool IsSameToken(object token)
    {
        return _owner == token;
    }

    internal DirectoryCursor ReadDirectory(
        ReadOnlySpan<byte> block,
        DirectoryBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // The block offset is the bound block index times the block size. Because
        // requireDotEntries is false, ParseBlock accepts only a nonzero offset, so the bound index
        // must not be zero.
        var result = DirectoryBlockReader.ParseBlock(
            block,
            checked(binding.Inode.GetInode() * (ulong)binding.RootInode.Volume.BlockSize),
            binding.RootInode,
            false,
            binding.ReadContext,
            DirectoryEntryOrigin.BlockMetadata,
            false,
            false);
        return DirectoryCursor.Create(this, binding, result, _owner);
    }
}
