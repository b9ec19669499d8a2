/*
 * Drives one DirectoryReadState through the reading of its block set. BeginRead starts a block in
 * the state and wraps the token and budget span in a DirectoryBinding tied to this session's
 * private lock object. CompleteRead hands the binding and cursor back to the state and counts the
 * reads that succeeded. Commit is allowed once, after every node succeeded. It creates the
 * HtreeNodeReference while the committing flag is raised, which is the only time
 * IExt4Validator.IsValidGroup can return true, and then attaches the node to the state.
 */
using App.NtfsStreams;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

using BlockSpan = Acquisition.BlockSpan;

namespace Ext4Directories;

/// <summary>Session that feeds each directory block of one read state and commits the node reference.</summary>
internal sealed class DirectoryReadSession : IExt4Validator
{
    /// <summary>
    /// Successful reads only; Commit needs it to equal limits.Nodes.Count.
    /// </summary>
    private int completedReadCount;
    private bool committed;
    private bool committing;
    private readonly InodeReadHandle volume;
    private readonly DirectoryReader context;
    private readonly DirectoryBlockSet limits;
    private readonly DirectoryReadState scanState;
    /// <summary>
    /// A private object whose identity bindings and the node carry; IsLockToken lets them prove
    /// which session they belong to.
    /// </summary>
    private readonly object lockToken = new object();

    private DirectoryReadSession(
        InodeReadHandle volume,
        DirectoryReader context,
        DirectoryBlockSet limits,
        DirectoryReadState scanState)
    {
        this.volume = volume;
        this.context = context;
        this.limits = limits;
        this.scanState = scanState;
    }

    internal static DirectoryReadSession Create(
        InodeReadHandle volume,
        DirectoryReader context,
        DirectoryBlockSet limits,
        DirectoryReadState scanState)
    {
        ArgumentNullException.ThrowIfNull(volume, Resources.Messages.BhS());
        ArgumentNullException.ThrowIfNull(context, Resources.Messages.BiO());
        ArgumentNullException.ThrowIfNull(limits, Resources.Messages.Bp());
        ArgumentNullException.ThrowIfNull(scanState, Resources.Messages.BJo());
        if (!limits.IsOwnedBy(context))
        {
            throw new ArgumentException(Resources.Messages.bJT(), Resources.Messages.Bp());
        }
        if (!ReferenceEquals(limits.Context, context))
        {
            throw new ArgumentException(Resources.Messages.bJt(), Resources.Messages.Bp());
        }
        // The handle, reader, block set and state must all be the same instances, so the session
        // cannot feed a state from another read.
        if (!ReferenceEquals(volume, context.GetVolume()) || !ReferenceEquals(limits.Volume, volume) ||
            !ReferenceEquals(scanState.CountEntries(), volume) || !ReferenceEquals(scanState.OpenDirectory(), context) ||
            !ReferenceEquals(scanState.IsComplete(), limits))
        {
            throw new ArgumentException(Resources.Messages.bJU(), Resources.Messages.BJo());
        }

        return new DirectoryReadSession(volume, context, limits, scanState);
    }

    internal InodeReadHandle GetVolume() => volume;
    internal DirectoryReader GetContext() => context;
    internal DirectoryBlockSet GetLimits() => limits;
    internal DirectoryReadState GetScanState() => scanState;

    internal bool IsLockToken(object token) => lockToken == token;

    internal DirectoryBinding BeginRead(DirectoryReadToken token)
    {
        BlockSpan span = scanState.BeginBlock(token);
        return DirectoryBinding.Create(this, volume, token, span, lockToken);
    }

    internal Ext4DirectoryIssue? CompleteRead(DirectoryBinding binding, DirectoryCursor cursor)
    {
        ArgumentNullException.ThrowIfNull(binding, Resources.Messages.BHn());
        ArgumentNullException.ThrowIfNull(cursor, Resources.Messages.BKz());
        if (!binding.Matches(this, binding.Inode, binding.ReadContext))
        {
            throw new ArgumentException(Resources.Messages.bJu(), Resources.Messages.BHn());
        }

        Ext4DirectoryIssue? issue = scanState.CompleteBlock(binding, cursor);
        // A read is counted only when the state accepted the block's entries.
        if (issue is null && cursor.Descriptor.GetReadStatus() == Ext4MetadataReadStatus.Success)
        {
            completedReadCount = checked(completedReadCount + 1);
        }

        return issue;
    }

    internal HtreeNodeReference Commit()
    {
        // Commit runs only once and only when every node of the block set was read successfully.
        if (committed || completedReadCount != limits.Nodes.Count)
        {
            throw new InvalidOperationException(Resources.Messages.bJV());
        }

        // The flag is reset in finally, even if Create throws, so the validator cannot be
        // satisfied outside this call.
        committing = true;
        HtreeNodeReference node;
        try
        {
            node = HtreeNodeReference.Create(this, volume, limits, scanState, completedReadCount, lockToken);
        }
        finally
        {
            committing = false;
        }

        ((IExt4DirectoryReader)scanState).Attach(node);
        // The node is attached before committed is set; if Attach throws, the session stays
        // uncommitted.
        committed = true;
        return node;
    }

    /// <summary>
    /// For example, with three nodes all accepted, only a call made during Commit with this block
    /// set, this state and count 3 returns true.
    /// </summary>
    bool IExt4Validator.IsValidGroup(DirectoryBlockSet blockSet, DirectoryReadState state, int count) =>
        !committed && committing &&
        ReferenceEquals(blockSet, limits) && ReferenceEquals(state, scanState) &&
        count == completedReadCount && count == limits.Nodes.Count &&
        ((IExt4DirectoryReader)scanState).CountEntries() == count;
}
