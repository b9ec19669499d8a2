/*
 * An immutable token for one index node to read. It holds the node's inode number, kind, flags,
 * hash range and level, and it is bound to the DirectoryReader and handle it was made for and to
 * that reader's owner object. Create checks the arguments and throws a specific exception for each
 * problem, and the constructor checks them again. DirectoryReadState.BeginBlock accepts a token
 * only if it is the instance at the current position of the block set and MatchesContext still
 * holds.
 */
using Ext4Directories;
using Ext4Storage;

namespace App.NtfsStreams;

/// <summary>Token for one index node to read within a directory reader's context.</summary>
internal sealed class DirectoryReadToken
{
    /// <summary>
    /// Kept so MatchesContext can ask the reader again whether it owns this object.
    /// </summary>
    private readonly object ownerToken;
    private readonly DirectoryReader context;
    private readonly InodeReadHandle volume;
    private readonly uint inode;
    private readonly Ext4InodeKind mode;
    private readonly byte flags;
    private readonly FileOffsetRange range;
    private readonly int level;

    private DirectoryReadToken(
        DirectoryReader context,
        InodeReadHandle volume,
        uint inode,
        Ext4InodeKind mode,
        byte flags,
        FileOffsetRange range,
        int level,
        object ownerToken)
    {
        ArgumentNullException.ThrowIfNull(context, Resources.Messages.BiO());
        ArgumentNullException.ThrowIfNull(volume, Resources.Messages.BhS());
        ArgumentNullException.ThrowIfNull(ownerToken, Resources.Messages.Bio());
        // The constructor repeats the factory's checks, so no instance exists with a foreign
        // volume, an unowned reader, an undefined kind or a negative level.
        if (!ReferenceEquals(volume, context.GetVolume()) || !context.IsOwner(ownerToken) ||
            !Enum.IsDefined(mode) || level < 0)
        {
            throw new ArgumentException(Resources.Messages.BiP());
        }

        this.context = context;
        this.volume = volume;
        this.inode = inode;
        this.mode = mode;
        this.flags = flags;
        this.range = range;
        this.level = level;
        this.ownerToken = ownerToken;
    }

    internal DirectoryReader GetContext() => context;
    internal InodeReadHandle GetVolume() => volume;
    internal uint GetInode() => inode;
    internal Ext4InodeKind GetMode() => mode;
    internal byte GetFlags() => flags;
    internal FileOffsetRange GetRange() => range;
    internal int GetLevel() => level;

    internal static DirectoryReadToken Create(
        DirectoryReader context,
        InodeReadHandle volume,
        uint inode,
        Ext4InodeKind mode,
        byte flags,
        FileOffsetRange range,
        int level,
        object ownerToken)
    {
        ArgumentNullException.ThrowIfNull(context, Resources.Messages.BiO());
        ArgumentNullException.ThrowIfNull(volume, Resources.Messages.BhS());
        ArgumentNullException.ThrowIfNull(ownerToken, Resources.Messages.Bio());
        if (!ReferenceEquals(volume, context.GetVolume()))
        {
            throw new ArgumentException(Resources.Messages.Bip(), Resources.Messages.BhS());
        }
        if (!context.IsOwner(ownerToken))
        {
            throw new ArgumentException(Resources.Messages.BiQ(), Resources.Messages.Bio());
        }
        // Enum.IsDefined rejects kind values cast from integers outside the named members.
        if (!Enum.IsDefined(mode) || level < 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.BBB());
        }

        return new DirectoryReadToken(context, volume, inode, mode, flags, range, level, ownerToken);
    }

    /// <summary>
    /// Holds only for the same reader instance, while that reader still owns the token's owner
    /// object and still reports the same volume.
    /// </summary>
    internal bool MatchesContext(DirectoryReader candidate) =>
        ReferenceEquals(context, candidate) && candidate.IsOwner(ownerToken) &&
        ReferenceEquals(volume, candidate.GetVolume());
}
