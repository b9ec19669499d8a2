/*
 * Writes two kinds of records into the aggregated offline SQLite database: contact rows and iOS
 * bookmark rows. Each method opens its own connection and puts every row of its batch inside one
 * transaction, which is rolled back and the exception rethrown if any row fails or cancellation is
 * requested. So a batch is stored whole or not at all. The contact path creates the base tables
 * before writing, while the bookmark path relies on OpenConnectionAsync and reports per-batch
 * counts afterwards.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
    /// <summary>
    /// Stores every given contact with one shared timestamp; an empty sequence still opens the
    /// database, creates the base tables and commits an empty transaction.
    /// </summary>
    public async Task UpdateContactsAsync(IEnumerable<ContactInfo> contacts, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(Localization.UiStrings.AggregatedOfflineDataStore_ConnectionPrefix() + databasePath);
        await connection.OpenAsync(cancellationToken);
        // Tables are created before the transaction begins, so they stay in place even if the
        // contact batch is rolled back.
        await CreateBaseTablesAsync(connection, cancellationToken);

        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // One command is built and its parameters bound once, then only their values change
            // per contact, so all rows reuse the same statement text and share the same timestamp
            // value.
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = Localization.UiStrings.AggregatedOfflineDataStore_cp();
            var usernameParameter = command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_ay(), SqliteType.Text);
            var displayNameParameter = command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_aJ(), SqliteType.Text);
            var nickNameParameter = command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_bA(), SqliteType.Text);
            var remarkParameter = command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_aK(), SqliteType.Text);
            var aliasParameter = command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_bB(), SqliteType.Text);
            var typeParameter = command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_az(), SqliteType.Integer);
            var flagParameter = command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_bW(), SqliteType.Integer);
            var deleteFlagParameter = command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_aN(), SqliteType.Integer);
            var verifyFlagParameter = command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_bX(), SqliteType.Integer);
            var businessAccountParameter = command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_aO(), SqliteType.Integer);
            var sourceKindParameter = command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_bC(), SqliteType.Integer);
            command.Parameters.Add(Localization.UiStrings.AggregatedOfflineDataStore_q(), SqliteType.Integer).Value = now;

            foreach (var contact in contacts)
            {
                cancellationToken.ThrowIfCancellationRequested();

                usernameParameter.Value = contact.Username ?? string.Empty;
                // The display name prefers the remark and falls back to the nickname, for example
                // Remark "Mom", NickName "Ann" gives "Mom", while Remark "" or null gives "Ann"
                // and a null nickname gives "".
                displayNameParameter.Value = string.IsNullOrEmpty(contact.Remark) ? contact.NickName ?? string.Empty : contact.Remark;
                nickNameParameter.Value = contact.NickName ?? string.Empty;
                // Empty or null remarks and aliases are stored as SQL NULL, but a null nickname or
                // username is stored as an empty string.
                remarkParameter.Value = string.IsNullOrEmpty(contact.Remark) ? DBNull.Value : contact.Remark;
                aliasParameter.Value = string.IsNullOrEmpty(contact.Alias) ? DBNull.Value : contact.Alias;
                typeParameter.Value = contact.Type;
                flagParameter.Value = contact.Flag;
                deleteFlagParameter.Value = contact.DeleteFlag;
                verifyFlagParameter.Value = contact.VerifyFlag;
                businessAccountParameter.Value = contact.IsBusinessAccount ? 1 : 0;
                sourceKindParameter.Value = (int)contact.SourceKind;
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    public async Task<MessageSaveResult> SaveIosBookmarksAsync(
        IEnumerable<IosBookmarkRecord> bookmarks,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bookmarks);

        // Copying into a list makes the input enumerate only once and provides the InputCount used
        // in the result.
        var records = new List<IosBookmarkRecord>(bookmarks);
        var updatedTimeSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var added = 0L;

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        try
        {
            foreach (var record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Unlike the contact path, a fresh command and parameter set is created for each
                // bookmark.
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = Localization.UiStrings.AggregatedOfflineDataStore_bN();
                command.Parameters.AddWithValue("@bookmark_id", record.BookmarkId);
                command.Parameters.AddWithValue("@title", record.Title);
                command.Parameters.AddWithValue("@url", record.Url);
                command.Parameters.AddWithValue("@hidden", record.Hidden ? 1 : 0);
                command.Parameters.AddWithValue(Localization.UiStrings.AggregatedOfflineDataStore_bl(), record.SourceDatabasePath);
                command.Parameters.AddWithValue(Localization.UiStrings.AggregatedOfflineDataStore_q(), updatedTimeSeconds);
                // Rows affected are summed, so a statement that changes no row adds nothing to the
                // added count.
                added += await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        // The result is built after the commit, so nothing here runs when the batch was rolled
        // back.
        return new MessageSaveResult
        {
            InputCount = records.Count,
            AddedCount = added,
            TrueDuplicateCount = records.Count - added,
            CacheUniqueCount = await CountPendingMessagesAsync(Localization.UiStrings.AggregatedOfflineDataStore_IosBookmarksTable(), cancellationToken),
        };
    }
}
