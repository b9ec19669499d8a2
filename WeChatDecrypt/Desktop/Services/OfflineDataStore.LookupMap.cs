/*
 * Writes a string-to-string lookup map into the SQLite database at databasePath inside one
 * transaction. It opens a connection, ensures base tables through CreateBaseTablesAsync, runs a
 * first command, inserts each entry, runs a second command, inserts one row per group that
 * GroupMediaFilesByHash builds from the map's values, and then runs two more commands before
 * committing. Any exception, cancellation included, rolls the transaction back and is rethrown, so
 * none of these writes stay committed.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
    private async Task SaveLookupMapAsync(
        IReadOnlyDictionary<string, string> entries,
        CancellationToken ct)
    {
        // An empty map returns before any connection is opened, so rows already stored are left
        // untouched.
        if (entries.Count == 0)
        {
            return;
        }

        await using var connection = new SqliteConnection(Localization.UiStrings.Gr() + databasePath);
        await connection.OpenAsync(ct);
        // Runs before the transaction begins, so the tables exist for every command below.
        await CreateBaseTablesAsync(connection, ct);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct);
        try
        {
            // Runs first in the transaction, before any entry row; a later failure undoes it along
            // with everything else.
            await using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = Localization.UiStrings.bJG();
                await clear.ExecuteNonQueryAsync(ct);
            }

            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = Localization.UiStrings.bJg();
                // One command with two reused parameters is executed once per entry; only the
                // bound values change per row.
                var keyParameter = insert.Parameters.Add(Localization.UiStrings.bhI(), SqliteType.Text);
                var valueParameter = insert.Parameters.Add(Localization.UiStrings.bJH(), SqliteType.Text);

                foreach (var entry in entries)
                {
                    // Checked per row; the thrown exception reaches the catch and triggers the
                    // rollback.
                    ct.ThrowIfCancellationRequested();
                    keyParameter.Value = entry.Key;
                    valueParameter.Value = entry.Value;
                    await insert.ExecuteNonQueryAsync(ct);
                }
            }

            // Runs between the entry rows and the group rows, in the same transaction.
            await using (var prepareGroups = connection.CreateCommand())
            {
                prepareGroups.Transaction = transaction;
                prepareGroups.CommandText = Localization.UiStrings.bJh();
                await prepareGroups.ExecuteNonQueryAsync(ct);
            }

            // Groups come from the map's values only; the keys play no part in grouping.
            var groups = GroupMediaFilesByHash(entries.Values);
            await using (var insertGroups = connection.CreateCommand())
            {
                insertGroups.Transaction = transaction;
                insertGroups.CommandText = Localization.UiStrings.bJI();
                var hashParameter = insertGroups.Parameters.Add(Localization.UiStrings.bGL(), SqliteType.Text);
                var primaryParameter = insertGroups.Parameters.Add(Localization.UiStrings.bGl(), SqliteType.Text);
                var markerParameter = insertGroups.Parameters.Add(Localization.UiStrings.bGM(), SqliteType.Text);

                foreach (var group in groups)
                {
                    ct.ThrowIfCancellationRequested();
                    hashParameter.Value = group.Key;
                    // Microsoft.Data.Sqlite rejects a parameter whose Value is null, so
                    // DBNull.Value is bound to store SQL NULL.
                    primaryParameter.Value = (object?)group.Value.DisplayPath ?? DBNull.Value;
                    markerParameter.Value = (object?)group.Value.ResolvedPath ?? DBNull.Value;
                    await insertGroups.ExecuteNonQueryAsync(ct);
                }
            }

            await using (var finish = connection.CreateCommand())
            {
                finish.Transaction = transaction;
                finish.CommandText = Localization.UiStrings.bJi();
                await finish.ExecuteNonQueryAsync(ct);
            }

            await using (var cleanup = connection.CreateCommand())
            {
                cleanup.Transaction = transaction;
                cleanup.CommandText = Localization.UiStrings.bJJ();
                await cleanup.ExecuteNonQueryAsync(ct);
            }

            // Reached only after all five commands and every insert have succeeded.
            await transaction.CommitAsync(ct);
        }
        catch
        {
            await transaction.RollbackAsync(ct);
            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }
}
