/*
 * Reads the target bytes of an ext4 symbolic link for path resolution, from either the inline
 * fast-symlink area or a payload mapped by an extent tree and shorter than one block. The entry
 * method first validates the payload decision. It then rejects extended-attribute blocks, zero
 * sizes and non-extent storage before sending the work to ReadInlineTarget or to the extent read.
 * The Ext4PathReader context holds the budget, the cancellation token and the inode validator for
 * the whole call, and it builds every result and issue. Most exits go through
 * VerifyImageAndReturn, so the image source is checked for changes just before a result leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

/// <summary>
/// Reads the exact target bytes of an ext4 symbolic link.
///
/// A fast symbolic link keeps its target inside the inode's block area, followed by a NUL.
/// Any other symbolic link must use an extent tree whose payload is shorter than one block,
/// fully allocated and free of NUL bytes. Every returned result is preceded by a check that
/// the image source is unchanged.
/// </summary>
internal static class SymlinkTargetReader
{
    private const Ext4PathIssueCode TargetOpenFailedCode =
        Ext4PathIssueCode.SymlinkTargetOpenFailed;

    private const int InlineFormatBytes = 59; // longest target that fits the fast-symlink area with its NUL
    /// <summary>
    /// Tested against volume.FeatureIncompat. When set, a rejected non-extent inode is reported at
    /// the direct header offset rather than at a block-count field.
    /// </summary>
    private const uint IncompatEaInodeFlag = 1024u;
    /// <summary>
    /// Tested against FeatureReadOnlyCompatible in BlocksCountFieldOffset, together with a block
    /// count above 32 bits.
    /// </summary>
    private const uint ReadOnlyCompatHugeFileFlag = 8u;
    private const int SizeFieldOffset = 4; // i_size_lo
    private const int BlocksCountLowOffset = 28; // i_blocks_lo
    /// <summary>
    /// These byte offsets are added to the inode's SourceOffset to locate the image byte named in
    /// an issue.
    /// </summary>
    private const int Ext4DirectHeaderBytes = 40;
    private const int Ext4ExtendedHeaderBytes = 104;
    private const int ChecksummedHeaderBytes = 116;
    private const int MinimumHighBlockInodeBytes = 118;

    /// <summary>
    /// Malformed or over-budget shapes come back as results rather than exceptions. It throws for
    /// null arguments, a negative budget, cancellation, a marked flag that disagrees with the
    /// extended flags, a failed image check and a short read.
    /// </summary>
    internal static async ValueTask<Ext4ReadOutcome> ReadSymlinkTargetAsync(
        IRandomAccessImageSource source,
        Ext4VolumeDescriptor volume,
        Ext4InodeRecord symbolicLinkRecord,
        int remainingBudgetBytes,
        Ext4PathBudget options,
        CancellationToken cancellationToken)
    {
        ThrowIfCancelled(cancellationToken);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(symbolicLinkRecord);
        ArgumentNullException.ThrowIfNull(options);
        if (remainingBudgetBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(remainingBudgetBytes));
        }

        // Every later result and issue is built through this context, so it must be created and
        // given its token and validator before any exit.
        var context = Ext4PathReader.Create(source, volume, symbolicLinkRecord, remainingBudgetBytes, options);
        context.SetCancellationToken(cancellationToken);

        // Strict validation for the symbolic-link type. The decision is bound to the context, and
        // it must describe this exact inode or the call throws.
        FilePayloadDecision decision = ExtentFileReader.ValidatePayload(
            symbolicLinkRecord,
            Ext4FileType.SymbolicLink,
            PayloadValidationMode.Strict);
        context.SetInodeValidator(decision);
        if (!decision.MatchesInode(symbolicLinkRecord))
        {
            throw new InvalidOperationException("The symbolic-link payload decision does not belong to this inode.");
        }

        if (!decision.HasPayload)
        {
            // A missing payload wraps the decision's single issue, if there is one, as a nested
            // issue under SymlinkPayloadRejected with zero bytes read.
            Ext4FilePayloadIssue? decisionIssue = decision.Issue;
            IReadOnlyList<Ext4FilePayloadIssue> decisionIssues = decisionIssue is not null
                ? new[] { decisionIssue }
                : Array.Empty<Ext4FilePayloadIssue>();
            return VerifyImageAndReturn(source, cancellationToken, context.CreateResult(
                Ext4MetadataReadStatus.Pending,
                context.CreateIssue(
                    Ext4PathIssueCode.SymlinkPayloadRejected,
                    decision.Issue?.Offset,
                    null,
                    null,
                    null,
                    null,
                    decisionIssues),
                0,
                null));
        }

        // Nonzero extended flags and the marked flag must agree. A mismatch in either direction
        // throws, while an agreeing pair is rejected as an invalid shape.
        if (symbolicLinkRecord.GetExtendedFlags() != 0ul)
        {
            if (!symbolicLinkRecord.GetMarked())
            {
                throw new InvalidOperationException("The inode has an extended-attribute block but is not marked.");
            }
            // The offset is SourceOffset plus 118 when the flags value exceeds 32 bits, otherwise
            // plus 104. For example, SourceOffset 4096 with flags 1 reports 4200.
            long attributeOffset = checked(symbolicLinkRecord.SourceOffset +
                (symbolicLinkRecord.GetExtendedFlags() > uint.MaxValue ? MinimumHighBlockInodeBytes : Ext4ExtendedHeaderBytes));
            return VerifyImageAndReturn(source, cancellationToken, context.CreateResult(
                Ext4MetadataReadStatus.Rejected,
                context.CreateIssue(
                    Ext4PathIssueCode.InvalidSymlinkShape,
                    attributeOffset,
                    null,
                    null,
                    null,
                    null,
                    null),
                0,
                null));
        }

        if (symbolicLinkRecord.GetMarked())
        {
            throw new InvalidOperationException("The inode is marked but has no extended-attribute block.");
        }

        // A zero-length target is rejected at the size field before the fast or slow form is
        // chosen.
        if (symbolicLinkRecord.Size == 0ul)
        {
            return VerifyImageAndReturn(source, cancellationToken, RejectInvalidShape(context, symbolicLinkRecord));
        }

        if (IsFastSymlink(volume, symbolicLinkRecord))
        {
            return VerifyImageAndReturn(source, cancellationToken, ReadInlineTarget(context, symbolicLinkRecord, remainingBudgetBytes, cancellationToken));
        }

        bool eaInode = (volume.FeatureIncompat & IncompatEaInodeFlag) != 0u;
        // Only an extent tree can hold a slow target. For any other fork, the issue points at
        // offset 40 for inline data or when the EA-inode feature is on, and otherwise at a
        // block-count field.
        if (symbolicLinkRecord.ForkKind != Ext4InodeForkKind.ExtentTree)
        {
            int payloadSourceOffset = symbolicLinkRecord.ForkKind == Ext4InodeForkKind.InlineData || eaInode
                ? Ext4DirectHeaderBytes
                : BlocksCountFieldOffset(volume, symbolicLinkRecord);
            return VerifyImageAndReturn(source, cancellationToken, context.CreateResult(
                Ext4MetadataReadStatus.Rejected,
                context.CreateIssue(
                    Ext4PathIssueCode.InvalidSymlinkShape,
                    checked(symbolicLinkRecord.SourceOffset + payloadSourceOffset),
                    null,
                    null,
                    null,
                    null,
                    null),
                0,
                null));
        }

        // The target must be strictly shorter than one block. With 4096-byte blocks, a size of
        // 4095 passes and 4096 is rejected.
        if (symbolicLinkRecord.Size >= (ulong)volume.BlockSize)
        {
            return VerifyImageAndReturn(source, cancellationToken, RejectInvalidShape(context, symbolicLinkRecord));
        }

        // A target larger than the remaining budget ends here with the context's too-long result,
        // before any extent is read.
        if (symbolicLinkRecord.Size > (ulong)remainingBudgetBytes)
        {
            return context.VerifyImageAndCreateTargetTooLongResult();
        }

        if (!context.TryGetPathBudget(out Ext4PathBudgetDimension fileBudgetDimension))
        {
            return VerifyImageAndReturn(source, cancellationToken, context.CreateBudgetResult(fileBudgetDimension));
        }
        Ext4ExtentTreeReadOptions extentOptions = context.GetTreeOptions();

        FileReadOutcome readOutcome = await context.ReadSymlinkTargetAsync(
            extentOptions,
            cancellationToken).ConfigureAwait(false);
        Ext4ExtentTreeReadResult extentResult = readOutcome.ExtentTreeResult;
        // Only the first of the two budget codes is singled out here. Any other extent-map issue
        // falls through to the status check below.
        Ext4ExtentMapIssue? extentLoadIssue = extentResult.ExtentMap?.Issues.FirstOrDefault(issue =>
            issue.Code is Ext4ExtentMapIssueCode.ExternalNodeBudgetExceeded or Ext4ExtentMapIssueCode.ExtentBudgetExceeded);
        if (extentLoadIssue is not null)
        {
            // An exceeded extent count maps directly to Extents. An exceeded external node budget
            // is resolved by ExtentNodeBudgetDimension into either bytes or nodes.
            Ext4PathBudgetDimension extentBudgetDimension = extentLoadIssue.Code == Ext4ExtentMapIssueCode.ExtentBudgetExceeded
                ? Ext4PathBudgetDimension.Extents
                : ExtentNodeBudgetDimension(extentOptions, volume.BlockSize);
            return VerifyImageAndReturn(source, cancellationToken, context.CreateResult(
                Ext4MetadataReadStatus.Rejected,
                context.CreateIssue(
                    Ext4PathIssueCode.BudgetExceeded,
                    extentLoadIssue.Offset,
                    null,
                    extentBudgetDimension,
                    null,
                    new[] { extentLoadIssue },
                    null),
                0,
                extentResult));
        }
        // Any status other than Loaded becomes ExtentLoadFailed and carries that status through.
        // The offset prefers the first inode metadata issue, then the first extent-map issue.
        if (readOutcome.Status != Ext4MetadataReadStatus.Loaded)
        {
            IReadOnlyList<Ext4MetadataIssue> metadataIssues = readOutcome.ExtentTreeResult.InodeReadResult.Issues;
            IReadOnlyList<Ext4ExtentMapIssue> extentMapIssues = readOutcome.ExtentTreeResult.ExtentMap?.Issues ?? Array.Empty<Ext4ExtentMapIssue>();
            return VerifyImageAndReturn(source, cancellationToken, context.CreateResult(
                readOutcome.Status,
                context.CreateIssue(
                    Ext4PathIssueCode.ExtentLoadFailed,
                    MetadataOffset(metadataIssues, extentMapIssues),
                    null,
                    null,
                    metadataIssues,
                    extentMapIssues,
                    null),
                0,
                extentResult));
        }
        // Single() requires exactly one payload issue to accompany a missing decision or reader.
        // Zero or several issues throw.
        if (readOutcome.Decision?.HasPayload != true ||
            readOutcome.Reader is null)
        {
            IReadOnlyList<Ext4FilePayloadIssue> payloadIssues = readOutcome.Issues;
            Ext4FilePayloadIssue payloadIssue = payloadIssues.Single();
            return VerifyImageAndReturn(source, cancellationToken, context.CreateResult(
                Ext4MetadataReadStatus.Rejected,
                context.CreateIssue(
                    Ext4PathIssueCode.SymlinkPayloadRejected,
                    payloadIssue.Offset,
                    null,
                    null,
                    null,
                    null,
                    payloadIssues),
                0,
                extentResult));
        }

        var extentMap = extentResult.ExtentMap
                                             ?? throw new InvalidOperationException("A linearly readable extent projection has no map.");

        // A segment that is not allocated fails decoding and is reported by file offset only,
        // because it may have no image byte to point at.
        foreach (Ext4ExtentSegment segment in extentMap.Segments)
        {
            if (segment.Kind != Ext4ExtentSegmentKind.Allocated)
            {
                return VerifyImageAndReturn(source, cancellationToken, context.CreateResult(
                    Ext4MetadataReadStatus.DecodeFailed,
                    context.CreateIssue(
                        Ext4PathIssueCode.SymlinkUnsupportedSparseTarget,
                        null,
                        segment.FileOffset,
                        null,
                        null,
                        null,
                        null),
                    0,
                    extentResult));
            }
        }

        // Size is below BlockSize here, so the checked cast to int holds.
        byte[] targetBytes = new byte[checked((int)symbolicLinkRecord.Size)];
        cancellationToken.ThrowIfCancellationRequested();
        int bytesRead = await readOutcome.Reader.ReadAsync(0ul, targetBytes, cancellationToken).ConfigureAwait(false);
        // The image is checked right after the read, before the byte count or contents are
        // examined.
        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
        EnsureExactRead(bytesRead, targetBytes);
        // Only the bytes actually read are charged against the budget.
        context.SetBudgetLimit(bytesRead);
        // Slow targets carry no terminator, so any NUL within the Size bytes is an encoding error.
        // The issue reports both the image byte, found through the segment map, and the file
        // offset.
        int terminator = targetBytes.AsSpan().IndexOf((byte)0);
        if (terminator >= 0)
        {
            return VerifyImageAndReturn(source, cancellationToken, context.CreateResult(
                Ext4MetadataReadStatus.DecodeFailed,
                context.CreateIssue(
                    Ext4PathIssueCode.InvalidSymlinkEncoding,
                    SourceOffsetForFileOffset(extentMap.Segments, terminator),
                    checked((ulong)terminator),
                    null,
                    null,
                    null,
                    null),
                bytesRead,
                extentResult));
        }
        return VerifyImageAndReturn(source, cancellationToken, context.CreateSuccessResult(targetBytes, bytesRead, extentResult));
    }

    /// <summary>
    /// Reads a fast-symlink target from the inode's block area; the target must be followed by a NUL
    /// and contain none itself.
    /// </summary>
    private static Ext4ReadOutcome ReadInlineTarget(
        Ext4PathReader context,
        Ext4InodeRecord symbolicLinkRecord,
        int remainingBudgetBytes,
        CancellationToken cancellationToken)
    {
        // Size must be at most 59, and the fork must hold at least one byte past the target for
        // the NUL. For example, Size 10 needs a RawFork.Length of 11 or more.
        if (symbolicLinkRecord.Size > InlineFormatBytes ||
            symbolicLinkRecord.RawFork.Length <= checked((int)symbolicLinkRecord.Size))
        {
            return RejectInvalidShape(context, symbolicLinkRecord);
        }

        int targetLength = checked((int)symbolicLinkRecord.Size);
        ReadOnlySpan<byte> fork = symbolicLinkRecord.RawFork.Span;
        // The byte just after the target must be NUL. Its image offset is SourceOffset plus 40
        // plus Size.
        if (fork[targetLength] != 0)
        {
            return context.CreateResult(
                Ext4MetadataReadStatus.Rejected,
                context.CreateIssue(
                    Ext4PathIssueCode.InvalidSymlinkEncoding,
                    checked(symbolicLinkRecord.SourceOffset + Ext4DirectHeaderBytes + targetLength),
                    null,
                    null,
                    null,
                    null,
                    null),
                0,
                null);
        }

        // An embedded NUL would cut the target short, so it is rejected at its exact image byte.
        int terminator = fork.Slice(0, targetLength).IndexOf((byte)0);
        if (terminator >= 0)
        {
            return context.CreateResult(
                Ext4MetadataReadStatus.Rejected,
                context.CreateIssue(
                    Ext4PathIssueCode.InvalidSymlinkEncoding,
                    checked(symbolicLinkRecord.SourceOffset + Ext4DirectHeaderBytes + terminator),
                    null,
                    null,
                    null,
                    null,
                    null),
                0,
                null);
        }

        // The budget is checked only after the shape and encoding checks. A malformed target is
        // therefore reported as malformed even when it would also exceed the budget.
        if ((ulong)remainingBudgetBytes < symbolicLinkRecord.Size)
        {
            return context.CreateTargetTooLongResult();
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The copy gives the result its own array instead of a view into RawFork.
        byte[] targetBytes = fork.Slice(0, targetLength).ToArray();
        context.SetBudgetLimit(targetLength);
        return context.CreateSuccessResult(targetBytes, targetLength, null);
    }

    /// <summary>
    /// Every invalid-shape rejection built here points at the inode's size field, SourceOffset plus
    /// 4, and reports zero bytes read.
    /// </summary>
    private static Ext4ReadOutcome RejectInvalidShape(Ext4PathReader context, Ext4InodeRecord symbolicLinkRecord)
    {
        return context.CreateResult(
            Ext4MetadataReadStatus.Rejected,
            context.CreateIssue(
                Ext4PathIssueCode.InvalidSymlinkShape,
                checked(symbolicLinkRecord.SourceOffset + SizeFieldOffset),
                null,
                null,
                null,
                null,
                null),
            0,
            null);
    }

    private static bool IsFastSymlink(Ext4VolumeDescriptor volume, Ext4InodeRecord symbolicLinkRecord)
    {
        return InodeRules.HasInlineStorage(volume, symbolicLinkRecord);
    }

    /// <summary>
    /// Returns the inode offset of the block-count field that describes the payload: the high
    /// half only when huge files are enabled and the count exceeds 32 bits.
    /// </summary>
    private static int BlocksCountFieldOffset(Ext4VolumeDescriptor volume, Ext4InodeRecord record)
    {
        // With huge files enabled and a BlocksCountRaw of 4294967296, the field offset is 116.
        // Otherwise it is 28, the low field.
        bool highBlocksCount = (volume.FeatureReadOnlyCompatible & ReadOnlyCompatHugeFileFlag) != 0u &&
            record.BlocksCountRaw > uint.MaxValue;
        return highBlocksCount ? ChecksummedHeaderBytes : BlocksCountLowOffset;
    }

    /// <summary>
    /// Reports the external-byte budget when the node budget could not be reached with whole blocks,
    /// otherwise the external-node budget.
    /// </summary>
    private static Ext4PathBudgetDimension ExtentNodeBudgetDimension(
        Ext4ExtentTreeReadOptions options,
        int blockSize)
    {
        // Integer division counts the whole blocks the byte budget allows. With 8192 bytes and
        // 4096-byte blocks that is 2, so a node limit of 3 can never be reached and the byte
        // budget is reported instead.
        long blockLimitedExternalNodes = options.MaximumExternalBytes / blockSize;
        return options.MaximumExternalNodes > blockLimitedExternalNodes
            ? Ext4PathBudgetDimension.ExtentExternalBytes
            : Ext4PathBudgetDimension.ExtentExternalNodes;
    }

    /// <summary>
    /// Returns null when neither list has an issue, leaving the issue without an image offset.
    /// </summary>
    private static long? MetadataOffset(
        IReadOnlyList<Ext4MetadataIssue> issues,
        IReadOnlyList<Ext4ExtentMapIssue> extentMapIssues)
    {
        return issues.Count > 0
            ? issues[0].Offset
            : extentMapIssues.Count > 0
                ? extentMapIssues[0].Offset
                : null;
    }

    /// <summary>
    /// Maps a target file offset to its image offset through the one segment that covers it. For
    /// example, a segment with FileOffset 0, Length 100 and SourceOffset 40960 maps file offset 7
    /// to 40967. Single throws if no segment or more than one covers the offset.
    /// </summary>
    private static long SourceOffsetForFileOffset(
        IReadOnlyList<Ext4ExtentSegment> segments,
        int fileOffset)
    {
        ulong offset = checked((ulong)fileOffset);
        var containing = segments.Single(segment => offset >= segment.FileOffset &&
            offset - segment.FileOffset < segment.Length);
        if (containing.Kind != Ext4ExtentSegmentKind.Allocated || containing.SourceOffset is not long sourceOffset)
        {
            throw new InvalidOperationException("The malformed target byte has no allocated source byte.");
        }
        return checked(sourceOffset + (long)(offset - containing.FileOffset));
    }

    /// <summary>
    /// A short read throws instead of producing a truncated target, because the array length was
    /// fixed from Size.
    /// </summary>
    private static void EnsureExactRead(
        int bytesRead,
        byte[] target)
    {
        if (bytesRead != target.Length)
        {
            throw new EndOfStreamException("The ext4 symbolic-link target projection returned an incomplete read.");
        }
    }

    private static void ThrowIfCancelled(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Cancellation is checked on both sides of the image check, so a request made during
    /// verification is observed before control returns.
    /// </summary>
    internal static void VerifyImageUnchanged(IRandomAccessImageSource source, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Returns the result unchanged, but only after the image check succeeds and no cancellation
    /// has been requested on either side of it.
    /// </summary>
    internal static Ext4ReadOutcome VerifyImageAndReturn(
        IRandomAccessImageSource source,
        CancellationToken cancellationToken,
        Ext4ReadOutcome result)
    {
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }
}
