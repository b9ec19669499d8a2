/*
 * Writes media path data into the local SQLite store at databasePath. The batch method opens its
 * own connection, makes sure the base tables exist, then runs one preliminary command and one
 * command per dictionary entry inside a single transaction, and returns the summed affected-row
 * counts. The pending-message helper instead runs one command on a connection and transaction the
 * caller supplies, so its write only lands when that caller commits.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
    public async Task<int> EnsureHardlinkMediaPathsAsync(
        IReadOnlyDictionary<string, string> pathsByFileName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pathsByFileName);

        var total = 0;
        await using var connection = new SqliteConnection(Localization.UiStrings.Gr() + databasePath);
        await connection.OpenAsync(cancellationToken);
        // The tables must exist before any command in the transaction touches them.
        await CreateBaseTablesAsync(connection, cancellationToken);
        await using var transaction = connection.BeginTransaction();

        try
        {
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = Localization.UiStrings.bJE();
                command.Parameters.AddWithValue(Localization.UiStrings.BNG(), Localization.UiStrings.BEC());
                // Runs once before the loop with the same parameter the per-entry commands reuse.
                // Its row count is not added to total.
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var pair in pathsByFileName)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Null paths are skipped and add nothing to total. Empty strings are not skipped.
                if (pair.Value == null)
                    continue;

                await using var command2 = connection.CreateCommand();
                command2.Transaction = transaction;
                command2.CommandText = Localization.UiStrings.bJe();
                command2.Parameters.AddWithValue(Localization.UiStrings.bJF(), pair.Value);
                command2.Parameters.AddWithValue(Localization.UiStrings.BNC(), pair.Key);
                command2.Parameters.AddWithValue(Localization.UiStrings.BNG(), Localization.UiStrings.BEC());
                // Three entries, one of them null, where the other two each affect one row, give a
                // total of 2.
                total += await command2.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception)
        {
            // Any exception, including cancellation raised in the loop, undoes every write in the
            // batch before it is rethrown.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        return total;
    }

    private static async Task InsertPendingMessageAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MessageInfo message,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Localization.UiStrings.bJf();
        // Blank or whitespace-only paths are stored as DBNull. The source fields below fall back
        // to empty strings instead, so they are never null.
        command.Parameters.AddWithValue(Localization.UiStrings.bGl(), !string.IsNullOrWhiteSpace(message.FilePath) ? message.FilePath : DBNull.Value);
        command.Parameters.AddWithValue(Localization.UiStrings.bGM(), !string.IsNullOrWhiteSpace(message.ThumbnailPath) ? message.ThumbnailPath : DBNull.Value);
        command.Parameters.AddWithValue(Localization.UiStrings.BmN(), message.SourceDatabasePath ?? string.Empty);
        command.Parameters.AddWithValue(Localization.UiStrings.Bmc(), message.SourceTable ?? string.Empty);
        command.Parameters.AddWithValue(Localization.UiStrings.bGm(), message.SourceLocalId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
