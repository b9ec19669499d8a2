using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// iOS SMS rows, the Android media evidence and its links, and the messages that recall
/// recovery reads.
/// </summary>
public partial class OfflineDataStore
{
    /// <summary>
    /// Key of one recovered record: SHA-256 over the source hash, ids, time, classification and
    /// content hash, as lowercase hex. Missing ids are written as empty fields.
    /// </summary>
    public static string ComputeRecoveredEvidenceKey(
        string sourceFileSha256,
        long? localId,
        long? serverId,
        long? createTime,
        string classification,
        string contentHash)
    {
        var text = string.Join('|', sourceFileSha256, localId?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            serverId?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            createTime?.ToString(System.Globalization.CultureInfo.InvariantCulture), classification, contentHash);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// Inserts the SMS rows; a row already imported from the same source location is skipped.
    /// </summary>
    public async Task<MessageSaveResult> SaveIosSmsAsync(IEnumerable<IosSmsRecord> records, CancellationToken cancellationToken = default)
    {
        var list = records.ToList();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long added = 0;
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "INSERT OR IGNORE INTO ImportedIosSms (ChatRowId, ChatGuid, ChatIdentifier, ConversationDisplayName, HandleNumber, Body, BodyStatus," +
                " TimestampUtc, IsFromMe, Service, HasAttachment, MessageGuid, SourceDatabasePath, SourceTable, SourceLocalId, ImportTime)" +
                " VALUES (@chat, @chatGuid, @chatId, @display, @handle, @body, @status, @time, @fromMe, @service, @attachment, @guid, @path, @table, @localId, @now)";
            foreach (var record in list)
            {
                cancellationToken.ThrowIfCancellationRequested();
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@chat", record.ChatRowId);
                command.Parameters.AddWithValue("@chatGuid", record.ChatGuid);
                command.Parameters.AddWithValue("@chatId", record.ChatIdentifier);
                command.Parameters.AddWithValue("@display", record.ConversationDisplayName);
                command.Parameters.AddWithValue("@handle", record.HandleNumber);
                command.Parameters.AddWithValue("@body", record.Body);
                command.Parameters.AddWithValue("@status", record.BodyStatus);
                command.Parameters.AddWithValue("@time", record.TimestampUtc);
                command.Parameters.AddWithValue("@fromMe", record.IsFromMe ? 1 : 0);
                command.Parameters.AddWithValue("@service", record.Service);
                command.Parameters.AddWithValue("@attachment", record.HasAttachment ? 1 : 0);
                command.Parameters.AddWithValue("@guid", record.MessageGuid);
                command.Parameters.AddWithValue("@path", record.SourceDatabasePath);
                command.Parameters.AddWithValue("@table", record.SourceTable);
                command.Parameters.AddWithValue("@localId", record.SourceLocalId);
                command.Parameters.AddWithValue("@now", now);
                added += await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }
        await transaction.CommitAsync(cancellationToken);
        return new MessageSaveResult
        {
            InputCount = list.Count,
            AddedCount = added,
            TrueDuplicateCount = list.Count - added,
            CacheUniqueCount = await CountPendingMessagesAsync("ImportedIosSms", cancellationToken),
        };
    }

    /// <summary>
    /// The Android media evidence rows, optionally of one category, newest first.
    /// </summary>
    public async Task<IReadOnlyList<RecoveredEvidenceRecord>> GetAndroidMediaEvidenceAsync(
        string? category,
        int limit,
        int offset,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await CreateBaseTablesAsync(connection, cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT evidence_key, source_file, source_file_sha256, recovery_method, create_time, sender_name, content," +
            " classification, reject_reason, decode_status, confidence_level, link_detail FROM recovered_evidence" +
            " WHERE source = @source AND (@category IS NULL OR reject_reason = @category) ORDER BY create_time DESC LIMIT @limit OFFSET @offset";
        command.Parameters.AddWithValue("@source", RecoveredWeChatEvidenceSource);
        command.Parameters.AddWithValue("@category", (object?)category ?? DBNull.Value);
        command.Parameters.AddWithValue("@limit", limit);
        command.Parameters.AddWithValue("@offset", Math.Max(0, offset));
        var records = new List<RecoveredEvidenceRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            records.Add(new RecoveredEvidenceRecord
            {
                EvidenceKey = reader.GetString(0),
                SourceFile = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                SourceFileSha256 = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                RecoveryMethod = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                CreateTime = reader.IsDBNull(4) ? null : reader.GetInt64(4),
                SenderName = reader.IsDBNull(5) ? null : reader.GetString(5),
                Content = reader.IsDBNull(6) ? null : reader.GetString(6),
                Classification = reader.IsDBNull(7) ? null : reader.GetString(7),
                RejectReason = reader.IsDBNull(8) ? null : reader.GetString(8),
                DecodeStatus = reader.IsDBNull(9) ? null : reader.GetString(9),
                ConfidenceLevel = reader.IsDBNull(10) ? null : reader.GetString(10),
                LinkDetail = reader.IsDBNull(11) ? null : reader.GetString(11),
            });
        }
        return records;
    }

    /// <summary>
    /// Stores the serialised media links of each evidence key.
    /// </summary>
    public async Task UpdateAndroidMediaLinkDetailsAsync(IReadOnlyDictionary<string, string> details, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE recovered_evidence SET link_detail = @detail WHERE source = @source AND evidence_key = @key";
        command.Parameters.AddWithValue("@source", RecoveredWeChatEvidenceSource);
        var keyParameter = command.Parameters.Add("@key", SqliteType.Text);
        var detailParameter = command.Parameters.Add("@detail", SqliteType.Text);
        foreach (var (key, detail) in details)
        {
            cancellationToken.ThrowIfCancellationRequested();
            keyParameter.Value = key;
            detailParameter.Value = detail;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// System messages (types 10000 and 10002), where recall notices stand.
    /// </summary>
    public Task<IReadOnlyList<MessageInfo>> GetRecallNoticesAsync(CancellationToken cancellationToken = default)
        => ReadMessagesWhereAsync("MessageType IN (10000, 10002)", cancellationToken);

    /// <summary>
    /// App messages that quote another message (a refermsg element).
    /// </summary>
    public Task<IReadOnlyList<MessageInfo>> GetQuoteMessagesAsync(CancellationToken cancellationToken = default)
        => ReadMessagesWhereAsync("MessageType = 49 AND instr(Content, '<refermsg>') > 0", cancellationToken);

    private async Task<IReadOnlyList<MessageInfo>> ReadMessagesWhereAsync(string condition, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {ChatMessageColumns} FROM {MessagesTable} WHERE {condition} ORDER BY Username, CreateTime";
        var messages = new List<MessageInfo>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            messages.Add(ReadMessage(reader));
        return messages;
    }
}
