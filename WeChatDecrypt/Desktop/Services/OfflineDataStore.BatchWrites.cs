/*
 * Holds SQLite write helpers for the offline store: one runs the schema script, one bulk-inserts
 * messages and one deletes extended-content rows by id, while a public method deletes pending
 * messages in its own connection and transaction. The three static helpers take a connection, and
 * where given a transaction, from the caller, build one command and rebind its parameters for each
 * row. They leave commit and rollback to the caller.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore,
    ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
    /// <summary>
    /// Runs the delete once per id on the caller's transaction and returns without committing; an
    /// empty sequence runs nothing.
    /// </summary>
    private static async Task DeleteExtendedContentRecordsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ExtendedContentDomain domain,
        IEnumerable<string> ids,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Localization.UiStrings.bGP();
        // The domain is the same for every id, so it is bound once as its integer value before the
        // loop.
        command.Parameters.AddWithValue(Localization.UiStrings.td(), (int)domain);
        // Only this parameter changes per iteration, so the same command is reused for every id.
        SqliteParameter parameter = command.Parameters.Add(Localization.UiStrings.BPr(), SqliteType.Text);
        foreach (string id in ids)
        {
            // Cancellation is checked between rows; rows already deleted stay in the caller's
            // uncommitted transaction.
            cancellationToken.ThrowIfCancellationRequested();
            parameter.Value = id;
            _ = await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Runs the single script from UiStrings.bGR outside any transaction.
    /// </summary>
    private static async Task InitializeSchemaAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = Localization.UiStrings.bGR();
        _ = await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Inserts each message on the caller's transaction, reusing one command whose six parameters
    /// are rebound per message.
    /// </summary>
    private static async Task InsertMessagesBatchAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<MessageInfo> messages,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Localization.UiStrings.bGq();
        SqliteParameter usernameParameter = command.Parameters.Add(Localization.UiStrings.bGh(), SqliteType.Text);
        SqliteParameter createTimeParameter = command.Parameters.Add(Localization.UiStrings.BNI(), SqliteType.Integer);
        SqliteParameter contentParameter = command.Parameters.Add(Localization.UiStrings.BNj(), SqliteType.Text);
        SqliteParameter sourcePathParameter = command.Parameters.Add(Localization.UiStrings.BmN(), SqliteType.Text);
        SqliteParameter sourceTableParameter = command.Parameters.Add(Localization.UiStrings.Bmc(), SqliteType.Text);
        SqliteParameter localIdParameter = command.Parameters.Add(Localization.UiStrings.bGm(), SqliteType.Integer);
        foreach (MessageInfo message in messages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Messages that HasSourceLocation rejects produce no row and raise no error.
            if (!HasSourceLocation(message))
            {
                continue;
            }

            // A null username or content is stored as an empty string.
            usernameParameter.Value = message.Username ?? string.Empty;
            createTimeParameter.Value = message.CreateTime;
            contentParameter.Value = message.Content ?? string.Empty;
            sourcePathParameter.Value = message.SourceDatabasePath;
            sourceTableParameter.Value = message.SourceTable;
            localIdParameter.Value = message.SourceLocalId;
            _ = await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns the sum of rows affected. For example, with local ids 5, 0 and 7, the 0 is skipped,
    /// and if each delete removes one row the result is 2.
    /// </summary>
    public async Task<long> DeletePendingMessagesAsync(
        IEnumerable<MessageInfo> messages,
        CancellationToken cancellationToken = default(CancellationToken)
    )
    {
        ArgumentNullException.ThrowIfNull(messages, Localization.UiStrings.bGp());
        long num = 0L;
        await using SqliteConnection connection = new(Localization.UiStrings.Gr() + databasePath);
        await connection.OpenAsync(cancellationToken);
        // Base tables are created first so the deletes do not fail on a fresh database file.
        await CreateBaseTablesAsync(connection, cancellationToken);
        // Passing false asks for a non-deferred transaction, so the write lock is taken at the
        // start.
        await using SqliteTransaction transaction = connection.BeginTransaction(false);
        try
        {
            foreach (MessageInfo message in messages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A message without a positive local id is skipped and adds nothing to the count.
                if (message.SourceLocalId <= 0)
                {
                    continue;
                }

                // Unlike the batch helpers, a fresh command is built for each message.
                await using SqliteCommand command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = Localization.UiStrings.bGQ();
                command.Parameters.AddWithValue(Localization.UiStrings.BmN(), message.SourceDatabasePath ?? string.Empty);
                command.Parameters.AddWithValue(Localization.UiStrings.Bmc(), message.SourceTable ?? string.Empty);
                command.Parameters.AddWithValue(Localization.UiStrings.bGm(), message.SourceLocalId);
                num += await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception)
        {
            // Any failure, cancellation included, undoes every delete made in this call before the
            // exception is rethrown.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        return num;
    }
}
