/*
 * Stores a batch of iOS call records in the local SQLite database within one transaction and
 * reports how many rows were added. The input is copied to a list, the schema setup runs on a new
 * connection, then one parameterized insert runs per record and the affected-row counts are
 * summed. Any failure or cancellation rolls back the whole batch.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IAssociatedMessageDataStore, IChatroomMemberDataStore
{
    public async Task<MessageSaveResult> UpsertCallRecordsAsync(
        IEnumerable<IosCallRecord> records,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(records);

        // Enumerating the input once here gives a fixed count for the result and avoids
        // enumerating a lazy source twice.
        var recordList = new List<IosCallRecord>(records);
        // One timestamp is taken up front, so every row from this run gets the same creation time.
        var createdAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long addedThisRun = 0;

        await using var conn = new SqliteConnection($"Data Source={databasePath}");
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await CreateBaseTablesAsync(conn, ct).ConfigureAwait(false);
        await InitializeSchemaAsync(conn, ct).ConfigureAwait(false);

        await using var tx = conn.BeginTransaction();
        try
        {
            foreach (var record in recordList)
            {
                ct.ThrowIfCancellationRequested();

                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = InsertCallRecordSql;
                cmd.Parameters.AddWithValue("$address", record.Address);
                cmd.Parameters.AddWithValue("$callTime", record.CallTime);
                cmd.Parameters.AddWithValue("$durationSeconds", record.DurationSeconds);
                // Booleans are stored as integers 1 or 0.
                cmd.Parameters.AddWithValue("$isOutgoing", record.IsOutgoing ? 1 : 0);
                cmd.Parameters.AddWithValue("$isAnswered", record.IsAnswered ? 1 : 0);
                cmd.Parameters.AddWithValue("$sourceDatabasePath", record.SourceDatabasePath);
                cmd.Parameters.AddWithValue("$sourceTable", record.SourceTable);
                cmd.Parameters.AddWithValue("$sourceLocalId", record.SourceLocalId);
                cmd.Parameters.AddWithValue("$createdAt", createdAt);

                var added = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                addedThisRun += added;
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // The rollback undoes any rows already inserted in this batch, and the exception is
            // then rethrown to the caller.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }

        // Duplicates are the records whose inserts affected no rows. For example, 5 records with 3
        // affected rows give AddedCount 3 and TrueDuplicateCount 2.
        return new MessageSaveResult
        {
            InputCount = recordList.Count,
            AddedCount = addedThisRun,
            TrueDuplicateCount = recordList.Count - addedThisRun,
            CacheUniqueCount = await CountPendingMessagesAsync("ios_call_record", ct).ConfigureAwait(false)
        };
    }
}
