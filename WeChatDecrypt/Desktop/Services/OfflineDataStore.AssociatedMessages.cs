/*
 * Reads from the local SQLite store at databasePath: one scalar query reduced to a long, and a
 * batched lookup of stored message snapshots by source key. Each public method opens its own
 * connection and calls CreateBaseTablesAsync before querying, so the tables exist even on a fresh
 * file. CountMessagesAsync runs the same query text as ComputeMetaHashAsync, but on a connection
 * and transaction the caller already holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;
using UiStrings = Localization.UiStrings;

namespace WeChatDecrypt.Desktop.Services
{
    public partial class OfflineDataStore : IOfflineDataStore, IHardlinkMediaDataStore, IExtendedContentDataStore, IAvatarDataStore, IChatroomMemberDataStore, ISearchCanonicalDataStore, IAssociatedMessageDataStore
    {
        public async Task<long> ComputeMetaHashAsync(CancellationToken cancellationToken = default)
        {
            await using var connection = new SqliteConnection(UiStrings.Gr() + databasePath);
            await connection.OpenAsync(cancellationToken);
            // Runs before the query so that it works against a database whose tables have not been
            // created yet.
            await CreateBaseTablesAsync(connection, cancellationToken);

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = UiStrings.bHA();

            var value = await cmd.ExecuteScalarAsync(cancellationToken);
            // An empty result or a SQL NULL becomes 0 rather than an exception from
            // Convert.ToInt64.
            return value is null || value == DBNull.Value ? 0L : Convert.ToInt64(value);
        }

        private static async Task<long> CountMessagesAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            CancellationToken cancellationToken)
        {
            await using var cmd = connection.CreateCommand();
            // Binding the caller's transaction is needed because SQLite commands on a connection
            // with an open transaction must join it.
            cmd.Transaction = transaction;
            cmd.CommandText = UiStrings.bHA();

            var value = await cmd.ExecuteScalarAsync(cancellationToken);
            return value is null || value == DBNull.Value ? 0L : Convert.ToInt64(value);
        }

        public async Task<IReadOnlyDictionary<MessageSourceKey, AssociatedMessageSnapshot>> GetAssociatedMessagesAsync(
            IReadOnlyCollection<MessageSourceKey> sourceKeys,
            CancellationToken cancellationToken = default)
        {
            var snapshots = new Dictionary<MessageSourceKey, AssociatedMessageSnapshot>();
            // Null or empty input returns an empty dictionary without opening a connection.
            if (sourceKeys == null || sourceKeys.Count == 0)
                return snapshots;

            // Duplicate keys are dropped so each key gets only one set of parameters and one
            // clause.
            var distinctKeys = sourceKeys.Distinct().ToList();

            await using var connection = new SqliteConnection(UiStrings.Gr() + databasePath);
            await connection.OpenAsync(cancellationToken);
            await CreateBaseTablesAsync(connection, cancellationToken);

            // Keys are queried in batches of up to 200 to bound the parameter count per statement;
            // for example, 450 distinct keys give batches of 200, 200 and 50.
            foreach (var chunk in distinctKeys.Chunk(200))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A new command per batch lets parameter suffixes restart at 0 in each batch
                // without clashing.
                await using var command = connection.CreateCommand();
                var sql = new StringBuilder(UiStrings.bHa());
                for (var i = 0; i < chunk.Length; i++)
                {
                    if (i > 0)
                        sql.Append(UiStrings.bHB());

                    // A key with a non-empty database path binds three parameters; otherwise the
                    // path parameter is omitted and only table and local id are bound.
                    if (chunk[i].SourceDatabasePath.Length > 0)
                    {
                        sql.Append(UiStrings.bHb()).Append(i).Append(UiStrings.bHC()).Append(i).Append(UiStrings.bHc()).Append(i).Append(')');
                        command.Parameters.AddWithValue(UiStrings.bHD() + i.ToString(), chunk[i].SourceDatabasePath);
                    }
                    else
                    {
                        sql.Append(UiStrings.bHd()).Append(i).Append(UiStrings.bHc()).Append(i).Append(')');
                    }

                    command.Parameters.AddWithValue(UiStrings.bHE() + i.ToString(), chunk[i].SourceTable);
                    command.Parameters.AddWithValue(UiStrings.bHe() + i.ToString(), chunk[i].SourceLocalId);
                }

                command.CommandText = sql.ToString();

                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // A NULL path is read as an empty string so the rebuilt key equals a requested
                    // key that had an empty path.
                    var sourceDatabasePath = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                    var sourceTable = reader.GetString(1);
                    var sourceLocalId = reader.GetInt64(2);
                    // If several rows share a key, the last row read replaces earlier ones.
                    snapshots[new MessageSourceKey(sourceDatabasePath, sourceTable, sourceLocalId)] = new AssociatedMessageSnapshot
                    {
                        SourceDatabasePath = sourceDatabasePath,
                        SourceTable = sourceTable,
                        SourceLocalId = sourceLocalId,
                        Content = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                        CreateTime = reader.IsDBNull(4) ? 0L : reader.GetInt64(4)
                    };
                }
            }

            return snapshots;
        }
    }
}
