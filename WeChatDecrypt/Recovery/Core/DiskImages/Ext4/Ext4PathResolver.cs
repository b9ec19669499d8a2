/*
 * Walks a parsed path one component at a time from inode 2, keeping a stack of entered directories
 * so that ".." returns to the directory the walk came from rather than trusting the on-disk entry.
 * Every inode read, and every directory read that misses the per-call MetadataReadCache, must
 * first be admitted by the Ext4PathBudget. Each read is bracketed by the source's
 * VerifyUnchanged check. Every exit goes through Complete, which packages the status, the
 * per-component records, at most one issue and the collected diagnostics. Disagreements that do
 * not block the walk, such as a ".." or entry-type mismatch, become diagnostics rather than
 * issues.
 */
using Acquisition;
using App.NtfsStreams;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// Selects exact-byte directory entries component by component. A duplicate directory name fails the
/// path closed, casefolded directories are left pending, and symbolic links are never followed.
/// </summary>
public static class Ext4PathResolver
{
    /// <summary>
    /// Masks tested against the inode's raw flags word; 0x1000 and 0x4000_0000 are the ext4
    /// hashed-index and casefold inode flags. The index bit is only reported in component records,
    /// while the casefold bit stops a name lookup.
    /// </summary>
    private const uint IndexedDirectoryFlag = 0x1000;
    private const uint CasefoldFlag = 0x4000_0000;
    /// <summary>
    /// Byte offsets of fields inside an on-disk inode record. They are added to the record's
    /// SourceOffset so an issue points at the field that caused it; for example, a record at
    /// 1,048,576 with a zero link count is reported at 1,048,602.
    /// </summary>
    private const int ModeOffset = 0;
    private const int DeletionTimeOffset = 20;
    private const int LinkCountOffset = 26;
    private const int FlagsOffset = 32;
    private const int BlockMapOffset = 40;

    /// <summary>
    /// Ordinary failures come back as a status plus an issue, not an exception. The
    /// InvalidOperationException throws below fire only when a reader's result contradicts its own
    /// status or the walk's own state is broken.
    /// </summary>
    public static async ValueTask<Ext4PathResolveResult> ResolveAsync(
        IRandomAccessImageSource source,
        ReadOnlyMemory<byte> absolutePathBytes,
        Ext4PathResolveOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before argument validation, so a cancelled token wins even when
        // source is null.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(source);
        // When the caller passes no options, a fixed default set is built for this call.
        Ext4PathResolveOptions resolveOptions = options ?? new Ext4PathResolveOptions(
            null,
            4_096,
            256,
            1_024,
            256,
            4_096);

        Ext4Path parsed = Ext4PathParser.Parse(absolutePathBytes);

        // An invalid parse contributes no components to the budget, so only the byte length is
        // counted for a path that is about to be rejected.
        int parsedAtBudget = parsed.ResultKind == PathParseStatus.Valid
            ? parsed.Components.Count
            : 0;
        // One budget object lives for the whole call. Every read and every processed component
        // below is charged to it, and Complete snapshots its metrics into the result.
        Ext4PathBudget pathBudget = new(
            resolveOptions,
            parsed.Bytes.Count,
            parsedAtBudget);

        // Every component starts as an unauthenticated NotProcessed placeholder and is overwritten
        // in place when the walk reaches it, so a failed walk still lists the components it never
        // got to. For an invalid path the list stays empty.
        List<Ext4PathComponentResult> components = parsed.ResultKind == PathParseStatus.Valid
            ? parsed.Components
                .Select(Component)
                .ToList()
            : [];
        List<Ext4PathDiagnostic> diagnostics = [];
        // Parse errors are reported before any budget check or image read. An invalid parse
        // without an issue code is treated as an internal error rather than a reportable result.
        if (parsed.ResultKind == PathParseStatus.Invalid)
        {
            Ext4PathIssueCode invalidPathCode = parsed.Issue ??
                throw new InvalidOperationException("An invalid path carried no issue code.");
            return Complete(
                source,
                cancellationToken,
                Ext4MetadataReadStatus.Rejected,
                parsed,
                null,
                null,
                components,
                null,
                PathIssue(invalidPathCode),
                diagnostics,
                pathBudget);
        }

        // The path's own size is checked before the image is touched. Exceeding a limit is
        // reported as Pending with the failing dimension, the same status used for every budget
        // stop below.
        if (!pathBudget.CheckPathLimits(out Ext4PathBudgetDimension pathLimitDimension))
        {
            return Complete(
                source,
                cancellationToken,
                Ext4MetadataReadStatus.Pending,
                parsed,
                null,
                null,
                components,
                null,
                PathIssue(pathLimitDimension),
                diagnostics,
                pathBudget);
        }

        // Reading the root inode costs one inode read from the budget, just as each child inode
        // read does later.
        if (!pathBudget.TryBeginInodeRead(out Ext4PathBudgetDimension rootBudgetDimension))
        {
            return Complete(
                source,
                cancellationToken,
                Ext4MetadataReadStatus.Pending,
                parsed,
                null,
                null,
                components,
                null,
                PathIssue(rootBudgetDimension),
                diagnostics,
                pathBudget);
        }

        // Probe options are taken from the directory budget only if every level is present. The
        // same value is reused for the root read and for every child inode read.
        Ext4ProbeOptions? probeOptions = resolveOptions.DirectoryBudget?.TreeOptions?.ProbeOptions;
        // Inode 2 is the ext4 root directory. Its read result also carries the volume descriptor
        // used later for reserved-inode checks and symlink reads.
        Ext4InodeReadResult rootInodeRead = await ReadInodeAsync(
            source,
            2,
            probeOptions,
            cancellationToken).ConfigureAwait(false);
        // Any non-success status from the root read, Pending included, becomes the call's status
        // unchanged, with the reader's issues wrapped under RootInodeReadFailed.
        if (rootInodeRead.Status != Ext4MetadataReadStatus.Success)
        {
            return Complete(
                source,
                cancellationToken,
                rootInodeRead.Status,
                parsed,
                null,
                null,
                components,
                null,
                ReadIssue(Ext4PathIssueCode.RootInodeReadFailed, null, null, null, rootInodeRead),
                diagnostics,
                pathBudget);
        }

        Ext4InodeRecord rootInode = rootInodeRead.Inode ??
            throw new InvalidOperationException("A successful inode read returned no record.");
        // A successful read that is not allocated, carries another number or lacks a volume
        // contradicts itself, so it throws instead of producing a result.
        if (rootInodeRead.AllocationState != Ext4InodeAllocationState.Allocated ||
            rootInode.InodeNumber != 2 || rootInodeRead.Volume is null)
        {
            throw new InvalidOperationException("Ext4 inode #2 was not authenticated at offset 1,024.");
        }

        // A root with zero links or a nonzero deletion time is not live. Both cases share
        // RootInodeNotLive and differ only in the field offset the issue points at.
        if (rootInode.LinkCount == 0)
        {
            return Complete(
                source,
                cancellationToken,
                Ext4MetadataReadStatus.Rejected,
                parsed,
                null,
                null,
                components,
                null,
                PathIssue(
                    Ext4PathIssueCode.RootInodeNotLive,
                    null,
                    2,
                    null,
                    checked(rootInode.SourceOffset + LinkCountOffset),
                    null),
                diagnostics,
                pathBudget);
        }

        if (rootInode.DeletionTime != 0)
        {
            return Complete(
                source,
                cancellationToken,
                Ext4MetadataReadStatus.Rejected,
                parsed,
                null,
                null,
                components,
                null,
                PathIssue(
                    Ext4PathIssueCode.RootInodeNotLive,
                    null,
                    2,
                    null,
                    checked(rootInode.SourceOffset + DeletionTimeOffset),
                    null),
                diagnostics,
                pathBudget);
        }

        // The type check comes after the liveness checks, so a deleted non-directory root reports
        // RootInodeNotLive. The issue points at the record start because the mode field sits at
        // offset 0.
        if (rootInode.FileType != Ext4FileType.Directory)
        {
            return Complete(
                source,
                cancellationToken,
                Ext4MetadataReadStatus.Rejected,
                parsed,
                null,
                null,
                components,
                null,
                PathIssue(
                    Ext4PathIssueCode.RootInodeNotDirectory,
                    null,
                    2,
                    null,
                    rootInode.SourceOffset,
                    null),
                diagnostics,
                pathBudget);
        }

        // Walk state: parentDirectory is the directory the next component is looked up in.
        // lineages is the stack of directories entered so far, each paired with the number of the
        // directory it was entered from; the root is paired with 2 because it is its own parent.
        Ext4VolumeDescriptor volume = rootInodeRead.Volume;
        Ext4InodeRecord parentDirectory = rootInode;
        List<InodeKey> lineages = [new InodeKey(rootInode, 2)];
        // Listings are cached for this call only; nothing is shared between ResolveAsync calls.
        MetadataReadCache metadataCache = new();

        // Inline-data directories are not listed, so an inline root stops as Pending before the
        // empty-path shortcut. Even a path with no components is then Pending rather than Success,
        // with the root reported as last authenticated.
        if (rootInode.ForkKind == Ext4InodeForkKind.InlineData)
        {
            return Complete(
                source,
                cancellationToken,
                Ext4MetadataReadStatus.Pending,
                parsed,
                rootInode,
                null,
                components,
                parentDirectory,
                PathIssue(
                    Ext4PathIssueCode.InlineDirectoryPending,
                    null,
                    2,
                    null,
                    checked(rootInode.SourceOffset + FlagsOffset),
                    null),
                diagnostics,
                pathBudget);
        }

        // A path with no components resolves to the root itself without any directory read.
        if (parsed.Components.Count == 0)
        {
            return Complete(
                source,
                cancellationToken,
                Ext4MetadataReadStatus.Success,
                parsed,
                rootInode,
                rootInode,
                components,
                parentDirectory,
                null,
                diagnostics,
                pathBudget);
        }

        for (int componentIndex = 0; componentIndex < parsed.Components.Count; componentIndex++)
        {
            Ext4PathComponent component = parsed.Components[componentIndex];
            // Only the last component decides the final outcome; every earlier component must end
            // at a directory for the walk to continue.
            bool isTerminal = componentIndex == parsed.Components.Count - 1;

            // Invariant: the top of the lineage stack must be the current directory by reference,
            // which the pushes and pops below maintain. A mismatch means the walk state itself is
            // broken, so it throws.
            InodeKey parentLineage = lineages[^1];
            if (!ReferenceEquals(parentLineage.Inode, parentDirectory) ||
                parentDirectory.FileType != Ext4FileType.Directory)
            {
                throw new InvalidOperationException(
                    "Internal error: a later component lacked a selected parent directory.");
            }

            // "." needs no read: it is recorded as authenticated against the current directory,
            // which stays selected. It is handled before the casefold check, so it also works
            // inside casefolded directories.
            if (component.Kind == Ext4PathComponentKind.Dot)
            {
                components[componentIndex] = Component(
                    component,
                    Ext4PathComponentState.DotNoOp,
                    true,
                    parentDirectory.InodeNumber,
                    null,
                    null,
                    parentDirectory,
                    TestsIndexFlag(parentDirectory),
                    TestsCasefoldFlag(parentDirectory),
                    null,
                    parentDirectory.IntegrityLevel);
                // Each processed component is counted exactly once, whether the walk then
                // continues or returns.
                pathBudget.CountComponent();
                if (isTerminal)
                {
                    return Complete(
                        source,
                        cancellationToken,
                        Ext4MetadataReadStatus.Success,
                        parsed,
                        rootInode,
                        parentDirectory,
                        components,
                        parentDirectory,
                        null,
                        diagnostics,
                        pathBudget);
                }

                continue;
            }

            // ".." reads only the current directory's parent observation, not a full listing. That
            // read supplies evidence and a possible mismatch; the directory the walk moves to
            // comes from the lineage stack.
            if (component.Kind == Ext4PathComponentKind.DotDot)
            {
                DirectoryBudgetRequest parentRead = await ReadDirectoryAsync(
                    source,
                    parentDirectory.InodeNumber,
                    DirectoryReadKind.ParentOnly,
                    metadataCache,
                    pathBudget,
                    cancellationToken).ConfigureAwait(false);
                DirectoryReadResult? parentScan = parentRead.Directory;
                // A null listing means the budget refused the directory read before it started, so
                // the component is marked pending under the refusing dimension.
                if (parentScan is null)
                {
                    components[componentIndex] = Component(
                        component,
                        parentDirectory,
                        Ext4PathComponentState.DirectoryPending);
                    pathBudget.CountComponent();
                    return Complete(
                        source,
                        cancellationToken,
                        Ext4MetadataReadStatus.Pending,
                        parsed,
                        rootInode,
                        null,
                        components,
                        parentDirectory,
                        PathIssue(parentRead.Dimension, componentIndex, parentDirectory.InodeNumber, null, null, null),
                        diagnostics,
                        pathBudget);
                }

                // A read that ran but did not succeed is handed to ClassifyDirectoryFailure, which
                // chooses the status, component state and issue.
                if (parentScan.Status() != Ext4MetadataReadStatus.Success)
                {
                    ComponentOutcome parentOutcome = ClassifyDirectoryFailure(
                        parentScan,
                        parentRead.Options,
                        componentIndex,
                        parentDirectory.InodeNumber);
                    components[componentIndex] = Component(component, parentDirectory, parentOutcome.State);
                    pathBudget.CountComponent();
                    return Complete(
                        source,
                        cancellationToken,
                        parentOutcome.Status,
                        parsed,
                        rootInode,
                        null,
                        components,
                        parentDirectory,
                        parentOutcome.Issue,
                        diagnostics,
                        pathBudget);
                }

                DirectoryObservation dotDot = parentScan.ParentObservation ??
                    throw new InvalidOperationException("A successful directory read returned no parent observation.");
                // If the on-disk ".." disagrees with the parent number recorded in the lineage, a
                // DotDotParentMismatch diagnostic is added, but the walk still follows the
                // lineage.
                AddParentMismatchDiagnostic(
                    diagnostics,
                    componentIndex,
                    parentDirectory.InodeNumber,
                    parentLineage.Number,
                    dotDot);
                Ext4PathComponentState dotDotState;
                // Popping only while more than one entry remains keeps the root at the bottom of
                // the stack. A ".." at the root therefore leaves the walk at the root and is
                // recorded as DotDotAtRoot.
                if (lineages.Count > 1)
                {
                    lineages.RemoveAt(lineages.Count - 1);
                    parentDirectory = lineages[^1].Inode;
                    dotDotState = Ext4PathComponentState.DotDotPopped;
                }
                else
                {
                    parentDirectory = rootInode;
                    dotDotState = Ext4PathComponentState.DotDotAtRoot;
                }

                // The candidate slot holds the directory being left and the resolved slot holds
                // the on-disk ".." Generation. Flags and listing integrity describe the directory
                // left; the final integrity describes the directory now selected.
                components[componentIndex] = Component(
                    component,
                    dotDotState,
                    true,
                    parentLineage.Inode.InodeNumber,
                    dotDot.Generation(),
                    Ext4DirectoryEntryFileType.Directory,
                    parentDirectory,
                    TestsIndexFlag(parentLineage.Inode),
                    TestsCasefoldFlag(parentLineage.Inode),
                    parentScan.Metrics().IntegrityLevel,
                    parentDirectory.IntegrityLevel);
                pathBudget.CountComponent();

                if (isTerminal)
                {
                    return Complete(
                        source,
                        cancellationToken,
                        Ext4MetadataReadStatus.Success,
                        parsed,
                        rootInode,
                        parentDirectory,
                        components,
                        parentDirectory,
                        null,
                        diagnostics,
                        pathBudget);
                }

                continue;
            }

            // Casefolded directories are not searched, because matching here is an exact byte
            // comparison and that is not how names are looked up in such a directory. The walk
            // stops as Pending, pointing at the flags field, rather than risk a wrong or missed
            // match.
            if (TestsCasefoldFlag(parentDirectory))
            {
                components[componentIndex] = Component(
                    component,
                    parentDirectory,
                    Ext4PathComponentState.DirectoryPending);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.Pending,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(
                        Ext4PathIssueCode.CasefoldedDirectoryLookupPending,
                        componentIndex,
                        parentDirectory.InodeNumber,
                        null,
                        checked(parentDirectory.SourceOffset + FlagsOffset),
                        null),
                    diagnostics,
                    pathBudget);
            }

            // Normal components need the full listing. In /a/b/../c, the lookup of c reuses a's
            // listing from the cache at no budget cost.
            DirectoryBudgetRequest directoryRead = await ReadDirectoryAsync(
                source,
                parentDirectory.InodeNumber,
                DirectoryReadKind.FullListing,
                metadataCache,
                pathBudget,
                cancellationToken).ConfigureAwait(false);
            DirectoryReadResult? directory = directoryRead.Directory;
            if (directory is null)
            {
                components[componentIndex] = Component(
                    component,
                    parentDirectory,
                    Ext4PathComponentState.DirectoryPending);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.Pending,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(directoryRead.Dimension, componentIndex, parentDirectory.InodeNumber, null, null, null),
                    diagnostics,
                    pathBudget);
            }

            if (directory.Status() != Ext4MetadataReadStatus.Success)
            {
                ComponentOutcome directoryOutcome = ClassifyDirectoryFailure(
                    directory,
                    directoryRead.Options,
                    componentIndex,
                    parentDirectory.InodeNumber);
                components[componentIndex] = Component(component, parentDirectory, directoryOutcome.State);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    directoryOutcome.Status,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    directoryOutcome.Issue,
                    diagnostics,
                    pathBudget);
            }

            DirectoryObservation directoryResult = directory.ParentObservation ??
                throw new InvalidOperationException("A successful directory read returned no parent observation.");
            // A successful full listing also carries the parent observation, so the mismatch
            // diagnostic is checked on every lookup, not only on "..".
            AddParentMismatchDiagnostic(
                diagnostics,
                componentIndex,
                parentDirectory.InodeNumber,
                parentLineage.Number,
                directoryResult);
            IExt4InodeView snapshot = directory.Snapshot ??
                throw new InvalidOperationException("A successful directory read returned no entry snapshot.");

            // Names are compared byte for byte, with no normalization or folding. The loop does
            // not stop at the first match, so if several entries matched, the last one would be
            // taken.
            Ext4DirectoryEntry? candidate = null;
            foreach (Ext4DirectoryEntry entry in snapshot.GetEntries())
            {
                if (entry.NameBytes.SequenceEqual(component.Bytes))
                {
                    candidate = entry;
                }
            }

            // With no match the result is NotFound. The component is recorded unauthenticated,
            // with the searched directory's number and listing integrity.
            if (candidate is null)
            {
                components[componentIndex] = Component(
                    component,
                    Ext4PathComponentState.NotFound,
                    false,
                    parentDirectory.InodeNumber,
                    null,
                    null,
                    null,
                    TestsIndexFlag(parentDirectory),
                    TestsCasefoldFlag(parentDirectory),
                    directory.Metrics().IntegrityLevel,
                    null);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.NotFound,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(
                        Ext4PathIssueCode.DirectoryEntryNotFound,
                        componentIndex,
                        parentDirectory.InodeNumber,
                        null,
                        null,
                        null),
                    diagnostics,
                    pathBudget);
            }

            // The entry's image offset is computed before any child check so every rejection below
            // can point at the entry. EntrySourceOffset throws if the entry is not backed by
            // mapped bytes.
            long candidateOffset = EntrySourceOffset(directory, candidate);
            uint childInodeNumber = candidate.InodeNumber;
            // An entry that names the very directory it lives in is rejected, since following it
            // would select the same directory again.
            if (childInodeNumber == parentDirectory.InodeNumber)
            {
                components[componentIndex] = Component(
                    component,
                    parentDirectory,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    Ext4PathComponentState.ChildInodeRejected);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.Rejected,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(
                        Ext4PathIssueCode.SelfReferentialDirectoryEntry,
                        componentIndex,
                        parentDirectory.InodeNumber,
                        childInodeNumber,
                        candidateOffset,
                        candidate.LogicalOffset),
                    diagnostics,
                    pathBudget);
            }

            // Entries pointing at reserved inode numbers, judged against the volume's first
            // non-reserved inode, are rejected before any inode read is spent on them.
            if (volume.GetState().Matches(childInodeNumber, volume.FirstNonReservedInode))
            {
                components[componentIndex] = Component(
                    component,
                    parentDirectory,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    Ext4PathComponentState.ChildInodeRejected);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.Rejected,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(
                        Ext4PathIssueCode.ReservedChildInode,
                        componentIndex,
                        parentDirectory.InodeNumber,
                        childInodeNumber,
                        candidateOffset,
                        candidate.LogicalOffset),
                    diagnostics,
                    pathBudget);
            }

            // Each child inode read is charged to the budget. If the budget refuses, the entry is
            // still recorded with its target inode number.
            if (!pathBudget.TryBeginInodeRead(out Ext4PathBudgetDimension inodeBudgetDimension))
            {
                components[componentIndex] = Component(
                    component,
                    parentDirectory,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    Ext4PathComponentState.ChildInodePending);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.Pending,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(
                        inodeBudgetDimension,
                        componentIndex,
                        parentDirectory.InodeNumber,
                        childInodeNumber,
                        candidateOffset,
                        candidate.LogicalOffset),
                    diagnostics,
                    pathBudget);
            }

            Ext4InodeReadResult childInodeRead = await ReadInodeAsync(
                source,
                childInodeNumber,
                probeOptions,
                cancellationToken).ConfigureAwait(false);
            if (childInodeRead.Status != Ext4MetadataReadStatus.Success)
            {
                // Maps the reader's failure status onto a component state while the call's status
                // stays the reader's own. Success cannot reach this switch, and any status not
                // listed throws.
                Ext4PathComponentState childPendingState = childInodeRead.Status switch
                {
                    Ext4MetadataReadStatus.NotAllocated => Ext4PathComponentState.ChildInodeNotAllocated,
                    Ext4MetadataReadStatus.Pending => Ext4PathComponentState.ChildInodePending,
                    Ext4MetadataReadStatus.NotFound or Ext4MetadataReadStatus.Rejected =>
                        Ext4PathComponentState.ChildInodeRejected,
                    _ => throw new InvalidOperationException("Unhandled inode read status.")
                };
                components[componentIndex] = Component(
                    component,
                    parentDirectory,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    childPendingState);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    childInodeRead.Status,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    ReadIssue(
                        Ext4PathIssueCode.ChildInodeReadFailed,
                        componentIndex,
                        parentDirectory.InodeNumber,
                        childInodeNumber,
                        childInodeRead),
                    diagnostics,
                    pathBudget);
            }

            // Same self-consistency guard as for the root: a successful read must return an
            // allocated record carrying the requested number.
            Ext4InodeRecord childInode = childInodeRead.Inode ??
                throw new InvalidOperationException("A successful child inode read returned no record.");
            if (childInodeRead.AllocationState != Ext4InodeAllocationState.Allocated || childInode.InodeNumber != childInodeNumber)
            {
                throw new InvalidOperationException(
                    "A successful child inode read did not authenticate its allocated identity.");
            }

            // Liveness is tested as for the root: zero links first, then a nonzero deletion time,
            // each pointing at its own field.
            if (childInode.LinkCount == 0)
            {
                components[componentIndex] = Component(
                    component,
                    parentDirectory,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    Ext4PathComponentState.ChildInodeRejected);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.Rejected,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(
                        Ext4PathIssueCode.ChildInodeNotLive,
                        componentIndex,
                        parentDirectory.InodeNumber,
                        childInodeNumber,
                        checked(childInode.SourceOffset + LinkCountOffset),
                        null),
                    diagnostics,
                    pathBudget);
            }

            if (childInode.DeletionTime != 0)
            {
                components[componentIndex] = Component(
                    component,
                    parentDirectory,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    Ext4PathComponentState.ChildInodeRejected);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.Rejected,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(
                        Ext4PathIssueCode.ChildInodeNotLive,
                        componentIndex,
                        parentDirectory.InodeNumber,
                        childInodeNumber,
                        checked(childInode.SourceOffset + DeletionTimeOffset),
                        null),
                    diagnostics,
                    pathBudget);
            }

            // An inode whose mode yields no known type is rejected. This also ensures the type
            // diagnostic below always compares against a real type.
            if (childInode.FileType == Ext4FileType.Unknown)
            {
                components[componentIndex] = Component(
                    component,
                    parentDirectory,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    Ext4PathComponentState.ChildInodeRejected);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.Rejected,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(
                        Ext4PathIssueCode.InvalidChildInodeType,
                        componentIndex,
                        parentDirectory.InodeNumber,
                        childInodeNumber,
                        childInode.SourceOffset,
                        null),
                    diagnostics,
                    pathBudget);
            }

            // The entry's type byte is only cross-checked. A disagreement with the inode is
            // recorded as a diagnostic, and the inode's own type governs every later decision.
            AddDirectoryEntryTypeDiagnostic(
                diagnostics,
                componentIndex,
                parentDirectory.InodeNumber,
                candidate,
                childInode,
                candidate.LogicalOffset,
                candidateOffset);

            // From here on the child is the current inode even if it is rejected, so the Complete
            // calls below report the child as last authenticated. childParent keeps the directory
            // the entry came from.
            Ext4InodeRecord childParent = parentDirectory;
            parentDirectory = childInode;

            // A non-directory in the middle of the path stops the walk. This is also how a
            // symbolic link in an intermediate position is refused without being followed.
            if (!isTerminal && childInode.FileType != Ext4FileType.Directory)
            {
                components[componentIndex] = Component(
                    component,
                    childParent,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    childInode,
                    Ext4PathComponentState.IntermediateNotDirectory);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.Rejected,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(
                        Ext4PathIssueCode.IntermediateComponentNotDirectory,
                        componentIndex,
                        childParent.InodeNumber,
                        childInodeNumber,
                        childInode.SourceOffset,
                        null),
                    diagnostics,
                    pathBudget);
            }

            // An inline-data directory is read and authenticated but not listed, so the walk stops
            // as Pending whether or not it is the last component.
            if (childInode.FileType == Ext4FileType.Directory &&
                childInode.ForkKind == Ext4InodeForkKind.InlineData)
            {
                components[componentIndex] = Component(
                    component,
                    childParent,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    childInode,
                    Ext4PathComponentState.InlineDirectoryPending);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.Pending,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(
                        Ext4PathIssueCode.InlineDirectoryPending,
                        componentIndex,
                        childParent.InodeNumber,
                        childInodeNumber,
                        checked(childInode.SourceOffset + FlagsOffset),
                        null),
                    diagnostics,
                    pathBudget);
            }

            // An intermediate directory is marked resolved and pushed with its parent's number, so
            // a later ".." can return to the directory it came from.
            if (!isTerminal)
            {
                components[componentIndex] = Component(
                    component,
                    childParent,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    childInode,
                    Ext4PathComponentState.Resolved);
                pathBudget.CountComponent();
                lineages.Add(new InodeKey(childInode, childParent.InodeNumber));
                continue;
            }

            // A trailing slash requires a directory at the end. This check comes before the
            // symlink branch, so a link named with a trailing slash is rejected rather than read.
            if (parsed.HasTrailingSlash && childInode.FileType != Ext4FileType.Directory)
            {
                components[componentIndex] = Component(
                    component,
                    childParent,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    childInode,
                    Ext4PathComponentState.TrailingSlashRequiresDirectory);
                pathBudget.CountComponent();
                return Complete(
                    source,
                    cancellationToken,
                    Ext4MetadataReadStatus.Rejected,
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    PathIssue(
                        Ext4PathIssueCode.TrailingSlashRequiresDirectory,
                        componentIndex,
                        childParent.InodeNumber,
                        childInodeNumber,
                        childInode.SourceOffset,
                        null),
                    diagnostics,
                    pathBudget);
            }

            // A terminal symbolic link is not followed. Its target bytes are read within the
            // symlink byte limit and returned as evidence, with the link inode itself as the
            // resolved inode.
            if (childInode.FileType == Ext4FileType.SymbolicLink)
            {
                Ext4ReadOutcome linkRead = await SymlinkTargetReader.ReadSymlinkTargetAsync(
                    source,
                    volume,
                    childInode,
                    resolveOptions.MaximumSymlinkTargetBytes,
                    pathBudget,
                    cancellationToken).ConfigureAwait(false);
                // The outcome must agree with its own operation before its status is trusted.
                CheckOutcome(linkRead);
                if (linkRead.Status() == Ext4MetadataReadStatus.Success)
                {
                    components[componentIndex] = Component(
                        component,
                        childParent,
                        candidate,
                        directory.Metrics().IntegrityLevel,
                        childInode,
                        Ext4PathComponentState.Resolved);
                    pathBudget.CountComponent();
                    return Complete(
                        source,
                        cancellationToken,
                        Ext4MetadataReadStatus.Success,
                        parsed,
                        rootInode,
                        childInode,
                        components,
                        parentDirectory,
                        null,
                        diagnostics,
                        pathBudget,
                        linkRead.Data(),
                        linkRead);
                }

                // A failed link read must carry an issue. Pending maps to SymbolicLinkPending and
                // every other failure to SymbolicLinkRejected, while the call's status is the
                // read's own.
                Ext4PathReadIssue linkIssue = linkRead.Source() ??
                    throw new InvalidOperationException("A non-success symlink read returned no issue.");

                Ext4PathComponentState symlinkState = linkRead.Status() == Ext4MetadataReadStatus.Pending
                    ? Ext4PathComponentState.SymlinkTargetPending
                    : Ext4PathComponentState.SymlinkTargetRejected;
                components[componentIndex] = Component(
                    component,
                    childParent,
                    candidate,
                    directory.Metrics().IntegrityLevel,
                    childInode,
                    symlinkState);
                pathBudget.CountComponent();
                // The failed outcome is passed with no target bytes, which satisfies Complete's
                // rule that bytes appear only alongside a successful outcome.
                return Complete(
                    source,
                    cancellationToken,
                    linkRead.Status(),
                    parsed,
                    rootInode,
                    null,
                    components,
                    parentDirectory,
                    SymlinkIssue(
                        linkIssue,
                        componentIndex,
                        childParent.InodeNumber,
                        childInodeNumber),
                    diagnostics,
                    pathBudget,
                    null,
                    linkRead);
            }

            // Any other terminal inode, directory or regular file alike, is resolved directly with
            // no further read.
            components[componentIndex] = Component(
                component,
                childParent,
                candidate,
                directory.Metrics().IntegrityLevel,
                childInode,
                Ext4PathComponentState.Resolved);
            pathBudget.CountComponent();
            return Complete(
                source,
                cancellationToken,
                Ext4MetadataReadStatus.Success,
                parsed,
                rootInode,
                childInode,
                components,
                parentDirectory,
                null,
                diagnostics,
                pathBudget);
        }

        // Every iteration either continues or returns, and the last component always returns, so
        // reaching this line means the loop logic is broken.
        throw new InvalidOperationException("Internal error: a syntactically valid path had no terminal result.");
    }

    /// <summary>
    /// Placeholder used before the walk: NotProcessed, unauthenticated, with every optional field
    /// empty.
    /// </summary>
    private static Ext4PathComponentResult Component(Ext4PathComponent component)
        => Component(component, Ext4PathComponentState.NotProcessed, false, null, null, null, null, null, null, null, null);

    /// <summary>
    /// Full builder that all other overloads funnel into. The index, offset, bytes and kind are
    /// copied from the parsed component.
    /// </summary>
    private static Ext4PathComponentResult Component(
        Ext4PathComponent component,
        Ext4PathComponentState state,
        bool authenticated,
        uint? candidateInodeNumber,
        uint? resolvedInodeNumber,
        Ext4DirectoryEntryFileType? directoryEntryFileType,
        Ext4InodeRecord? authenticatedInode,
        bool? indexFlagPresent,
        bool? casefoldFlagPresent,
        Ext4MetadataIntegrityLevel? candidateDirectoryChecksumIntegrity,
        Ext4MetadataIntegrityLevel? authenticatedInodeChecksumIntegrity) =>
        new Ext4PathComponentResult(
            component.Index,
            component.Offset,
            component.Bytes,
            component.Kind,
            state,
            authenticated,
            candidateInodeNumber,
            resolvedInodeNumber,
            directoryEntryFileType,
            authenticatedInode,
            indexFlagPresent,
            casefoldFlagPresent,
            candidateDirectoryChecksumIntegrity,
            authenticatedInodeChecksumIntegrity);

    /// <summary>
    /// Used when the walk stopped at a directory before selecting an entry. Despite the parameter
    /// name, the record passed in is that directory, and its number fills the candidate slot.
    /// </summary>
    private static Ext4PathComponentResult Component(
        Ext4PathComponent component, Ext4InodeRecord candidate, Ext4PathComponentState state) =>
        Component(
            component, state, false, candidate.InodeNumber, null, null, null,
            TestsIndexFlag(candidate), TestsCasefoldFlag(candidate), null, null);

    /// <summary>
    /// Used when an entry was found but its child inode was refused, unread or rejected. The
    /// directory number fills the candidate slot, the entry's target fills the resolved slot, and
    /// no inode is attached.
    /// </summary>
    private static Ext4PathComponentResult Component(
        Ext4PathComponent component,
        Ext4InodeRecord parent,
        Ext4DirectoryEntry candidate,
        Ext4MetadataIntegrityLevel directoryIntegrity,
        Ext4PathComponentState state) =>
        Component(
            component,
            state,
            false,
            parent.InodeNumber,
            candidate.InodeNumber,
            candidate.FileType,
            null,
            TestsIndexFlag(parent),
            TestsCasefoldFlag(parent),
            directoryIntegrity,
            null);

    /// <summary>
    /// Used once the child inode has been read and has passed its liveness and type checks. The
    /// record is therefore authenticated and carries the child's own checksum integrity.
    /// </summary>
    private static Ext4PathComponentResult Component(
        Ext4PathComponent component,
        Ext4InodeRecord parent,
        Ext4DirectoryEntry candidate,
        Ext4MetadataIntegrityLevel directoryIntegrity,
        Ext4InodeRecord child,
        Ext4PathComponentState state) =>
        Component(
            component,
            state,
            true,
            parent.InodeNumber,
            candidate.InodeNumber,
            candidate.FileType,
            child,
            TestsIndexFlag(parent),
            TestsCasefoldFlag(parent),
            directoryIntegrity,
            child.IntegrityLevel);

    private static bool TestsIndexFlag(Ext4InodeRecord inode)
        => (inode.FlagsRaw & IndexedDirectoryFlag) != 0;

    private static bool TestsCasefoldFlag(Ext4InodeRecord inode)
        => (inode.FlagsRaw & CasefoldFlag) != 0;

    /// <summary>
    /// Brackets every inode read with the source's VerifyUnchanged, each call wrapped in
    /// cancellation checks. A read result is returned only if both checks return without throwing.
    /// </summary>
    private static async ValueTask<Ext4InodeReadResult> ReadInodeAsync(
        IRandomAccessImageSource source,
        uint inodeNumber,
        Ext4ProbeOptions? options,
        CancellationToken cancellationToken)
    {
        VerifyUnchanged(source, cancellationToken);
        Ext4InodeReadResult result = await Ext4InodeReader.ReadAsync(
            source,
            inodeNumber,
            options,
            cancellationToken).ConfigureAwait(false);
        VerifyUnchanged(source, cancellationToken);
        return result;
    }

    /// <summary>
    /// Cache first: a hit returns at no budget cost and with no Options. On a miss the budget must
    /// admit the read, the read runs against the remaining budget, and CompleteDirectoryRead
    /// charges what the read consumed.
    /// </summary>
    private static async ValueTask<DirectoryBudgetRequest> ReadDirectoryAsync(
        IRandomAccessImageSource source,
        uint inodeNumber,
        DirectoryReadKind readKind,
        MetadataReadCache cache,
        Ext4PathBudget pathBudget,
        CancellationToken cancellationToken)
    {
        DirectoryReadResult? cached = await cache.ReadMetadataAsync(
            source,
            inodeNumber,
            readKind,
            cancellationToken).ConfigureAwait(false);
        if (cached is not null)
        {
            return new DirectoryBudgetRequest(cached, Ext4PathBudgetDimension.None, null);
        }

        if (!pathBudget.TryBeginDirectoryRead(out Ext4PathBudgetDimension dimension))
        {
            return new DirectoryBudgetRequest(null, dimension, null);
        }

        // The remaining budget is captured before the read and returned with the result, so
        // failure classification sees the limits the read actually ran under.
        Ext4DirectoryReadOptions remainingOptions = pathBudget.RemainingBudget();
        VerifyUnchanged(source, cancellationToken);
        DirectoryReadResult directory = await DirectoryReadSession.OpenAsync(
            source,
            inodeNumber,
            readKind,
            remainingOptions,
            cancellationToken).ConfigureAwait(false);
        VerifyUnchanged(source, cancellationToken);
        pathBudget.CompleteDirectoryRead(directory);
        // Only successful listings are cached, so a cache hit never reaches
        // ClassifyDirectoryFailure. Its external extent case needs the Options that a hit does not
        // carry.
        if (directory.Status() == Ext4MetadataReadStatus.Success)
        {
            cache.CacheMetadata(source, inodeNumber, readKind, directory);
        }

        return new DirectoryBudgetRequest(directory, Ext4PathBudgetDimension.None, remainingOptions);
    }

    /// <summary>
    /// Chooses one explanation in a fixed priority. A duplicate name rejects; a directory budget
    /// stop or an extent budget stop is Pending; anything else becomes DirectoryReadFailed carrying
    /// every collected issue. The first three cases attach only the first matching issue.
    /// </summary>
    private static ComponentOutcome ClassifyDirectoryFailure(
        DirectoryReadResult directory,
        Ext4DirectoryReadOptions? remainingOptions,
        int componentIndex,
        uint inodeNumber)
    {
        Ext4DirectoryIssue? duplicate = directory.Issues().FirstOrDefault(
            static issue => issue.Code == Ext4DirectoryIssueCode.DuplicateDirectoryName);
        // A duplicate name rejects the directory whatever the read's own status was, so an
        // ambiguous lookup fails closed rather than picking one of the entries.
        if (duplicate is not null)
        {
            return new ComponentOutcome(
                Ext4MetadataReadStatus.Rejected,
                Ext4PathComponentState.DirectoryRejected,
                new Ext4PathIssue(
                    Ext4PathIssueCode.DuplicateDirectoryName,
                    componentIndex,
                    inodeNumber,
                    null,
                    duplicate.SourceOffset,
                    duplicate.LogicalOffset,
                    null,
                    Array.Empty<Ext4MetadataIssue>(),
                    new[] { duplicate },
                    Array.Empty<Ext4ExtentMapIssue>(),
                    Array.Empty<Ext4FilePayloadIssue>()));
        }

        Ext4DirectoryIssue? budgetIssue = directory.Issues().FirstOrDefault(
            static issue => IsDirectoryBudgetIssue(issue.Code));
        if (budgetIssue is not null)
        {
            // Each directory budget code maps to its own dimension. The switch only sees codes
            // that IsDirectoryBudgetIssue accepted, so its throwing arm is a guard.
            Ext4PathBudgetDimension dimension = budgetIssue.Code switch
            {
                Ext4DirectoryIssueCode.BlockBudgetExceeded => Ext4PathBudgetDimension.DirectoryBlocks,
                Ext4DirectoryIssueCode.ByteBudgetExceeded => Ext4PathBudgetDimension.DirectoryBytes,
                Ext4DirectoryIssueCode.RecordBudgetExceeded => Ext4PathBudgetDimension.DirectoryRecords,
                Ext4DirectoryIssueCode.EntryBudgetExceeded => Ext4PathBudgetDimension.DirectoryEntries,
                Ext4DirectoryIssueCode.NameByteBudgetExceeded => Ext4PathBudgetDimension.DirectoryNameBytes,
                _ => throw new InvalidOperationException("Unhandled directory budget issue.")
            };
            return new ComponentOutcome(
                Ext4MetadataReadStatus.Pending,
                Ext4PathComponentState.DirectoryPending,
                new Ext4PathIssue(
                    Ext4PathIssueCode.BudgetExceeded,
                    componentIndex,
                    inodeNumber,
                    null,
                    budgetIssue.SourceOffset,
                    budgetIssue.LogicalOffset,
                    dimension,
                    Array.Empty<Ext4MetadataIssue>(),
                    new[] { budgetIssue },
                    Array.Empty<Ext4ExtentMapIssue>(),
                    Array.Empty<Ext4FilePayloadIssue>()));
        }

        // Extent budget issues live on the extent map, which may be absent; a null map simply
        // skips this case.
        Ext4ExtentMapIssue? extentBudgetIssue = directory.ExtentTreeResult().ExtentMap?.Issues.FirstOrDefault(
            static issue => issue.Code is Ext4ExtentMapIssueCode.ExtentBudgetExceeded or
                Ext4ExtentMapIssueCode.ExternalNodeBudgetExceeded);
        if (extentBudgetIssue is not null)
        {
            // An extent-count stop maps straight to Extents. An external-node stop is attributed
            // to whichever of the node and byte limits was tighter.
            Ext4PathBudgetDimension dimension = extentBudgetIssue.Code == Ext4ExtentMapIssueCode.ExtentBudgetExceeded
                ? Ext4PathBudgetDimension.Extents
                : ExternalExtentBudgetDimension(directory, remainingOptions);
            return new ComponentOutcome(
                Ext4MetadataReadStatus.Pending,
                Ext4PathComponentState.DirectoryPending,
                new Ext4PathIssue(
                    Ext4PathIssueCode.BudgetExceeded,
                    componentIndex,
                    inodeNumber,
                    null,
                    extentBudgetIssue.Offset,
                    null,
                    dimension,
                    Array.Empty<Ext4MetadataIssue>(),
                    Array.Empty<Ext4DirectoryIssue>(),
                    new[] { extentBudgetIssue },
                    Array.Empty<Ext4FilePayloadIssue>()));
        }

        // Fallback: issues from the inode read, the directory parse, the extent map and the block
        // group's payload are all gathered. The source offset comes from FirstIssueOffset, and the
        // file offset from the first directory issue that has one.
        Ext4MetadataIssue[] inodeIssues = directory.ExtentTreeResult().InodeReadResult.Issues.ToArray();
        Ext4DirectoryIssue[] directoryIssues = directory.Issues().ToArray();
        Ext4ExtentMapIssue[] extentIssues =
            directory.ExtentTreeResult().ExtentMap?.Issues.ToArray() ?? Array.Empty<Ext4ExtentMapIssue>();
        Ext4FilePayloadIssue[] payloadIssues = directory.Volume().BlockGroup.Issues.ToArray();
        long? sourceOffset = FirstIssueOffset(inodeIssues, directoryIssues, extentIssues, payloadIssues);
        ulong? fileOffset = directoryIssues.FirstOrDefault(
            static issue => issue.LogicalOffset is not null)?.LogicalOffset;
        // The read's status is passed through. Pending gives a pending state, and every other
        // non-success status gives a rejected one.
        Ext4PathComponentState state = directory.Status() == Ext4MetadataReadStatus.Pending
            ? Ext4PathComponentState.DirectoryPending
            : Ext4PathComponentState.DirectoryRejected;
        return new ComponentOutcome(
            directory.Status(),
            state,
            new Ext4PathIssue(
                Ext4PathIssueCode.DirectoryReadFailed,
                componentIndex,
                inodeNumber,
                null,
                sourceOffset,
                fileOffset,
                null,
                inodeIssues,
                directoryIssues,
                extentIssues,
                payloadIssues));
    }

    /// <summary>
    /// Decides which limit stopped an external extent read. With MaximumExternalBytes of 65,536 and
    /// 4,096-byte blocks, 16 nodes fit: 32 allowed nodes means bytes bind, giving
    /// ExtentExternalBytes, while 8 or 16 gives ExtentExternalNodes. Division truncates, so 10,000
    /// bytes count as 2 nodes.
    /// </summary>
    private static Ext4PathBudgetDimension ExternalExtentBudgetDimension(
        DirectoryReadResult directory,
        Ext4DirectoryReadOptions? remainingOptions)
    {
        Ext4ExtentTreeReadOptions treeOptions = remainingOptions?.TreeOptions ??
            throw new InvalidOperationException("An external extent budget issue requires extent tree options.");
        // The block size comes from the inode context's descriptor, falling back to the descriptor
        // on the extent tree's inode read. It throws if neither exists.
        int blockSize = (directory.Volume().InodeContext.Volume ??
            directory.ExtentTreeResult().InodeReadResult.Volume ??
            throw new InvalidOperationException("An external extent budget issue requires a volume descriptor.")).BlockSize;
        long nodesWithinByteBudget = treeOptions.MaximumExternalBytes / blockSize;
        return treeOptions.MaximumExternalNodes > nodesWithinByteBudget
            ? Ext4PathBudgetDimension.ExtentExternalBytes
            : Ext4PathBudgetDimension.ExtentExternalNodes;
    }

    private static bool IsDirectoryBudgetIssue(Ext4DirectoryIssueCode code)
        => code is Ext4DirectoryIssueCode.BlockBudgetExceeded or
            Ext4DirectoryIssueCode.ByteBudgetExceeded or
            Ext4DirectoryIssueCode.RecordBudgetExceeded or
            Ext4DirectoryIssueCode.EntryBudgetExceeded or
            Ext4DirectoryIssueCode.NameByteBudgetExceeded;

    /// <summary>
    /// Turns an entry's logical offset in the directory file into an image offset through the
    /// segment that contains it. A mapped segment at file offset 8,192 with source offset 1,048,576
    /// places an entry at 8,200 at 1,048,584. Unmapped segments, a missing source offset or an
    /// offset before the segment start throw.
    /// </summary>
    private static long EntrySourceOffset(DirectoryReadResult directory, Ext4DirectoryEntry entry)
    {
        Ext4ExtentMapResult extentMap = directory.ExtentTreeResult().ExtentMap ??
            throw new InvalidOperationException("A successful directory read returned no extent map.");
        Ext4ExtentSegment segment = ExtentSegmentLookup.FindSegment(extentMap.Segments, entry.LogicalOffset) ??
            throw new InvalidOperationException("A selected directory entry lies outside every extent segment.");
        if (segment.Kind != Ext4ExtentSegmentKind.Mapped ||
            segment.SourceOffset is null ||
            entry.LogicalOffset < segment.FileOffset)
        {
            throw new InvalidOperationException("A selected directory entry is not backed by mapped image bytes.");
        }

        // Checked arithmetic makes an overflowing offset throw instead of wrapping.
        ulong delta = checked(entry.LogicalOffset - segment.FileOffset);
        return checked(segment.SourceOffset.Value + (long)delta);
    }

    /// <summary>
    /// Compares the observation's Generation with the parent number recorded in the lineage stack;
    /// equal values add nothing. Otherwise the diagnostic records both numbers and where the
    /// observation was found.
    /// </summary>
    private static void AddParentMismatchDiagnostic(
        List<Ext4PathDiagnostic> diagnostics,
        int componentIndex,
        uint parentInodeNumber,
        uint expectedParentInodeNumber,
        DirectoryObservation observation)
    {
        if (observation.Generation() == expectedParentInodeNumber)
        {
            return;
        }

        diagnostics.Add(new Ext4PathDiagnostic(
            Ext4PathDiagnosticCode.DotDotParentMismatch,
            componentIndex,
            parentInodeNumber,
            observation.Generation(),
            expectedParentInodeNumber,
            observation.Generation(),
            Ext4DirectoryEntryFileType.Directory,
            null,
            observation.BlockOffset(),
            observation.Size()));
    }

    /// <summary>
    /// Adds a DirectoryEntryTypeMismatch when the entry's type, mapped through ToFileType, differs
    /// from the inode's type. Entries whose type is Unknown are not compared.
    /// </summary>
    private static void AddDirectoryEntryTypeDiagnostic(
        List<Ext4PathDiagnostic> diagnostics,
        int componentIndex,
        uint parentInodeNumber,
        Ext4DirectoryEntry entry,
        Ext4InodeRecord child,
        ulong directoryLogicalOffset,
        long entryOffset)
    {
        if (entry.FileType == Ext4DirectoryEntryFileType.Unknown ||
            ToFileType(entry.FileType) == child.FileType)
        {
            return;
        }

        diagnostics.Add(new Ext4PathDiagnostic(
            Ext4PathDiagnosticCode.DirectoryEntryTypeMismatch,
            componentIndex,
            parentInodeNumber,
            child.InodeNumber,
            null,
            null,
            entry.FileType,
            child.FileType,
            directoryLogicalOffset,
            entryOffset));
    }

    /// <summary>
    /// Anything not listed becomes Unknown. Children of Unknown type are rejected before this
    /// comparison, so such an entry always produces a mismatch diagnostic.
    /// </summary>
    private static Ext4FileType ToFileType(Ext4DirectoryEntryFileType fileType) => fileType switch
    {
        Ext4DirectoryEntryFileType.RegularFile => Ext4FileType.RegularFile,
        Ext4DirectoryEntryFileType.Directory => Ext4FileType.Directory,
        Ext4DirectoryEntryFileType.CharacterDevice => Ext4FileType.CharacterDevice,
        Ext4DirectoryEntryFileType.BlockDevice => Ext4FileType.BlockDevice,
        Ext4DirectoryEntryFileType.Fifo => Ext4FileType.Fifo,
        Ext4DirectoryEntryFileType.Socket => Ext4FileType.Socket,
        Ext4DirectoryEntryFileType.SymbolicLink => Ext4FileType.SymbolicLink,
        _ => Ext4FileType.Unknown,
    };

    /// <summary>
    /// Wraps a failed inode read. It must carry at least one issue; the first issue's offset
    /// becomes the source offset, and all reader issues are kept.
    /// </summary>
    private static Ext4PathIssue ReadIssue(
        Ext4PathIssueCode code,
        int? componentIndex,
        uint? inodeNumber,
        uint? childInodeNumber,
        Ext4InodeReadResult read)
    {
        if (read.Issues.Count == 0)
        {
            throw new InvalidOperationException("A failed inode read returned no issue.");
        }

        return new Ext4PathIssue(
            code,
            componentIndex,
            inodeNumber,
            childInodeNumber,
            read.Issues[0].Offset,
            null,
            null,
            read.Issues,
            Array.Empty<Ext4DirectoryIssue>(),
            Array.Empty<Ext4ExtentMapIssue>(),
            Array.Empty<Ext4FilePayloadIssue>());
    }

    /// <summary>
    /// Converts a symlink read issue into a path issue, keeping its code, offset, byte count,
    /// budget and nested metadata, extent and payload issues. A symlink read contributes no
    /// directory issues, and the ownership check must pass first.
    /// </summary>
    private static Ext4PathIssue SymlinkIssue(
        Ext4PathReadIssue issue,
        int componentIndex,
        uint inodeNumber,
        uint childInodeNumber)
    {
        if (!issue.IsOwnedBy(issue.Owner))
        {
            throw new InvalidOperationException("A symlink read issue does not belong to its read.");
        }

        return new Ext4PathIssue(
            issue.Code,
            componentIndex,
            inodeNumber,
            childInodeNumber,
            issue.Offset,
            issue.ByteCount,
            issue.Budget,
            issue.MetadataIssues,
            Array.Empty<Ext4DirectoryIssue>(),
            issue.ExtentMapIssues,
            issue.FilePayloadIssues);
    }

    /// <summary>
    /// Makes a symlink read outcome throw if it disagrees with its own operation, before its status
    /// is used.
    /// </summary>
    private static void CheckOutcome(Ext4ReadOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        if (!outcome.IsConsistentWith(outcome.Operation))
        {
            throw new InvalidOperationException("A symlink read outcome is inconsistent with its read.");
        }
    }

    /// <summary>
    /// Issue with only a code; used for parse errors.
    /// </summary>
    private static Ext4PathIssue PathIssue(Ext4PathIssueCode code)
        => PathIssue(code, null, null, null, null, null);

    /// <summary>
    /// Issue with no budget dimension and no nested issues, optionally locating the component, the
    /// inodes involved and the offsets.
    /// </summary>
    private static Ext4PathIssue PathIssue(
        Ext4PathIssueCode code,
        int? componentIndex,
        uint? inodeNumber,
        uint? childInodeNumber,
        long? sourceOffset,
        ulong? fileOffset) =>
        new Ext4PathIssue(
            code,
            componentIndex,
            inodeNumber,
            childInodeNumber,
            sourceOffset,
            fileOffset,
            null,
            Array.Empty<Ext4MetadataIssue>(),
            Array.Empty<Ext4DirectoryIssue>(),
            Array.Empty<Ext4ExtentMapIssue>(),
            Array.Empty<Ext4FilePayloadIssue>());

    /// <summary>
    /// Budget stop: always BudgetExceeded with the given dimension and no nested issues.
    /// </summary>
    private static Ext4PathIssue PathIssue(
        Ext4PathBudgetDimension dimension,
        int? componentIndex = null,
        uint? inodeNumber = null,
        uint? childInodeNumber = null,
        long? sourceOffset = null,
        ulong? fileOffset = null) =>
        new Ext4PathIssue(
            Ext4PathIssueCode.BudgetExceeded,
            componentIndex,
            inodeNumber,
            childInodeNumber,
            sourceOffset,
            fileOffset,
            dimension,
            Array.Empty<Ext4MetadataIssue>(),
            Array.Empty<Ext4DirectoryIssue>(),
            Array.Empty<Ext4ExtentMapIssue>(),
            Array.Empty<Ext4FilePayloadIssue>());

    /// <summary>
    /// Search order is inode, directory, extent, then payload issues. Only directory issues are
    /// skipped when their offset is null; for the other lists the first issue's offset is returned
    /// as it is.
    /// </summary>
    private static long? FirstIssueOffset(
        IReadOnlyList<Ext4MetadataIssue> inodeIssues,
        IReadOnlyList<Ext4DirectoryIssue> directoryIssues,
        IReadOnlyList<Ext4ExtentMapIssue> extentIssues,
        IReadOnlyList<Ext4FilePayloadIssue> payloadIssues)
    {
        if (inodeIssues.Count != 0)
        {
            return inodeIssues[0].Offset;
        }

        foreach (Ext4DirectoryIssue issue in directoryIssues)
        {
            if (issue.SourceOffset.HasValue)
            {
                return issue.SourceOffset;
            }
        }

        if (extentIssues.Count != 0)
        {
            return extentIssues[0].Offset;
        }

        if (payloadIssues.Count != 0)
        {
            return payloadIssues[0].Offset;
        }

        return null;
    }

    /// <summary>
    /// Cancellation is checked on both sides of the source's change check, so a cancellation that
    /// arrives during the check is not missed.
    /// </summary>
    private static void VerifyUnchanged(IRandomAccessImageSource source, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        source.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Single exit for every outcome. Target bytes must be present exactly when a successful
    /// outcome is supplied, and any supplied outcome must agree with its operation; bytes with a
    /// Pending outcome, or a Success outcome without bytes, throws.
    /// </summary>
    private static Ext4PathResolveResult Complete(
        IRandomAccessImageSource source,
        CancellationToken cancellationToken,
        Ext4MetadataReadStatus status,
        Ext4Path parsed,
        Ext4InodeRecord? root,
        Ext4InodeRecord? resolved,
        IReadOnlyList<Ext4PathComponentResult> components,
        Ext4InodeRecord? lastAuthenticated,
        Ext4PathIssue? issue,
        IReadOnlyList<Ext4PathDiagnostic> diagnostics,
        Ext4PathBudget pathBudget,
        IEnumerable<byte>? symbolicLinkTargetBytes = null,
        Ext4ReadOutcome? targetResult = null)
    {
        if ((symbolicLinkTargetBytes is not null) != (targetResult?.Status() == Ext4MetadataReadStatus.Success) ||
            (targetResult is not null && !targetResult.IsConsistentWith(targetResult.Operation)))
        {
            throw new InvalidOperationException("Symlink target evidence is inconsistent with its read outcome.");
        }

        // Counts authenticated components from the start only, stopping at the first one that is
        // not. Two resolved components followed by a NotFound therefore count as 2.
        int authenticatedComponentCount = components
            .TakeWhile(static component => component.Authenticated)
            .Count();
        Ext4PathResolveResult result = new(
            status,
            parsed.Bytes,
            parsed.HasTrailingSlash,
            root,
            resolved,
            components,
            authenticatedComponentCount,
            lastAuthenticated?.InodeNumber,
            symbolicLinkTargetBytes,
            issue is null ? Array.Empty<Ext4PathIssue>() : new[] { issue },
            diagnostics,
            pathBudget.SnapshotMetrics(),
            root?.InodeChecksumPresent);
        // The image is checked once more after the result is built, so no result is returned if
        // the source fails that check.
        VerifyUnchanged(source, cancellationToken);
        return result;
    }

    /// <summary>
    /// Lineage stack entry: a directory entered during the walk and the number of the directory it
    /// was entered from, used as the expected ".." value.
    /// </summary>
    private sealed record InodeKey(Ext4InodeRecord Inode, uint Number);

    /// <summary>
    /// A null Directory means the budget refused the read, with Dimension naming the limit. Options
    /// is set only when a read actually ran.
    /// </summary>
    private sealed record DirectoryBudgetRequest(
        DirectoryReadResult? Directory,
        Ext4PathBudgetDimension Dimension,
        Ext4DirectoryReadOptions? Options);

    /// <summary>
    /// Status, component state and single issue chosen for a failed directory read.
    /// </summary>
    private sealed record ComponentOutcome(
        Ext4MetadataReadStatus Status,
        Ext4PathComponentState State,
        Ext4PathIssue Issue);
}
