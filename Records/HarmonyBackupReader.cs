/*
 * Turns a Harmony backup folder into a prepared WeChat recovery session. PrepareAsync keeps a read
 * handle on the folder's guard file for the whole run. It checks the manifest and password, then
 * snapshots the WeChat module files and hashes them into a content fingerprint. It extracts those
 * modules into a fresh folder and re-snapshots to confirm the source did not change meanwhile. It
 * then picks one account, reads it, and LoadAccountAsync writes contacts, sessions, avatars, group
 * members, messages, SNS posts and deleted-record evidence into an offline store inside a staging
 * layout; expected library errors become BackupRecoveryException with a user-facing message.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AdbBackup;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.HuaweiBackup;
using WeChatDecrypt.Recovery.Core.HarmonyWechat;
using WeChatDecrypt.Recovery.Core.Models;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using UiStrings = Localization.UiStrings;

namespace Records;

internal static class HarmonyBackupReader
{
    internal const string HarmonyAlitaSource = "harmony-alita";
    private const string WechatPackageName = "com.tencent.wechat";
    private const string DirectoryPrefix = "harmony-next-s1-";

    /// <summary>
    /// True when the name equals the WeChat module name or starts with the WeChat module prefix,
    /// both compared without regard to case.
    /// </summary>
    internal static bool IsWechatModuleName(string moduleName)
    {
        return moduleName.Equals(UiStrings.WechatModuleName, StringComparison.OrdinalIgnoreCase)
            || moduleName.StartsWith(UiStrings.WechatModulePrefix, StringComparison.OrdinalIgnoreCase);
    }

    internal static async Task<AndroidWechatBackupPrepareResult> PrepareAsync(
        string hbFile,
        string? password,
        string derivedDbDirectory,
        string derivedWorkDirectory,
        IProgress<string>? status,
        IProgress<AndroidWechatBackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The guard stream stays open until the outer finally, so the guard file is held for the
        // whole preparation; it is also the one file EnumerateModuleFiles always adds to the
        // fingerprint.
        FileStream sourceGuard = OpenSourceGuard(hbFile);
        try
        {
            HarmonyNextBackupManifest manifest = InspectManifest(hbFile);
            ValidateManifestForCoreBoundary(manifest, password);

            // Only modules whose names pass IsWechatModuleName are snapshotted and extracted; a
            // manifest without any of them stops here.
            var wechatModules = manifest.Modules.Where(m => IsWechatModuleName(m.ModuleName)).ToArray();
            if (wechatModules.Length == 0)
                throw new BackupRecoveryException(UiStrings.NoWechatData, null);
            string parentPath = Path.GetFullPath(derivedDbDirectory);
            // A new GUID in "N" form (32 hex digits, no dashes) gives every run its own extraction
            // folder, so repeated runs do not share files.
            string token = UiStrings.DerivedDirectoryPrefix + Guid.NewGuid().ToString("N");
            string packageDirectory = Path.Combine(parentPath, token);
            BackupSession? prepared = null;
            try
            {
                status?.Report(UiStrings.PreparingRecoveredWechatDatabase);
                // First snapshot: ordinal-sorted relative paths with length and last write time
                // for the guard file and every file under each module directory.
                var firstFiles = EnumerateModuleFiles(hbFile, wechatModules, cancellationToken);
                // Reads every snapshotted source file and hashes it into the fingerprint; the
                // actual extraction is the next step, and the fingerprint is later passed to
                // ResolveAccountRoot and stored on the session.
                string extractionFingerprint = await ExtractModulesAndFingerprintAsync(
                    hbFile,
                    firstFiles,
                    progress,
                    cancellationToken).ConfigureAwait(false);
                status?.Report(UiStrings.ExtractingWechatData);
                ExtractModules(
                    hbFile,
                    password,
                    packageDirectory,
                    wechatModules,
                    cancellationToken);
                // PackageFile is a record, so SequenceEqual compares relative path, full path,
                // length and write time entry by entry; any file added, removed or touched between
                // the first snapshot and now aborts the run.
                if (!firstFiles.SequenceEqual(EnumerateModuleFiles(hbFile, wechatModules, cancellationToken)))
                    throw new BackupRecoveryException(UiStrings.BackupFilesChanged, null);

                // Among accounts with at least one message shard, a non-clone beats a clone, then
                // a strong owner match beats a weak one, then more shards win; so a non-clone weak
                // account with 5 shards outranks a clone strong account with 9, and accounts with
                // no shards are never chosen.
                HarmonyAlitaAccount? bestAccount = HarmonyAlitaWechatReader.DiscoverAccounts(packageDirectory)
                    .Where(account => account.MessageShardPaths.Count > 0)
                    .OrderBy(account => account.IsClone)
                    .ThenByDescending(account => account.IsStrongOwnerMatch)
                    .ThenByDescending(account => account.MessageShardPaths.Count)
                    .FirstOrDefault();
                if (bestAccount is null)
                    throw new BackupRecoveryException(UiStrings.NoWechatData, null);

                status?.Report(UiStrings.ReadingWechatData);
                HarmonyAlitaAccountData account = HarmonyAlitaWechatReader.ReadAccount(
                    bestAccount,
                    includeDeletedCarve: true,
                    cancellationToken);
                // A single shard that failed to read makes the whole preparation fail rather than
                // returning partial data.
                if (account.FailedShards.Count > 0)
                    throw new BackupRecoveryException(UiStrings.ChooseFileOrFolderContainingBackup, null);

                // LoadAccountAsync owns the staging layout: on success it hands the ownership
                // lease to the returned session, otherwise it rolls the staging back itself.
                prepared = await LoadAccountAsync(
                    account, extractionFingerprint, packageDirectory, parentPath, derivedWorkDirectory, cancellationToken)
                    .ConfigureAwait(false);
                return new AndroidWechatBackupPrepareResult(true, null, prepared);
            }
            finally
            {
                // The extraction folder is deleted on success and failure alike. When prepared is
                // null, a cleanup error is swallowed so the original exception keeps propagating.
                // When a session exists, the cleanup error is combined with the session's
                // collected failures if there are any, otherwise rethrown; either way the prepared
                // result is not returned.
                try { CleanupFailedPackage(packageDirectory); }
                catch (BackupRecoveryException) when (prepared is null) { }
                catch (BackupRecoveryException cleanupError)
                {
                    Exception? activeError = prepared?.CollectFailures();
                    if (activeError is not null)
                    {
                        throw new BackupRecoveryException(
                            UiStrings.DatabasePackageCleanupFailed,
                            new AggregateException(cleanupError, activeError));
                    }
                    throw;
                }
            }
        }
        finally { sourceGuard.Dispose(); }
    }

    /// <summary>
    /// The guard file is checked with EnsureNoReparsePoints and then opened with FileShare.Read, so
    /// other processes may read it but not open it for writing while this handle lives. Any
    /// expected error kind, a missing guard file included, becomes the choose-backup message.
    /// </summary>
    private static FileStream OpenSourceGuard(string path)
    {
        string token = Path.Combine(path, UiStrings.GuardFileName);
        try
        {
            AndroidWechatBackupRecoveryService.EnsureNoReparsePoints(path, token);
            return new FileStream(token, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception ex) when (IsErrorCategory(ex))
        {
            throw new BackupRecoveryException(
                UiStrings.ChooseFileOrFolderContainingBackup, null);
        }
    }

    /// <summary>
    /// Expected IO and format errors from the extractor surface as the choose-backup message; the
    /// original exception is not kept as an inner exception.
    /// </summary>
    internal static HarmonyNextBackupManifest InspectManifest(string path)
    {
        try { return HarmonyNextBackupExtractor.InspectManifest(path); }
        catch (Exception ex) when (IsErrorCategory(ex))
        {
            throw new BackupRecoveryException(
                UiStrings.ChooseFileOrFolderContainingBackup, null);
        }
    }

    internal static void ValidateManifestForCoreBoundary(
        HarmonyNextBackupManifest manifest,
        string? password)
    {
        // Only an encrypted manifest needs a password; a null, empty or whitespace password then
        // fails before any file is read or extracted, and for an unencrypted manifest the password
        // is not checked here.
        if (manifest.IsEncrypted && string.IsNullOrWhiteSpace(password))
        {
            throw new BackupRecoveryException(
                UiStrings.EnterBackupPassword, null);
        }
    }

    internal static void ExtractModules(
        string backupPath,
        string? password,
        string outputDirectory,
        IReadOnlyCollection<HarmonyNextBackupModuleInfo> modules,
        CancellationToken cancellationToken)
    {
        // An empty module list is rejected before the extractor is called.
        if (modules.Count == 0)
            throw new BackupRecoveryException(
                UiStrings.NoWechatData,
                null);

        try
        {
            // A null password is passed as an empty string, and only the module names vary between
            // calls. Progress is null, so only the earlier hashing pass reports progress.
            HarmonyNextBackupExtractor.ExtractModules(
                backupPath,
                password ?? string.Empty,
                outputDirectory,
                new HarmonyNextExtractionOptions(
                    modules.Select(module => module.ModuleName).ToArray(),
                    null,
                    17_179_869_184L,
                    500_000,
                    536_870_912L),
                progress: null,
                cancellationToken: cancellationToken);
        }
        catch (Exception ex) when (ex is CryptographicException || IsErrorCategory(ex))
        {
            // CryptographicException is caught alongside the usual kinds so a decryption failure
            // reaches the password prompt through ToProductionMessage.
            throw new BackupRecoveryException(ToProductionMessage(ex), null);
        }
    }

    /// <summary>
    /// Example: a CryptographicException gives EnterBackupPassword; an InvalidDataException whose
    /// message contains either marker key gives the incorrect-password-or-unsupported text; an
    /// InvalidDataException without them, or any other type, falls to the choose-backup text, while
    /// a BackupRecoveryException keeps its own text.
    /// </summary>
    internal static string ToProductionMessage(Exception error) => error switch
    {
        BackupRecoveryException core => core.GetErrorText(),
        CryptographicException => UiStrings.EnterBackupPassword,
        InvalidDataException invalidData when invalidData.Message.Contains(
            UiStrings.MessageLayoutUnrecognizedKey, StringComparison.OrdinalIgnoreCase)
            || invalidData.Message.Contains(UiStrings.BackupEncryptedKey, StringComparison.OrdinalIgnoreCase) =>
            UiStrings.BackupPasswordIncorrectOrFormatUnsupported,
        _ => UiStrings.ChooseFileOrFolderContainingBackup
    };

    /// <summary>
    /// The reason behind a failed encrypted recovery: a missing password, a wrong one, or else the
    /// failure's own message.
    /// </summary>
    internal static string ClassifyFailure(Exception error)
    {
        // Example: a CryptographicException maps to EnterBackupPassword and so to
        // NeedsPasswordReason; any message other than the two password texts is returned
        // unchanged.
        string message = ToProductionMessage(error);
        return message == UiStrings.EnterBackupPassword ? UiStrings.NeedsPasswordReason
            : message == UiStrings.BackupPasswordIncorrectOrFormatUnsupported ? UiStrings.IncorrectPasswordReason
            : message;
    }

    /// <summary>
    /// The kinds treated as input or file problems and rewrapped by the callers. ArgumentException
    /// also covers subclasses such as ArgumentNullException; OperationCanceledException is not
    /// listed, so cancellation passes through those callers unwrapped.
    /// </summary>
    internal static bool IsErrorCategory(Exception error)
    {
        return error is IOException
            or InvalidDataException
            or UnauthorizedAccessException
            or ArgumentException
            or JsonException
            or FormatException
            or OverflowException;
    }

    /// <summary>
    /// Undoes a staging layout whose session was never built: pooled handles are closed, the
    /// ownership lease is released and the staging folder is deleted. The nested finally blocks
    /// make the lease disposal and the directory deletion run even if an earlier step throws.
    /// </summary>
    internal static void RollBackStaging(FileStream ownershipLease, string selectedDirectory)
    {
        try { SqliteConnection.ClearAllPools(); }
        finally
        {
            try { ownershipLease.Dispose(); }
            finally { CleanupFailedPackage(selectedDirectory); }
        }
    }

    /// <summary>
    /// A missing folder is a no-op. IO and access errors become DatabasePackageCleanupFailed, which
    /// the finally in PrepareAsync inspects; other exception types propagate unchanged.
    /// </summary>
    internal static void CleanupFailedPackage(string directoryPath)
    {
        try { if (Directory.Exists(directoryPath)) Directory.Delete(directoryPath, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new BackupRecoveryException(UiStrings.DatabasePackageCleanupFailed, null); }
    }

    /// <summary>
    /// Best-effort removal of a staging folder: a failure leaves the folder in place.
    /// </summary>
    internal static void TryDeleteDirectory(string directoryPath)
    {
        // Only IO and access errors are swallowed; other exception types still propagate.
        try { if (Directory.Exists(directoryPath)) Directory.Delete(directoryPath, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static PackageFile[] EnumerateModuleFiles(
        string source,
        IReadOnlyList<HarmonyNextBackupModuleInfo> modules,
        CancellationToken cancellationToken)
    {
        try
        {
            // The ordinal SortedSet fixes the order and drops duplicates, so the snapshot and the
            // fingerprint do not depend on enumeration order; the guard file is always included.
            SortedSet<string> files = new(StringComparer.Ordinal) { UiStrings.GuardFileName };
            foreach (HarmonyNextBackupModuleInfo module in modules)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Example: a RelativeDirectory of "../other" resolves outside source and gives a
                // relative path starting with "..", and an empty directory resolves to source
                // itself and gives "."; both are rejected, as is an absolute path on another
                // drive, which stays rooted.
                string modulePath = Path.GetFullPath(Path.Combine(source, module.RelativeDirectory));
                string relativeModule = Path.GetRelativePath(source, modulePath);
                if (Path.IsPathRooted(relativeModule)
                    || relativeModule == "."
                    || relativeModule == ".."
                    || relativeModule.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new BackupRecoveryException(
                        UiStrings.ChooseFileOrFolderContainingBackup, null);
                // A module directory absent from the backup contributes nothing rather than
                // failing.
                if (!Directory.Exists(modulePath)) continue;
                // Paths are stored relative with '/' separators, so the fingerprint input does not
                // depend on the platform separator.
                foreach (string file in EnumerateFilesWithoutSymlinks(source, modulePath, cancellationToken))
                    files.Add(Path.GetRelativePath(source, file).Replace(
                        Path.DirectorySeparatorChar, '/'));
            }
            // Each entry records length and last write time at snapshot time; the hashing pass
            // compares them around each read, and PrepareAsync compares a later snapshot against
            // this one.
            return [.. files.Select(file =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                string path = Path.Combine(source, file);
                AndroidWechatBackupRecoveryService.EnsureNoReparsePoints(source, path);
                var info = new FileInfo(path);
                return new PackageFile(file, path, info.Length, info.LastWriteTimeUtc);
            })];
        }
        catch (Exception ex) when (IsErrorCategory(ex))
        { throw new BackupRecoveryException(UiStrings.ChooseFileOrFolderContainingBackup, null); }
    }

    private static async Task<string> ExtractModulesAndFingerprintAsync(
        string source,
        IReadOnlyList<PackageFile> files,
        IProgress<AndroidWechatBackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            // total is the sum of snapshot lengths; progress reports processed bytes against it
            // once per buffer read.
            long total = files.Sum(file => file.Length);
            long processed = 0;
            byte[] buffer = new byte[1024 * 1024];
            byte[] length = new byte[sizeof(long)];
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The fixed label, each file's NUL-terminated relative path and its 8-byte
            // little-endian length go into the hash before the content, so two file sets whose
            // contents concatenate to the same bytes still hash differently.
            digest.AppendData("harmony-next-wechat-content-v1\0"u8);
            foreach (PackageFile package in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                AndroidWechatBackupRecoveryService.EnsureNoReparsePoints(source, package.Path);
                using var input = new FileStream(
                    package.Path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 64 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                // Checked before and after reading: a length or write-time change while the file
                // is open aborts with BackupFilesChanged.
                if (input.Length != package.Length
                    || File.GetLastWriteTimeUtc(package.Path) != package.LastWriteTimeUtc)
                    throw new BackupRecoveryException(UiStrings.BackupFilesChanged, null);
                byte[] relative = System.Text.Encoding.UTF8.GetBytes(package.Relative + "\0");
                digest.AppendData(relative);
                BinaryPrimitives.WriteInt64LittleEndian(length, package.Length);
                digest.AppendData(length);
                // Reads exactly the snapshot length in chunks of at most 1 MiB; a 2.5 MiB file
                // takes 1 MiB, 1 MiB and 0.5 MiB when each read fills, and a zero-byte read before
                // the end means the file shrank.
                long remaining = package.Length;
                while (remaining > 0)
                {
                    int read = await input.ReadAsync(buffer.AsMemory(0,
                        (int)Math.Min(remaining, buffer.Length)), cancellationToken).ConfigureAwait(false);
                    if (read == 0) throw new BackupRecoveryException(UiStrings.BackupFilesChanged, null);
                    digest.AppendData(buffer, 0, read);
                    remaining -= read;
                    processed += read;
                    progress?.Report(new AndroidWechatBackupProgress(
                        UiStrings.CopyingWechatData, processed, total));
                }
                if (input.Length != package.Length
                    || File.GetLastWriteTimeUtc(package.Path) != package.LastWriteTimeUtc)
                    throw new BackupRecoveryException(UiStrings.BackupFilesChanged, null);
            }
            // The fingerprint is the lowercase hex form of the SHA-256 digest, 64 characters long.
            return Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
        }
        catch (Exception ex) when (IsErrorCategory(ex))
        {
            throw new BackupRecoveryException(UiStrings.ChooseFileOrFolderContainingBackup, null);
        }
    }

    /// <summary>
    /// Records compare by value, which the SequenceEqual check in PrepareAsync relies on.
    /// </summary>
    private sealed record PackageFile(
        string Relative,
        string Path,
        long Length,
        DateTime LastWriteTimeUtc);

    /// <summary>
    /// Iterative depth-first walk with an explicit stack, yielding files in no particular order;
    /// directories are pushed, not yielded, and any reparse-point entry aborts the walk. Being an
    /// iterator, these checks run only as the caller enumerates.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesWithoutSymlinks(
        string source, string directory, CancellationToken cancellationToken)
    {
        var stack = new Stack<string>();
        stack.Push(directory);
        while (stack.TryPop(out string? current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checks the current directory itself before listing its entries.
            AndroidWechatBackupRecoveryService.EnsureNoReparsePoints(
                source, Path.Combine(current, "."));
            foreach (string child in Directory.EnumerateFileSystemEntries(current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var attributes = File.GetAttributes(child);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new BackupRecoveryException(
                        UiStrings.ChooseFileOrFolderContainingBackup, null);
                if ((attributes & FileAttributes.Directory) != 0) stack.Push(child);
                else yield return child;
            }
        }
    }

    private static async Task<BackupSession> LoadAccountAsync(
        HarmonyAlitaAccountData account,
        string extractionFingerprint,
        string recoveredDirectoryPath,
        string derivedParentPath,
        string derivedWorkDirectory,
        CancellationToken cancellationToken)
    {
        (string identity, OwnerIdentity ownerIdentity) = ResolveDesktopIdentity(account.Account);
        (string accountRoot, string accountId, bool hasWechatKey) = AndroidWechatBackupRecoveryService.ResolveAccountRoot(
            derivedParentPath,
            derivedWorkDirectory,
            identity,
            extractionFingerprint);
        (string selectedDirectory, string dataSessionPath, string keyInfoPath, string isolationKey, FileStream ownershipLease) storageSession =
            AndroidWechatBackupRecoveryService.CreateStagingLayout(derivedParentPath, identity, accountRoot);
        // committed turns true only after the session is built, so any exception before that rolls
        // back the staging layout, lease included.
        var committed = false;
        try
        {
            var dataStore = new OfflineDataStore(storageSession.dataSessionPath);
            // Every extracted file, compared without regard to case, is handed to StagingArea as
            // the package's file set.
            HashSet<string> packageFiles = EnumerateFilesWithoutSymlinks(
                    recoveredDirectoryPath, recoveredDirectoryPath, cancellationToken)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var staging = new StagingArea(
                recoveredDirectoryPath,
                packageFiles,
                storageSession.selectedDirectory,
                Path.GetDirectoryName(storageSession.keyInfoPath),
                cancellationToken);
            var contacts = account.Contacts
                .Select(ToDesktopContact)
                .ToArray();
            await dataStore.SaveContactsAsync(contacts, cancellationToken).ConfigureAwait(false);
            _ = await dataStore.EnsureSessionsAsync(
                account.Conversations.Select(ToDesktopSession),
                cancellationToken).ConfigureAwait(false);
            // The avatar source is a contact's local avatar path if present, otherwise its
            // AvatarMap entry; contacts with neither are skipped, and each path goes through
            // AvatarPath as the store enumerates the sequence.
            var avatars = account.Contacts
                .Select(c => (Username: c.Username,
                    Path: c.LocalAvatarPath ?? account.AvatarMap.GetValueOrDefault(c.Username)))
                .Where(a => a.Path != null)
                .Select(a => new AvatarMediaRecord
                {
                    Username = a.Username,
                    FilePath = AvatarPath(recoveredDirectoryPath, a.Path, staging.GetFileSet),
                    SourceDatabaseRole = "decrypted-square",
                    SourceTable = "harmony-next-contact",
                });
            _ = await dataStore.ReplaceAvatarsAsync(avatars, cancellationToken).ConfigureAwait(false);
            // Repeated group and member pairs are dropped, keeping the first occurrence's display
            // name.
            _ = await ((WeChatDecrypt.Desktop.Services.Interfaces.IChatroomMemberDataStore)dataStore).ReplaceChatroomMembersAsync(
                account.GroupMembers
                    .DistinctBy(m => (m.GroupUsername, m.MemberUsername))
                    .Select(m => new ChatroomMemberNameRecord
                    {
                        RoomUsername = m.GroupUsername,
                        MemberUsername = m.MemberUsername,
                        GroupAlias = m.DisplayName,
                    }),
                cancellationToken).ConfigureAwait(false);
            // ToArray materialises the messages, so every media and thumbnail export runs before
            // SaveMessagesAsync.
            var messages = account.Messages.Select(message =>
                ToDesktopMessage(message, recoveredDirectoryPath, staging.GetFileSet)).ToArray();
            await dataStore.SaveMessagesAsync(messages, cancellationToken).ConfigureAwait(false);
            await ReplaceHarmonySnsAsync(
                dataStore,
                account.SnsPosts,
                storageSession.isolationKey,
                cancellationToken).ConfigureAwait(false);
            _ = await dataStore.ReplaceRecoveredEvidenceAsync(
                CollectRecoveredEvidence(account, cancellationToken), cancellationToken).ConfigureAwait(false);
            // A count beyond the int range throws OverflowException instead of wrapping.
            int messageCount = checked((int)await dataStore.GetMessageCountAsync(cancellationToken).ConfigureAwait(false));

            // Pooled connections are cleared so the store's file is closed for its dirty-state
            // check, and cleared again so no pooled handle is open while staging entries load and
            // the database file is hashed.
            SqliteConnection.ClearAllPools();
            await AndroidWechatBackupRecoveryService.EnsureDatabaseNotDirtyAsync(
                storageSession.dataSessionPath, cancellationToken).ConfigureAwait(false);

            SqliteConnection.ClearAllPools();
            staging.LoadEntries();
            staging.ValidateSource();
            cancellationToken.ThrowIfCancellationRequested();
            // The count after messageCount is 0 when an account key was found and the key info
            // file exists, otherwise it equals messageCount. The ownership lease moves to the
            // session here.
            var prepared = new BackupSession(
                storageSession.selectedDirectory,
                storageSession.dataSessionPath,
                storageSession.keyInfoPath,
                accountRoot,
                identity,
                storageSession.isolationKey,
                messageCount,
                hasWechatKey
                    && File.Exists(storageSession.keyInfoPath)
                    ? 0
                    : messageCount,
                messageCount > 0,
                null,
                AndroidWechatBackupRecoveryService.ComputeFileSha256(storageSession.dataSessionPath),
                accountId,
                extractionFingerprint,
                hasWechatKey,
                storageSession.ownershipLease,
                null, null,
                staging,
                ownerIdentity);
            committed = true;
            return prepared;
        }
        finally
        {
            if (!committed)
                RollBackStaging(storageSession.ownershipLease, storageSession.selectedDirectory);
        }
    }

    /// <summary>
    /// Trace: a trimmed non-empty UIN with a strong owner match gives a UIN-based identity and a
    /// verified UIN owner; the same UIN without a strong match falls back to the hash identity with
    /// an unverified owner. Without a UIN, a username only shapes the owner record, never the
    /// identity; whitespace-only values trim to empty and count as absent.
    /// </summary>
    private static (string Identity, OwnerIdentity Owner) ResolveDesktopIdentity(HarmonyAlitaAccount account)
    {
        string hashIdentity = UiStrings.HashIdentityPrefix
            + AndroidWechatBackupRecoveryService.SanitizeFileName(account.Hash);
        string? uin = account.Uin?.Trim();
        string? username = account.Username?.Trim();
        if (!string.IsNullOrEmpty(uin))
        {
            if (!account.IsStrongOwnerMatch)
            {
                return (hashIdentity, OwnerIdentity.Unverified(
                    OwnerNamespace.Uin, uin, UiStrings.UnverifiedOwnerReason));
            }
            return (UiStrings.UinIdentityPrefix + AndroidWechatBackupRecoveryService.SanitizeFileName(uin),
                OwnerIdentity.Verified(OwnerNamespace.Uin, uin, UiStrings.VerifiedUinReason));
        }
        if (!string.IsNullOrEmpty(username))
        {
            return (hashIdentity, account.IsStrongOwnerMatch
                ? OwnerIdentity.Verified(OwnerNamespace.Username, username, UiStrings.VerifiedUsernameReason)
                : OwnerIdentity.Unverified(OwnerNamespace.Username, username, UiStrings.UnverifiedOwnerReason));
        }
        return (hashIdentity, OwnerIdentity.Absent(UiStrings.AbsentOwnerReason));
    }

    /// <summary>
    /// Example: a contact with a blank nickname shows its username; a group gets type 2 whatever
    /// its local type; a missing LocalType gives type 0, and Flag is 1 only when LocalType is
    /// exactly 1.
    /// </summary>
    private static ContactInfo ToDesktopContact(HarmonyAlitaContact contact)
    {
        return new ContactInfo
        {
            Username = contact.Username,
            NickName = string.IsNullOrWhiteSpace(contact.Nickname) ? contact.Username : contact.Nickname,
            Remark = string.IsNullOrWhiteSpace(contact.Remark) ? null : contact.Remark,
            Alias = contact.Alias,
            Type = contact.IsGroup ? 2L : contact.LocalType.GetValueOrDefault(),
            Flag = contact.LocalType == 1 ? 1 : 0,
            DeleteFlag = contact.DeleteFlag.GetValueOrDefault(),
            VerifyFlag = contact.VerifyFlag.GetValueOrDefault(),
            SourceKind = ContactSourceKind.Contact,
            Country = contact.Country,
            Province = contact.Province,
            City = contact.City,
        };
    }

    /// <summary>
    /// Conversations carry no display name, so the username is used; type 2 marks names ending in
    /// the chatroom suffix, compared without case.
    /// </summary>
    private static ContactInfo ToDesktopSession(HarmonyAlitaConversation conversation)
    {
        return new ContactInfo
        {
            Username = conversation.Username,
            NickName = conversation.Username,
            Type = conversation.Username.EndsWith(UiStrings.ChatroomSuffix(), StringComparison.OrdinalIgnoreCase) ? 2 : 0,
            SourceKind = ContactSourceKind.Session,
        };
    }

    /// <summary>
    /// Missing numeric fields become 0, and Type and Status throw OverflowException outside the int
    /// range. IsSender 1 means sent and 0 received, while null or 2 gives IsSender false with
    /// IsDirectionUnknown true. Media and thumbnail paths go through AvatarPath.
    /// </summary>
    private static MessageInfo ToDesktopMessage(
        HarmonyAlitaMessage message,
        string recoveredDirectoryPath,
        DecryptedImageExporter exporter)
    {
        return new MessageInfo
        {
            Id = message.LocalId.GetValueOrDefault(),
            SourceLocalId = message.LocalId.GetValueOrDefault(),
            ServerId = message.SvrId.GetValueOrDefault(),
            SourceDatabaseRole = "decrypted-square",
            SourceDatabasePath = message.SourcePath ?? message.ShardName,
            SourceTable = UiStrings.MessageTablePrefix + message.Talker,
            Username = message.Talker,
            CreateTime = NormalizeUnixSeconds(message.CreateTime),
            MessageType = checked((int)message.Type.GetValueOrDefault()),
            Status = checked((int)message.Status.GetValueOrDefault()),
            IsSender = message.IsSender == 1,
            IsDirectionUnknown = message.IsSender is not (0L or 1L),
            SenderName = message.SenderUsername ?? string.Empty,
            Content = message.Content,
            FilePath = AvatarPath(recoveredDirectoryPath, message.ResolvedMediaPath, exporter),
            ThumbnailPath = AvatarPath(recoveredDirectoryPath, message.ResolvedThumbPath, exporter),
        };
    }

    /// <summary>
    /// Builds the whole SNS import in memory and returns the store's task without awaiting it, so a
    /// cancellation raised in the loop is thrown directly from this call rather than through the
    /// task.
    /// </summary>
    private static Task ReplaceHarmonySnsAsync(
        OfflineDataStore dataStore,
        IReadOnlyList<HarmonyAlitaSnsPost> sourcePosts,
        string accountIsolationKey,
        CancellationToken cancellationToken)
    {
        var result = new SnsImportResult { AccountIsolationKey = accountIsolationKey };
        result.AddTable(UiStrings.SnsSourceTable).RawRows = sourcePosts.Count;
        for (int index = 0; index < sourcePosts.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            HarmonyAlitaSnsPost post = sourcePosts[index];
            long publishedAtUnix = NormalizeUnixSeconds(post.CreateTime);
            long tid = post.SnsId.GetValueOrDefault();
            // Reinterprets the signed id as unsigned: -1 becomes "18446744073709551615", while
            // non-negative ids are unchanged.
            string tidUnsigned = unchecked((ulong)tid).ToString(CultureInfo.InvariantCulture);
            // ContentType is null when Type is missing or outside the int range. CanonicalIdentity
            // adds the list index so two posts with the same id stay distinct, and SourceRowId is
            // that index plus one.
            result.AddTimeline(new SnsTimelineRecord
            {
                AccountIsolationKey = accountIsolationKey,
                Tid = tid,
                TidUnsigned = tidUnsigned,
                Username = post.UserName,
                Body = post.ContentText ?? string.Empty,
                PublishedAtUnix = publishedAtUnix,
                PublishedAtUtc = DateTimeOffset.FromUnixTimeSeconds(publishedAtUnix),
                ContentType = post.Type is >= int.MinValue and <= int.MaxValue
                    ? (int)post.Type.Value : null,
                CanonicalIdentity = FormattableString.Invariant(
                    $"t{tidUnsigned}i{index}"),
                SourceTable = UiStrings.SnsSourceTable,
                SourceRowId = index + 1,
            });
        }
        return dataStore.ReplaceExtendedContentAsync(
            ExtendedContentDomain.Sns,
            ExtendedContentDocumentFactory.FromSns(result),
            cancellationToken);
    }

    private static IEnumerable<RecoveredEvidenceSourceBatch> CollectRecoveredEvidence(
        HarmonyAlitaAccountData account,
        CancellationToken cancellationToken)
    {
        // Candidates are grouped by source file so each file, resolved under the account root, is
        // hashed once; nothing runs until the store enumerates this iterator.
        foreach (var group in account.DeletedCandidates.GroupBy(
            candidate => candidate.SourcePath, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string sourceFile = group.Key;
            string sourcePath = Path.Combine(account.Account.AlitaRoot, sourceFile);
            string fileSha = AndroidWechatBackupRecoveryService.ComputeFileSha256(sourcePath);
            RecoveredEvidenceRecord[] records = group.Select(candidate =>
            {
                // The key joins source file, file hash, table, page, offset and record hash with
                // '|', and its lowercase hex SHA-256 is the evidence key; DistinctBy keeps one
                // record per key, so a candidate repeated at the same location is stored once.
                string key = FormattableString.Invariant(
                    $"harmony-alita|{sourceFile}|{fileSha}|{candidate.TableName}|{candidate.PageNumber}|{candidate.OffsetInPage}|{candidate.RecordSha256}");
                return new RecoveredEvidenceRecord
                {
                    EvidenceKey = Convert.ToHexString(
                        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))).ToLowerInvariant(),
                    SourceFile = sourceFile,
                    SourceFileSha256 = fileSha,
                    PageNumber = candidate.PageNumber,
                    OffsetInPage = candidate.OffsetInPage,
                    RecoveryMethod = "freeblock-deleted-summary",
                    ContentFingerprint = candidate.RecordSha256,
                    Classification = "deleted-message-fragment",
                    DecodeStatus = "candidate-fingerprint-only",
                    ConfidenceLevel = "low-metadata-only",
                };
            }).DistinctBy(record => record.EvidenceKey).ToArray();
            yield return new RecoveredEvidenceSourceBatch
            {
                SourceFile = sourceFile,
                SourceFileSha256 = fileSha,
                Records = records,
            };
        }
    }

    /// <summary>
    /// A null path gives null without touching the file system. The file is held open with
    /// FileShare.Read while the exporter reads it, so it cannot be opened for writing meanwhile. An
    /// IOException carrying the not-normalised marker becomes the incorrect-password-or-unsupported
    /// message, and other exceptions propagate.
    /// </summary>
    private static string? AvatarPath(string recoveredDirectoryPath, string? path, DecryptedImageExporter exporter)
    {
        if (path == null) return null;
        AndroidWechatBackupRecoveryService.EnsureNoReparsePoints(recoveredDirectoryPath, path);
        using var lease = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try { return exporter.ExportStream(path, lease, null); }
        catch (IOException ex) when (ex.Message.Contains(UiStrings.NotNormalizedWechatImage, StringComparison.Ordinal))
        {
            throw new BackupRecoveryException(UiStrings.BackupPasswordIncorrectOrFormatUnsupported, null); }
    }

    /// <summary>
    /// A value at or beyond plus or minus 100,000,000,000 is treated as milliseconds and divided by
    /// 1000, so 1,700,000,000,000 becomes 1,700,000,000 while 1,700,000,000 stays. A null input, or
    /// a result outside the range DateTimeOffset.FromUnixTimeSeconds accepts, gives 0, so the SNS
    /// conversion cannot throw.
    /// </summary>
    private static long NormalizeUnixSeconds(long? value)
    {
        long raw = value ?? 0;
        long normalized = raw >= 100_000_000_000 || raw <= -100_000_000_000 ? raw / 1000 : raw;
        return normalized is < -62_135_596_800 or > 253_402_300_799 ? 0 : normalized;
    }
}
