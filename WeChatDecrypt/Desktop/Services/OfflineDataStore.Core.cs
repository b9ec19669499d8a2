using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// The connection, message-row, evidence, hard-link and extended-content helpers that the other
/// pieces of OfflineDataStore call, and the interface members that no piece declared.
/// Messages and sessions live in the plain "messages" and "sessions" tables that
/// SaveSessionDataAsync writes.
/// </summary>
public partial class OfflineDataStore
{
    private const string ReadConnStr = "Data Source=";
    private const string RecoveredWeChatEvidenceSource = "wechat";
    private const string MessagesTable = "messages";

    private const string InsertMessageSql =
        "INSERT OR IGNORE INTO messages (Id, Username, Content, MessageType, IsSender, SenderName, CreateTime, ResourceId, FilePath, ThumbnailPath, ServerId, SourceDatabaseRole, SourceDatabasePath, SourceTable, SourceLocalId)" +
        " VALUES (@Id, @Username, @Content, @MessageType, @IsSender, @SenderName, @CreateTime, @ResourceId, @FilePath, @ThumbnailPath, @ServerId, @SourceDatabaseRole, @SourceDatabasePath, @SourceTable, @SourceLocalId)";

    private const string UpsertRecoveredEvidenceSql =
        "INSERT OR REPLACE INTO recovered_evidence (source, evidence_key, source_file, source_file_sha256, wal_slot_number, wal_slot_scope," +
        " page_number, offset_in_page, file_byte_offset, recovery_method, local_id, server_id, local_type, create_time, is_sender, sender_name," +
        " content, content_fingerprint, classification, reject_reason, decode_status, confidence_level, link_detail, updated_at)" +
        " VALUES ('" + RecoveredWeChatEvidenceSource + "', @EvidenceKey, @SourceFile, @SourceFileSha256, @WalSlotNumber, @WalSlotScope," +
        " @PageNumber, @OffsetInPage, @FileByteOffset, @RecoveryMethod, @LocalId, @ServerId, @LocalType, @CreateTime, @IsSender, @SenderName," +
        " @Content, @ContentFingerprint, @Classification, @RejectReason, @DecodeStatus, @ConfidenceLevel, @LinkDetail, @updated_at)";

    private const string CountRecoveredEvidenceSql =
        "SELECT COUNT(*) FROM recovered_evidence WHERE source = '" + RecoveredWeChatEvidenceSource + "'";

    private const string InsertCallRecordSql =
        "INSERT OR IGNORE INTO ios_call_record (address, call_time, duration_seconds, is_outgoing, is_answered, source_database_path, source_table, source_local_id, created_at)" +
        " VALUES ($address, $callTime, $durationSeconds, $isOutgoing, $isAnswered, $sourceDatabasePath, $sourceTable, $sourceLocalId, $createdAt)";

    private static readonly string SqlFriendRequests =
        $"INSERT OR IGNORE INTO {DbFriendRequests.Table} (UsrName, Type, OpCode, CreateTime, ServerId, IsSender, Status, Content, SourceDatabasePath, SourceTable, SourceLocalId, ImportTime)" +
        $" VALUES ({DbFriendRequests.UsrName}, {DbFriendRequests.Type}, {DbFriendRequests.OpCode}, {DbFriendRequests.CreateTime}, {DbFriendRequests.ServerId}, {DbFriendRequests.IsSender}, {DbFriendRequests.Status}, {DbFriendRequests.Content}, {DbFriendRequests.SourceDatabasePath}, {DbFriendRequests.SourceTable}, {DbFriendRequests.SourceLocalId}, {DbFriendRequests.ImportTime})";

    private static readonly string SqlNotes =
        $"INSERT OR IGNORE INTO {DbNotes.Table} (NoteId, Title, Summary, BodyText, BodyDecoded, BodySource, ModifiedTime, MarkedForDeletion, IsDeleted, RecoverySource, SourceDatabasePath, ImportTime)" +
        $" VALUES ({DbNotes.NoteId}, {DbNotes.Title}, {DbNotes.Summary}, {DbNotes.BodyText}, {DbNotes.BodyDecoded}, {DbNotes.BodySource}, {DbNotes.ModifiedTime}, {DbNotes.MarkedForDeletion}, {DbNotes.IsDeleted}, {DbNotes.RecoverySource}, {DbNotes.SourceDatabasePath}, {DbNotes.ImportTime})";

    /// <summary>
    /// Emoticon CDN lookups, keyed by database path and hash; a null value records a miss.
    /// </summary>
    private readonly ConcurrentDictionary<string, string?> ordinalStringCache = new(StringComparer.Ordinal);

    private string? _connectionString => ReadConnStr + databasePath;

    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(ReadConnStr + databasePath);
        connection.Open();
        return connection;
    }

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(ReadConnStr + databasePath);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Creates the iOS contact, call, note, memo, event, reminder, bookmark and SMS tables.
    /// </summary>
    private static void CreateTables(SqliteConnection conn)
    {
        foreach (var sql in new[] { CreateIosContactsCallsSql, CreateIosNotesMemosEventsSql, CreateIosSmsSql })
        {
            using var command = conn.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    private async Task<long> CountMessagesAllAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM " + MessagesTable;
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken) ?? 0L);
    }

    /// <summary>
    /// Inserts the rows; a row whose identity is already stored is skipped. Returns the number
    /// of rows written.
    /// </summary>
    private static async Task<long> InsertMessagesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyCollection<MessageInfo> messages,
        CancellationToken cancellationToken)
    {
        long written = 0;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = InsertMessageSql;
        foreach (var message in messages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            command.Parameters.Clear();
            command.Parameters.AddWithValue("@Id", message.Id);
            command.Parameters.AddWithValue("@Username", message.Username ?? string.Empty);
            command.Parameters.AddWithValue("@Content", message.Content ?? string.Empty);
            command.Parameters.AddWithValue("@MessageType", message.MessageType);
            command.Parameters.AddWithValue("@IsSender", message.IsSender ? 1 : 0);
            command.Parameters.AddWithValue("@SenderName", message.SenderName ?? string.Empty);
            command.Parameters.AddWithValue("@CreateTime", message.CreateTime);
            command.Parameters.AddWithValue("@ResourceId", (object?)message.ResourceId ?? DBNull.Value);
            command.Parameters.AddWithValue("@FilePath", (object?)message.FilePath ?? DBNull.Value);
            command.Parameters.AddWithValue("@ThumbnailPath", (object?)message.ThumbnailPath ?? DBNull.Value);
            command.Parameters.AddWithValue("@ServerId", message.ServerId);
            command.Parameters.AddWithValue("@SourceDatabaseRole", (object?)message.SourceDatabaseRole ?? DBNull.Value);
            command.Parameters.AddWithValue("@SourceDatabasePath", (object?)message.SourceDatabasePath ?? DBNull.Value);
            command.Parameters.AddWithValue("@SourceTable", (object?)message.SourceTable ?? DBNull.Value);
            command.Parameters.AddWithValue("@SourceLocalId", message.SourceLocalId);
            written += await command.ExecuteNonQueryAsync(cancellationToken);
        }
        return written;
    }

    /// <summary>
    /// The rows that carry a source location; the others are written by the batch loop.
    /// </summary>
    private static Task<long> InsertMessageRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyCollection<MessageInfo> messages,
        CancellationToken cancellationToken)
        => InsertMessagesAsync(connection, transaction, messages.Where(HasSourceLocation).ToList(), cancellationToken);

    /// <summary>
    /// Rebuilds the session summary (last message, time and count) of each username from its
    /// message rows.
    /// </summary>
    private static async Task DeleteUsernamesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IEnumerable<string> usernames,
        CancellationToken cancellationToken)
        => await SyncSessionsFromMessagesCoreAsync(connection, transaction, usernames, cancellationToken);

    /// <summary>
    /// Returns the rowid of the last session row written, 0 when none was.
    /// </summary>
    private static async Task<long> SyncSessionsFromMessagesCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IEnumerable<string> usernames,
        CancellationToken cancellationToken)
    {
        long lastRowId = 0;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "UPDATE sessions SET messageCount = (SELECT COUNT(*) FROM messages WHERE Username = @u)," +
            " lastMessageTime = (SELECT MAX(CreateTime) FROM messages WHERE Username = @u)," +
            " lastMessage = (SELECT Content FROM messages WHERE Username = @u ORDER BY CreateTime DESC LIMIT 1)" +
            " WHERE username = @u; SELECT rowid FROM sessions WHERE username = @u";
        var parameter = command.Parameters.Add("@u", SqliteType.Text);
        foreach (var username in usernames.Where(static name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            parameter.Value = username;
            if (await command.ExecuteScalarAsync(cancellationToken) is long rowId)
                lastRowId = rowId;
        }
        return lastRowId;
    }

    private static MessageInfo ReadMessage(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        Username = reader.GetString(1),
        Content = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
        MessageType = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
        IsSender = !reader.IsDBNull(4) && reader.GetInt64(4) != 0,
        SenderName = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
        CreateTime = reader.IsDBNull(6) ? 0 : reader.GetInt64(6),
        ResourceId = reader.IsDBNull(7) ? null : reader.GetString(7),
        FilePath = reader.IsDBNull(8) ? null : reader.GetString(8),
        ThumbnailPath = reader.IsDBNull(9) ? null : reader.GetString(9),
        ServerId = reader.IsDBNull(10) ? 0 : reader.GetInt64(10),
        SourceDatabaseRole = reader.IsDBNull(11) ? null : reader.GetString(11),
        SourceDatabasePath = reader.IsDBNull(12) ? null : reader.GetString(12),
        SourceTable = reader.IsDBNull(13) ? null : reader.GetString(13),
        SourceLocalId = reader.IsDBNull(14) ? 0 : reader.GetInt64(14),
    };

    /// <summary>
    /// Reads up to limit messages of one chat, newest first (oldest first when ascending), within
    /// the optional time bounds, keyword and type. An anchor with a target row reads that row.
    /// </summary>
    private async Task<IReadOnlyList<MessageInfo>> QueryMessagesAroundAsync(
        string username,
        int limit,
        long? beforeTime,
        long? afterTime,
        string? keyword,
        bool ascending,
        int? messageType,
        bool ignoreSourcePath,
        UnifiedSearchResult? anchor,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        var sql = $"SELECT {ChatMessageColumns} FROM {MessagesTable} WHERE Username = @u";
        command.Parameters.AddWithValue("@u", username);
        if (beforeTime is long before) { sql += " AND CreateTime < @before"; command.Parameters.AddWithValue("@before", before); }
        if (afterTime is long after) { sql += " AND CreateTime > @after"; command.Parameters.AddWithValue("@after", after); }
        if (!string.IsNullOrEmpty(keyword)) { sql += " AND instr(Content, @keyword) > 0"; command.Parameters.AddWithValue("@keyword", keyword); }
        if (messageType is int type) { sql += " AND MessageType = @type"; command.Parameters.AddWithValue("@type", type); }
        if (anchor?.TargetLocalId is long localId)
        {
            sql += " AND SourceLocalId = @localId";
            command.Parameters.AddWithValue("@localId", localId);
            if (!string.IsNullOrEmpty(anchor.TargetTable)) { sql += " AND SourceTable = @table"; command.Parameters.AddWithValue("@table", anchor.TargetTable); }
            if (!ignoreSourcePath && !string.IsNullOrEmpty(anchor.TargetDatabasePath)) { sql += " AND SourceDatabasePath = @path"; command.Parameters.AddWithValue("@path", anchor.TargetDatabasePath); }
        }
        command.CommandText = sql + (ascending ? " ORDER BY CreateTime ASC" : " ORDER BY CreateTime DESC") + " LIMIT @limit";
        command.Parameters.AddWithValue("@limit", Math.Clamp(limit, 1, MaxQueryRows));
        var messages = new List<MessageInfo>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            messages.Add(ReadMessage(reader));
        return messages;
    }

    /// <summary>
    /// Finds, anywhere in the JSON, an object whose md5 equals the hash and returns its cdnUrl.
    /// </summary>
    private static string? FindCdnUrlInJson(string json, string md5)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return Find(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }

        string? Find(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Array)
                return element.EnumerateArray().Select(Find).FirstOrDefault(static url => url is not null);
            if (element.ValueKind != JsonValueKind.Object)
                return null;
            string? hash = null, url = null;
            foreach (var property in element.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String && property.Name.Equals("md5", StringComparison.OrdinalIgnoreCase))
                    hash = property.Value.GetString();
                else if (property.Value.ValueKind == JsonValueKind.String && property.Name.Equals("cdnUrl", StringComparison.OrdinalIgnoreCase))
                    url = property.Value.GetString();
            }
            if (url is not null && string.Equals(hash, md5, StringComparison.OrdinalIgnoreCase))
                return url;
            return element.EnumerateObject().Select(property => Find(property.Value)).FirstOrDefault(static found => found is not null);
        }
    }

    /// <summary>
    /// Ordinals follow HardlinkMediaSelectSql.
    /// </summary>
    internal static HardlinkMediaRecord ReadHardlinkMediaRecord(SqliteDataReader reader) => new()
    {
        SourceTable = reader.GetString(0),
        SourceRowId = reader.GetInt64(1),
        MediaKind = reader.GetString(2),
        Md5Hash = reader.IsDBNull(3) ? 0 : reader.GetInt64(3),
        Md5 = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
        Type = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
        FileName = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
        LogicalFileSize = reader.IsDBNull(7) ? 0 : reader.GetInt64(7),
        ModifyTime = reader.IsDBNull(8) ? 0 : reader.GetInt64(8),
        Dir1Id = reader.IsDBNull(9) ? 0 : reader.GetInt64(9),
        Dir2Id = reader.IsDBNull(10) ? 0 : reader.GetInt64(10),
        Dir1Name = reader.IsDBNull(11) ? null : reader.GetString(11),
        Dir2Name = reader.IsDBNull(12) ? null : reader.GetString(12),
        ProtobufField1 = reader.IsDBNull(13) ? null : reader.GetString(13),
        WrappedPhysicalSize = reader.IsDBNull(14) ? null : reader.GetInt64(14),
        ProtobufField3 = reader.IsDBNull(15) ? null : reader.GetString(15),
        PhysicalPath = reader.IsDBNull(16) ? null : reader.GetString(16),
        PhysicalFileSize = reader.IsDBNull(17) ? null : reader.GetInt64(17),
        ParseStatus = reader.IsDBNull(18) ? string.Empty : reader.GetString(18),
        FailureReason = reader.IsDBNull(19) ? null : reader.GetString(19),
        SourceDatabaseRole = reader.IsDBNull(20) ? null : reader.GetString(20),
        SourceDatabasePath = reader.IsDBNull(21) ? null : reader.GetString(21),
    };

    internal static void BindHardlinkMediaParameters(SqliteCommand command, HardlinkMediaRecord record)
    {
        command.Parameters.AddWithValue("@SourceTable", record.SourceTable);
        command.Parameters.AddWithValue("@SourceRowId", record.SourceRowId);
        command.Parameters.AddWithValue("@MediaKind", record.MediaKind);
        command.Parameters.AddWithValue("@Md5Hash", record.Md5Hash);
        command.Parameters.AddWithValue("@Md5", record.Md5);
        command.Parameters.AddWithValue("@MediaType", record.Type);
        command.Parameters.AddWithValue("@FileName", record.FileName);
        command.Parameters.AddWithValue("@LogicalFileSize", record.LogicalFileSize);
        command.Parameters.AddWithValue("@ModifyTime", record.ModifyTime);
        command.Parameters.AddWithValue("@Dir1Id", record.Dir1Id);
        command.Parameters.AddWithValue("@Dir2Id", record.Dir2Id);
        command.Parameters.AddWithValue("@Dir1Name", (object?)record.Dir1Name ?? DBNull.Value);
        command.Parameters.AddWithValue("@Dir2Name", (object?)record.Dir2Name ?? DBNull.Value);
        command.Parameters.AddWithValue("@ProtobufField1", (object?)record.ProtobufField1 ?? DBNull.Value);
        command.Parameters.AddWithValue("@WrappedPhysicalSize", (object?)record.WrappedPhysicalSize ?? DBNull.Value);
        command.Parameters.AddWithValue("@ProtobufField3", (object?)record.ProtobufField3 ?? DBNull.Value);
        command.Parameters.AddWithValue("@PhysicalPath", (object?)record.PhysicalPath ?? DBNull.Value);
        command.Parameters.AddWithValue("@PhysicalFileSize", (object?)record.PhysicalFileSize ?? DBNull.Value);
        command.Parameters.AddWithValue("@ParseStatus", record.ParseStatus);
        command.Parameters.AddWithValue("@FailureReason", (object?)record.FailureReason ?? DBNull.Value);
        command.Parameters.AddWithValue("@SourceDatabaseRole", (object?)record.SourceDatabaseRole ?? DBNull.Value);
        command.Parameters.AddWithValue("@SourceDatabasePath", (object?)record.SourceDatabasePath ?? DBNull.Value);
    }

    private static void BindEvidenceParameters(SqliteCommand command, RecoveredEvidenceRecord record)
    {
        command.Parameters.AddWithValue("@EvidenceKey", record.EvidenceKey ?? string.Empty);
        command.Parameters.AddWithValue("@SourceFile", record.SourceFile ?? string.Empty);
        command.Parameters.AddWithValue("@SourceFileSha256", record.SourceFileSha256 ?? string.Empty);
        command.Parameters.AddWithValue("@WalSlotNumber", (object?)record.WalSlotNumber ?? DBNull.Value);
        command.Parameters.AddWithValue("@WalSlotScope", (object?)record.WalSlotScope ?? DBNull.Value);
        command.Parameters.AddWithValue("@PageNumber", (object?)record.PageNumber ?? DBNull.Value);
        command.Parameters.AddWithValue("@OffsetInPage", (object?)record.OffsetInPage ?? DBNull.Value);
        command.Parameters.AddWithValue("@FileByteOffset", (object?)record.FileByteOffset ?? DBNull.Value);
        command.Parameters.AddWithValue("@RecoveryMethod", record.RecoveryMethod ?? string.Empty);
        command.Parameters.AddWithValue("@LocalId", (object?)record.LocalId ?? DBNull.Value);
        command.Parameters.AddWithValue("@ServerId", (object?)record.ServerId ?? DBNull.Value);
        command.Parameters.AddWithValue("@LocalType", (object?)record.LocalType ?? DBNull.Value);
        command.Parameters.AddWithValue("@CreateTime", (object?)record.CreateTime ?? DBNull.Value);
        command.Parameters.AddWithValue("@IsSender", record.IsSender is bool isSender ? (isSender ? 1 : 0) : DBNull.Value);
        command.Parameters.AddWithValue("@SenderName", (object?)record.SenderName ?? DBNull.Value);
        command.Parameters.AddWithValue("@Content", (object?)record.Content ?? DBNull.Value);
        command.Parameters.AddWithValue("@ContentFingerprint", (object?)record.ContentFingerprint ?? DBNull.Value);
        command.Parameters.AddWithValue("@Classification", (object?)record.Classification ?? DBNull.Value);
        command.Parameters.AddWithValue("@RejectReason", (object?)record.RejectReason ?? DBNull.Value);
        command.Parameters.AddWithValue("@DecodeStatus", (object?)record.DecodeStatus ?? DBNull.Value);
        command.Parameters.AddWithValue("@ConfidenceLevel", (object?)record.ConfidenceLevel ?? DBNull.Value);
        command.Parameters.AddWithValue("@LinkDetail", (object?)record.LinkDetail ?? DBNull.Value);
    }

    /// <summary>
    /// Trims and collapses the text fields, requires a key, and stamps the content hash.
    /// </summary>
    private static ExtendedContentRecord NormalizeExtendedContentRecord(ExtendedContentDomain domain, ExtendedContentRecord record)
    {
        var normalized = new ExtendedContentRecord
        {
            Domain = domain,
            CanonicalKey = NormalizeRequired(record.CanonicalKey, nameof(record.CanonicalKey)),
            SourceDatabaseRole = NormalizeWhitespace(record.SourceDatabaseRole),
            SourceDatabasePath = record.SourceDatabasePath ?? string.Empty,
            SourceTable = NormalizeWhitespace(record.SourceTable),
            SourceRowId = record.SourceRowId,
            Title = NormalizeWhitespace(record.Title),
            Summary = NormalizeWhitespace(record.Summary),
            SearchText = NormalizeWhitespace(record.SearchText),
            SortTime = record.SortTime,
            PayloadJson = string.IsNullOrWhiteSpace(record.PayloadJson) ? "{}" : CanonicalizeJson(record.PayloadJson),
            ParseStatus = NormalizeWhitespace(record.ParseStatus),
            FailureReason = NormalizeOrNull(record.FailureReason),
            ImportTime = record.ImportTime,
        };
        normalized.ContentHash = ComputeContentHash(normalized);
        return normalized;
    }

    private static string CanonicalizeJson(string json)
    {
        using var document = JsonDocument.Parse(json);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
            WriteCanonicalJson(writer, document.RootElement);
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    private const string ExtendedContentColumns =
        "domain, canonical_key, source_database_role, source_database_path, source_table, source_row_id, title, summary," +
        " search_text, sort_time, payload_json, parse_status, failure_reason, content_hash, import_time";

    private static async Task<Dictionary<string, string>> LoadExtendedContentHashesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ExtendedContentDomain domain,
        CancellationToken cancellationToken)
    {
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT canonical_key, content_hash FROM extended_content WHERE domain = @domain";
        command.Parameters.AddWithValue("@domain", (int)domain);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            hashes[reader.GetString(0)] = reader.GetString(1);
        return hashes;
    }

    /// <summary>
    /// Writes the records whose hash is new or changed; unchanged rows are left as they are.
    /// </summary>
    private static async Task WriteExtendedContentRecordsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IEnumerable<ExtendedContentRecord> records,
        IReadOnlyDictionary<string, string> previousHashes,
        long updatedAt,
        CancellationToken cancellationToken)
    {
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (previousHashes.TryGetValue(record.CanonicalKey, out var previous) && previous == record.ContentHash)
                continue;
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                $"INSERT OR REPLACE INTO extended_content ({ExtendedContentColumns}, updated_at) VALUES" +
                " (@domain, @key, @role, @path, @table, @rowId, @title, @summary, @search, @sort, @payload, @status, @failure, @hash, @import, @updated)";
            command.Parameters.AddWithValue("@domain", (int)record.Domain);
            command.Parameters.AddWithValue("@key", record.CanonicalKey);
            command.Parameters.AddWithValue("@role", record.SourceDatabaseRole);
            command.Parameters.AddWithValue("@path", record.SourceDatabasePath);
            command.Parameters.AddWithValue("@table", record.SourceTable);
            command.Parameters.AddWithValue("@rowId", record.SourceRowId);
            command.Parameters.AddWithValue("@title", record.Title);
            command.Parameters.AddWithValue("@summary", record.Summary);
            command.Parameters.AddWithValue("@search", record.SearchText);
            command.Parameters.AddWithValue("@sort", record.SortTime);
            command.Parameters.AddWithValue("@payload", record.PayloadJson);
            command.Parameters.AddWithValue("@status", record.ParseStatus);
            command.Parameters.AddWithValue("@failure", (object?)record.FailureReason ?? DBNull.Value);
            command.Parameters.AddWithValue("@hash", record.ContentHash);
            command.Parameters.AddWithValue("@import", record.ImportTime > 0 ? record.ImportTime : updatedAt);
            command.Parameters.AddWithValue("@updated", updatedAt);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    public async Task<IReadOnlyList<ExtendedContentRecord>> GetExtendedContentAsync(
        ExtendedContentDomain domain,
        int limit = 100,
        int offset = 0,
        CancellationToken cancellationToken = default)
    {
        ValidateDomain(domain);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {ExtendedContentColumns} FROM extended_content WHERE domain = @domain ORDER BY sort_time DESC, canonical_key LIMIT @limit OFFSET @offset";
        command.Parameters.AddWithValue("@domain", (int)domain);
        command.Parameters.AddWithValue("@limit", Math.Clamp(limit, 0, MaxQueryRows));
        command.Parameters.AddWithValue("@offset", Math.Max(0, offset));
        var records = new List<ExtendedContentRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            records.Add(ReadExtendedContentRecord(reader));
        return records;
    }

    public async Task<ExtendedContentRecord?> GetExtendedContentAsync(
        ExtendedContentDomain domain,
        string canonicalKey,
        CancellationToken cancellationToken = default)
    {
        ValidateDomain(domain);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {ExtendedContentColumns} FROM extended_content WHERE domain = @domain AND canonical_key = @key";
        command.Parameters.AddWithValue("@domain", (int)domain);
        command.Parameters.AddWithValue("@key", canonicalKey);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadExtendedContentRecord(reader) : null;
    }

    public async Task<long> GetExtendedContentCountAsync(ExtendedContentDomain domain, CancellationToken cancellationToken = default)
    {
        ValidateDomain(domain);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM extended_content WHERE domain = @domain";
        command.Parameters.AddWithValue("@domain", (int)domain);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken) ?? 0L);
    }

    /// <summary>
    /// Row counts of the domain per source table.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> GetExtendedContentTableCountsAsync(ExtendedContentDomain domain, CancellationToken cancellationToken = default)
    {
        ValidateDomain(domain);
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT source_table, COUNT(*) FROM extended_content WHERE domain = @domain GROUP BY source_table";
        command.Parameters.AddWithValue("@domain", (int)domain);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            counts[reader.GetString(0)] = reader.GetInt64(1);
        return counts;
    }

    Task<IReadOnlyDictionary<MessageSourceKey, AssociatedMessageSnapshot>> IAssociatedMessageDataStore.GetMessageSnapshotsBySourceAsync(
        IReadOnlyCollection<MessageSourceKey> sources,
        CancellationToken cancellationToken)
        => GetAssociatedMessagesAsync(sources, cancellationToken);

    Task IOfflineDataStore.SaveContactsAsync(IEnumerable<ContactInfo> contacts, CancellationToken cancellationToken)
        => SaveContactsAsync(contacts, cancellationToken);

    Task<long> IChatroomMemberDataStore.ReplaceChatroomMembersAsync(IEnumerable<ChatroomMemberNameRecord> records, CancellationToken cancellationToken)
        => ReplaceChatroomMemberNameRecordsAsync(records, cancellationToken);

    public Task<bool> HasOfflineDataAsync(CancellationToken cancellationToken = default)
        => HasOfflineDatabaseAsync(cancellationToken);

    public Task<string?> FindEmoticonCdnUrlAsync(string md5, CancellationToken cancellationToken = default)
        => GetEmoticonCdnUrlAsync(md5, cancellationToken);

    public Task SaveMessagesAsync(string username, IEnumerable<MessageInfo> messages, CancellationToken cancellationToken = default)
        => SaveMessagesInternalAsync(messages, new[] { username }, true, cancellationToken);

    public Task ReplaceRecoveredSessionAsync(SessionInfo session, IEnumerable<MessageInfo> messages, CancellationToken cancellationToken = default)
        => SaveSessionDataAsync(session, messages, cancellationToken);

    /// <summary>
    /// Each key is a resource id (or an existing file path); its value becomes the message's file
    /// path.
    /// </summary>
    public async Task UpdateMediaPathsAsync(IReadOnlyDictionary<string, string> paths, CancellationToken cancellationToken = default)
    {
        if (paths.Count == 0)
            return;
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"UPDATE {MessagesTable} SET FilePath = @path WHERE ResourceId = @key OR FilePath = @key";
        var keyParameter = command.Parameters.Add("@key", SqliteType.Text);
        var pathParameter = command.Parameters.Add("@path", SqliteType.Text);
        foreach (var (key, path) in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            keyParameter.Value = key;
            pathParameter.Value = path;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<SessionInfo>> GetOfflineSessionsAsync(CancellationToken cancellationToken = default)
    {
        var sessions = new List<SessionInfo>();
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT username, displayName, nickName, remark, alias, lastMessage, lastMessageTime, sourceFile FROM sessions ORDER BY lastMessageTime DESC";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            sessions.Add(new SessionInfo
            {
                Username = reader.GetString(0),
                DisplayName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                NickName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                Remark = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                Alias = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                LastMessage = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                LastMessageTime = reader.IsDBNull(6) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(6)).LocalDateTime,
                SourceFile = reader.IsDBNull(7) ? null : reader.GetString(7),
                IsOffline = true,
            });
        }
        return sessions;
    }

    public async Task<IReadOnlyList<MessageInfo>> GetOfflineMessagesAsync(
        string username,
        int limit = 100,
        long beforeTime = 0,
        CancellationToken cancellationToken = default)
        => await QueryMessagesAroundAsync(username, limit, beforeTime > 0 ? beforeTime : null, null, null, false, null, false, null, cancellationToken);

    public async Task<IReadOnlyList<MessageInfo>> GetCanonicalMessagesForSearchAsync(CancellationToken cancellationToken = default)
    {
        var messages = new List<MessageInfo>();
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {ChatMessageColumns} FROM {MessagesTable} ORDER BY Username, CreateTime";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            messages.Add(ReadMessage(reader));
        return messages;
    }

    public async Task<IReadOnlyList<ContactInfo>> GetCanonicalContactsForSearchAsync(CancellationToken cancellationToken = default)
    {
        var contacts = new List<ContactInfo>();
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT username, nickName, remark, alias FROM sessions ORDER BY username";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            contacts.Add(new ContactInfo
            {
                Username = reader.GetString(0),
                NickName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                Remark = reader.IsDBNull(2) ? null : reader.GetString(2),
                Alias = reader.IsDBNull(3) ? null : reader.GetString(3),
            });
        }
        return contacts;
    }

    public async Task<IReadOnlyDictionary<string, ChatroomMemberNameRecord>> GetChatroomMemberNamesAsync(
        string roomUsername,
        IEnumerable<string> memberUsernames,
        CancellationToken cancellationToken = default)
    {
        var wanted = new HashSet<string>(memberUsernames, StringComparer.Ordinal);
        var names = new Dictionary<string, ChatroomMemberNameRecord>(StringComparer.Ordinal);
        if (wanted.Count == 0)
            return names;
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT MemberUsername, GroupAlias, Remark, NickName FROM ChatroomMemberNames WHERE RoomUsername = @room";
        command.Parameters.AddWithValue("@room", roomUsername);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var member = reader.GetString(0);
            if (wanted.Contains(member))
                names[member] = new ChatroomMemberNameRecord
                {
                    RoomUsername = roomUsername,
                    MemberUsername = member,
                    GroupAlias = reader.IsDBNull(1) ? null : reader.GetString(1),
                    Remark = reader.IsDBNull(2) ? null : reader.GetString(2),
                    NickName = reader.IsDBNull(3) ? null : reader.GetString(3),
                };
        }
        return names;
    }

    /// <summary>
    /// Marks the pending iOS message of this chat and create time as deleted; returns the rows
    /// changed. The caller commits.
    /// </summary>
    private static async Task<long> DeleteMessageNoCommitAsync(SqliteConnection connection, SqliteTransaction transaction, MessageInfo message, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE tbIosPendingMessages SET deleted = 1, deleted_at = @now WHERE username = @u AND create_time = @t AND deleted = 0";
        command.Parameters.AddWithValue("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        command.Parameters.AddWithValue("@u", message.Username);
        command.Parameters.AddWithValue("@t", message.CreateTime);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static Task<int> ExecuteContentWriteAsync(SqliteCommand command, CancellationToken cancellationToken)
        => command.ExecuteNonQueryAsync(cancellationToken);

    private static Task<SqliteDataReader> ExecuteContentReaderAsync(SqliteCommand command, CancellationToken cancellationToken)
        => command.ExecuteReaderAsync(cancellationToken);

    public sealed partial record QqMediaPathUpdate
    {
        private string? resourceId;

        public QqMediaPathUpdate(string sourceTable, long sourceLocalId, string? filePath, string? thumbnailPath, string? Md5)
        {
            SourceTable = sourceTable;
            SourceLocalId = sourceLocalId;
            FilePath = filePath;
            ThumbnailPath = thumbnailPath;
            this.Md5 = Md5;
        }

        public string SourceTable { get; init; }
        public long SourceLocalId { get; init; }
        public string? FilePath { get; init; }
        public string? ThumbnailPath { get; init; }
        public string? Md5 { get; init; }
        public long LocalId { get; init; }
        public string Username { get; init; } = string.Empty;
        public long? QqMessageId { get; init; }
        public string? HydratedPayloadJson { get; init; }
    }
}
