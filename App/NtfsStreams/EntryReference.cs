/*
 * Records one directory entry found while parsing an ext4 htree and binds it to the parser that
 * produced it. There is one Create overload per parser type. Each overload checks the token, the
 * depth and the kind, then requires the token mode to suit the parser (Primary for
 * HtreeBlockParser, Secondary for HtreeNodeParser) and requires the parser to own the supplied
 * instance. The private constructor repeats the same checks. The parser and the instance are kept
 * so IsOwnedBy can later ask the parser again whether it still owns that instance, and
 * DirectoryScanResult uses this when it accepts children.
 */
using Ext4DirectoryIssue = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4DirectoryIssue;
using Ext4MetadataReadStatus = WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus;

namespace App.NtfsStreams;

/// <summary>
/// Provides sender-sealed and validated ext4 metadata evidence.
/// </summary>
internal sealed class EntryReference
{
    /// <summary>
    /// Holds the producing parser as object so either parser type fits; IsOwnedBy pattern-matches
    /// it back to its concrete type.
    /// </summary>
    private readonly object allocationObject;
    /// <summary>
    /// The value passed to the parser's IsOwner or OwnsToken check, both when the entry is built
    /// and on every later IsOwnedBy call.
    /// </summary>
    private readonly object instanceObject;
    private readonly DirectoryReadToken node;
    private readonly int depth;
    private readonly uint handle;
    private readonly FileOffsetRange layout;
    private readonly uint offset;
    private readonly uint length;
    private readonly Ext4InodeKind kind;
    /// <summary>
    /// Private, so an instance can only come through one of the Create overloads, and the same
    /// rules hold whichever path is taken.
    /// </summary>
    private EntryReference(object allocationOwner, DirectoryReadToken token, int entryDepth, uint entryHandle, FileOffsetRange entryLayout, uint entryOffset, uint entryLength, Ext4InodeKind entryKind, object instance)
    {
        ArgumentNullException.ThrowIfNull(allocationOwner, Resources.Messages.OwnerParamName());
        ArgumentNullException.ThrowIfNull(instance, Resources.Messages.InstanceParamName());
        Validate(token, entryDepth, entryKind);
        // A block parser is accepted only with a Primary token and a node parser only with a
        // Secondary token; any other owner type leaves both flags false.
        bool blockOrder = allocationOwner is HtreeBlockParser blockParser && blockParser.IsOwner(instance) && token.GetMode() == Ext4InodeKind.Primary;
        bool nodeOrder = allocationOwner is HtreeNodeParser nodeParser && nodeParser.OwnsToken(instance) && token.GetMode() == Ext4InodeKind.Secondary;
        if (!blockOrder && !nodeOrder)
        {
            throw new ArgumentException(Resources.Messages.EntryReferenceOwnerInvalid());
        }
        allocationObject = allocationOwner;
        node = token;
        depth = entryDepth;
        handle = entryHandle;
        layout = entryLayout;
        offset = entryOffset;
        length = entryLength;
        kind = entryKind;
        instanceObject = instance;
    }
    internal DirectoryReadToken Node => node;
    internal int Depth => depth;
    internal uint Handle => handle;
    internal FileOffsetRange Layout => layout;
    internal uint Offset => offset;
    internal uint Length => length;
    internal Ext4InodeKind Kind => kind;

    /// <summary>
    /// Rules for HtreeBlockParser: the token mode must be Primary and the parser must own the
    /// instance, otherwise an ArgumentException names the failing parameter.
    /// </summary>
    internal static EntryReference Create(HtreeBlockParser parser, DirectoryReadToken token, int entryDepth, uint entryHandle, FileOffsetRange entryLayout, uint entryOffset, uint entryLength, Ext4InodeKind entryKind, object instance)
    {
        ArgumentNullException.ThrowIfNull(parser, Resources.Messages.ParserParamName());
        Validate(token, entryDepth, entryKind);
        if (token.GetMode() != Ext4InodeKind.Primary)
        {
            throw new ArgumentException(Resources.Messages.BlockParserKindMismatch(), Resources.Messages.TokenParamName());
        }
        if (!parser.IsOwner(instance))
        {
            throw new ArgumentException(Resources.Messages.BlockParserInstanceMismatch(), Resources.Messages.InstanceParamName());
        }

        return new EntryReference(parser, token, entryDepth, entryHandle, entryLayout, entryOffset, entryLength, entryKind, instance);
    }

    /// <summary>
    /// Rules for HtreeNodeParser: the token mode must be Secondary and the parser must own the
    /// instance through OwnsToken.
    /// </summary>
    internal static EntryReference Create(HtreeNodeParser parser, DirectoryReadToken token, int entryDepth, uint entryHandle, FileOffsetRange entryLayout, uint entryOffset, uint entryLength, Ext4InodeKind entryKind, object instance)
    {
        ArgumentNullException.ThrowIfNull(parser, Resources.Messages.ParserParamName());
        Validate(token, entryDepth, entryKind);
        if (token.GetMode() != Ext4InodeKind.Secondary)
        {
            throw new ArgumentException(Resources.Messages.NodeParserKindMismatch(), Resources.Messages.TokenParamName());
        }
        if (!parser.OwnsToken(instance))
        {
            throw new ArgumentException(Resources.Messages.NodeParserInstanceMismatch(), Resources.Messages.InstanceParamName());
        }

        return new EntryReference(parser, token, entryDepth, entryHandle, entryLayout, entryOffset, entryLength, entryKind, instance);
    }

    /// <summary>
    /// True only when the caller passes this exact token object (an equal but separate token fails)
    /// and the stored parser still owns the stored instance; the ownership check runs again on each
    /// call, so the answer can turn false later.
    /// </summary>
    internal bool IsOwnedBy(DirectoryReadToken token)
    {
        if (!ReferenceEquals(Node, token))
        {
            return false;
        }

        return allocationObject is HtreeBlockParser blockParser && blockParser.IsOwner(instanceObject)
            || allocationObject is HtreeNodeParser nodeParser && nodeParser.OwnsToken(instanceObject);
    }

    private static void Validate(DirectoryReadToken token, int entryDepth, Ext4InodeKind entryKind)
    {
        ArgumentNullException.ThrowIfNull(token, Resources.Messages.TokenParamName());
        // The token must match the context it reports through its own GetContext.
        if (!token.MatchesContext(token.GetContext()))
        {
            throw new ArgumentException(Resources.Messages.TokenContextMismatch(), Resources.Messages.TokenParamName());
        }
        // Depth 0 is accepted and -1 throws. An entry's own kind may never be Primary, whichever
        // parser made it; only the token's mode may be Primary.
        if (entryDepth < 0 || entryKind == Ext4InodeKind.Primary)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.DepthParamName());
        }
    }
}
