/*
 * Creates a fresh, uniquely named operation folder under an existing base folder, checks that it
 * is empty of its two work folders, records the file identity of each, and later removes them
 * under identity checks. CreateAsync is the only way to build an instance; it opens handles and
 * targets in a fixed order and, on any failure, disposes whatever it had opened and rethrows every
 * error. The S1 folder is removed either by RunOperationAsync, which runs at most once, or, once a
 * lease has been issued, by waiting on that lease. DisposeAsync runs CleanupAsync once, tearing
 * down inner folders and handles before outer ones and collecting every failure instead of
 * stopping at the first.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using AndroidBackupCrypto;
using Backup;
using Messages = global::Resources.Messages;

namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

/// <summary>
/// 原始 Android 备份上的单一临时文件系统所有权根。
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AndroidBackupOwnedOperationRoot : IAsyncDisposable
{
    // 操作 ID 是 GUID 字面量text("D")，派生名称是整个受管副本树的结构契约。
    private const string OperationDirectoryPrefix = "xmi3-main-wechat-";

    /// <summary>
    /// Lowercase hex of the SHA-256 of a fixed ASCII string, so it is always 64 characters and the
    /// same for every instance; it is passed into every child identity token.
    /// </summary>
    private static readonly string WorkDirectoryGuardIdentity =
        Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("xmi3-main"))).ToLowerInvariant();

    /// <summary>
    /// Guards the memoized cleanup tasks and the lease fields, so concurrent callers all share one
    /// task instead of starting removal twice.
    /// </summary>
    private readonly object _cleanupSync = new();
    private readonly TreeMigrationPlan _defaultPlan =
        new(null, null, null, null, null, null, default(long?), null, null);
    private readonly ArchiveWriter _archiveWriter;
    private readonly AuthorityVerifier _authorityVerifier;
    private readonly ChildIdentityToken _childIdentity;
    /// <summary>
    /// The four handle and target fields are nullable because cleanup clears each one before
    /// disposing it, so a field that is already null means it has been handled.
    /// </summary>
    private DirectoryHandle? _baseDirectory;
    private DirectoryHandle? _operationDirectory;
    private BackupTarget? _baseTarget;
    private BackupTarget? _operationTarget;
    private readonly FileIdentity _operationDirectoryIdentity;
    private readonly FileIdentity _transferWorkIdentity;
    private readonly FileIdentity _s1WorkIdentity;
    /// <summary>
    /// Memoized S1 removal, set on the first RunOperationAsync call and returned to every later
    /// caller.
    /// </summary>
    private Task? _firstPhaseCleanup;
    /// <summary>
    /// Memoized full cleanup, set on the first DisposeAsync call; once it is set, no S1 lease can
    /// be issued.
    /// </summary>
    private Task? _cleanup;
    private bool _s1CleanupLeaseIssued;
    private AndroidBackupOwnedOperationS1CleanupLease? _s1CleanupLease;
    private readonly string _operationRoot;
    private readonly string _transferWorkRoot;
    private readonly string _s1WorkRoot;

    /// <summary>由 <see cref="CreateAsync"/> 构造。</summary>
    private AndroidBackupOwnedOperationRoot(
        ArchiveWriter archiveWriter,
        DirectoryHandle baseDirectory,
        DirectoryHandle operationDirectory,
        BackupTarget baseTarget,
        BackupTarget operationTarget,
        FileIdentity operationDirectoryIdentity,
        FileIdentity transferWorkIdentity,
        FileIdentity s1WorkIdentity,
        string operationRoot,
        string transferWorkRoot,
        string s1WorkRoot,
        string operationId)
    {
        _archiveWriter = archiveWriter;
        _baseDirectory = baseDirectory;
        _operationDirectory = operationDirectory;
        _baseTarget = baseTarget;
        _operationTarget = operationTarget;
        _operationDirectoryIdentity = operationDirectoryIdentity;
        _transferWorkIdentity = transferWorkIdentity;
        _s1WorkIdentity = s1WorkIdentity;
        _authorityVerifier = new AuthorityVerifier(_defaultPlan, archiveWriter, Flag.Value0, 64);
        // The token binds the base directory's values to the guard identity, to the hex SHA-256 of
        // the UTF-8 operation root and to the GUID, so it differs for every operation folder.
        _childIdentity = new ChildIdentityToken(
            baseDirectory.GetIdentity().VolumeSerial,
            baseDirectory.GetIdentity().FileId,
            WorkDirectoryGuardIdentity,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(operationRoot))).ToLowerInvariant(),
            operationId);
        _operationRoot = operationRoot;
        _transferWorkRoot = transferWorkRoot;
        _s1WorkRoot = s1WorkRoot;
    }

    /// <summary>操作 ID 的规范化绝对根。</summary>
    public string OperationRoot => _operationRoot;

    /// <summary>owned 传输临时根。</summary>
    public string TransferWorkRoot => _transferWorkRoot;

    /// <summary>owned S1 临时根。</summary>
    public string S1WorkRoot => _s1WorkRoot;

    /// <summary>
    /// 建立临时根与操作 ID 字段边界。
    /// </summary>
    public static async ValueTask<AndroidBackupOwnedOperationRoot> CreateAsync(
        string operationBaseRoot,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace input fails here, before any path is resolved.
        ArgumentException.ThrowIfNullOrWhiteSpace(operationBaseRoot);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        // The path becomes absolute and loses its trailing separator, for example "C:\work\"
        // becomes "C:\work", so that later names are joined onto a stable base.
        string normalizedBase = Path.TrimEndingDirectorySeparator(Path.GetFullPath(operationBaseRoot));
        if (!Directory.Exists(normalizedBase))
        {
            throw new DirectoryNotFoundException(normalizedBase);
        }
        // Every resource starts as null so that the catch block can dispose exactly those that
        // were already opened.
        DirectoryHandle? baseDirectory = null;
        DirectoryHandle? operationDirectory = null;
        BackupTarget? baseTarget = null;
        BackupTarget? operationTarget = null;
        ArchiveWriter? archiveWriter = null;
        AndroidBackupOwnedOperationRoot? root = null;
        try
        {
            // A failure from here on is handled by the catch block, which releases any handle or
            // target that was already opened.
            baseDirectory = await DirectoryHandle.OpenRootAsync(normalizedBase, cancellationToken).ConfigureAwait(false);
            archiveWriter = ArchiveWriter.Create();

            string operationId = Guid.NewGuid().ToString("D");
            string operationDirectoryName = OperationDirectoryPrefix + operationId;

            baseTarget = baseDirectory.OpenTarget(
                new TreeMigrationPlan(null, null, null, null, null, null, default(long?), null, null));
            string operationPath = baseTarget.GetChildPath(operationDirectoryName);
            // The check must succeed and report that the name does not exist yet, so a fresh GUID
            // that somehow collides with an existing entry stops creation instead of reusing that
            // entry.
            if (!archiveWriter.TryCreateDirectory(operationPath, out bool exists) || exists)
            {
                throw new IOException("原始操作根的已打开临时资格必须精确匹配父目录句柄。");
            }

            // The identity is taken through the base target before the folder is opened by path,
            // so the comparison below can show whether the path still leads to the same directory.
            FileIdentity operationDirectoryIdentity = baseTarget.GetChildIdentity(operationDirectoryName);
            operationDirectory = await DirectoryHandle.OpenAsync(operationPath, cancellationToken).ConfigureAwait(false);
            // If the directory opened by path differs from the one recorded through the parent,
            // another directory has taken the name, and creation stops.
            EnsureRootComponentIdentity(operationDirectoryIdentity, operationDirectory.GetIdentity());
            baseDirectory.VerifyDescendant(operationDirectory);
            archiveWriter.Verify(operationDirectory.GetPath());

            operationTarget = operationDirectory.OpenTarget(
                new TreeMigrationPlan(null, null, null, null, null, null, default(long?), null, null));
            string transferWorkRoot = operationTarget.GetChildPath(Messages.boc());
            string s1WorkRoot = operationTarget.GetChildPath(Messages.bBY());
            // Both work folder names must pass the check and must not exist yet, so the operation
            // folder starts with neither of them.
            if (!archiveWriter.TryCreateDirectory(transferWorkRoot, out exists) || exists
                || !archiveWriter.TryCreateDirectory(s1WorkRoot, out exists) || exists)
            {
                throw new IOException(Messages.boD());
            }

            FileIdentity transferWorkIdentity = operationTarget.GetChildIdentity(Messages.boc());
            FileIdentity s1WorkIdentity = operationTarget.GetChildIdentity(Messages.bBY());

            // Once the constructor returns, the instance owns every handle and target passed to
            // it.
            root = new AndroidBackupOwnedOperationRoot(
                archiveWriter,
                baseDirectory,
                operationDirectory,
                baseTarget,
                operationTarget,
                operationDirectoryIdentity,
                transferWorkIdentity,
                s1WorkIdentity,
                operationDirectory.GetPath(),
                transferWorkRoot,
                s1WorkRoot,
                operationId);
            // The locals are cleared after ownership moves to the instance, so nothing that the
            // instance owns is disposed twice.
            baseDirectory = null;
            operationDirectory = null;
            baseTarget = null;
            operationTarget = null;
            archiveWriter = null;
            return root;
        }
        catch (Exception firstFailure)
        {
            var failures = new List<Exception>();
            // The original failure always goes into the list first, so the method always throws:
            // it rethrows that failure alone if cleanup adds nothing, or else throws an
            // AggregateException holding it and every cleanup error.
            AddCleanupFailures(failures, firstFailure);
            if (root is not null)
            {
                try
                {
                    await root.DisposeAsync();
                }
                catch (Exception cleanupFailure)
                {
                    AddCleanupFailures(failures, cleanupFailure);
                }
            }

            // Resources are released inner to outer: operation target, base target, operation
            // directory, base directory, then the writer; each step keeps going after a failure in
            // an earlier one.
            await DisposeLeaseAndAddFailuresAsync(operationTarget, failures, null);
            await DisposeLeaseAndAddFailuresAsync(baseTarget, failures, null);
            await DisposeLeaseAndAddFailuresAsync(operationDirectory, failures, null);
            await DisposeLeaseAndAddFailuresAsync(baseDirectory, failures, null);
            try
            {
                archiveWriter?.Dispose();
            }
            catch (Exception cleanupFailure)
            {
                AddCleanupFailures(failures, cleanupFailure);
            }

            ThrowIfFailures(failures);
            throw;
        }
    }

    /// <summary>
    /// Can succeed only once, and only before DisposeAsync has started; after that, S1 removal is
    /// left to the lease instead of this root.
    /// </summary>
    public AndroidBackupOwnedOperationS1CleanupLease IssueS1CleanupLease()
    {
        lock (_cleanupSync)
        {
            // Checked under the lock, so a lease can never be issued after CleanupAsync has read
            // the lease field.
            if (_cleanup is not null || _s1CleanupLeaseIssued)
            {
                throw new InvalidOperationException("操作根的 S1 清理许可只能标记一次。");
            }

            _s1CleanupLeaseIssued = true;
            _s1CleanupLease = new AndroidBackupOwnedOperationS1CleanupLease(this);
            return _s1CleanupLease;
        }
    }

    internal ValueTask RunOperationAsync()
    {
        lock (_cleanupSync)
        {
            // The removal starts while the lock is held and runs synchronously up to its first
            // await; the task is stored so that later calls share the same result or failure.
            _firstPhaseCleanup ??= RemoveWorkDirectoryAsync(
                Messages.bBY(),
                _s1WorkIdentity);
            return new ValueTask(_firstPhaseCleanup);
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        lock (_cleanupSync)
        {
            // Repeated or concurrent disposal calls all await the same task, so each caller sees
            // the same outcome, and cleanup failures reach every awaiter.
            _cleanup ??= CleanupAsync();
            return new ValueTask(_cleanup);
        }
    }

    private async Task CleanupAsync()
    {
        var failures = new List<Exception>();
        try
        {
            // The lease is read once under the lock; when no lease was issued, S1 removal runs
            // here, and otherwise cleanup waits for the lease holder to finish.
            AndroidBackupOwnedOperationS1CleanupLease? s1CleanupLease;
            lock (_cleanupSync)
            {
                s1CleanupLease = _s1CleanupLease;
            }

            if (s1CleanupLease is null)
            {
                await RunOperationAsync().ConfigureAwait(false);
            }
            else
            {
                await s1CleanupLease.AwaitOwnerTerminal().ConfigureAwait(false);
            }
        }
        catch (Exception cleanupFailure)
        {
            AddCleanupFailures(failures, cleanupFailure);
        }

        // Each step below has its own try block, so a failed step is recorded and the later ones
        // still run; the operation folder can be removed only after both work folders have been
        // removed and its handles released.
        try
        {
            await RemoveWorkDirectoryAsync(Messages.boc(), _transferWorkIdentity).ConfigureAwait(false);
        }
        catch (Exception cleanupFailure)
        {
            AddCleanupFailures(failures, cleanupFailure);
        }

        await DisposeLeaseAndAddFailuresAsync(
            _operationTarget,
            failures,
            SetOperationTargetForCleanup);
        await DisposeLeaseAndAddFailuresAsync(
            _operationDirectory,
            failures,
            SetOperationDirectoryForCleanup);

        try
        {
            await RemoveOperationDirectoryAsync().ConfigureAwait(false);
        }
        catch (Exception cleanupFailure)
        {
            AddCleanupFailures(failures, cleanupFailure);
        }

        await DisposeLeaseAndAddFailuresAsync(
            _baseTarget,
            failures,
            SetBaseTargetForCleanup);
        await DisposeLeaseAndAddFailuresAsync(
            _baseDirectory,
            failures,
            SetBaseDirectoryForCleanup);
        try
        {
            _archiveWriter.Dispose();
        }
        catch (Exception cleanupFailure)
        {
            AddCleanupFailures(failures, cleanupFailure);
        }

        // Throws nothing when every step succeeded, the single failure when there was one, or an
        // AggregateException holding them all.
        ThrowIfFailures(failures);
    }

    private async Task RemoveWorkDirectoryAsync(
        string workDirectoryName,
        FileIdentity workDirectoryIdentity)
    {
        // A non-default result from the verifier for this child identity stops removal before
        // anything is touched; past this point, the finally block always calls Release with the same
        // identity, even after an early return or a failure.
        if (_authorityVerifier.TryAcquire(_childIdentity) != default)
        {
            throw new IOException(Messages.bOy());
        }

        try
        {
            // The operation directory handle is cleared and disposed before removal, so after the
            // first removal, cleanup finds that field already null and skips it.
            DirectoryHandle? operationDirectory = _operationDirectory;
            _operationDirectory = null;
            if (operationDirectory is not null)
            {
                await operationDirectory.DisposeAsync().ConfigureAwait(false);
            }

            BackupTarget operationTarget = _operationTarget
                ?? throw new ObjectDisposedException(Messages.bOZ());
            operationTarget.EnsureDurable();
            operationTarget.Verify(CancellationToken.None);
            // A work folder that is already gone counts as removed, so removal does nothing when
            // it is called for a folder that no longer exists.
            if (!operationTarget.ChildExists(workDirectoryName))
            {
                return;
            }

            // The folder is opened with the identity recorded at creation; if the two checks on
            // the archive fail, it is a different directory, and nothing inside it is removed.
            await using (BackupArchive archive = BackupArchive.Open(operationTarget, workDirectoryName, workDirectoryIdentity))
            {
                if (!archive.IsDirectory() || archive.IsReparsePoint())
                {
                    throw new IOException(Messages.bOz());
                }

                _archiveWriter.Verify(archive.Path);
                await using (BackupTarget child = archive.OpenTarget(_defaultPlan))
                {
                    await _authorityVerifier.RemoveTreeAsync(child, CancellationToken.None, _childIdentity).ConfigureAwait(false);
                }

                archive.EnsureUnchanged();
                operationTarget.EnsureDurable();
                _authorityVerifier.Remove(archive, _childIdentity);
            }

            // The name must be gone once the archive has been disposed; if it is still present,
            // removal counts as failed and throws.
            if (operationTarget.ChildExists(workDirectoryName))
            {
                throw new IOException(Messages.boA());
            }
        }
        finally
        {
            _authorityVerifier.Release(_childIdentity);
        }
    }

    private async Task RemoveOperationDirectoryAsync()
    {
        if (_authorityVerifier.TryAcquire(_childIdentity) != default)
        {
            throw new IOException(Messages.bOy());
        }

        try
        {
            BackupTarget baseTarget = _baseTarget
                ?? throw new ObjectDisposedException(Messages.bOZ());
            baseTarget.EnsureDurable();
            baseTarget.Verify(CancellationToken.None);
            // The name comes from the last component of the operation root, which works only
            // because that root has no trailing separator; for "C:\work\x", for example, it is
            // "x".
            string operationDirectoryName = Path.GetFileName(OperationRoot);
            if (!baseTarget.ChildExists(operationDirectoryName))
            {
                return;
            }

            // The same identity-checked sequence as for the work folders, but against the base
            // target and the identity recorded for the operation folder when it was created.
            await using (BackupArchive archive = BackupArchive.Open(baseTarget, operationDirectoryName, _operationDirectoryIdentity))
            {
                if (!archive.IsDirectory() || archive.IsReparsePoint())
                {
                    throw new IOException("操作根组件身份精确校验失败：组件已抢跑。");
                }

                await using (BackupTarget child = archive.OpenTarget(_defaultPlan))
                {
                    await _authorityVerifier.RemoveTreeAsync(child, CancellationToken.None, _childIdentity).ConfigureAwait(false);
                }

                archive.EnsureUnchanged();
                baseTarget.EnsureDurable();
                _authorityVerifier.Remove(archive, _childIdentity);
            }

            if (baseTarget.ChildExists(operationDirectoryName))
            {
                throw new IOException(Messages.boa());
            }
        }
        finally
        {
            _authorityVerifier.Release(_childIdentity);
        }
    }

    private static void EnsureRootComponentIdentity(
        FileIdentity expected,
        FileIdentity opened)
    {
        // All three components must match, and only the third is compared without regard to case;
        // one mismatch means a different directory.
        if (expected.VolumeSerial != opened.VolumeSerial
            || expected.FileId != opened.FileId
            || !string.Equals(expected.Path, opened.Path, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("操作根组件身份精确校验失败：组件已抢跑。");
        }
    }

    /// <summary>
    /// Nested AggregateExceptions are flattened recursively; for example, Aggregate(Aggregate(e1,
    /// e2), e3) adds e1, e2 and e3 in that order.
    /// </summary>
    private static void AddCleanupFailures(List<Exception> failures, Exception exception)
    {
        if (exception is AggregateException aggregate)
        {
            foreach (Exception inner in aggregate.InnerExceptions)
            {
                AddCleanupFailures(failures, inner);
            }
        }
        else
        {
            failures.Add(exception);
        }
    }

    private static void ThrowIfFailures(IReadOnlyList<Exception> failures)
    {
        if (failures.Count == 1)
        {
            // With one failure it is rethrown with its original stack trace rather than being
            // wrapped.
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }

        if (failures.Count > 1)
        {
            throw new AggregateException(failures);
        }
    }

    private void SetOperationTargetForCleanup(BackupTarget? operationTarget)
    {
        _operationTarget = operationTarget;
    }

    private void SetOperationDirectoryForCleanup(DirectoryHandle? operationDirectory)
    {
        _operationDirectory = operationDirectory;
    }

    private void SetBaseTargetForCleanup(BackupTarget? baseTarget)
    {
        _baseTarget = baseTarget;
    }

    private void SetBaseDirectoryForCleanup(DirectoryHandle? baseDirectory)
    {
        _baseDirectory = baseDirectory;
    }

    private static async ValueTask DisposeLeaseAndAddFailuresAsync<T>(
        T? value,
        List<Exception> failures,
        Action<T>? release)
        where T : class, IAsyncDisposable
    {
        // The owner's field is cleared before disposal, so even when DisposeAsync throws, a later
        // cleanup run will not dispose the same object again; the value was already captured as an
        // argument, so it is still disposed here.
        release?.Invoke(null!);
        if (value is null)
        {
            return;
        }

        try
        {
            // A failure during disposal is recorded instead of thrown, so the caller's later
            // cleanup steps still run.
            await value.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception cleanupFailure)
        {
            AddCleanupFailures(failures, cleanupFailure);
        }
    }
}
