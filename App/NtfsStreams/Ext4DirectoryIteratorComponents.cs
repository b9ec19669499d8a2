/*
 * Three owner-bound records tie the pieces of one directory read together by object identity. The
 * first binds a session, inode handle, read token and block span; the second places one
 * non-indexed data scan inside such a binding; the third points to a hash-tree node's block set
 * and read state. Each Create checks the owner token and the object links in separate steps with
 * distinct messages, and the private constructor then repeats the whole check, so no instance
 * exists that failed it. Each record keeps the token it was built with, and Matches reruns the
 * ownership test, so a record stops matching once its session or reader no longer accepts that
 * token.
 */
namespace App.NtfsStreams;

using System;
using Acquisition;
using Ext4Directories;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;
using DirectoryReadSession = Ext4Directories.DirectoryReadSession;
using DirectoryReader = Acquisition.DirectoryReader;

/// <summary>
/// Owner-bound link between a directory read session, its inode handle, read token and block span.
/// </summary>
internal sealed class DirectoryBinding
{
    /// <summary>
    /// Kept so that Matches can ask the session again later; the binding stops matching once the
    /// session rejects this token.
    /// </summary>
    private readonly object _owner;
    private readonly DirectoryReadSession _volume;
    private readonly InodeReadHandle _rootInode;
    private readonly DirectoryReadToken _inode;
    private readonly BlockSpan _readContext;
    private readonly byte _kind;

    private DirectoryBinding(
        DirectoryReadSession session,
        InodeReadHandle rootInode,
        DirectoryReadToken inode,
        BlockSpan readContext,
        byte kind,
        object operationToken)
    {
        ArgumentNullException.ThrowIfNull(session, Resources.Messages.SessionParameter());
        ArgumentNullException.ThrowIfNull(rootInode, Resources.Messages.InodeHandleParameter());
        ArgumentNullException.ThrowIfNull(inode, Resources.Messages.ReadTokenParameter());
        ArgumentNullException.ThrowIfNull(readContext, Resources.Messages.BlockSpanParameter());

        // Repeats Create's checks and also requires kind to be at most 2 and equal to the
        // session's current limits mode, which Create always passes in.
        if (!session.IsLockToken(operationToken) ||
            !ReferenceEquals(rootInode, session.GetVolume()) ||
            !ReferenceEquals(inode.GetVolume(), rootInode) ||
            !inode.MatchesContext(session.GetContext()) ||
            inode.GetMode() != Ext4InodeKind.Tertiary ||
            kind > 2 ||
            kind != session.GetLimits().Mode)
        {
            throw new ArgumentException(
                Resources.Messages.DirectoryBindingInconsistent(),
                Resources.Messages.KindParameter());
        }

        _volume = session;
        _rootInode = rootInode;
        _inode = inode;
        _readContext = readContext;
        _kind = kind;
        _owner = operationToken;
    }

    /// <summary>
    /// Checks the token before the object links so that a token failure is reported against the
    /// owner-token parameter. The kind is not a parameter here but is read from the session's
    /// limits.
    /// </summary>
    internal static DirectoryBinding Create(
        DirectoryReadSession session,
        InodeReadHandle rootInode,
        DirectoryReadToken inode,
        BlockSpan readContext,
        object operationToken)
    {
        ArgumentNullException.ThrowIfNull(session, Resources.Messages.SessionParameter());
        ArgumentNullException.ThrowIfNull(rootInode, Resources.Messages.InodeHandleParameter());
        ArgumentNullException.ThrowIfNull(inode, Resources.Messages.ReadTokenParameter());
        ArgumentNullException.ThrowIfNull(readContext, Resources.Messages.BlockSpanParameter());
        if (!session.IsLockToken(operationToken))
        {
            throw new ArgumentException(
                Resources.Messages.DirectoryBindingTokenMismatch(),
                Resources.Messages.OwnerTokenParameter());
        }

        // The handle must be the session's volume, the token's volume must be that same handle,
        // and the token must be a Tertiary token matching the session context.
        if (!ReferenceEquals(rootInode, session.GetVolume()) ||
            !ReferenceEquals(inode.GetVolume(), rootInode) ||
            !inode.MatchesContext(session.GetContext()) ||
            inode.GetMode() != Ext4InodeKind.Tertiary)
        {
            throw new ArgumentException(
                Resources.Messages.DirectoryBindingVolumeMismatch(),
                Resources.Messages.ReadTokenParameter());
        }

        return new DirectoryBinding(
            session,
            rootInode,
            inode,
            readContext,
            session.GetLimits().Mode,
            operationToken);
    }

    internal DirectoryReadSession Volume => _volume;

    internal InodeReadHandle RootInode => _rootInode;

    internal DirectoryReadToken Inode => _inode;

    internal BlockSpan ReadContext => _readContext;

    internal byte Kind => _kind;

    /// <summary>
    /// Proves exact ownership and that all stored objects remain the same-object views.
    /// </summary>
    internal bool Matches(DirectoryReadSession session, DirectoryReadToken inode, BlockSpan readContext)
        => ReferenceEquals(Volume, session) &&
           ReferenceEquals(Inode, inode) &&
           ReferenceEquals(ReadContext, readContext) &&
           session.IsLockToken(_owner) &&
           ReferenceEquals(RootInode, session.GetVolume()) &&
           Kind == session.GetLimits().Mode;
}

/// <summary>
/// Exact location of one directory block scan within a bound directory.
/// </summary>
internal sealed class DirectoryCursor
{
    /// <summary>
    /// Checked against the reader on each Matches call instead of only at creation.
    /// </summary>
    private readonly object _owner;
    private readonly DirectoryReader _source;
    private readonly DirectoryBinding _directory;
    private readonly Acquisition.DirectoryScanResult _descriptor;

    private DirectoryCursor(
        DirectoryReader source,
        DirectoryBinding directory,
        Acquisition.DirectoryScanResult descriptor,
        object operationToken)
    {
        ArgumentNullException.ThrowIfNull(source, Resources.Messages.ReaderParameter());
        ArgumentNullException.ThrowIfNull(directory, Resources.Messages.BindingParameter());
        ArgumentNullException.ThrowIfNull(descriptor, Resources.Messages.ScanParameter());
        EnsureDataKind(descriptor);

        // Same checks as Create, repeated so the constructor never stores an inconsistent scan
        // even when it is reached directly.
        if (!source.IsSameToken(operationToken) ||
            !ReferenceEquals(descriptor.GetInode(), directory.RootInode) ||
            !ReferenceEquals(descriptor.GetSpan(), directory.ReadContext) ||
            descriptor.GetDirectoryOffset() != checked(directory.Inode.GetInode() * (ulong)directory.RootInode.Volume.BlockSize) ||
            descriptor.GetIsIndexed())
        {
            throw new ArgumentException(Resources.Messages.DirectoryCursorInconsistent());
        }

        _source = source;
        _directory = directory;
        _descriptor = descriptor;
        _owner = operationToken;
    }

    internal static DirectoryCursor Create(
        DirectoryReader source,
        DirectoryBinding directory,
        Acquisition.DirectoryScanResult descriptor,
        object operationToken)
    {
        ArgumentNullException.ThrowIfNull(source, Resources.Messages.ReaderParameter());
        ArgumentNullException.ThrowIfNull(directory, Resources.Messages.BindingParameter());
        ArgumentNullException.ThrowIfNull(descriptor, Resources.Messages.ScanParameter());
        EnsureDataKind(descriptor);
        if (!source.IsSameToken(operationToken))
        {
            throw new ArgumentException(
                Resources.Messages.DirectoryCursorTokenMismatch(),
                Resources.Messages.OperationTokenParameter());
        }

        // The scan must use the binding's handle and span, be non-indexed, and start at the
        // token's GetInode() times the volume block size; for example, 12 with 4096-byte blocks
        // requires a directory offset of 49152.
        if (!ReferenceEquals(descriptor.GetInode(), directory.RootInode) ||
            !ReferenceEquals(descriptor.GetSpan(), directory.ReadContext) ||
            descriptor.GetDirectoryOffset() != checked(directory.Inode.GetInode() * (ulong)directory.RootInode.Volume.BlockSize) ||
            descriptor.GetIsIndexed())
        {
            throw new ArgumentException(
                Resources.Messages.DirectoryCursorScanMismatch(),
                Resources.Messages.ScanParameter());
        }

        return new DirectoryCursor(source, directory, descriptor, operationToken);
    }

    /// <summary>
    /// Runs before the token check on both paths, so a non-Data scan is reported as a kind error
    /// even when the token is also wrong.
    /// </summary>
    private static void EnsureDataKind(Acquisition.DirectoryScanResult descriptor)
    {
        if (descriptor.GetKind() != DirectoryEntryOrigin.BlockMetadata)
        {
            throw new ArgumentException(
                Resources.Messages.DirectoryCursorKindInvalid(),
                Resources.Messages.ScanParameter());
        }
    }

    internal DirectoryReader Source => _source;

    internal DirectoryBinding Directory => _directory;

    internal Acquisition.DirectoryScanResult Descriptor => _descriptor;

    /// <summary>
    /// Compares the reader and binding by identity plus a fresh token check; the descriptor is not
    /// rechecked.
    /// </summary>
    internal bool Matches(
        DirectoryReader source,
        DirectoryBinding directory) =>
        ReferenceEquals(Source, source) &&
        ReferenceEquals(Directory, directory) &&
        source.IsSameToken(_owner);
}

/// <summary>
/// Owner-bound reference to a hash-tree node's block set and read state within a read session.
/// </summary>
internal sealed class HtreeNodeReference
{
    /// <summary>
    /// Kept so that Matches can recheck ownership through the session each time.
    /// </summary>
    private readonly object _owner;
    private readonly DirectoryReadSession _volume;
    private readonly InodeReadHandle _inode;
    private readonly DirectoryBlockSet _index;
    private readonly DirectoryReadState _block;
    private readonly int _entryCount;

    private HtreeNodeReference(
        DirectoryReadSession session,
        InodeReadHandle inode,
        DirectoryBlockSet index,
        DirectoryReadState block,
        int entryCount,
        object operationToken)
    {
        ArgumentNullException.ThrowIfNull(session, Resources.Messages.SessionParameter());
        ArgumentNullException.ThrowIfNull(inode, Resources.Messages.InodeHandleParameter());
        ArgumentNullException.ThrowIfNull(index, Resources.Messages.BlockSetParameter());
        ArgumentNullException.ThrowIfNull(block, Resources.Messages.ReadStateParameter());

        // The session itself supplies the group check through its IExt4Validator interface.
        IExt4Validator validator = session;
        if (!session.IsLockToken(operationToken) ||
            !ReferenceEquals(inode, session.GetVolume()) ||
            !ReferenceEquals(index, session.GetLimits()) ||
            !ReferenceEquals(block, session.GetScanState()) ||
            entryCount != index.Nodes.Count ||
            !validator.IsValidGroup(index, block, entryCount))
        {
            throw new ArgumentException(Resources.Messages.HtreeNodeReferenceInconsistent());
        }

        _volume = session;
        _inode = inode;
        _index = index;
        _block = block;
        _entryCount = entryCount;
        _owner = operationToken;
    }

    internal DirectoryReadSession Volume => _volume;

    internal InodeReadHandle Inode => _inode;

    internal DirectoryBlockSet Index => _index;

    internal DirectoryReadState Block => _block;

    internal int EntryCount => _entryCount;

    internal static HtreeNodeReference Create(
        DirectoryReadSession session,
        InodeReadHandle inode,
        DirectoryBlockSet index,
        DirectoryReadState block,
        int entryCount,
        object operationToken)
    {
        ArgumentNullException.ThrowIfNull(session, Resources.Messages.SessionParameter());
        ArgumentNullException.ThrowIfNull(inode, Resources.Messages.InodeHandleParameter());
        ArgumentNullException.ThrowIfNull(index, Resources.Messages.BlockSetParameter());
        ArgumentNullException.ThrowIfNull(block, Resources.Messages.ReadStateParameter());
        // A token mismatch is reported on its own, before any identity checks, with the lock-token
        // parameter name.
        if (!session.IsLockToken(operationToken))
        {
            throw new ArgumentException(
                Resources.Messages.HtreeNodeReferenceTokenMismatch(),
                Resources.Messages.LockTokenParameter());
        }

        IExt4Validator validator = session;
        // The block set and read state must be the very objects the session currently returns, and
        // entryCount must equal the set's node count before IsValidGroup runs; for a set of 3
        // nodes only 3 passes.
        if (!ReferenceEquals(inode, session.GetVolume()) ||
            !ReferenceEquals(index, session.GetLimits()) ||
            !ReferenceEquals(block, session.GetScanState()) ||
            entryCount != index.Nodes.Count ||
            !validator.IsValidGroup(index, block, entryCount))
        {
            throw new ArgumentException(
                Resources.Messages.HtreeNodeReferenceBlockSetMismatch(),
                Resources.Messages.BlockSetParameter());
        }

        return new HtreeNodeReference(session, inode, index, block, entryCount, operationToken);
    }

    /// <summary>
    /// Compares the handle, set and state by identity plus a fresh token check; EntryCount is not
    /// compared.
    /// </summary>
    internal bool Matches(InodeReadHandle inode, DirectoryBlockSet index, DirectoryReadState block)
        => ReferenceEquals(Inode, inode) &&
           ReferenceEquals(Index, index) &&
           ReferenceEquals(Block, block) &&
           Volume.IsLockToken(_owner);
}
