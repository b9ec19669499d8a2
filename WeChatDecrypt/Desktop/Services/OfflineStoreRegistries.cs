using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Which media registry a row belongs to.
/// </summary>
internal enum MediaKind
{
    Hardlink,
}

/// <summary>
/// Avatar file paths by username, in the avatars table.
/// </summary>
internal static class AvatarRegistryService
{
    public static async Task<long> SaveAvatarPathsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        IReadOnlyList<AvatarMediaRecord> avatars,
        CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "CREATE TABLE IF NOT EXISTS avatars (Username TEXT PRIMARY KEY, SourceMd5 TEXT, ContentSha256 TEXT, UpdateTime INTEGER, FilePath TEXT NOT NULL);" +
            "INSERT OR REPLACE INTO avatars (Username, SourceMd5, ContentSha256, UpdateTime, FilePath) VALUES (@u, @md5, @sha, @time, @path)";
        long written = 0;
        foreach (var avatar in avatars)
        {
            cancellationToken.ThrowIfCancellationRequested();
            command.Parameters.Clear();
            command.Parameters.AddWithValue("@u", avatar.Username);
            command.Parameters.AddWithValue("@md5", avatar.SourceMd5);
            command.Parameters.AddWithValue("@sha", avatar.ContentSha256);
            command.Parameters.AddWithValue("@time", avatar.UpdateTime);
            command.Parameters.AddWithValue("@path", avatar.FilePath);
            written += await command.ExecuteNonQueryAsync(cancellationToken);
        }
        return written;
    }

    public static async Task<IReadOnlyDictionary<string, string>> GetAvatarPathsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        IEnumerable<string> usernames,
        CancellationToken cancellationToken = default)
    {
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT FilePath FROM avatars WHERE Username = @u";
        var parameter = command.Parameters.Add("@u", SqliteType.Text);
        foreach (var username in usernames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            parameter.Value = username;
            if (await command.ExecuteScalarAsync(cancellationToken) is string path)
                paths[username] = path;
        }
        return paths;
    }
}

/// <summary>
/// Hard-link media rows (ImportedHardlinkMedia).
/// </summary>
internal static class MediaRegistryService
{
    public static async Task<long> SaveMediaPathsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        IReadOnlyList<HardlinkMediaRecord> records,
        MediaKind kind,
        CancellationToken cancellationToken = default)
    {
        long written = 0;
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "INSERT OR REPLACE INTO ImportedHardlinkMedia (SourceTable, SourceRowId, MediaKind, Md5Hash, Md5, MediaType, FileName, LogicalFileSize," +
                " ModifyTime, Dir1Id, Dir2Id, Dir1Name, Dir2Name, ProtobufField1, WrappedPhysicalSize, ProtobufField3, PhysicalPath, PhysicalFileSize," +
                " ParseStatus, FailureReason, SourceDatabaseRole, SourceDatabasePath) VALUES (@SourceTable, @SourceRowId, @MediaKind, @Md5Hash, @Md5," +
                " @MediaType, @FileName, @LogicalFileSize, @ModifyTime, @Dir1Id, @Dir2Id, @Dir1Name, @Dir2Name, @ProtobufField1, @WrappedPhysicalSize," +
                " @ProtobufField3, @PhysicalPath, @PhysicalFileSize, @ParseStatus, @FailureReason, @SourceDatabaseRole, @SourceDatabasePath)";
            OfflineDataStore.BindHardlinkMediaParameters(command, record);
            written += await command.ExecuteNonQueryAsync(cancellationToken);
        }
        return written;
    }

    /// <summary>
    /// All rows, or those of one media kind; resolvedOnly keeps rows with a physical path.
    /// </summary>
    public static async Task<IReadOnlyList<HardlinkMediaRecord>> GetMediaRecordsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        MediaKind kind,
        string? mediaKind,
        bool resolvedOnly,
        CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = OfflineDataStore.HardlinkMediaSelectSql +
            " WHERE (@kind IS NULL OR MediaKind = @kind) AND (@resolved = 0 OR PhysicalPath IS NOT NULL)";
        command.Parameters.AddWithValue("@kind", (object?)mediaKind ?? DBNull.Value);
        command.Parameters.AddWithValue("@resolved", resolvedOnly ? 1 : 0);
        var records = new List<HardlinkMediaRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            records.Add(OfflineDataStore.ReadHardlinkMediaRecord(reader));
        return records;
    }
}

/// <summary>
/// Recomputes the session rows of the given usernames from their messages.
/// </summary>
internal static class ProfileDataPlanDatabaseHelper
{
    public static async Task RefreshForUsernamesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IEnumerable<string> usernames,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE sessions SET messageCount = (SELECT COUNT(*) FROM messages WHERE Username = @u) WHERE username = @u";
        var parameter = command.Parameters.Add("@u", SqliteType.Text);
        foreach (var username in usernames.Distinct(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            parameter.Value = username;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}

/// <summary>
/// Cleans identifiers read from the database: trims, and rejects control characters and
/// whitespace inside the name.
/// </summary>
internal static class DisplayTextSanitizer
{
    public static string SanitizeIdentifierLike(string value)
        => TrySanitizeIdentifierLike(value, out var sanitized) ? sanitized : string.Empty;

    public static bool TrySanitizeIdentifierLike(string value, out string sanitized)
    {
        sanitized = (value ?? string.Empty).Trim();
        if (sanitized.Length == 0 || sanitized.Any(static ch => char.IsControl(ch) || char.IsWhiteSpace(ch)))
        {
            sanitized = string.Empty;
            return false;
        }
        return true;
    }
}

/// <summary>
/// Identities that never get a session: system accounts and placeholders.
/// </summary>
internal static class ContactRuntimeFilter
{
    public static bool IsBlockedIdentity(string username)
        => WellKnownSessionUsernames.Contains(username) || username.StartsWith("@placeholder", StringComparison.OrdinalIgnoreCase);
}

internal static class AdoNetUtility
{
    /// <summary>
    /// Runs the scalar query; a NULL or missing result gives default. The trailing parameter
    /// names are bound to the matching values, when given.
    /// </summary>
    public static async Task<T?> ExecuteScalarAsync<T>(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        IReadOnlyList<object?>? values,
        string commandText,
        CancellationToken? cancellationToken,
        params string[] parameterNames)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = commandText;
        for (var index = 0; values is not null && index < values.Count && index < parameterNames.Length; index++)
            command.Parameters.AddWithValue(parameterNames[index], values[index] ?? DBNull.Value);
        var result = await command.ExecuteScalarAsync(cancellationToken ?? CancellationToken.None);
        return result is null or DBNull ? default : (T)Convert.ChangeType(result, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }
}
