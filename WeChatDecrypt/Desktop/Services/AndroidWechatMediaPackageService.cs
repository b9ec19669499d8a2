using Microsoft.Data.Sqlite;
using Records;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Imports decrypted Android WeChat databases and the account's media into a staged
/// offline package, validates the package database and publishes it to the target path.
/// </summary>
public static class AndroidWechatMediaPackageService
{
    public static Task<AndroidWechatMediaPackageResult> ImportAsync(
        IEnumerable<string> decryptedDatabases,
        string accountMediaRoot,
        string outputDirectory,
        long maximumMediaBytes = 4L * 1024 * 1024 * 1024,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(decryptedDatabases);
        // Paths are made absolute first so the overlap checks compare full forms. File names must
        // be unique ignoring case, even across folders: a/x.db and b/X.db are rejected together.
        var databaseFiles = decryptedDatabases.Select(Path.GetFullPath).ToArray();
        if (databaseFiles.Length == 0
            || databaseFiles.Select(Path.GetFileName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != databaseFiles.Length)
        {
            throw new ArgumentException("One or more unique decrypted databases are required.");
        }
        // The default cap is 4 × 1024³ = 4,294,967,296 bytes. Zero or negative caps are rejected.
        if (maximumMediaBytes < 1) throw new ArgumentOutOfRangeException(nameof(maximumMediaBytes));
        // Trailing separators are trimmed so IsSamePathOrChild's root plus separator never doubles
        // the separator.
        string fullOutputPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectory));
        string accountRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(accountMediaRoot));
        // ReleaseSqliteCache puts the path into "Data Source=" unescaped, and ';' would end that
        // connection-string value early.
        if (fullOutputPath.Contains(';'))
        {
            throw new ArgumentException("The package target path contains characters reserved by SQLite.");
        }

        // Because the token is passed to Task.Run, a token already cancelled yields a cancelled
        // task without running the import.
        return Task.Run(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? publicationParent = null;
            string? temporaryRoot = null;
            string? temporaryCache = null;
            Exception? importFailure = null;
            try
            {
                // The target must be absent, because Directory.Move fails when its destination
                // exists.
                if (File.Exists(fullOutputPath) || Directory.Exists(fullOutputPath))
                    throw new IOException("The extracted media package target is already protected.");
                string? parent = Path.GetDirectoryName(fullOutputPath);
                if (parent is null)
                    throw new ArgumentException("The extracted media package has no canonical parent.");
                publicationParent = parent;
                if (!Directory.Exists(publicationParent))
                    throw new DirectoryNotFoundException("The extracted media package parent is unavailable.");
                // This is checked here and again just before the move, since the import can take
                // long.
                if (!MediaExporter.HasNoReparsePoints(publicationParent))
                    throw new IOException("The extracted media package parent moved under a protected root.");
                // The move and the recursive cleanup must never reach inside the account media or
                // a source database. The output also may not contain the account root.
                if (IsSamePathOrChild(fullOutputPath, accountRoot)
                    || IsSamePathOrChild(accountRoot, fullOutputPath)
                    || databaseFiles.Any(databaseFile => IsSamePathOrChild(databaseFile, fullOutputPath)))
                {
                    throw new ArgumentException("The selected account, media and output paths overlap.");
                }

                var materializer = new DecryptedImageExporter(
                    accountRoot,
                    publicationParent,
                    fullOutputPath,
                    maximumMediaBytes,
                    cancellationToken,
                    null,
                    null);
                var diagnostics = new MediaExporter(accountRoot, materializer);
                // Everything is built under this folder, which the finally block deletes unless it
                // was published.
                temporaryRoot = materializer.StagingDirectory();
                Directory.CreateDirectory(temporaryRoot);
                temporaryCache = Path.Combine(temporaryRoot, MediaPackageMaterializer.PackageFileName);
                var temporaryStore = new OfflineDataStore(temporaryCache);
                foreach (string databaseFile in databaseFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await WeChatAndroidImportReader.ImportCore(
                        databaseFile,
                        temporaryStore,
                        diagnostics,
                        cancellationToken).ConfigureAwait(false);
                }

                long importedMessages = await temporaryStore.GetMessageCountAsync().ConfigureAwait(false);
                // Validation runs before publication, so a package that fails it is deleted with
                // the staging folder.
                SanitizePackageMetadata(temporaryCache);
                // The pool is cleared so no pooled handle keeps the database file open while its
                // folder is moved.
                ReleaseSqliteCache(temporaryCache);
                cancellationToken.ThrowIfCancellationRequested();

                // The directory move publishes the package. A cancellation or provider fault
                // leaves the staged package below temporaryRoot, which is removed afterwards.
                if (!MediaExporter.HasNoReparsePoints(publicationParent))
                    throw new IOException("The extracted media package parent changed before publication.");
                Directory.Move(temporaryRoot, fullOutputPath);
                // Clearing this marks success, so the finally block skips deletion.
                temporaryRoot = null;
                return new AndroidWechatMediaPackageResult(
                    fullOutputPath,
                    Path.Combine(fullOutputPath, MediaPackageMaterializer.PackageFileName),
                    importedMessages,
                    materializer.CachedPathCount(),
                    materializer.TotalBytes(),
                    diagnostics.ExportedCount(),
                    diagnostics.MissingCount(),
                    diagnostics.RejectedCount(),
                    diagnostics.UnavailableCount())
                {
                    DecodedImageFiles = materializer.ExportCount()
                };
            }
            catch (Exception exception)
            {
                // Kept so that a cleanup failure can be reported together with it.
                importFailure = exception;
                throw;
            }
            finally
            {
                if (temporaryRoot is not null)
                {
                    try
                    {
                        // Released again because the failure may have happened before the earlier
                        // release.
                        if (temporaryCache is not null) ReleaseSqliteCache(temporaryCache);
                        if (Directory.Exists(temporaryRoot)) Directory.Delete(temporaryRoot, recursive: true);
                    }
                    catch (Exception cleanupException)
                    {
                        if (importFailure is not null)
                        {
                            // Both exceptions are kept so neither hides the other.
                            throw new AggregateException(
                                "Android media import and cleanup both failed.",
                                importFailure,
                                cleanupException);
                        }
                        throw;
                    }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Comparison is ordinal and ignores case. The separator is appended so "C:\data2" is not
    /// treated as inside "C:\data".
    /// </summary>
    private static bool IsSamePathOrChild(string path, string root)
        => path.Equals(root, StringComparison.OrdinalIgnoreCase)
           || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static void ReleaseSqliteCache(string path)
    {
        using var connection = new SqliteConnection($"Data Source={path}");
        SqliteConnection.ClearPool(connection);
    }

    private static void SanitizePackageMetadata(string path)
    {
        // With pooling off, disposing the connection closes the file, and no handle is left for
        // the later move.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var validationCommand = connection.CreateCommand();
        validationCommand.CommandText = """
SELECT (SELECT COUNT(*) FROM pragma_quick_check),
       (SELECT COUNT(*) FROM sqlite_master
        WHERE type = 'table' AND name IN (
            'bounded_offline_message',
            'sanitized_image_metadata',
            'sanitized_image_reference_variant',
            'sanitized_video_variant',
            'sanitized_video_reference'))
""";
        using (var validationReader = validationCommand.ExecuteReader())
        {
            if (!validationReader.Read()
                || validationReader.GetInt32(0) != 0
                || validationReader.GetInt32(1) > 0)
            {
                throw new IOException("The extracted WeChat media package failed SQLite validation.");
            }
        }

        validationCommand.CommandText =
            "SELECT name FROM pragma_table_info('bounded_offline_message') ORDER BY cid";
        using var columns = validationCommand.ExecuteReader();
        if (!columns.Read() || columns.GetString(0) != "path" || columns.Read())
            throw new InvalidDataException("The extracted WeChat media package schema is not valid.");
    }
}
