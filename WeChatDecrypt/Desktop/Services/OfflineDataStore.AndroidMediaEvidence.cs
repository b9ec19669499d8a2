/*
 * Replaces every stored evidence row for the recovered WeChat source in the local SQLite database
 * with the given records, inside a single transaction, and reports counts. It first reads the keys
 * already stored for that source, then deletes those rows, then writes each incoming record with
 * the shared upsert SQL. Records whose key was not stored before are counted as added. A final
 * count query fills the total before commit, and any exception rolls everything back so the
 * previous rows survive.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore, IAssociatedMessageDataStore
{
    public async Task<RecoveredEvidenceReplaceResult> ReplaceAndroidMediaEvidenceAsync(
        IReadOnlyList<RecoveredEvidenceRecord> evidenceRecords,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(evidenceRecords);
        // SourceCount is fixed at 1 because only the single RecoveredWeChatEvidenceSource is
        // replaced here.
        var result = new RecoveredEvidenceReplaceResult
        {
            SourceCount = 1,
            InputCount = evidenceRecords.Count
        };
        // Taken once so every row written by this call carries the same updated_at value.
        var updatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
        await connection.OpenAsync(cancellationToken);
        // Tables are ensured before the transaction starts, so the select and delete below work on
        // a fresh database.
        await CreateBaseTablesAsync(connection, cancellationToken);
        await using var transaction = connection.BeginTransaction();

        try
        {
            // Keys are captured before the delete. For example, stored {a, b} and input {b, c}
            // give AddedCount 1.
            var existingKeys = new HashSet<string>(StringComparer.Ordinal);
            await using (var selectCommand = connection.CreateCommand())
            {
                selectCommand.Transaction = transaction;
                selectCommand.CommandText = "SELECT evidence_key FROM recovered_evidence WHERE source = @source";
                selectCommand.Parameters.AddWithValue("@source", RecoveredWeChatEvidenceSource);
                await using var reader = await selectCommand.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    existingKeys.Add(reader.GetString(0));
                }
            }

            await using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText = "DELETE FROM recovered_evidence WHERE source = @source";
                deleteCommand.Parameters.AddWithValue("@source", RecoveredWeChatEvidenceSource);
                await deleteCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var record in evidenceRecords)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Membership is checked against the pre-delete snapshot, not against rows inserted
                // earlier in this loop.
                if (!existingKeys.Contains(record.EvidenceKey))
                {
                    result.AddedCount++;
                }

                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = UpsertRecoveredEvidenceSql;
                BindEvidenceParameters(command, record);
                command.Parameters.AddWithValue("@updated_at", updatedAt);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var countCommand = connection.CreateCommand())
            {
                countCommand.Transaction = transaction;
                countCommand.CommandText = CountRecoveredEvidenceSql;
                var scalar = await countCommand.ExecuteScalarAsync(cancellationToken);
                // A NULL result from the count query is reported as 0.
                result.TotalCount = scalar is null or DBNull ? 0 : Convert.ToInt64(scalar);
            }

            await transaction.CommitAsync(cancellationToken);
            return result;
        }
        catch
        {
            // Rolling back restores the deleted rows before the original exception is rethrown.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
