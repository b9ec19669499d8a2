using System.IO;
using System.Security.Cryptography;
using System.Text;
using AdbBackup;
using Microsoft.Data.Sqlite;
using Records;
using WeChatDecrypt.Recovery.Core.Models;
using UiStrings = Localization.UiStrings;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// The Android main-WeChat preparation: the account's EnMicroMsg.db is found in the extracted
/// backup, decrypted with the key derived from the device IMEI and the account's uin, and imported
/// into a fresh offline data store, as HarmonyBackupReader.PrepareAsync does for Harmony backups.
/// </summary>
internal static partial class AndroidWechatBackupRecoveryService
{
    private const string MainDatabaseFileName = "EnMicroMsg.db";

    // The device id that WeChat keys the database with when the phone reports no IMEI.
    private const string DefaultDeviceId = "1234567890ABCDEF";

    /// <summary>
    /// Prepares the main WeChat of an Android backup. The source is the extracted tree of the
    /// artifact when one is handed in, else the chosen folder or the chosen EnMicroMsg.db itself.
    /// The artifact belongs to this call from here on and is released before it returns.
    /// </summary>
    internal static async Task<AndroidWechatBackupPrepareResult> PrepareFromSourceAsync(
        string sourcePath,
        global::ComInterop.ArtifactHelper? artifact,
        string? imei,
        string accountId,
        string workingDirectory,
        IProgress<AndroidWechatBackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        BackupSession? prepared = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
            ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
            string uin = accountId.Trim();
            string databasePath = FindMainDatabase(artifact?.OutputPath() ?? sourcePath, uin);
            prepared = await LoadMainDatabaseAsync(
                databasePath,
                DeriveDatabaseKey(string.IsNullOrWhiteSpace(imei) ? DefaultDeviceId : imei.Trim(), uin),
                uin,
                Path.GetFullPath(workingDirectory),
                progress,
                cancellationToken).ConfigureAwait(false);
            return new AndroidWechatBackupPrepareResult(true, null, prepared);
        }
        finally
        {
            if (artifact is not null)
            {
                // The extracted tree is no longer needed once its database sits in the data store.
                try { await artifact.DisposeAsync().ConfigureAwait(false); }
                catch (Exception cleanupError)
                {
                    Exception? activeError = prepared?.CollectFailures();
                    throw new BackupRecoveryException(
                        UiStrings.DatabasePackageCleanupFailed,
                        activeError is null ? cleanupError : new AggregateException(cleanupError, activeError));
                }
            }
        }
    }

    /// <summary>
    /// The database key of Android WeChat: the first seven lower-case hex digits of MD5(IMEI + uin).
    /// </summary>
    internal static string DeriveDatabaseKey(string imei, string uin)
    {
        byte[] digest = MD5.HashData(Encoding.UTF8.GetBytes(imei + uin));
        return Convert.ToHexString(digest).ToLowerInvariant()[..7];
    }

    /// <summary>
    /// A chosen file is taken as the database itself. In a folder, the one EnMicroMsg.db is used;
    /// where several accounts stand, the one in the uin's folder (MD5("mm" + uin)) is.
    /// </summary>
    private static string FindMainDatabase(string sourcePath, string uin)
    {
        if (File.Exists(sourcePath))
        {
            return Path.GetFullPath(sourcePath);
        }
        if (!Directory.Exists(sourcePath))
        {
            throw new BackupRecoveryException(UiStrings.ChooseFileOrFolderContainingBackup, null);
        }
        string[] candidates = Directory.EnumerateFiles(sourcePath, MainDatabaseFileName, new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MatchCasing = MatchCasing.CaseInsensitive,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = true,
        }).ToArray();
        if (candidates.Length > 1)
        {
            string accountFolder = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("mm" + uin))).ToLowerInvariant();
            candidates = candidates.Where(path => string.Equals(
                Path.GetFileName(Path.GetDirectoryName(path)), accountFolder, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
        if (candidates.Length != 1)
        {
            throw new BackupRecoveryException(UiStrings.NoWechatData, null);
        }
        EnsureNoReparsePoints(sourcePath, candidates[0]);
        return candidates[0];
    }

    private static async Task<BackupSession> LoadMainDatabaseAsync(
        string databasePath,
        string databaseKey,
        string uin,
        string workingDirectory,
        IProgress<AndroidWechatBackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        string identity = UiStrings.UinIdentityPrefix + SanitizeFileName(uin);
        var ownerIdentity = OwnerIdentity.Verified(OwnerNamespace.Uin, uin, UiStrings.VerifiedUinReason);
        string extractionFingerprint = ComputeFileSha256(databasePath);
        (string accountRoot, string accountId, bool hasWechatKey) = ResolveAccountRoot(
            workingDirectory,
            workingDirectory,
            identity,
            extractionFingerprint);
        (string selectedDirectory, string dataSessionPath, string keyInfoPath, string isolationKey, FileStream ownershipLease) storageSession =
            CreateStagingLayout(workingDirectory, identity, accountRoot);
        var committed = false;
        try
        {
            long databaseLength = new FileInfo(databasePath).Length;
            progress?.Report(new AndroidWechatBackupProgress(UiStrings.PreparingRecoveredWechatDatabase, 0, databaseLength));
            string decryptedPath = Path.Combine(storageSession.selectedDirectory, MainDatabaseFileName);
            File.Copy(databasePath, decryptedPath);
            DecryptInPlace(decryptedPath, databaseKey);
            progress?.Report(new AndroidWechatBackupProgress(UiStrings.ReadingWechatData, databaseLength, databaseLength));

            var dataStore = new OfflineDataStore(storageSession.dataSessionPath);
            _ = await WeChatAndroidImportReader.ImportAsync(decryptedPath, dataStore, cancellationToken).ConfigureAwait(false);
            int messageCount = checked((int)await dataStore.GetMessageCountAsync(cancellationToken).ConfigureAwait(false));

            // The plain copy has served its purpose; pooled handles on either file are closed first.
            SqliteConnection.ClearAllPools();
            File.Delete(decryptedPath);
            await EnsureDatabaseNotDirtyAsync(storageSession.dataSessionPath, cancellationToken).ConfigureAwait(false);
            SqliteConnection.ClearAllPools();
            cancellationToken.ThrowIfCancellationRequested();
            var prepared = new BackupSession(
                storageSession.selectedDirectory,
                storageSession.dataSessionPath,
                storageSession.keyInfoPath,
                accountRoot,
                identity,
                storageSession.isolationKey,
                messageCount,
                hasWechatKey && File.Exists(storageSession.keyInfoPath) ? 0 : messageCount,
                messageCount > 0,
                null,
                ComputeFileSha256(storageSession.dataSessionPath),
                accountId,
                extractionFingerprint,
                hasWechatKey,
                storageSession.ownershipLease,
                null, null,
                null,
                ownerIdentity);
            committed = true;
            return prepared;
        }
        finally
        {
            if (!committed)
                HarmonyBackupReader.RollBackStaging(storageSession.ownershipLease, storageSession.selectedDirectory);
        }
    }

    /// <summary>
    /// Decrypts the copy in place: SQLCipher 1 layout (1024-byte pages, PBKDF2-SHA1 with 4000
    /// rounds, no HMAC). A key that doesn't open it reads as a wrong IMEI or uin.
    /// </summary>
    private static void DecryptInPlace(string databasePath, string databaseKey)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // The key is seven hex digits that this class derives, so it stands in the text quoted.
        command.CommandText = "PRAGMA cipher='sqlcipher'; PRAGMA legacy=1; PRAGMA key='" + databaseKey.Replace("'", "''") + "';";
        command.ExecuteNonQuery();
        try
        {
            command.CommandText = "SELECT count(*) FROM sqlite_master";
            command.ExecuteScalar();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 26)
        {
            throw new BackupRecoveryException(UiStrings.BackupPasswordIncorrectOrFormatUnsupported, null);
        }
        command.CommandText = "PRAGMA rekey=''";
        command.ExecuteNonQuery();
    }
}
