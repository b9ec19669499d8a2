using System.IO;
using System.Security.Cryptography;
using AdbBackup;
using Microsoft.Data.Sqlite;
using UiStrings = Localization.UiStrings;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Shared steps of preparing a recovered WeChat backup: path containment, the per-account
/// storage layout, the database check and the file names derived from identities.
/// </summary>
internal static partial class AndroidWechatBackupRecoveryService
{
    private const string DatabaseFileName = "offline.db";
    private const string KeyInfoFileName = "key_info.json";
    private const string LeaseFileName = ".owner.lock";

    /// <summary>
    /// Throws when the path leaves the root, or when the root or any part of the path below it
    /// is a reparse point.
    /// </summary>
    internal static void EnsureNoReparsePoints(string root, string path)
    {
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase) &&
            !fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new BackupRecoveryException(UiStrings.ChooseFileOrFolderContainingBackup, null);
        }
        for (string? current = fullPath;
             current is not null && current.Length >= fullRoot.Length;
             current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new BackupRecoveryException(UiStrings.ChooseFileOrFolderContainingBackup, null);
            }
        }
    }

    /// <summary>
    /// The account's folder under the work directory, its id (identity and content fingerprint)
    /// and whether a WeChat key was saved there before.
    /// </summary>
    internal static (string AccountRoot, string AccountId, bool HasWechatKey) ResolveAccountRoot(
        string derivedParentPath,
        string derivedWorkDirectory,
        string identity,
        string extractionFingerprint)
    {
        string accountRoot = Path.Combine(Path.GetFullPath(derivedWorkDirectory), SanitizeFileName(identity));
        EnsureNoReparsePoints(derivedWorkDirectory, accountRoot);
        Directory.CreateDirectory(accountRoot);
        Directory.CreateDirectory(derivedParentPath);
        string accountId = SanitizeFileName(identity) + "-" + extractionFingerprint;
        return (accountRoot, accountId, File.Exists(Path.Combine(accountRoot, KeyInfoFileName)));
    }

    /// <summary>
    /// Makes a fresh session folder under the parent, holding the offline database, and an
    /// exclusive lease on it that the session keeps while it is in use.
    /// </summary>
    internal static (string SelectedDirectory, string DataSessionPath, string KeyInfoPath, string IsolationKey, FileStream OwnershipLease)
        CreateStagingLayout(string derivedParentPath, string identity, string accountRoot)
    {
        string isolationKey = SanitizeFileName(identity) + "-" + Guid.NewGuid().ToString("N");
        string selectedDirectory = Path.Combine(Path.GetFullPath(derivedParentPath), isolationKey);
        EnsureNoReparsePoints(derivedParentPath, selectedDirectory);
        Directory.CreateDirectory(selectedDirectory);
        var lease = new FileStream(
            Path.Combine(selectedDirectory, LeaseFileName),
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None);
        return (selectedDirectory,
            Path.Combine(selectedDirectory, DatabaseFileName),
            Path.Combine(accountRoot, KeyInfoFileName),
            isolationKey,
            lease);
    }

    /// <summary>
    /// Throws when the database still has a rollback journal or unmerged write-ahead log beside it,
    /// or fails SQLite's quick check.
    /// </summary>
    internal static async Task EnsureDatabaseNotDirtyAsync(string databasePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var wal = new FileInfo(databasePath + "-wal");
        if (File.Exists(databasePath + "-journal") || (wal.Exists && wal.Length > 0))
        {
            throw new BackupRecoveryException(UiStrings.ChooseFileOrFolderContainingBackup, null);
        }
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check";
        object? result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        if (!string.Equals(result as string, "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new BackupRecoveryException(UiStrings.ChooseFileOrFolderContainingBackup, null);
        }
    }

    internal static string ComputeFileSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Replaces every character that can't stand in a file name on Windows with '_'.
    /// </summary>
    internal static string SanitizeFileName(string value)
    {
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars()) { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
        string sanitized = new((value ?? string.Empty).Trim().Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        return sanitized.Length == 0 || sanitized.Trim('.').Length == 0 ? "_" : sanitized;
    }
}
