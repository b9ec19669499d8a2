/*
 * Creates, on Windows, a per-source workspace under a work root and later tears it down. OpenAsync
 * builds a nested chain of directories (workspace folder, acquisition scope, source hash), then
 * claims a random nonce by creating a journal file and a matching staging directory, retrying when
 * either name already exists. While the workspace is open, callers create subdirectories, resolve
 * paths, check free space and take a lock handle, and each step re-checks that the held handles,
 * leases and journal still match the identities recorded at open. ReadIdentityAsync renames
 * staging to a ready directory, and finalization can rename ready to a final directory before
 * removing the current tree and then the journal. Around every rename the directory handles are
 * swapped for directory locks and back, and a semaphore plus a disposed flag make finalization
 * finish only once.
 */
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using AndroidBackupCrypto;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace Backup;

/// <summary>
/// Owns every handle, lock and stream it is given. Progress flags only move forward: _published,
/// then _finalPublished, then _stagingRemoved and _committed, then _journalRemoved. The
/// finalization steps test these flags, so a retried call skips work that already succeeded.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class AndroidBackupWorkspace : IAsyncDisposable
{
    private const string WorkspaceFolderName = ".wcd-android-backup";
    private const string JournalFileName = ".artifact-journal.bin";
    /// <summary>
    /// Number of fresh nonces OpenAsync tries before it fails with LeaseNameAttemptsExceeded. An
    /// attempt is used up when its journal name or its staging name already exists.
    /// </summary>
    private const int MaxLeaseNameAttempts = 8;

    private readonly BudgetLedger _budget;
    private readonly TreeMigrationPlan _hooks;
    private readonly ArchiveWriter _leases;
    private readonly AuthorityVerifier _authority;
    private readonly ChildIdentityToken _childToken;
    /// <summary>
    /// Header bytes written into the journal at open; VerifyStaging requires the journal stream's
    /// length to still equal this length.
    /// </summary>
    private readonly byte[] _expectedContent;
    /// <summary>
    /// Identity of the journal captured right after it was written; VerifyStaging compares the live
    /// handle against it, and FinishSessionAsync uses it to pick the entry it deletes.
    /// </summary>
    private readonly FileIdentity _journalIdentity;
    /// <summary>
    /// The source and staging handles go null while a rename or removal runs under directory locks,
    /// and are put back from fresh opens afterwards.
    /// </summary>
    private DirectoryHandle? _workRoot;
    private DirectoryHandle? _sourceDirectory;
    private DirectoryHandle? _stagingDirectory;
    /// <summary>
    /// Held only across a rename or a commit; ReleaseBundlesAsync drops them once the matching
    /// directory handles have been reopened.
    /// </summary>
    private DirectoryLock? _sourceLock;
    private DirectoryLock? _currentLock;
    /// <summary>
    /// Opened on the source directory the first time RunCommitAsync needs it, then reused by
    /// FinishSessionAsync to remove the journal entry.
    /// </summary>
    private BackupTarget? _target;
    private FileStream? _journalStream;
    /// <summary>
    /// Starts as the staging path, becomes the ready path and then the final path as each rename
    /// succeeds, and falls back when a move is rolled back.
    /// </summary>
    private string _currentPath;
    private bool _published;
    private bool _finalPublished;
    private bool _stagingRemoved;
    private bool _committed;
    private bool _journalRemoved;
    /// <summary>
    /// Records that FinishSessionAsync closed the journal stream itself, which is the only case in
    /// which a missing journal file counts as already removed.
    /// </summary>
    private bool _journalClosedHere;
    /// <summary>
    /// Once set, RunCommitAsync skips the lease check on the current path, and finalization cancels
    /// the authority before acquiring it.
    /// </summary>
    private bool _releaseRequested;
    /// <summary>
    /// Failure kept by a disposing finalization; later finalize calls return it instead of running
    /// again.
    /// </summary>
    private Exception? _disposeError;
    /// <summary>
    /// Set to 1 only after a successful finalization or a disposing one; read and written through
    /// Volatile.
    /// </summary>
    private int _disposed;
    private readonly FileEntry _paths;
    /// <summary>
    /// Serializes FinalizeCoreAsync, so concurrent dispose, release and finalize calls run one
    /// after another.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Takes ownership of the handles, journal stream and lease writer; OpenAsync nulls its own
    /// references straight after this call so its finally block doesn't dispose them.
    /// </summary>
    private AndroidBackupWorkspace(FileEntry paths, BudgetLedger budget, TreeMigrationPlan hooks, ArchiveWriter leases,
        DirectoryHandle workRoot, DirectoryHandle sourceDirectory, DirectoryHandle stagingDirectory,
        FileStream journalStream, byte[] expectedContent, FileIdentity journalIdentity)
    {
        _paths = paths;
        _budget = budget;
        _hooks = hooks;
        _leases = leases;
        _authority = new AuthorityVerifier(hooks, leases, Flag.Value0, 64);
        // Token handed to every acquire, remove and release call on _authority. It combines the
        // work root's volume serial and file id with the encoded file name of GetOwner, the file
        // name of GetGroup, and GetTarget.
        _childToken = new ChildIdentityToken(workRoot.GetIdentity().VolumeSerial, workRoot.GetIdentity().FileId,
            HeaderCodec.Encode(Path.GetFileName(paths.GetOwner())), Path.GetFileName(paths.GetGroup()), paths.GetTarget());
        _workRoot = workRoot;
        _sourceDirectory = sourceDirectory;
        _stagingDirectory = stagingDirectory;
        _journalStream = journalStream;
        _expectedContent = expectedContent;
        _journalIdentity = journalIdentity;
        // The current path starts at the staging directory, because no rename has happened yet.
        _currentPath = paths.GetCreated();
    }

    /// <summary>
    /// Opens an extract session from the options and budget and binds the source length and
    /// identity to it. It then opens the workspace through the session overload.
    /// </summary>
    internal static async ValueTask<AndroidBackupWorkspace> OpenAsync(AndroidBackupExtractOptions options, ImageSourceIdentity source,
        BudgetLedger budget, TreeMigrationPlan dependencies, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options, Resources.Messages.OptionsParamName());
        ArgumentNullException.ThrowIfNull(source, Resources.Messages.SourceParamName());
        ArgumentNullException.ThrowIfNull(budget, Resources.Messages.BudgetParamName());
        var session = ExtractSession.Open(options, budget);
        session.Bind(source.Length, source);
        return await OpenAsync(session, dependencies, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Does the directory and nonce work for both overloads. Any failure disposes everything
    /// created so far, and deletes the journal unless a staging directory exists that couldn't be
    /// removed.
    /// </summary>
    internal static async ValueTask<AndroidBackupWorkspace> OpenAsync(ExtractSession session, TreeMigrationPlan dependencies, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session, Resources.Messages.SessionParamName());
        var options = session.Options;
        var source = session.GetSourceIdentity();
        var budget = session.Budget;
        // Runtime check for the platform the type is marked for; it fails with
        // WorkRootSecurityProfileUnsupported instead of a platform exception.
        if (!OperatingSystem.IsWindows())
        {
            throw UnsupportedPlatform();
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A null dependency plan is replaced by one whose members are all null or default.
        var hooks = dependencies ?? new TreeMigrationPlan(null, null, null, null, null, null, default(long?), null, null);
        // Each local marks a resource this method still owns. The outer finally disposes every one
        // that is still non-null, so a handover to the workspace must set the local back to null.
        DirectoryHandle? workRoot = null;
        DirectoryHandle? sourceDirectory = null;
        DirectoryHandle? stagingDirectory = null;
        ArchiveWriter? leases = null;
        FileStream? journal = null;
        string? journalPath = null;
        string? stagingPath = null;
        try
        {
            workRoot = await DirectoryHandle.OpenRootAsync(options.WorkRoot, cancellationToken).ConfigureAwait(false);
            // Checks the work root path against the source image's absolute path before any
            // directory is created.
            PathSafety.EnsurePathContained(workRoot.GetPath(), source.AbsolutePath);
            workRoot.EnsureValid();
            leases = ArchiveWriter.Create();
            hooks.ProgressReporter?.Invoke(SlotIndex.Slot00);
            // A request of zero extra bytes still requires the budget's minimum free-space reserve
            // to be available.
            RequireFreeSpace(workRoot, budget, hooks, 0L, AndroidBackupStage.Materialization);
            var baseRootPath = Path.Combine(workRoot.GetPath(), Resources.Messages.WorkspaceDirectoryName());
            // Existing directories are accepted at each of the three shared levels, so repeated
            // runs over the same scope and source reuse them.
            await CreateDirectoryAsync(workRoot, baseRootPath, leases, true, cancellationToken).ConfigureAwait(false);
            await using (var baseRoot = await DirectoryHandle.OpenAsync(baseRootPath, cancellationToken).ConfigureAwait(false))
            {
                workRoot.VerifyDescendant(baseRoot);
                leases.Verify(baseRootPath);
                var scopePath = Path.Combine(baseRoot.GetPath(), options.AcquisitionScopeKey);
                await CreateDirectoryAsync(baseRoot, scopePath, leases, true, cancellationToken).ConfigureAwait(false);
                await using (var scope = await DirectoryHandle.OpenAsync(scopePath, cancellationToken).ConfigureAwait(false))
                {
                    workRoot.VerifyDescendant(scope);
                    leases.Verify(scopePath);
                    // The source directory is named after the source's SHA-256, so runs over the
                    // same image in the same scope share it; only the nonce keeps their journals
                    // and staging directories apart.
                    var sourcePath = Path.Combine(scope.GetPath(), source.Sha256);
                    await CreateDirectoryAsync(scope, sourcePath, leases, true, cancellationToken).ConfigureAwait(false);
                    sourceDirectory = await DirectoryHandle.OpenAsync(sourcePath, cancellationToken).ConfigureAwait(false);
                    workRoot.VerifyDescendant(sourceDirectory);
                    leases.Verify(sourcePath);
                    for (var attempt = 1; attempt <= MaxLeaseNameAttempts; attempt++)
                    {
                        var journalCreated = false;
                        FileIdentity? stagingIdentity = null;
                        cancellationToken.ThrowIfCancellationRequested();
                        workRoot.EnsureValid();
                        sourceDirectory.EnsureValid();
                        // 16 random bytes become a 32-character lowercase hex nonce. The journal,
                        // staging, ready and final names all end with this same nonce.
                        var nonceBytes = new byte[16];
                        hooks.FileSystem.FillBuffer(nonceBytes);
                        var nonce = Convert.ToHexString(nonceBytes).ToLowerInvariant();
                        journalPath = Path.Combine(sourceDirectory.GetPath(), Resources.Messages.JournalFilePrefix() + nonce);
                        stagingPath = Path.Combine(sourceDirectory.GetPath(), Resources.Messages.StagingDirectoryPrefix() + nonce);
                        // The journal header encodes the scope key, source hash and nonce; its
                        // length becomes the expected journal length that later checks enforce.
                        var content = HeaderCodec.Encode(options.AcquisitionScopeKey, source.Sha256, nonce);
                        hooks.ProgressReporter?.Invoke(SlotIndex.Slot01);
                        // Space is checked for the header bytes plus the reserve before the
                        // journal is written.
                        RequireFreeSpace(workRoot, budget, hooks, content.Length, AndroidBackupStage.Materialization);
                        journal = hooks.Repository.OpenStream(leases, journalPath, FileAccessMode.Read, out var journalExists);
                        // An existing journal with this name means the nonce is taken; the loop
                        // drops the stream reference and tries a new nonce.
                        if (journalExists)
                        {
                            journal = null;
                            continue;
                        }

                        // From here the journal file belongs to this attempt, so the catch block
                        // must delete it unless staging cleanup couldn't be confirmed.
                        journalCreated = true;
                        try
                        {
                            hooks.Repository.CloseStream(journal, FileAccessMode.Read);
                            leases.Verify(journal);
                            await hooks.Repository.WriteAsync(journal, content, FileAccessMode.Read, cancellationToken).ConfigureAwait(false);
                            await hooks.Repository.FlushAsync(journal, FileAccessMode.Read, cancellationToken).ConfigureAwait(false);
                            hooks.Repository.Release(journal, FileAccessMode.Read);
                            // Rewinds the stream after writing so the handle later stored in the
                            // workspace starts at the header.
                            journal.Position = 0L;
                            leases.Verify(journal);
                            workRoot.EnsureValid();
                            sourceDirectory.EnsureValid();
                            hooks.ProgressReporter?.Invoke(SlotIndex.Slot02);
                            RequireFreeSpace(workRoot, budget, hooks, 0L, AndroidBackupStage.Materialization);
                            cancellationToken.ThrowIfCancellationRequested();
                            // A staging directory that already exists means a nonce clash: the
                            // journal just written is closed and deleted, and the loop retries
                            // with a new nonce.
                            var stagingCreated = leases.TryCreateDirectory(stagingPath, out var stagingExists);
                            if (!stagingCreated & stagingExists)
                            {
                                await CloseJournalAsync(journal).ConfigureAwait(false);
                                journal = null;
                                DeleteFile(journalPath);
                                journalCreated = false;
                                journalPath = null;
                                stagingPath = null;
                                continue;
                            }

                            // Neither created nor already present is a hard failure and is not
                            // retried.
                            if (!stagingCreated)
                            {
                                throw new IOException(Resources.Messages.StagingCreateFailed());
                            }

                            // Opened without the caller's token, so cancellation can't fall
                            // between creating staging and capturing the identity the catch block
                            // needs to remove it.
                            stagingDirectory = await DirectoryHandle.OpenAsync(stagingPath, CancellationToken.None).ConfigureAwait(false);
                            workRoot.VerifyDescendant(stagingDirectory);
                            sourceDirectory.EnsureValid();
                            // Once this identity is known, cleanup removes staging by identity,
                            // and deletes the journal only if that removal happens.
                            stagingIdentity = stagingDirectory.GetIdentity();
                            leases.Verify(stagingPath);
                            cancellationToken.ThrowIfCancellationRequested();
                            hooks.ProgressReporter?.Invoke(SlotIndex.Slot09);
                            workRoot.EnsureValid();
                            sourceDirectory.EnsureValid();
                            stagingDirectory.EnsureValid();
                            // Ready and final directories are siblings of staging in the source
                            // directory and share its nonce; the lock file path lies inside
                            // staging.
                            var paths = new FileEntry(workRoot.GetPath(), baseRoot.GetPath(), scope.GetPath(), sourceDirectory.GetPath(), journalPath,
                                stagingDirectory.GetPath(),
                                Path.Combine(sourceDirectory.GetPath(), Resources.Messages.ReadyDirectoryPrefix() + nonce),
                                Path.Combine(sourceDirectory.GetPath(), Resources.Messages.FinalDirectoryPrefix() + nonce),
                                Path.Combine(stagingDirectory.GetPath(), Resources.Messages.LockFileName()),
                                nonce);
                            // The journal handle must be on the work root's volume, must resolve
                            // to the journal's full path (case-insensitive), and must hold exactly
                            // the header bytes.
                            var journalIdentity = ArchiveFile.GetIdentity(journal.SafeFileHandle);
                            if (journalIdentity.VolumeSerial != workRoot.GetIdentity().VolumeSerial
                                || !string.Equals(journalIdentity.Path, Path.GetFullPath(journalPath), StringComparison.OrdinalIgnoreCase)
                                || journal.Length != content.Length)
                            {
                                throw new IOException(Resources.Messages.JournalHandleMismatch());
                            }

                            // Ownership moves to the workspace; every local is nulled so the
                            // finally block leaves these resources open.
                            var workspace = new AndroidBackupWorkspace(paths, budget, hooks, leases, workRoot, sourceDirectory, stagingDirectory, journal, content, journalIdentity);
                            workRoot = null;
                            sourceDirectory = null;
                            stagingDirectory = null;
                            journal = null;
                            leases = null;
                            return workspace;
                        }
                        catch
                        {
                            // The journal is deleted only if staging was never created, or if
                            // staging was removed under a reopened source directory whose identity
                            // still matched.
                            var removeJournal = true;
                            try
                            {
                                if (stagingDirectory != null)
                                {
                                    await stagingDirectory.DisposeAsync().ConfigureAwait(false);
                                    stagingDirectory = null;
                                }

                                if (stagingIdentity is { } expectedStaging)
                                {
                                    removeJournal = false;
                                    var parent = sourceDirectory ?? throw new IOException(Resources.Messages.SourceDirectoryUnavailable());
                                    var stagingToRemove = stagingPath ?? throw new IOException(Resources.Messages.StagingPathUnavailable());
                                    var parentIdentity = parent.GetIdentity();
                                    // The source handle is closed and the directory reopened by
                                    // path; removal goes ahead only if volume, file id and path
                                    // all match the identity held before.
                                    await parent.DisposeAsync().ConfigureAwait(false);
                                    sourceDirectory = null;
                                    hooks.ProgressReporter?.Invoke(SlotIndex.Slot11);
                                    DirectoryHandle? reopened = null;
                                    try
                                    {
                                        try
                                        {
                                            reopened = await DirectoryHandle.OpenAsync(sourcePath, CancellationToken.None).ConfigureAwait(false);
                                            workRoot!.VerifyDescendant(reopened);
                                            removeJournal = SameIdentity(parentIdentity, reopened.GetIdentity());
                                            if (removeJournal)
                                            {
                                                sourceDirectory = reopened;
                                                reopened = null;
                                                ArchiveFile.RemoveDirectory(sourceDirectory, stagingToRemove, expectedStaging);
                                            }
                                        }
                                        catch (IOException)
                                        {
                                            removeJournal = false;
                                        }
                                    }
                                    finally
                                    {
                                        if (reopened != null)
                                        {
                                            await reopened.DisposeAsync().ConfigureAwait(false);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // The journal stream is closed before any delete, because the open
                                // handle would otherwise stay on the file.
                                if (journal != null)
                                {
                                    await CloseJournalAsync(journal).ConfigureAwait(false);
                                    journal = null;
                                }

                                if (journalCreated & removeJournal)
                                {
                                    DeleteFile(journalPath!);
                                    journalCreated = false;
                                }
                            }

                            // Rethrows the failure that stopped this attempt; cleanup errors
                            // raised inside the finally take its place.
                            throw;
                        }
                    }

                    // Reached only after every nonce attempt hit an existing journal or staging
                    // name.
                    throw new BudgetException(new AndroidBackupIssue(AndroidBackupIssueCode.LeaseNameAttemptsExceeded, AndroidBackupStage.Lease,
                        null, null, AndroidBackupBudgetDimension.LeaseNameAttempts, MaxLeaseNameAttempts, MaxLeaseNameAttempts, null));
                }
            }
        }
        finally
        {
            if (journal != null)
            {
                await CloseJournalAsync(journal).ConfigureAwait(false);
            }

            if (stagingDirectory != null)
            {
                await stagingDirectory.DisposeAsync().ConfigureAwait(false);
            }

            if (sourceDirectory != null)
            {
                await sourceDirectory.DisposeAsync().ConfigureAwait(false);
            }

            if (workRoot != null)
            {
                await workRoot.DisposeAsync().ConfigureAwait(false);
            }

            leases?.Dispose();
        }
    }

    internal FileEntry Paths => _paths;

    internal string BackupFilePath => Paths.GetName();

    internal string WorkRootPath => Paths.GetMode();

    internal string StagingRootPath => Paths.GetCreated();

    internal string OutputFilePath => Paths.GetModified();

    internal string ManifestFilePath => Paths.GetAccessed();

    internal string CurrentPath => _currentPath;

    /// <summary>
    /// Throws ObjectDisposedException whenever the staging handle is null, which includes the time
    /// after resources are released.
    /// </summary>
    internal FileIdentity ReadyIdentity => (_stagingDirectory ?? throw new ObjectDisposedException(Resources.Messages.WorkspaceObjectName())).GetIdentity();

    internal string LockPath => Paths.GetTarget();

    internal ReadOnlyMemory<byte> ExpectedContent => _expectedContent;

    internal BudgetLedger Budget => _budget;

    internal TreeMigrationPlan Hooks => _hooks;

    internal ArchiveWriter Leases => _leases;

    /// <summary>
    /// Precondition check run at the start of most operations and after each rename. It needs
    /// non-null handles and journal, checks that staging still sits under the work root, and
    /// confirms leases on several paths and on the journal stream.
    /// </summary>
    internal void VerifyStaging()
    {
        ThrowIfDisposed();
        _workRoot!.EnsureValid();
        _sourceDirectory!.EnsureValid();
        _stagingDirectory!.EnsureValid();
        _workRoot.VerifyDescendant(_stagingDirectory);
        _leases.Verify(Paths.GetName());
        _leases.Verify(Paths.GetOwner());
        _leases.Verify(Paths.GetGroup());
        _leases.Verify(CurrentPath);
        _leases.Verify(_journalStream!);
        var identity = ArchiveFile.GetIdentity(_journalStream!.SafeFileHandle);
        // Fails if the journal handle now reports another volume, file id or path, or if bytes
        // were added or cut, e.g. a length of 97 against a 96-byte header.
        if (!SameIdentity(_journalIdentity, identity) || _journalStream.Length != _expectedContent.Length)
        {
            throw new ArtifactException(EntryKind.Value6);
        }
    }

    /// <summary>
    /// Renames staging to the ready name and returns the ready directory's identity. It takes locks
    /// on source and staging, closes the handles, and moves the directory. It then reopens both
    /// handles, checks them against the identities held before, and releases the locks. A failed
    /// move restores the staging handles and rethrows; it may be called only once.
    /// </summary>
    internal async ValueTask<FileIdentity> ReadIdentityAsync(CancellationToken cancellationToken)
    {
        VerifyStaging();
        cancellationToken.ThrowIfCancellationRequested();
        if (_published)
        {
            throw new InvalidOperationException(Resources.Messages.AlreadyPublished());
        }

        // A ready directory that already exists is reported as ReadyNameConflict before any lock
        // is taken.
        if (ArchiveFile.Exists(Paths.GetModified()))
        {
            throw ReadyNameConflict();
        }

        var stagingIdentity = _stagingDirectory!.GetIdentity();
        var sourceIdentity = _sourceDirectory!.GetIdentity();
        DirectoryLock? sourceLock = null;
        DirectoryLock? stagingLock = null;
        try
        {
            // Locks opened by path must match the identities of the handles held just before, so
            // the locks cover the same directories those handles did.
            sourceLock = await DirectoryLock.OpenAsync(Paths.GetGroup(), cancellationToken).ConfigureAwait(false);
            stagingLock = await DirectoryLock.OpenAsync(Paths.GetCreated(), cancellationToken).ConfigureAwait(false);
            if (!SameIdentity(sourceIdentity, sourceLock.GetIdentity()) || !SameIdentity(stagingIdentity, stagingLock.GetIdentity()))
            {
                throw new IOException(Resources.Messages.ReadyLockMismatch());
            }

            _sourceLock = sourceLock;
            sourceLock = null;
            _currentLock = stagingLock;
            stagingLock = null;
            // Only the locks stay open on the two directories while the move runs; the handles are
            // closed first.
            await _stagingDirectory.DisposeAsync().ConfigureAwait(false);
            _stagingDirectory = null;
            await _sourceDirectory.DisposeAsync().ConfigureAwait(false);
            _sourceDirectory = null;
            _sourceLock.Verify(Paths.GetGroup());
            _currentLock.Verify(Paths.GetCreated());
            try
            {
                _hooks.DirectoryMover.Invoke(Paths.GetCreated(), Paths.GetModified());
            }
            catch (Exception moveFailure)
            {
                // Rollback: reopens source and staging by their old paths, checks that they are
                // the same directories, puts the handles back, and drops the locks.
                DirectoryHandle? source = null;
                DirectoryHandle? staging = null;
                try
                {
                    _sourceLock.Verify(Paths.GetGroup());
                    _currentLock.Verify(Paths.GetCreated());
                    source = await DirectoryHandle.OpenAsync(Paths.GetGroup(), CancellationToken.None).ConfigureAwait(false);
                    staging = await DirectoryHandle.OpenAsync(Paths.GetCreated(), CancellationToken.None).ConfigureAwait(false);
                    if (!SameIdentity(sourceIdentity, source.GetIdentity()) || !SameIdentity(stagingIdentity, staging.GetIdentity()))
                    {
                        throw new IOException(Resources.Messages.ReadyRollbackMismatch());
                    }

                    _sourceDirectory = source;
                    source = null;
                    _stagingDirectory = staging;
                    staging = null;
                    _published = false;
                    _currentPath = Paths.GetCreated();
                    await ReleaseBundlesAsync().ConfigureAwait(false);
                }
                finally
                {
                    if (staging != null)
                    {
                        await staging.DisposeAsync().ConfigureAwait(false);
                    }

                    if (source != null)
                    {
                        await source.DisposeAsync().ConfigureAwait(false);
                    }
                }

                // These error codes become ReadyNameConflict; any other move failure is rethrown
                // with its stack trace kept. The bare throw after Throw() is never reached.
                if (IsNameCollision(moveFailure))
                {
                    throw ReadyNameConflict();
                }

                ExceptionDispatchInfo.Capture(moveFailure).Throw();
                throw;
            }

            _published = true;
            _currentPath = Paths.GetModified();
            _sourceLock.Verify(Paths.GetGroup());
            _currentLock.Verify(Paths.GetModified());
            _hooks.ProgressReporter?.Invoke(SlotIndex.Slot22);
            // The current path takes the path the lock reports before the comparison, so after a
            // mismatch the workspace still tracks the directory's real location.
            var lockedPath = _currentLock.GetPath();
            _currentPath = lockedPath;
            if (!string.Equals(lockedPath, Paths.GetModified(), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(Resources.Messages.ReadyLockPathMismatch());
            }

            DirectoryHandle? reopenedSource = null;
            DirectoryHandle? reopenedReady = null;
            try
            {
                reopenedSource = await DirectoryHandle.OpenAsync(Paths.GetGroup(), CancellationToken.None).ConfigureAwait(false);
                reopenedReady = await DirectoryHandle.OpenAsync(Paths.GetModified(), CancellationToken.None).ConfigureAwait(false);
                // Ready is compared by volume and file id only, because its path changed with the
                // rename; the source directory is compared in full, path included.
                if (!SameIdentity(sourceIdentity, reopenedSource.GetIdentity())
                    || reopenedReady.GetIdentity().VolumeSerial != stagingIdentity.VolumeSerial
                    || reopenedReady.GetIdentity().FileId != stagingIdentity.FileId)
                {
                    throw new IOException(Resources.Messages.ReadyReopenMismatch());
                }

                _workRoot!.VerifyDescendant(reopenedReady);
                _sourceDirectory = reopenedSource;
                reopenedSource = null;
                _stagingDirectory = reopenedReady;
                reopenedReady = null;
                // Locks are dropped only after both new handles are in place, so at no point is
                // the directory held by neither a handle nor a lock.
                await ReleaseBundlesAsync().ConfigureAwait(false);
                VerifyStaging();
                return _stagingDirectory.GetIdentity();
            }
            finally
            {
                if (reopenedReady != null)
                {
                    await reopenedReady.DisposeAsync().ConfigureAwait(false);
                }

                if (reopenedSource != null)
                {
                    await reopenedSource.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            if (stagingLock != null)
            {
                await stagingLock.DisposeAsync().ConfigureAwait(false);
            }

            if (sourceLock != null)
            {
                await sourceLock.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Renames ready to the final name. It uses the same lock, close, move, reopen and release
    /// pattern as ReadIdentityAsync, and does nothing unless ready was published and final was not.
    /// </summary>
    private async ValueTask PublishFinalAsync(CancellationToken cancellationToken)
    {
        // Handles are null while locks are still held when an earlier rename or commit stopped
        // midway. Reopening them here lets the checks that follow run.
        if ((_sourceDirectory == null || _stagingDirectory == null) && _sourceLock != null && _currentLock != null)
        {
            await ReopenRootsAsync().ConfigureAwait(false);
        }

        VerifyStaging();
        cancellationToken.ThrowIfCancellationRequested();
        if (!_published || _finalPublished)
        {
            return;
        }

        // An existing final directory fails as a plain IOException; unlike the ready step, there
        // is no collision mapping here.
        if (ArchiveFile.Exists(Paths.GetAccessed()))
        {
            throw new IOException(Resources.Messages.FinalPathExists());
        }

        var readyIdentity = _stagingDirectory!.GetIdentity();
        var sourceIdentity = _sourceDirectory!.GetIdentity();
        DirectoryLock? sourceLock = null;
        DirectoryLock? readyLock = null;
        try
        {
            sourceLock = await DirectoryLock.OpenAsync(Paths.GetGroup(), CancellationToken.None).ConfigureAwait(false);
            readyLock = await DirectoryLock.OpenAsync(Paths.GetModified(), CancellationToken.None).ConfigureAwait(false);
            if (!SameIdentity(sourceIdentity, sourceLock.GetIdentity()) || !SameIdentity(readyIdentity, readyLock.GetIdentity()))
            {
                throw new IOException(Resources.Messages.FinalLockMismatch());
            }

            _sourceLock = sourceLock;
            sourceLock = null;
            _currentLock = readyLock;
            readyLock = null;
            await _stagingDirectory.DisposeAsync().ConfigureAwait(false);
            _stagingDirectory = null;
            await _sourceDirectory.DisposeAsync().ConfigureAwait(false);
            _sourceDirectory = null;
            _sourceLock.Verify(Paths.GetGroup());
            _currentLock.Verify(Paths.GetModified());
            // A cancellation here leaves the workspace holding locks with null handles; the reopen
            // steps in this method and in RunCommitAsync recover from that state.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                _hooks.DirectoryMover.Invoke(Paths.GetModified(), Paths.GetAccessed());
            }
            catch (Exception moveFailure)
            {
                DirectoryHandle? source = null;
                DirectoryHandle? ready = null;
                try
                {
                    _sourceLock.Verify(Paths.GetGroup());
                    _currentLock.Verify(Paths.GetModified());
                    source = await DirectoryHandle.OpenAsync(Paths.GetGroup(), CancellationToken.None).ConfigureAwait(false);
                    ready = await DirectoryHandle.OpenAsync(Paths.GetModified(), CancellationToken.None).ConfigureAwait(false);
                    if (!SameIdentity(sourceIdentity, source.GetIdentity()) || !SameIdentity(readyIdentity, ready.GetIdentity()))
                    {
                        throw new IOException(Resources.Messages.FinalRollbackMismatch());
                    }

                    _sourceDirectory = source;
                    source = null;
                    _stagingDirectory = ready;
                    ready = null;
                    // On rollback the current path goes back to ready and _finalPublished stays
                    // false, so a later finalize can try again.
                    _currentPath = Paths.GetModified();
                    await ReleaseBundlesAsync().ConfigureAwait(false);
                }
                finally
                {
                    if (ready != null)
                    {
                        await ready.DisposeAsync().ConfigureAwait(false);
                    }

                    if (source != null)
                    {
                        await source.DisposeAsync().ConfigureAwait(false);
                    }
                }

                ExceptionDispatchInfo.Capture(moveFailure).Throw();
                throw;
            }

            _finalPublished = true;
            _currentPath = Paths.GetAccessed();
            _sourceLock.Verify(Paths.GetGroup());
            _currentLock.Verify(Paths.GetAccessed());
            DirectoryHandle? reopenedSource = null;
            DirectoryHandle? reopenedFinal = null;
            try
            {
                reopenedSource = await DirectoryHandle.OpenAsync(Paths.GetGroup(), CancellationToken.None).ConfigureAwait(false);
                reopenedFinal = await DirectoryHandle.OpenAsync(Paths.GetAccessed(), CancellationToken.None).ConfigureAwait(false);
                if (!SameIdentity(sourceIdentity, reopenedSource.GetIdentity())
                    || reopenedFinal.GetIdentity().VolumeSerial != readyIdentity.VolumeSerial
                    || reopenedFinal.GetIdentity().FileId != readyIdentity.FileId)
                {
                    throw new IOException(Resources.Messages.FinalReopenMismatch());
                }

                _sourceDirectory = reopenedSource;
                reopenedSource = null;
                _stagingDirectory = reopenedFinal;
                reopenedFinal = null;
                await ReleaseBundlesAsync().ConfigureAwait(false);
                VerifyStaging();
            }
            finally
            {
                if (reopenedFinal != null)
                {
                    await reopenedFinal.DisposeAsync().ConfigureAwait(false);
                }

                if (reopenedSource != null)
                {
                    await reopenedSource.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            if (readyLock != null)
            {
                await readyLock.DisposeAsync().ConfigureAwait(false);
            }

            if (sourceLock != null)
            {
                await sourceLock.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Drops the current lock, the commit target and the source lock, in that order; directory
    /// handles are left alone.
    /// </summary>
    private async ValueTask ReleaseBundlesAsync()
    {
        if (_currentLock != null)
        {
            await _currentLock.DisposeAsync().ConfigureAwait(false);
            _currentLock = null;
        }

        if (_target != null)
        {
            await _target.DisposeAsync().ConfigureAwait(false);
            _target = null;
        }

        if (_sourceLock != null)
        {
            await _sourceLock.DisposeAsync().ConfigureAwait(false);
            _sourceLock = null;
        }
    }

    /// <summary>
    /// Creates each segment of a relative path under the staging path and returns an open handle on
    /// the deepest directory; the caller owns it. Only the newest handle is kept: for "a/b" it
    /// creates staging\a, then staging\a\b, and closes a's handle once b is checked. An empty path
    /// returns a fresh handle on the staging root.
    /// </summary>
    internal async ValueTask<DirectoryHandle> OpenDirectoryAsync(string relativePath, CancellationToken cancellationToken)
    {
        var segments = SplitRelativePath(relativePath, true);
        VerifyStaging();
        DirectoryHandle? parent = null;
        var path = Paths.GetCreated();
        try
        {
            foreach (var segment in segments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var container = parent ?? _stagingDirectory!;
                container.EnsureValid();
                path = Path.Combine(path, segment);
                // The reserve is checked again before each segment, since every new directory
                // consumes space.
                RequireFreeSpace(_workRoot!, _budget, _hooks, 0L, AndroidBackupStage.Materialization);
                // Segments that already exist are reused; only a failure without an existing entry
                // throws.
                if (!_leases.TryCreateDirectory(path, out var exists) && !exists)
                {
                    throw new IOException(Resources.Messages.DirectoryCreateFailed());
                }

                var child = await DirectoryHandle.OpenAsync(path, cancellationToken).ConfigureAwait(false);
                try
                {
                    _workRoot!.VerifyDescendant(child);
                    container.EnsureValid();
                    _leases.Verify(path);
                }
                catch
                {
                    await child.DisposeAsync().ConfigureAwait(false);
                    throw;
                }

                if (parent != null)
                {
                    await parent.DisposeAsync().ConfigureAwait(false);
                }

                parent = child;
            }

            if (parent == null)
            {
                parent = await DirectoryHandle.OpenAsync(Paths.GetCreated(), cancellationToken).ConfigureAwait(false);
                _workRoot!.VerifyDescendant(parent);
            }

            var result = parent;
            parent = null;
            return result;
        }
        finally
        {
            if (parent != null)
            {
                await parent.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Maps a non-empty relative path to a full path under the staging path without creating
    /// anything. "x/y" becomes staging\x\y. The trailing-separator prefix test rejects the staging
    /// root itself and any sibling whose name starts with the same text.
    /// </summary>
    internal string ResolveSafePath(string relativePath)
    {
        var segments = SplitRelativePath(relativePath, false);
        var fullPath = Path.GetFullPath(Path.Combine(Paths.GetCreated(), Path.Combine(segments)));
        var prefix = Path.TrimEndingDirectorySeparator(Paths.GetCreated()) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(Resources.Messages.PathEscapesStaging());
        }

        return fullPath;
    }

    /// <summary>
    /// Only checks the current free space against the bytes plus the reserve; nothing is recorded,
    /// so repeated calls don't add up.
    /// </summary>
    internal void ReserveSpace(long bytes, AndroidBackupStage stage = AndroidBackupStage.Materialization)
    {
        RequireFreeSpace(_workRoot!, _budget, _hooks, bytes, stage);
    }

    /// <summary>
    /// Opens the lock file inside staging, expecting the given identity; contention is reported
    /// through the progress hook. A null result becomes StagingValidationFailed, and the returned
    /// session keeps a reference to this workspace.
    /// </summary>
    internal FileHandleSession AcquireLockHandle(FileIdentity identity)
    {
        VerifyStaging();
        var handle = ArchiveFile.OpenLocked(_stagingDirectory!, Paths.GetChanged(), identity, ReportLockContention);
        if (handle == null)
        {
            throw StagingValidationFailed();
        }

        return new FileHandleSession(this, handle);
    }

    /// <summary>
    /// Fails with StagingValidationFailed if the lock file exists. Staging is verified before and
    /// after the check, so a change made during it is still caught.
    /// </summary>
    internal void EnsureNotLocked()
    {
        _hooks.ProgressReporter?.Invoke(SlotIndex.Slot15);
        VerifyStaging();
        if (ArchiveFile.Exists(Paths.GetChanged()))
        {
            throw StagingValidationFailed();
        }

        VerifyStaging();
    }

    private static BudgetException StagingValidationFailed()
    {
        return new BudgetException(new AndroidBackupIssue(AndroidBackupIssueCode.StagingValidationFailed, AndroidBackupStage.Manifest,
            null, null, null, null, null, null));
    }

    private static BudgetException ReadyNameConflict()
    {
        return new BudgetException(new AndroidBackupIssue(AndroidBackupIssueCode.ReadyNameConflict, AndroidBackupStage.Commit,
            null, null, null, null, null, null));
    }

    /// <summary>
    /// Only the volume serial is compared against the work root; the file id and path are not
    /// checked.
    /// </summary>
    internal void ValidateIdentity(FileIdentity identity)
    {
        VerifyStaging();
        if (identity.VolumeSerial != _workRoot!.GetIdentity().VolumeSerial)
        {
            throw new IOException(Resources.Messages.VolumeMismatch());
        }
    }

    /// <summary>
    /// Finalizes without publishing, honouring any earlier release request. In disposing mode a
    /// failure still releases resources and marks the workspace disposed before the error is
    /// thrown.
    /// </summary>
    internal async ValueTask DisposeCoreAsync()
    {
        var outcome = await FinalizeCoreAsync(CancellationToken.None, false, _releaseRequested, false, true).ConfigureAwait(false);
        if (!outcome.GetSucceeded())
        {
            throw outcome.GetError() ?? new IOException(Resources.Messages.DisposeFailed());
        }
    }

    /// <summary>
    /// Sets the release flag before disposing; that flag skips the current-path lease check during
    /// commit and makes finalization cancel the authority first.
    /// </summary>
    internal async ValueTask ReleaseAsync()
    {
        _releaseRequested = true;
        await DisposeCoreAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns success or failure instead of throwing. A failure here leaves every resource and
    /// flag in place, so the call can be repeated and resumes where it stopped.
    /// </summary>
    internal ValueTask<Outcome> TryFinalizeAsync(CancellationToken cancellationToken, bool publish, bool release, bool verifyClean = false)
    {
        return FinalizeCoreAsync(cancellationToken, publish, release, verifyClean, false);
    }

    /// <summary>
    /// Runs publish, commit and journal removal under the gate and the authority token. After full
    /// success or a disposing failure, any later call returns the stored result without doing any
    /// work.
    /// </summary>
    private async ValueTask<Outcome> FinalizeCoreAsync(CancellationToken cancellationToken, bool publish, bool release, bool verifyClean, bool disposing)
    {
        // The gate is awaited without the caller's token, so a cancelled caller still gets an
        // outcome instead of skipping the state checks.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return new Outcome(_disposeError == null, _disposeError);
            }

            if (release)
            {
                _releaseRequested = true;
                _authority.Cancel();
            }

            var acquired = false;
            try
            {
                try
                {
                    // Any non-default result from TryAcquire aborts finalization before a single
                    // step runs.
                    if (_authority.TryAcquire(_childToken) != default)
                    {
                        throw new EntryFormat(LockState.Value1, 0, 0);
                    }

                    acquired = true;
                    cancellationToken.ThrowIfCancellationRequested();
                    // The final rename runs only on request, after ready was published, and before
                    // the final rename or the commit has happened.
                    if (publish && _published && !_finalPublished && !_committed)
                    {
                        await PublishFinalAsync(cancellationToken).ConfigureAwait(false);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // Commit must come before journal removal, and FinishSessionAsync rejects an
                    // uncommitted workspace. Each step returns early when its flag is already set,
                    // so a retry resumes where it stopped.
                    await RunCommitAsync(cancellationToken, verifyClean).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    await FinishSessionAsync(cancellationToken, verifyClean).ConfigureAwait(false);
                    if (!_committed || !_journalRemoved)
                    {
                        throw new IOException(Resources.Messages.FinalizeIncomplete());
                    }

                    await ReleaseResourcesAsync().ConfigureAwait(false);
                    Volatile.Write(ref _disposed, 1);
                    return new Outcome(true, null);
                }
                catch (Exception failure)
                {
                    // Without disposing, a failure leaves handles, locks and flags untouched for a
                    // retry; with disposing, the failure is stored and everything is released.
                    if (disposing)
                    {
                        _disposeError = failure;
                        try
                        {
                            await ReleaseResourcesAsync().ConfigureAwait(false);
                        }
                        catch (Exception cleanupFailure)
                        {
                            _disposeError = new AggregateException(failure, cleanupFailure);
                        }

                        Volatile.Write(ref _disposed, 1);
                    }

                    return new Outcome(false, _disposeError ?? failure);
                }
            }
            finally
            {
                // The authority token is released only if TryAcquire succeeded; the release runs
                // whether the steps succeed or fail.
                if (acquired)
                {
                    _authority.Release(_childToken);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        return DisposeCoreAsync();
    }

    /// <summary>
    /// Removes whichever directory the current path names (staging, ready or final). It deletes the
    /// tree's contents through the authority, locks source and current, closes the handles, and
    /// removes the directory entry itself. It then checks that the path is gone. The source lock
    /// stays held afterwards for FinishSessionAsync.
    /// </summary>
    private async ValueTask RunCommitAsync(CancellationToken cancellationToken, bool verifyClean)
    {
        if (_committed)
        {
            return;
        }

        // Removal already happened in an earlier attempt that then failed its existence or clean
        // check; only those checks are repeated.
        if (_stagingRemoved)
        {
            if (ArchiveFile.Exists(CurrentPath))
            {
                throw new IOException(Resources.Messages.StagingNotRemoved());
            }

            if (verifyClean)
            {
                VerifyClean();
            }

            _committed = true;
            return;
        }

        _workRoot!.EnsureValid();
        if ((_sourceDirectory == null || _stagingDirectory == null) && _sourceLock != null && _currentLock != null)
        {
            await ReopenRootsAsync().ConfigureAwait(false);
        }

        var source = _sourceDirectory ?? throw new IOException(Resources.Messages.SourceDirectoryMissing());
        var current = _stagingDirectory ?? throw new IOException(Resources.Messages.StagingDirectoryMissing());
        source.EnsureValid();
        current.EnsureValid();
        _workRoot.VerifyDescendant(current);
        var sourceIdentity = source.GetIdentity();
        var currentIdentity = current.GetIdentity();
        // After a release request the current path's lease is no longer checked.
        if (!_releaseRequested)
        {
            _leases.Verify(CurrentPath);
        }

        cancellationToken.ThrowIfCancellationRequested();
        _hooks.ChildCheckpointCleaner?.Invoke(CurrentPath);
        current.EnsureValid();
        // The tree's contents are removed first; the directory entry itself is removed further
        // down, under locks.
        await using (var tree = current.OpenTarget(_hooks))
        {
            tree.Verify(cancellationToken);
            await _authority.RemoveTreeAsync(tree, cancellationToken, _childToken).ConfigureAwait(false);
        }

        current.EnsureValid();
        cancellationToken.ThrowIfCancellationRequested();
        // The target is opened on the source directory only once and kept in the field, so a
        // retried commit and the journal step reuse it.
        if (_target == null)
        {
            _target = source.OpenTarget(_hooks);
        }

        _target.Verify(cancellationToken);
        _target.EnsureDurable();
        // The source lock is opened before the try, but the finally still disposes it if opening
        // the current lock fails.
        DirectoryLock? sourceLock = await DirectoryLock.OpenAsync(Paths.GetGroup(), CancellationToken.None).ConfigureAwait(false);
        DirectoryLock? currentLock = null;
        try
        {
            currentLock = await DirectoryLock.OpenAsync(CurrentPath, CancellationToken.None).ConfigureAwait(false);
            if (!SameIdentity(sourceIdentity, sourceLock.GetIdentity()) || !SameIdentity(currentIdentity, currentLock.GetIdentity()))
            {
                throw new IOException(Resources.Messages.CommitLockMismatch());
            }

            _sourceLock = sourceLock;
            sourceLock = null;
            _currentLock = currentLock;
            currentLock = null;
            await _stagingDirectory.DisposeAsync().ConfigureAwait(false);
            _stagingDirectory = null;
            await _sourceDirectory.DisposeAsync().ConfigureAwait(false);
            _sourceDirectory = null;
            VerifySourceLock();
            _currentLock.Verify(CurrentPath);
            _hooks.ProgressReporter?.Invoke(SlotIndex.Slot11);
            // The entry is opened by its name inside the source directory and must still be the
            // same directory, and not a reparse point, before it is removed.
            await using (var entry = BackupArchive.Open(_target, Path.GetFileName(Path.TrimEndingDirectorySeparator(CurrentPath)), currentIdentity))
            {
                if (entry.GetIdentity().VolumeSerial != currentIdentity.VolumeSerial
                    || entry.GetIdentity().FileId != currentIdentity.FileId
                    || !entry.IsDirectory()
                    || entry.IsReparsePoint())
                {
                    throw new IOException(Resources.Messages.StagingEntryMismatch());
                }

                _authority.Remove(entry, _childToken);
            }

            await _currentLock.DisposeAsync().ConfigureAwait(false);
            _currentLock = null;
            // Staging is marked removed before the existence check, so if that check fails, a
            // retry doesn't try to remove it again.
            _stagingRemoved = true;
            _hooks.ProgressReporter?.Invoke(SlotIndex.Slot26);
            if (ArchiveFile.Exists(CurrentPath))
            {
                throw new IOException(Resources.Messages.StagingNotRemoved());
            }

            if (verifyClean)
            {
                VerifyClean();
            }

            _committed = true;
        }
        finally
        {
            if (currentLock != null)
            {
                await currentLock.DisposeAsync().ConfigureAwait(false);
            }

            if (sourceLock != null)
            {
                await sourceLock.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Closes the journal stream, then removes the journal file through the commit target by its
    /// recorded identity. It needs a finished commit and the source lock that commit left held.
    /// </summary>
    private async ValueTask FinishSessionAsync(CancellationToken cancellationToken, bool verifyClean)
    {
        if (_journalRemoved)
        {
            return;
        }

        if (!_committed)
        {
            throw new IOException(Resources.Messages.CommitNotFinished());
        }

        var sourceLock = _sourceLock ?? throw new IOException(Resources.Messages.JournalSourceLockMissing());
        var target = _target ?? throw new ExtractionException(RecordKind.Value7);
        sourceLock.Verify(Paths.GetGroup());
        target.Verify(cancellationToken);
        target.EnsureDurable();
        if (verifyClean)
        {
            VerifyClean();
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The stream is cleared from the field before closing, so a later release doesn't close it
        // a second time.
        if (_journalStream != null)
        {
            _journalClosedHere = true;
            var journal = _journalStream;
            _journalStream = null;
            await CloseJournalAsync(journal).ConfigureAwait(false);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A missing journal counts as removed only when this method closed the stream; otherwise
        // it fails with JournalMissing.
        if (!ArchiveFile.Exists(Paths.GetMode()))
        {
            if (!_journalClosedHere)
            {
                throw new IOException(Resources.Messages.JournalMissing());
            }

            _journalRemoved = true;
            return;
        }

        await using (var entry = BackupArchive.Open(target, Path.GetFileName(Paths.GetMode()), _journalIdentity))
        {
            // The entry must be the same non-directory, non-reparse file that was written at open
            // before the authority removes it.
            if (entry.GetIdentity().VolumeSerial != _journalIdentity.VolumeSerial
                || entry.GetIdentity().FileId != _journalIdentity.FileId
                || entry.IsDirectory()
                || entry.IsReparsePoint())
            {
                throw new IOException(Resources.Messages.JournalEntryMismatch());
            }

            _authority.Remove(entry, _childToken);
        }

        if (ArchiveFile.Exists(Paths.GetMode()))
        {
            throw new IOException(Resources.Messages.JournalNotRemoved());
        }

        if (verifyClean)
        {
            VerifyClean();
        }

        _journalRemoved = true;
    }

    /// <summary>
    /// Staging, ready and final paths must all be absent; any one of them still present fails the
    /// check.
    /// </summary>
    private void VerifyClean()
    {
        if (ArchiveFile.Exists(Paths.GetCreated()) || ArchiveFile.Exists(Paths.GetModified()) || ArchiveFile.Exists(Paths.GetAccessed()))
        {
            throw new IOException(Resources.Messages.StagingNotClean());
        }
    }

    /// <summary>
    /// The journal is closed inside the try, so the finally still disposes handles, locks, target,
    /// work root and leases even if closing the journal throws.
    /// </summary>
    private async ValueTask ReleaseResourcesAsync()
    {
        try
        {
            if (_journalStream != null)
            {
                var journal = _journalStream;
                _journalStream = null;
                await CloseJournalAsync(journal).ConfigureAwait(false);
            }
        }
        finally
        {
            if (_sourceDirectory != null)
            {
                await _sourceDirectory.DisposeAsync().ConfigureAwait(false);
                _sourceDirectory = null;
            }

            if (_stagingDirectory != null)
            {
                await _stagingDirectory.DisposeAsync().ConfigureAwait(false);
                _stagingDirectory = null;
            }

            if (_currentLock != null)
            {
                await _currentLock.DisposeAsync().ConfigureAwait(false);
                _currentLock = null;
            }

            if (_target != null)
            {
                await _target.DisposeAsync().ConfigureAwait(false);
                _target = null;
            }

            if (_sourceLock != null)
            {
                await _sourceLock.DisposeAsync().ConfigureAwait(false);
                _sourceLock = null;
            }

            if (_workRoot != null)
            {
                await _workRoot.DisposeAsync().ConfigureAwait(false);
                _workRoot = null;
            }

            _leases.Dispose();
        }
    }

    /// <summary>
    /// Recovers the directory handles from held locks. The current lock's parent must be the source
    /// directory, e.g. source\&lt;ready-name&gt; has parent source. Both directories are reopened
    /// and matched to the locks, the current path takes the reopened path, and the locks are
    /// dropped.
    /// </summary>
    private async ValueTask ReopenRootsAsync()
    {
        var sourceLock = _sourceLock ?? throw new IOException(Resources.Messages.SourceLockMissing());
        var currentLock = _currentLock ?? throw new IOException(Resources.Messages.CurrentLockMissing());
        sourceLock.Verify(Paths.GetGroup());
        var lockedPath = currentLock.GetPath();
        var sourcePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Paths.GetGroup()));
        var currentPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(lockedPath));
        if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(currentPath) ?? string.Empty), sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(Resources.Messages.CurrentPathOutsideSource());
        }

        DirectoryHandle? source = null;
        DirectoryHandle? current = null;
        try
        {
            source = await DirectoryHandle.OpenAsync(Paths.GetGroup(), CancellationToken.None).ConfigureAwait(false);
            current = await DirectoryHandle.OpenAsync(currentPath, CancellationToken.None).ConfigureAwait(false);
            if (!SameIdentity(sourceLock.GetIdentity(), source.GetIdentity())
                || current.GetIdentity().VolumeSerial != currentLock.GetIdentity().VolumeSerial
                || current.GetIdentity().FileId != currentLock.GetIdentity().FileId)
            {
                throw new IOException(Resources.Messages.ReopenedRootsMismatch());
            }

            _workRoot!.VerifyDescendant(current);
            _currentPath = current.GetPath();
            _sourceDirectory = source;
            source = null;
            _stagingDirectory = current;
            current = null;
            await ReleaseBundlesAsync().ConfigureAwait(false);
            _sourceDirectory.EnsureValid();
            _stagingDirectory.EnsureValid();
        }
        finally
        {
            if (current != null)
            {
                await current.DisposeAsync().ConfigureAwait(false);
            }

            if (source != null)
            {
                await source.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Turns a relative path into segments. Empty input gives no segments only when allowEmpty is
    /// set; otherwise whitespace, rooted or fully qualified paths, and segments that are reserved
    /// names or contain ':' are all rejected. For example "a\\b//c" yields a, b, c, while "/a" and
    /// "C:x" throw.
    /// </summary>
    private static string[] SplitRelativePath(string relativePath, bool allowEmpty)
    {
        if (allowEmpty && string.IsNullOrEmpty(relativePath))
        {
            return Array.Empty<string>();
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath, Resources.Messages.RelativePathParamName());
        var rooted = Path.IsPathFullyQualified(relativePath) || relativePath[0] is '/' or '\\';
        if (rooted)
        {
            throw new IOException(Resources.Messages.RootedPathRejected());
        }

        var segments = relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || Array.Exists(segments, static segment =>
                segment == Resources.Messages.CurrentDirectorySegment()
                || segment == Resources.Messages.ParentDirectorySegment()
                || segment.IndexOf(':') >= 0))
        {
            throw new IOException(Resources.Messages.InvalidPathSegment());
        }

        return segments;
    }

    /// <summary>
    /// Creates a directory, or accepts an existing one when allowed. It opens it briefly to confirm
    /// it lies under the parent and holds a lease, then closes the handle.
    /// </summary>
    private static async ValueTask CreateDirectoryAsync(DirectoryHandle parent, string path, ArchiveWriter leases, bool allowExisting, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        parent.EnsureValid();
        if (!leases.TryCreateDirectory(path, out var exists) && (!exists || !allowExisting))
        {
            throw new IOException(Resources.Messages.DirectoryCreateFailed());
        }

        await using (var created = await DirectoryHandle.OpenAsync(path, cancellationToken).ConfigureAwait(false))
        {
            parent.VerifyDescendant(created);
            leases.Verify(path);
        }
    }

    /// <summary>
    /// Fails unless the probed free bytes cover the request plus the budget's reserve. For 4096
    /// bytes and a reserve R, required is 4096 + R. A sum that would overflow counts as a shortfall
    /// and is reported with required set to long.MaxValue.
    /// </summary>
    private static void RequireFreeSpace(DirectoryHandle root, BudgetLedger budget, TreeMigrationPlan hooks, long bytes, AndroidBackupStage stage)
    {
        if (bytes < 0L)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.BytesParamName());
        }

        root.EnsureValid();
        var available = hooks.AvailableSpaceProbe.Invoke(root.GetPath());
        // A negative probe result is treated as invalid input, not as a shortfall.
        if (available < 0L)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.AvailableBytesParamName());
        }

        long required;
        var overflowed = false;
        try
        {
            required = checked(bytes + budget.Limits.MinimumFreeSpaceReserveBytes);
        }
        catch (OverflowException)
        {
            required = long.MaxValue;
            overflowed = true;
        }

        if (overflowed || available < required)
        {
            throw new BudgetException(new AndroidBackupIssue(AndroidBackupIssueCode.FreeSpaceReserveExceeded, stage,
                null, null, AndroidBackupBudgetDimension.FreeSpaceReserveBytes, available, required, null));
        }
    }

    /// <summary>
    /// Requires volume serial, file id and a case-insensitive path match; checks across a rename
    /// compare only serial and file id.
    /// </summary>
    private static bool SameIdentity(FileIdentity expected, FileIdentity actual)
    {
        return expected.VolumeSerial == actual.VolumeSerial
            && expected.FileId == actual.FileId
            && string.Equals(expected.Path, actual.Path, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the inner Win32Exception's native code first; without one, an IOException is tested
    /// against its HResult. Only these listed codes map to ReadyNameConflict.
    /// </summary>
    private static bool IsNameCollision(Exception exception)
    {
        if (exception.InnerException is Win32Exception win32)
        {
            return win32.NativeErrorCode is 80 or 183;
        }

        return exception is IOException && exception.HResult is -2147024816 or -2147024713;
    }

    private static BudgetException UnsupportedPlatform()
    {
        return new BudgetException(new AndroidBackupIssue(AndroidBackupIssueCode.WorkRootSecurityProfileUnsupported, AndroidBackupStage.Materialization,
            null, null, null, null, null, null));
    }

    /// <summary>
    /// A FileNotFoundException is ignored; other delete failures propagate.
    /// </summary>
    private static void DeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (FileNotFoundException)
        {
        }
    }

    /// <summary>
    /// The handle is captured before the stream is disposed and then disposed in a finally, so it
    /// is closed even if disposing the stream throws.
    /// </summary>
    private static async ValueTask CloseJournalAsync(FileStream stream)
    {
        var handle = stream.SafeFileHandle;
        try
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            handle.Dispose();
        }
    }

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new ObjectDisposedException(Resources.Messages.WorkspaceObjectName());
        }
    }

    /// <summary>
    /// Passed to OpenLocked as a callback, so contention on the lock file is reported through the
    /// progress hook.
    /// </summary>
    private void ReportLockContention()
    {
        _hooks.ProgressReporter?.Invoke(SlotIndex.Slot14);
    }

    /// <summary>
    /// Needs a held source lock; commit calls it only after assigning one.
    /// </summary>
    private void VerifySourceLock()
    {
        _sourceLock!.Verify(Paths.GetGroup());
    }
}
