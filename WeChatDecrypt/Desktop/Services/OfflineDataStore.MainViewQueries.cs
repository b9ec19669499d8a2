using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// The reads that only the main view model asks of the store: the SMS conversation list and its
/// pages, the iPhone counts, the recovered-evidence totals and the connection string that the QQ
/// media linker opens.
/// </summary>
public partial class OfflineDataStore
{
    public string ConnectionString => ReadConnStr + databasePath;

    /// <summary>One entry a chat, newest conversation first.</summary>
    public async Task<IReadOnlyList<IosSmsConversation>> GetIosSmsConversationsAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<IosSmsConversation>();
        await using var connection = await OpenConnectionAsync(cancellationToken);
        CreateTables(connection);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT ChatRowId, MAX(ChatGuid), MAX(ChatIdentifier), MAX(ConversationDisplayName), MAX(Service)," +
            " COUNT(*), MIN(TimestampUtc), MAX(TimestampUtc), GROUP_CONCAT(DISTINCT HandleNumber)" +
            " FROM ImportedIosSms GROUP BY ChatRowId ORDER BY MAX(TimestampUtc) DESC";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var peers = reader.IsDBNull(8)
                ? Array.Empty<string>()
                : reader.GetString(8).Split(',', StringSplitOptions.RemoveEmptyEntries);
            list.Add(new IosSmsConversation
            {
                ChatRowId = reader.GetInt64(0),
                ChatGuid = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                ChatIdentifier = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                DisplayName = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                ServiceName = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                MessageCount = reader.GetInt64(5),
                EarliestTimestampUtc = reader.GetInt64(6),
                LatestTimestampUtc = reader.GetInt64(7),
                PeerNumbers = peers,
                IsGroup = peers.Length > 1,
            });
        }

        return list;
    }

    /// <summary>The messages of one chat in time order.</summary>
    public async Task<IReadOnlyList<IosSmsRecord>> GetIosSmsPageAsync(long chatRowId, CancellationToken cancellationToken = default)
    {
        var list = new List<IosSmsRecord>();
        await using var connection = await OpenConnectionAsync(cancellationToken);
        CreateTables(connection);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT ChatRowId, ChatGuid, ChatIdentifier, ConversationDisplayName, HandleNumber, Body, BodyStatus, TimestampUtc," +
            " IsFromMe, Service, HasAttachment, MessageGuid, SourceDatabasePath, SourceTable, SourceLocalId" +
            " FROM ImportedIosSms WHERE ChatRowId = @chat ORDER BY TimestampUtc, Id";
        command.Parameters.AddWithValue("@chat", chatRowId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(new IosSmsRecord
            {
                ChatRowId = reader.GetInt64(0),
                ChatGuid = reader.GetString(1),
                ChatIdentifier = reader.GetString(2),
                ConversationDisplayName = reader.GetString(3),
                HandleNumber = reader.GetString(4),
                Body = reader.GetString(5),
                BodyStatus = reader.GetString(6),
                TimestampUtc = reader.GetInt64(7),
                IsFromMe = reader.GetInt64(8) != 0,
                Service = reader.GetString(9),
                HasAttachment = reader.GetInt64(10) != 0,
                MessageGuid = reader.GetString(11),
                SourceDatabasePath = reader.GetString(12),
                SourceTable = reader.GetString(13),
                SourceLocalId = reader.GetInt64(14),
            });
        }

        return list;
    }

    public Task<IReadOnlyList<IosSmsRecord>> GetIosSmsRecordsAsync(long chatRowId, CancellationToken cancellationToken = default)
        => GetIosSmsPageAsync(chatRowId, cancellationToken);

    public async Task<long> GetIosSmsCountAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        CreateTables(connection);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM ImportedIosSms";
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken));
    }

    /// <summary>All photos, the deleted ones, and the residual files among them.</summary>
    public async Task<(long Photos, long DeletedPhotos, long ResidualPhotos)> GetIosPhotoCountsAsync(CancellationToken cancellationToken = default)
    {
        var photos = await GetIosPhotoRecordsAsync(true, cancellationToken);
        return (photos.Count, photos.Count(photo => photo.IsDeleted), photos.Count(photo => photo.IsPhotoDataResidual));
    }

    public async Task<long> GetRecoveredEvidenceTotalCountAsync(bool androidMediaOnly, CancellationToken cancellationToken = default)
    {
        if (androidMediaOnly)
        {
            return (await GetAndroidMediaCategoryCountsAsync(cancellationToken)).Values.Sum();
        }

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = CountRecoveredEvidenceSql;
        try
        {
            return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken));
        }
        catch (SqliteException)
        {
            // A store that never received recovered evidence has no evidence table.
            return 0;
        }
    }

    /// <summary>Recovered archive rows counted by the archive file they were read from.</summary>
    public async Task<IReadOnlyDictionary<string, long>> GetArchivedDeletedCountsBySessionAsync(CancellationToken cancellationToken = default)
    {
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT SourceFile, COUNT(*) FROM ImportedRecoveredEvidence GROUP BY SourceFile";
        try
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                counts[reader.IsDBNull(0) ? string.Empty : reader.GetString(0)] = reader.GetInt64(1);
            }
        }
        catch (SqliteException)
        {
        }

        return counts;
    }

    public async Task<long?> GetLiveArchiveStartTimeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT MIN(CreateTime) FROM ImportedRecoveredEvidence";
        try
        {
            var value = await command.ExecuteScalarAsync(cancellationToken);
            return value is null or DBNull ? null : Convert.ToInt64(value);
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>
    /// One page of a chat next to a cursor: older messages (newest first) or, with after, newer
    /// ones (oldest first), within the optional time range [from, to) and message type.
    /// </summary>
    internal async Task<List<MessageInfo>> QueryMessageListAsync(
        string username,
        int limit,
        MessageFilterKind? cursor,
        bool after,
        long? fromTime,
        long? toTime,
        int? messageType,
        bool isGroup,
        CancellationToken cancellationToken)
    {
        long? before = toTime;
        long? afterTime = fromTime is long from ? from - 1 : null;
        if (cursor is { } edge)
        {
            if (after)
            {
                afterTime = afterTime is long lower ? Math.Max(lower, edge.CreateTime2) : edge.CreateTime2;
            }
            else
            {
                before = before is long upper ? Math.Min(upper, edge.CreateTime2) : edge.CreateTime2;
            }
        }

        var page = await QueryMessagesAroundAsync(username, limit, before, afterTime, null, after, messageType, false, null, cancellationToken);
        var list = page.ToList();
        if (!after)
        {
            list.Reverse();
        }

        return list;
    }
}
