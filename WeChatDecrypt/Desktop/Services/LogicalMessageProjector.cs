/*
 * Merges one conversation's message rows, read from up to eight read-only SQLite caches of a
 * single logical account, into one ordered projection. ProjectCore validates and clones each
 * physical row, gives it a SHA-256 content fingerprint, then merges rows that share a server id,
 * keeps rows without one separate, and passes non-logical rows through alone. ReadSessionAsync
 * loads full rows per member and projects them. ReadPage instead projects stripped rows, hashes
 * the result into a revision, takes one page and re-reads or restores full messages only for that
 * page. SourceDatabase holds one connection and deferred transaction per member; ReadPage opens
 * them all first and disposes them in reverse order at the end.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public static class LogicalMessageProjector
{
    /// <summary>
    /// Default cap on physical rows for Project and ReadSessionAsync, counted across all members
    /// together.
    /// </summary>
    public const int DefaultMaximumRows = 150_000;
    private const string MessageColumns = "Id, Username, ServerId, CreateTime, MessageType, IsSender, Content, SenderName, SourceDatabaseRole, SourceDatabasePath, SourceTable, SourceLocalId, FilePath, ThumbnailPath, ResourceId";
    /// <summary>
    /// Default cap for ReadPage, counting supplement rows and regular rows in the same running
    /// total.
    /// </summary>
    public const int DefaultMaximumProjectionRows = 600_000;
    /// <summary>
    /// 16 MiB, compared in ReadPage with the stored length of a type 47 detail blob before any row
    /// is materialised.
    /// </summary>
    public const int DefaultMaximumContentBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Sent after opening, so the connection rejects writes in addition to being opened in
    /// read-only mode.
    /// </summary>
    private const string QueryOnlyPragma = "PRAGMA query_only=ON;";
    /// <summary>
    /// Rows whose username starts with this prefix are never merged and always project as single
    /// rows.
    /// </summary>
    private const string NonLogicalUsernamePrefix = "fmessage";
    /// <summary>
    /// Appended to a member SourceId for synthetic supplement rows. ReadPage rejects control
    /// characters in member ids, so a NUL in a SourceId marks a synthetic source, and Rebind splits
    /// on it to restore the member id.
    /// </summary>
    private const string SupplementSourceSuffix = "\0ios-supplement";
    /// <summary>
    /// Same NUL-marker scheme as the supplement suffix, used for rows read from the friend-request
    /// table.
    /// </summary>
    private const string FriendRequestSourceSuffix = "\0ios-friend-request";
    private const string SupplementTable = "ios_message_supplements";
    private const string FriendRequestTable = "ios_friend_requests";
    private const string FriendRequestParseStatus = "ios_friend_request";
    /// <summary>
    /// Fixed SourceDatabaseRole given to every supplement row, since the supplement table has no
    /// role column.
    /// </summary>
    private const string SupplementSourceDatabaseRole = "message_0.sqlite";

    /// <summary>
    /// Shared column list whose ordinals 0 to 14 must stay aligned with ReadMessage. Raw content
    /// wins over message_content, and an empty string is used when both are NULL. A 32-character
    /// table name consisting only of lowercase hex gets the Chat_ prefix, because NOT GLOB
    /// '*[^0-9a-f]*' holds only when no other character occurs; any other name is kept unchanged.
    /// </summary>
    private const string MessageColumnsSql = """
        CAST(local_id AS INTEGER), username, COALESCE(server_id, 0), create_time, type, is_sender,
            COALESCE(message_content_raw, message_content, ''), compress_content,
            COALESCE(source_database_role, 'MicroMsg.db'),
            COALESCE(source_database_path, '微信解密文件'),
            CASE WHEN length(table_name) = 32 AND table_name NOT GLOB '*[^0-9a-f]*' THEN 'Chat_' || table_name ELSE table_name END,
            CAST(COALESCE(source_local_id, local_id) AS INTEGER),
            file_path, thumb_path, resource_id
        """;

    /// <summary>
    /// Adds column 15, holding the detail blob for type 47 rows and an empty blob for every other
    /// type.
    /// </summary>
    private const string SessionMessagesSql = $"""
        SELECT {MessageColumnsSql},
            CASE WHEN type = 47 THEN COALESCE(detail_blob, x'') ELSE x'' END
        FROM messages
        WHERE username = $username
        ORDER BY create_time DESC, local_id DESC;
        """;

    /// <summary>
    /// Column 15 holds only the detail blob's length (NULL for other types), so ReadPage can
    /// enforce the size cap without loading the blob itself.
    /// </summary>
    private const string SessionMessageRowsSql = $"""
        SELECT {MessageColumnsSql},
            CASE WHEN type = 47 THEN length(detail_blob) ELSE NULL END
        FROM messages
        WHERE username = $username
        ORDER BY create_time DESC, local_id DESC;
        """;

    /// <summary>
    /// ReadPage appends one numbered parameter per row id plus the closing ");" to this prefix.
    /// </summary>
    private const string PageMessagesSqlPrefix = $"""
        SELECT {MessageColumnsSql}
        FROM messages
        WHERE username = $username AND local_id IN (
        """;

    /// <summary>
    /// Returns 1 when a table with the given name exists and 0 otherwise.
    /// </summary>
    private const string TableExistsSql = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name=$name;";

    private const string SupplementColumnsSql = "PRAGMA table_info(ios_message_supplements);";

    /// <summary>
    /// Twelve fixed columns at ordinals 0 to 11; the optional media columns, when present, are
    /// appended after them starting at 12.
    /// </summary>
    private const string SupplementSelectSql = """
        SELECT s.local_id, s.talker, s.message_type, s.is_sender, s.create_time,
            COALESCE(s.server_id, 0), s.status, s.compression_type,
            s.parse_status, s.source_database_path,
            s.source_table, s.source_local_id
        """;

    private const string SupplementTailSql = " FROM ios_message_supplements s WHERE s.talker = $username;";

    /// <summary>
    /// No talker filter: the friend-request session reads the whole table, newest first.
    /// </summary>
    private const string FriendRequestsSql = """
        SELECT local_id, usr_name, type, op_code, create_time, COALESCE(server_id, 0), is_sender, status,
            source_database_path, source_table, source_local_id
        FROM ios_friend_requests
        ORDER BY create_time DESC, local_id DESC;
        """;

    /// <summary>
    /// No BOM, and it throws on invalid bytes, which is how ContentFingerprint detects binary
    /// content.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Public entry point with no precomputed fingerprints, so ProjectCore computes a fingerprint
    /// for every row.
    /// </summary>
    public static LogicalMessageProjection Project(IEnumerable<PhysicalMessageCopy> rows, string primarySourceId, int maximumRows = DefaultMaximumRows, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        return ProjectCore(rows.Select(row => (row, (string?)null)), primarySourceId, maximumRows, cancellationToken);
    }

    /// <summary>
    /// Builds the projection in three passes over the validated records: grouped rows with a server
    /// id, single rows without one, and non-logical rows. A non-null carried fingerprint is used as
    /// is, which lets callers fingerprint content before stripping it.
    /// </summary>
    private static LogicalMessageProjection ProjectCore(
        IEnumerable<(PhysicalMessageCopy Row, string? Fingerprint)> rows,
        string primarySourceId,
        int maximumRows,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(primarySourceId);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumRows, 1);
        var records = new List<SourceRow>();
        var physicalKeys = new HashSet<(string SourceId, long RowId)>();
        var sourceInfo = new Dictionary<string, (MemberChannel Channel, string CachePath)>(StringComparer.Ordinal);
        foreach (var (row, carriedFingerprint) in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The check runs before adding, so at most maximumRows rows are accepted; with a cap
            // of 2, the third row throws.
            if (records.Count >= maximumRows) throw new InvalidOperationException("逻辑投影超过调用方指定的行数上限。");
            ArgumentNullException.ThrowIfNull(row);
            ArgumentNullException.ThrowIfNull(row.Message);
            ArgumentException.ThrowIfNullOrWhiteSpace(row.SourceId);
            ArgumentException.ThrowIfNullOrWhiteSpace(row.CachePath);
            if (!Enum.IsDefined(row.Channel) || row.Message.Id <= 0 || string.IsNullOrWhiteSpace(row.Message.Username))
            {
                throw new ArgumentException("物理行的渠道、本地行号或会话标识不合法。");
            }

            // Paths are compared in canonical form and case-insensitively, so two spellings of one
            // file count as the same cache.
            var canonicalCachePath = Path.GetFullPath(row.CachePath);
            // One SourceId must always map to the same channel and cache path; the first row seen
            // fixes both.
            if (sourceInfo.TryGetValue(row.SourceId, out var existingCachePath))
            {
                if (existingCachePath.Channel != row.Channel
                    || !string.Equals(existingCachePath.CachePath, canonicalCachePath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("同一来源标识不能关联不同的认证或解密缓存。");
                }
            }

            sourceInfo[row.SourceId] = (row.Channel, canonicalCachePath);
            // (SourceId, Id) must be unique, which keeps SingleKey keys unique.
            if (!physicalKeys.Add((row.SourceId, row.Message.Id)))
            {
                throw new ArgumentException("同一来源中不能存在重复的物理行号。");
            }

            // Cloning isolates the projection from later changes to the caller's message,
            // including its content byte array.
            var copiedRow = row with { CachePath = canonicalCachePath, Message = CloneMessage(row.Message) };
            records.Add(new SourceRow(copiedRow, carriedFingerprint ?? ContentFingerprint(copiedRow.Message, copiedRow.Channel)));
        }

        var projected = new List<ProjectedLogicalMessage>();
        // 带 ServerId 的逻辑行按会话 + ServerId 合并；组内再按内容指纹与类型拆分，多个拆分组标记为内容冲突。
        foreach (var contentGroup in records
            .Where(record => IsLogicalRecord(record) && record.Copy.Message.ServerId > 0)
            .GroupBy(record => (record.Copy.Message.Username, record.Copy.Message.ServerId)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Splits the server-id group by fingerprint and type. For example, three copies with
            // server id 42, two with fingerprint A and one with B, give two projections, both
            // flagged as content conflicts because typeGroups.Length is 2.
            var typeGroups = contentGroup.GroupBy(record => (Content: record.ContentFingerprint, record.Copy.Message.MessageType)).ToArray();
            foreach (var subgroup in typeGroups)
            {
                var members = OrderMembers(subgroup, primarySourceId);
                // Key is "cc:" plus JSON of username, server id, fingerprint and type, so each
                // subgroup gets a distinct key.
                projected.Add(CreateProjection(
                    members,
                    contentConflict: typeGroups.Length > 1,
                    suspectedDuplicate: false,
                    key: $"cc:{System.Text.Json.JsonSerializer.Serialize(new MessageGroupKey<string, long, string, int>(contentGroup.Key.Username, contentGroup.Key.ServerId, subgroup.Key.Content, subgroup.Key.MessageType))}"));
            }
        }

        // 无 ServerId 的逻辑行逐条保留；同会话、同时间、同类型、同内容的行若来自多个来源，则标记为疑似重复。
        foreach (var unknownGroup in records
            .Where(record => IsLogicalRecord(record) && record.Copy.Message.ServerId <= 0)
            .GroupBy(record => (record.Copy.Message.Username, record.Copy.Message.CreateTime, record.Copy.Message.MessageType, record.ContentFingerprint)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // True when at least two distinct SourceIds occur; two matching rows from a single
            // source are not flagged.
            var spansSources = unknownGroup.Select(record => record.Copy.SourceId).Distinct(StringComparer.Ordinal).Skip(1).Any();
            foreach (var member in unknownGroup)
            {
                projected.Add(CreateProjection(
                    new[] { member },
                    contentConflict: false,
                    suspectedDuplicate: spansSources,
                    key: SingleKey(member)));
            }
        }

        // Non-logical rows bypass both grouping passes and each becomes its own projection.
        foreach (var row in records.Where(record => !IsLogicalRecord(record)))
        {
            projected.Add(CreateProjection(new[] { row }, false, false, SingleKey(row)));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Newest first, then by server id and fingerprint descending, then by first source id and
        // row id, which gives a total order because (SourceId, RowId) is unique.
        return new LogicalMessageProjection(Array.AsReadOnly(projected
            .OrderByDescending(message => message.Primary.CreateTime)
            .ThenByDescending(message => message.Primary.ServerId)
            .ThenByDescending(message => message.ContentFingerprint, StringComparer.Ordinal)
            .ThenBy(message => message.Sources[0].SourceId, StringComparer.Ordinal)
            .ThenBy(message => message.Sources[0].RowId)
            .ToArray()));
    }

/// <summary>
/// Reads every row of one conversation from each member cache with full content and projects them,
/// using the first member as the primary source.
/// </summary>
public static async Task<LogicalMessageProjection> ReadSessionAsync(
    LogicalAccountEntry logical,
    IReadOnlyDictionary<string, string> cachePaths,
    string username,
    int maximumRows = DefaultMaximumRows,
    CancellationToken cancellationToken = default)
{
    ArgumentNullException.ThrowIfNull(logical);
    ArgumentNullException.ThrowIfNull(cachePaths);
    ArgumentException.ThrowIfNullOrWhiteSpace(username);
    ArgumentOutOfRangeException.ThrowIfLessThan(maximumRows, 1);
    var members = logical.Members.ToArray();
    // Between one and eight non-null members with defined channels and pairwise distinct SourceIds
    // are required.
    if (members.Length == 0 || members.Length > 8 || members.Any(member => member is null || !Enum.IsDefined(member.Channel)) || members.Select(member => member.SourceId).Distinct(StringComparer.Ordinal).Count() != members.Length)
    {
        throw new ArgumentException("逻辑账号成员不合法或重复。");
    }

    // The cachePaths indexer throws KeyNotFoundException when a member has no cache entry.
    var memberCaches = members.Select(member => (member, Path.GetFullPath(cachePaths[member.SourceId]))).ToArray();
    var physicalRows = new List<PhysicalMessageCopy>();
    foreach (var (member, cachePath) in memberCaches)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(cachePath)) throw new FileNotFoundException("逻辑账号成员没有可验证的认证解密缓存。");
        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = cachePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        // Disposed at the end of each loop iteration, so only one member connection is open at a
        // time.
        await using var connection = new SqliteConnection(connectionStringBuilder.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = QueryOnlyPragma;
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The deferred transaction keeps the whole read of this member on one consistent snapshot.
        using var transaction = connection.BeginTransaction(deferred: true);
        await using var load = connection.CreateCommand();
        load.Transaction = transaction;
        load.CommandText = SessionMessagesSql;
        load.Parameters.AddWithValue("$username", username);
        await using var reader = await load.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The cap applies to the combined row count across members, not to each member
            // separately.
            if (physicalRows.Count >= maximumRows) throw new InvalidOperationException("逻辑投影超过调用方指定的行数上限。");
            var message = ReadMessage(reader);
            physicalRows.Add(new PhysicalMessageCopy(member.SourceId, member.Channel, cachePath, message));
        }
    }

    // members[0] becomes the primary source that OrderMembers puts first within each group.
    var projection = Project(physicalRows, members[0].SourceId, maximumRows, cancellationToken);

    return projection;
}

    /// <summary>
    /// Orders a group so that its first element becomes the displayed primary: rows from the
    /// primary source first, then Pc4x, then IosBackup, then other channels, then SourceId and row
    /// id as tie-breakers.
    /// </summary>
    private static SourceRow[] OrderMembers(IEnumerable<SourceRow> rows, string primarySourceId)
    {
        return rows
            .OrderBy(row => row.Copy.SourceId == primarySourceId ? 0 : 1)
            .ThenBy(row => row.Copy.Channel switch
            {
                MemberChannel.Pc4x => 0,
                MemberChannel.IosBackup => 1,
                _ => 2
            })
            .ThenBy(row => row.Copy.SourceId, StringComparer.Ordinal)
            .ThenBy(row => row.Copy.Message.Id)
            .ToArray();
    }

    /// <summary>
    /// Expects rows already ordered, since rows[0] supplies the primary message and fingerprint.
    /// The direction-conflict flag is set when the members disagree on IsSender.
    /// </summary>
    private static ProjectedLogicalMessage CreateProjection(SourceRow[] rows, bool contentConflict, bool suspectedDuplicate, string key)
    {
        var sources = rows
            .Select(row => new MessageSourceContribution(
                row.Copy.SourceId,
                row.Copy.Channel,
                row.Copy.CachePath,
                row.Copy.Message.Id,
                row.Copy.Message.SourceDatabaseRole,
                row.Copy.Message.SourceDatabasePath,
                row.Copy.Message.SourceTable,
                row.Copy.Message.SourceLocalId))
            .ToArray();
        return new ProjectedLogicalMessage(
            key,
            rows[0].Copy.Message,
            rows[0].ContentFingerprint,
            Array.AsReadOnly(sources),
            contentConflict,
            rows.Select(row => row.Copy.Message.IsSender).Distinct().Skip(1).Any(),
            suspectedDuplicate);
    }

    /// <summary>
    /// Key is "s:" plus JSON of SourceId and row id; ProjectCore's duplicate check keeps it unique.
    /// </summary>
    private static string SingleKey(SourceRow row)
    {
        return $"s:{System.Text.Json.JsonSerializer.Serialize(new MessageKey<string, long>(row.Copy.SourceId, row.Copy.Message.Id))}";
    }

    /// <summary>
    /// Non-empty ContentBytes take precedence over Content. Bytes that are not valid UTF-8 are
    /// hashed raw, with no normalisation. Text has CRLF turned into LF, has its sender prefix
    /// removed for non-Pc4x group usernames (an '@' after the first character), and is trimmed at
    /// the end before hashing. For example, "user_1:\nhi \r\n" from an IosBackup row in a group
    /// hashes as "hi".
    /// </summary>
    private static string ContentFingerprint(MessageInfo message, MemberChannel channel)
    {
        var content = message.Content ?? string.Empty;
        var contentBytes = message.ContentBytes;
        if (contentBytes is { Length: > 0 })
        {
            try
            {
                content = StrictUtf8.GetString(contentBytes);
            }
            catch (DecoderFallbackException)
            {
                return Convert.ToHexString(SHA256.HashData(contentBytes)).ToLowerInvariant();
            }
        }

        content = content.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (channel != MemberChannel.Pc4x && message.Username.IndexOf('@') > 0)
        {
            content = StripSenderPrefix(content, out _);
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content.TrimEnd()))).ToLowerInvariant();
    }

    /// <summary>
    /// The prefix is stripped only when ":\n" occurs at index 1 to 128 and every character before
    /// it is a letter, digit, '-', '@' or '_'. For example, "user_1:\nhello" returns "hello" with
    /// sender "user_1". A separator at index 0, or one following a space, leaves the text unchanged
    /// and sender null.
    /// </summary>
    internal static string StripSenderPrefix(string content, out string? sender)
    {
        sender = null;
        content = content.Replace("\r\n", "\n", StringComparison.Ordinal);
        var separator = content.IndexOf(":\n", StringComparison.Ordinal);
        if (separator > 0 && separator <= 128
            && content.Take(separator).All(character => char.IsLetterOrDigit(character) || character is '-' or '@' or '_'))
        {
            sender = content.Substring(0, separator);
            return content.Substring(separator + 2);
        }

        return content;
    }

    /// <summary>
    /// Makes a new MessageInfo with every listed property assigned and the ContentBytes array
    /// copied.
    /// </summary>
    private static MessageInfo CloneMessage(MessageInfo message)
    {
        return new MessageInfo
        {
            Id = message.Id,
            ServerId = message.ServerId,
            Username = message.Username,
            Content = message.Content,
            ContentBytes = message.ContentBytes?.ToArray(),
            MessageType = message.MessageType,
            IsSender = message.IsSender,
            SenderName = message.SenderName,
            CreateTime = message.CreateTime,
            SourceDatabaseRole = message.SourceDatabaseRole,
            SourceDatabasePath = message.SourceDatabasePath,
            SourceTable = message.SourceTable,
            SourceLocalId = message.SourceLocalId,
            FilePath = message.FilePath,
            ThumbnailPath = message.ThumbnailPath,
            ResourceId = message.ResourceId,
            Status = message.Status,
            CompressionType = message.CompressionType,
            ParseStatus = message.ParseStatus,
            IsDirectionUnknown = message.IsDirectionUnknown,
            RecoveredRecalledText = message.RecoveredRecalledText,
            ShowTimeGroup = message.ShowTimeGroup,
            ShowSenderName = message.ShowSenderName,
            SenderAvatarPath = message.SenderAvatarPath,
            SenderDisplayName = message.SenderDisplayName
        };
    }

    /// <summary>
    /// Lazy iterator that runs on the member's open transaction and yields nothing for
    /// non-IosBackup members or when the table is absent. Each yielded row pairs a contentless copy
    /// for projection with the full message, which Rebind later restores for display.
    /// </summary>
    private static IEnumerable<IosSupplementRow> ReadIosSupplementRows(SourceDatabase database, string username, CancellationToken cancellationToken)
    {
        if (database.Member.Channel != MemberChannel.IosBackup)
        {
            yield break;
        }

        // The friend-request session reads its own table; every other session reads supplements
        // filtered by talker.
        var friendRequests = IosBackupPresentation.IsFriendRequestsSession(username);
        var tableName = friendRequests ? FriendRequestTable : SupplementTable;
        using var tableCheck = database.CreateCommand();
        tableCheck.CommandText = TableExistsSql;
        tableCheck.Parameters.AddWithValue("$name", tableName);
        // ExecuteScalar returns the COUNT as a long, so 0 means the table is absent.
        if (Convert.ToInt64(tableCheck.ExecuteScalar()) == 0L)
        {
            yield break;
        }

        var hasMediaStatusId = false;
        var hasTransferState = false;
        if (!friendRequests)
        {
            // Column probing applies only to the supplement table, because the friend-request
            // query has fixed columns.
            ReadSupplementColumnFlags(database, out hasMediaStatusId, out hasTransferState);
        }

        using var command = database.CreateCommand();
        // Optional columns are appended in a fixed order, and the index logic below depends on
        // that order.
        command.CommandText = friendRequests
            ? FriendRequestsSql
            : SupplementSelectSql
                + (hasMediaStatusId ? ", s.media_status_id" : string.Empty)
                + (hasTransferState ? ", s.media_transfer_state" : string.Empty)
                + SupplementTailSql;
        if (!friendRequests)
        {
            command.Parameters.AddWithValue("$username", username);
        }

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rowId = reader.GetInt64(0);
            MessageInfo message;
            int messageType;
            if (friendRequests)
            {
                var record = new IosFriendRequestRecord
                {
                    UsrName = reader.GetString(1),
                    Type = reader.GetInt32(2),
                    OpCode = reader.GetInt32(3),
                    CreateTime = reader.GetInt64(4),
                    ServerId = reader.GetInt64(5),
                    IsSender = reader.GetInt64(6) != 0,
                    Status = reader.GetInt32(7),
                    SourceDatabasePath = reader.GetString(8),
                    SourceTable = reader.GetString(9),
                    SourceLocalId = reader.GetInt64(10)
                };
                // Builds a one-element array, takes the first resulting message and replaces its
                // Id with the table row id.
                message = IosBackupPresentation.CreateFriendRequestMessages(new[] { record })[0];
                message.Id = rowId;
                message.ParseStatus = FriendRequestParseStatus;
                messageType = message.MessageType;
            }
            else
            {
                // Optional columns start at 12. When only media_transfer_state exists it sits at
                // 12, because the index advances only after media_status_id is read. Their text
                // goes into FilePath and ThumbnailPath respectively.
                var column = 12;
                string? filePath = null;
                string? thumbnailPath = null;
                if (hasMediaStatusId)
                {
                    filePath = reader.IsDBNull(column) ? null : reader.GetString(column);
                    column++;
                }

                if (hasTransferState)
                {
                    thumbnailPath = reader.IsDBNull(column) ? null : reader.GetString(column);
                }

                var supplement = new MessageInfo
                {
                    Id = rowId,
                    Username = username,
                    MessageType = reader.GetInt32(2),
                    IsSender = reader.GetInt64(3) != 0,
                    CreateTime = reader.GetInt64(4),
                    ServerId = reader.GetInt64(5),
                    Status = reader.GetInt32(6),
                    CompressionType = reader.GetInt32(7),
                    ParseStatus = reader.GetString(8),
                    SourceDatabaseRole = SupplementSourceDatabaseRole,
                    SourceDatabasePath = reader.GetString(9),
                    SourceTable = reader.GetString(10),
                    SourceLocalId = reader.GetInt64(11),
                    FilePath = filePath,
                    ThumbnailPath = thumbnailPath
                };
                // The placeholder built from the supplement becomes the full message; its
                // MessageType is reset on the copy below to the stored type.
                message = IosBackupPresentation.CreatePendingPlaceholder(supplement);
                messageType = supplement.MessageType;
            }

            // Marks the row as synthetic, so IsLogicalRecord keeps it out of merging.
            var sourceId = database.Member.SourceId + (friendRequests ? FriendRequestSourceSuffix : SupplementSourceSuffix);
            // The fingerprint comes from the full message while the projected copy has empty
            // content, which keeps the projection light.
            var copy = CloneMessage(message);
            copy.MessageType = messageType;
            copy.Content = string.Empty;
            yield return new IosSupplementRow(
                new PhysicalMessageCopy(sourceId, database.Member.Channel, database.DatabasePath, copy),
                ContentFingerprint(message, database.Member.Channel),
                message);
        }
    }

    private static void ReadSupplementColumnFlags(SourceDatabase database, out bool hasMediaStatusId, out bool hasTransferState)
    {
        hasMediaStatusId = false;
        hasTransferState = false;
        using var toc = database.CreateCommand();
        toc.CommandText = SupplementColumnsSql;
        using var reader = toc.ExecuteReader();
        while (reader.Read())
        {
            var columnName = reader.GetString(1);
            if (string.Equals(columnName, "media_status_id", StringComparison.OrdinalIgnoreCase))
            {
                hasMediaStatusId = true;
            }
            else if (string.Equals(columnName, "media_transfer_state", StringComparison.OrdinalIgnoreCase))
            {
                hasTransferState = true;
            }
        }
    }

/// <summary>
/// Copies the member list and canonicalises the cache paths before Task.Run, so caller changes made
/// after the call do not reach the background ReadPage.
/// </summary>
public static Task<LogicalMessagePage> ReadPageAsync(LogicalAccountEntry logical, IReadOnlyDictionary<string, string> cachePaths, string username, int offset = 0, int pageSize = 50, string? expectedRevision = null, int maximumProjectionRows = DefaultMaximumProjectionRows, int maximumContentBytes = DefaultMaximumContentBytes, CancellationToken cancellationToken = default)
{
    ArgumentNullException.ThrowIfNull(logical);
    ArgumentNullException.ThrowIfNull(cachePaths);
    var normalizedLogical = logical with { Members = Array.AsReadOnly(logical.Members.ToArray()) };
    var canonicalCaches = cachePaths.ToDictionary(
        entry => entry.Key,
        entry => Path.GetFullPath(entry.Value),
        StringComparer.Ordinal);
    return Task.Run(() => ReadPage(normalizedLogical, canonicalCaches, username, offset, pageSize, expectedRevision, maximumProjectionRows, maximumContentBytes, cancellationToken), cancellationToken);
}

/// <summary>
/// Opens every member, projects lightweight rows, applies the optional filters, checks the
/// revision, then loads full data only for the requested page.
/// </summary>
internal static LogicalMessagePage ReadPage(LogicalAccountEntry logical, IReadOnlyDictionary<string, string> cachePaths, string username, int offset, int pageSize, string? expectedRevision, int maximumProjectionRows, int maximumContentBytes, CancellationToken cancellationToken, LogicalMessageQuery? query = null)
{
    ArgumentException.ThrowIfNullOrWhiteSpace(username);
    ArgumentOutOfRangeException.ThrowIfNegative(offset);
    // pageSize must be 1 to 200, and both resource caps must be positive.
    if (pageSize is < 1 or > 200 || maximumProjectionRows < 1 || maximumContentBytes < 1)
    {
        throw new ArgumentOutOfRangeException(nameof(pageSize), "分页大小或解码资源上限不合法。");
    }

    if (query?.SourceFilter != null)
    {
        // 多来源子会话按 SourceId 过滤成员，只读取被选中的成员。
        logical = logical with
        {
            Members = logical.Members
                .Where(member => member.SourceId == query.SourceFilter)
                .ToArray()
        };
    }

    var members = logical.Members;
    // Control characters are rejected so that the NUL suffix of synthetic source ids cannot
    // collide with a real member id.
    if (members.Count is < 1 or > 8 || members.Any(member => member is null || string.IsNullOrWhiteSpace(member.SourceId) || member.SourceId.Any(char.IsControl) || !Enum.IsDefined(member.Channel)) || members.Select(member => member.SourceId).Distinct(StringComparer.Ordinal).Count() != members.Count)
    {
        throw new ArgumentException("逻辑账号成员不合法或重复。");
    }

    // Every opened database is kept here so the finally block can dispose it, even if a later open
    // fails.
    var transactions = new List<SourceDatabase>();
    Exception? cleanupFailure = null;
    try
    {
        foreach (var member in members)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cachePath = cachePaths[member.SourceId];
            if (!File.Exists(cachePath)) throw new FileNotFoundException("逻辑账号成员没有可验证的认证解密缓存。");
            transactions.Add(SourceDatabase.Open2(member, cachePath));
        }

        // These locals are shared with the local functions below; rowCount is updated while
        // ProjectCore enumerates ReadRows.
        var rowCount = 0;
        var supplementRows = new Dictionary<(string SourceId, long RowId), MessageInfo>();
        var internedStrings = new Dictionary<string, string>(StringComparer.Ordinal);
        // ReadRows is lazy, so all database reads and cap checks happen inside this call.
        var projection = ProjectCore(
            ReadRows(),
            members[0].SourceId,
            maximumProjectionRows,
            cancellationToken);
        // Filtering runs after projection, so grouping and conflict flags still see every row,
        // while the total, the revision and the counts reflect only matching messages.
        projection = new LogicalMessageProjection(Array.AsReadOnly(projection.Messages.Where(MatchesFilter).ToArray()));
        var revision = CreateRevision(logical, cachePaths, username, projection, cancellationToken, query);
        // A revision that differs from the caller's expected value means the projection changed
        // between page requests.
        if (expectedRevision != null && !string.Equals(expectedRevision, revision, StringComparison.Ordinal))
        {
            throw new LogicalMessageRevisionChangedException();
        }

        var visible = projection.Page(offset, pageSize);
        var primaryRows = new Dictionary<(string SourceId, long RowId), MessageInfo>();
        // For each member, the full rows of visible messages whose first source is that member are
        // re-read. Synthetic sources never match here because their SourceId carries a suffix.
        foreach (var transaction in transactions)
        {
            var sourceIds = visible
                .Where(message => message.Sources[0].SourceId == transaction.Member.SourceId)
                .Select(message => message.Sources[0].RowId)
                .Distinct()
                .ToArray();
            if (sourceIds.Length == 0) continue;

            using var command = transaction.CreateCommand();
            // One parameter per id; three ids give "... IN ($source0,$source1,$source2);".
            command.CommandText = PageMessagesSqlPrefix + string.Join(",", sourceIds.Select((_, index) => "$source" + index)) + ");";
            command.Parameters.AddWithValue("$username", username);
            for (var index = 0; index < sourceIds.Length; index++)
            {
                command.Parameters.AddWithValue("$source" + index, sourceIds[index]);
            }

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var message = ReadMessage(reader);
                primaryRows.Add((transaction.Member.SourceId, message.Id), message);
            }
        }

        var selected = visible.Select(Rebind).ToArray();
        // The has-more flag uses long arithmetic: offset 100, 50 selected and 180 total gives
        // true.
        return new LogicalMessagePage(Array.AsReadOnly(selected), projection.Messages.Count, offset, revision, (long)offset + selected.Length < projection.Messages.Count, rowCount, primaryRows.Count)
        {
            DecodedCount = projection.Messages.Count(message => !message.Sources[0].SourceId.Contains('\0')),
            TypeCounts = projection.Messages.Where(message => !message.Sources[0].SourceId.Contains('\0')).GroupBy(message => message.Primary.MessageType).ToDictionary(group => group.Key, group => group.LongCount())
        };

        // Yields supplement rows first when requested, then the member's regular rows, each with a
        // precomputed fingerprint.
        IEnumerable<(PhysicalMessageCopy Row, string? Fingerprint)> ReadRows()
        {
            foreach (var transaction in transactions)
            {
                if (query?.IncludeIosSupplements ?? false)
                {
                    foreach (var supplement in ReadIosSupplementRows(transaction, username, cancellationToken))
                    {
                        // Supplement rows increment before the comparison, regular rows compare
                        // before incrementing; both stop once maximumProjectionRows rows have been
                        // read.
                        if (++rowCount > maximumProjectionRows)
                        {
                            throw new InvalidOperationException("逻辑投影超过调用方指定的行数上限。");
                        }

                        supplementRows.Add((supplement.Copy.SourceId, supplement.Copy.Message.Id), supplement.Message);
                        yield return (supplement.Copy, supplement.ContentFingerprint);
                    }

                    // The friend-request session takes its rows only from the friend-request table
                    // and skips the messages table.
                    if (IosBackupPresentation.IsFriendRequestsSession(username))
                    {
                        continue;
                    }
                }

                using var command = transaction.CreateCommand();
                command.CommandText = SessionMessageRowsSql;
                command.Parameters.AddWithValue("$username", username);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (rowCount >= maximumProjectionRows) throw new InvalidOperationException("逻辑投影超过调用方指定的行数上限。");
                    // Ordinal 15 is the blob length from SessionMessageRowsSql, which is NULL for
                    // non-type-47 rows.
                    if (!reader.IsDBNull(15) && reader.GetInt64(15) > maximumContentBytes)
                    {
                        throw new InvalidDataException("会话中的一条解密表情详情数据超过允许释放的安全大小。");
                    }

                    var message = ReadMessage(reader);
                    // The fingerprint is taken before content is cleared. The projected copy is
                    // stripped of content, names and paths, and Rebind later swaps in the full
                    // row.
                    var fingerprint = ContentFingerprint(message, transaction.Member.Channel);
                    message.Content = string.Empty;
                    message.ContentBytes = null;
                    message.SenderName = string.Empty;
                    message.FilePath = null;
                    message.ThumbnailPath = null;
                    message.ResourceId = null;
                    // Every row is labelled with the requested username.
                    message.Username = username;
                    // Interning lets rows with equal role, path and table text share one string
                    // instance.
                    message.SourceDatabaseRole = Intern(message.SourceDatabaseRole);
                    message.SourceDatabasePath = Intern(message.SourceDatabasePath);
                    message.SourceTable = Intern(message.SourceTable);
                    rowCount++;
                    yield return (new PhysicalMessageCopy(transaction.Member.SourceId, transaction.Member.Channel, transaction.DatabasePath, message), fingerprint);
                }
            }
        }

        // Returns the first instance seen for each value (ordinal comparison), or null for null.
        string? Intern(string? value)
        {
            if (value == null)
            {
                return null;
            }

            if (internedStrings.TryGetValue(value, out var existing))
            {
                return existing;
            }

            internedStrings.Add(value, value);
            return value;
        }

        // Compares only calendar dates, and both bounds are inclusive. When Through is set, its
        // result decides the match after the type and From checks have passed.
        bool MatchesFilter(ProjectedLogicalMessage message)
        {
            if (query?.MessageType is int messageType && message.Primary.MessageType != messageType)
            {
                return false;
            }

            if (query?.From is DateTime from && message.Primary.CreateDateTime.Date < from.Date)
            {
                return false;
            }

            if (query?.Through is DateTime through)
            {
                return message.Primary.CreateDateTime.Date <= through.Date;
            }

            return true;
        }

        // Replaces the stripped primary with the full supplement message, or else with the re-read
        // row; the indexer throws when neither exists. Suffixes after the NUL are removed, so
        // callers only see member SourceIds.
        ProjectedLogicalMessage Rebind(ProjectedLogicalMessage message)
        {
            var key = (message.Sources[0].SourceId, message.Primary.Id);
            return message with
            {
                Primary = supplementRows.TryGetValue(key, out var supplement) ? supplement : primaryRows[key],
                Sources = Array.AsReadOnly(message.Sources
                    .Select(source => source with { SourceId = source.SourceId.Split('\0')[0] })
                    .ToArray())
            };
        }
    }
    catch (Exception exception)
    {
        // Kept so that it can be reported first if cleanup also fails.
        cleanupFailure = exception;
        throw;
    }
    finally
    {
        var cleanupFailures = new List<Exception>();
        // Disposes in reverse opening order and attempts every disposal even when an earlier one
        // throws.
        foreach (var transaction in transactions.AsEnumerable().Reverse())
        {
            try { transaction.Dispose(); } catch (Exception exception) { cleanupFailures.Add(exception); }
        }

        if (cleanupFailures.Count > 0)
        {
            // The original failure goes first in the aggregate, followed by the disposal failures.
            if (cleanupFailure is not null) cleanupFailures.Insert(0, cleanupFailure);
            throw new AggregateException("解码缓存连接未能安全关闭。", cleanupFailures);
        }
    }
}

    /// <summary>
    /// Ordinals 0 to 14 follow MessageColumnsSql. Column 6 may be text or a blob: a string fills
    /// Content and a byte array fills ContentBytes, with the other left empty or null.
    /// </summary>
    private static MessageInfo ReadMessage(SqliteDataReader reader)
    {
        var contentValue = reader.GetValue(6);
        return new MessageInfo
        {
            Id = reader.GetInt64(0),
            Username = reader.GetString(1),
            ServerId = reader.GetInt64(2),
            CreateTime = reader.GetInt64(3),
            MessageType = reader.GetInt32(4),
            IsSender = reader.GetInt64(5) != 0,
            Content = contentValue as string ?? string.Empty,
            ContentBytes = contentValue as byte[],
            SenderName = ReadOptionalText(7) ?? string.Empty,
            SourceDatabaseRole = ReadOptionalText(8),
            SourceDatabasePath = ReadOptionalText(9),
            SourceTable = ReadOptionalText(10),
            SourceLocalId = reader.GetInt64(11),
            FilePath = ReadOptionalText(12),
            ThumbnailPath = ReadOptionalText(13),
            ResourceId = ReadOptionalText(14)
        };

        string? ReadOptionalText(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    /// <summary>
    /// SHA-256 over the account id, username, query text, members with their cache paths, and each
    /// projected message's key, time, direction, flags and sources. Any change in these yields a
    /// different revision. The buffer is flushed into the hash after each message, so memory stays
    /// bounded by one message.
    /// </summary>
    private static string CreateRevision(LogicalAccountEntry logical, IReadOnlyDictionary<string, string> cachePaths, string username, LogicalMessageProjection projection, CancellationToken cancellationToken, LogicalMessageQuery? query)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var buffer = new MemoryStream();
        using var writer = new BinaryWriter(buffer, Encoding.UTF8, true);
        writer.Write(logical.LogicalId);
        writer.Write(username);
        writer.Write(logical.Members.Count);
        writer.Write(query?.ToString() ?? string.Empty);
        foreach (var member in logical.Members)
        {
            writer.Write(member.SourceId);
            writer.Write((int)member.Channel);
            writer.Write(cachePaths[member.SourceId]);
        }

        writer.Write(projection.Messages.Count);
        foreach (var message in projection.Messages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            writer.Write(message.LogicalKey);
            writer.Write(message.Primary.CreateTime);
            writer.Write(message.Primary.IsSender);
            writer.Write(message.DirectionConflict);
            writer.Write(message.ContentConflict);
            writer.Write(message.SuspectedDuplicate);
            writer.Write(message.Sources.Count);
            foreach (var source in message.Sources)
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.Write(source.SourceId);
                writer.Write(source.RowId);
                writer.Write(source.CachePath);
            }

            writer.Flush();
            // GetBuffer exposes the whole backing array, so only Length bytes are appended; the
            // checked cast throws rather than truncating.
            hash.AppendData(buffer.GetBuffer(), 0, checked((int)buffer.Length));
            buffer.SetLength(0);
            buffer.Position = 0;
        }

        writer.Flush();
        // Covers an empty projection, where the header bytes were never flushed inside the loop.
        if (buffer.Length > 0)
        {
            hash.AppendData(buffer.GetBuffer(), 0, checked((int)buffer.Length));
        }

        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// A record is logical only when its username lacks the prefix and its SourceId has no NUL
    /// marker.
    /// </summary>
    private static bool IsLogicalRecord(SourceRow record)
    {
        return !record.Copy.Message.Username.StartsWith(NonLogicalUsernamePrefix, StringComparison.Ordinal)
            && !record.Copy.SourceId.Contains('\0');
    }

    private sealed record SourceRow(PhysicalMessageCopy Copy, string ContentFingerprint);

    private sealed record IosSupplementRow(PhysicalMessageCopy Copy, string ContentFingerprint, MessageInfo Message);

    /// <summary>
    /// Owns one read-only connection and the deferred transaction that every command created
    /// through it runs under.
    /// </summary>
    private sealed class SourceDatabase : IDisposable
    {
        private readonly SqliteConnection connection;
        private readonly SqliteTransaction transaction;

        private SourceDatabase(LogicalMember member, string databasePath, SqliteConnection connection, SqliteTransaction transaction)
        {
            Member = member;
            DatabasePath = databasePath;
            this.connection = connection;
            this.transaction = transaction;
        }

        public LogicalMember Member { get; }

        public string DatabasePath { get; }

        public static SourceDatabase Open2(LogicalMember member, string databasePath)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString());
            try
            {
                connection.Open();
                using var pragma = connection.CreateCommand();
                pragma.CommandText = QueryOnlyPragma;
                pragma.ExecuteNonQuery();
                return new SourceDatabase(member, databasePath, connection, connection.BeginTransaction(deferred: true));
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Microsoft.Data.Sqlite requires commands to be assigned the connection's active
        /// transaction, so every command is created through here.
        /// </summary>
        public SqliteCommand CreateCommand()
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            return command;
        }

        /// <summary>
        /// The transaction is never committed, so disposing it ends it; the connection is disposed
        /// even if that step throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                transaction.Dispose();
            }
            finally
            {
                connection.Dispose();
            }
        }
    }
}

/// <summary>
/// Serialised as the key of a group of copies of one message.
/// </summary>
internal sealed record MessageGroupKey<TUsername, TServerId, TContent, TType>(TUsername Username, TServerId ServerId, TContent Content, TType MessageType);

/// <summary>
/// Serialised as the key of a message that stands in one source only.
/// </summary>
internal sealed record MessageKey<TSourceId, TMessageId>(TSourceId SourceId, TMessageId MessageId);
