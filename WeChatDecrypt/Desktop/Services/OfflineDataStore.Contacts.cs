/*
 * Writes contact records into a local SQLite store and exposes two helpers that each run one fixed
 * SQL batch against a connection the caller has already opened. SaveContactsAsync first removes
 * duplicate and blank usernames in memory. It then opens its own connection, makes sure the base
 * tables exist, and runs a single parameterised upsert once per contact inside one transaction.
 * The method returns the summed affected-row counts, or zero when nothing is left after filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services
{
    public partial class OfflineDataStore :
        IOfflineDataStore,
        IAssociatedMessageDataStore,
        IHardlinkMediaDataStore,
        ISearchCanonicalDataStore,
        IExtendedContentDataStore,
        IAvatarDataStore,
        IChatroomMemberDataStore
    {
        /// <summary>
        /// Runs the whole migration batch from the SQL catalog as one non-query, so the caller must
        /// pass a connection that is already open.
        /// </summary>
        private static async Task ApplyMigrationsAsync(
            SqliteConnection connection,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = DecryptionBackgroundServiceSqlLiteralCatalog.ApplyMigrationsSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Like the migration helper, this sends one catalog statement through the caller's open
        /// connection and returns no result.
        /// </summary>
        private static async Task DropTableAsync(
            SqliteConnection connection,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = DecryptionBackgroundServiceSqlLiteralCatalog.DropTableSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        public async Task<int> SaveContactsAsync(
            IEnumerable<ContactInfo> contacts,
            CancellationToken cancellationToken = default)
        {
            // Blank or whitespace usernames are dropped, and the rest are grouped without regard
            // to case, with the first entry of each group kept. For example, "Bob", "bob" and " "
            // leave a single contact that carries the fields of "Bob".
            var groupedContacts = contacts
                .Where(item => !string.IsNullOrWhiteSpace(item.Username))
                .GroupBy(item => item.Username, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            // An empty batch returns 0 before any connection is opened, so the database file is
            // not touched.
            if (groupedContacts.Length == 0)
            {
                return 0;
            }

            // Each call opens its own connection to databasePath and disposes it when the method
            // ends.
            await using var connection = new SqliteConnection($"{DecryptionBackgroundServiceSqlLiteralCatalog.DataSourcePrefix}{databasePath}");
            await connection.OpenAsync(cancellationToken);
            // The base tables are created before the transaction starts, so the upsert has a table
            // to write into even on a fresh file.
            await CreateBaseTablesAsync(connection, cancellationToken);
            // All upserts share one transaction, so a batch is written either in full or not at
            // all.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = DecryptionBackgroundServiceSqlLiteralCatalog.UpsertContactSql;
                // The parameters are added once and only their values change per contact, so the
                // same command object is reused for every row.
                var usernameParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.UsernameParameterName, SqliteType.Text);
                var displayNameParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.DisplayNameColumnName, SqliteType.Text);
                var nickNameParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.NickNameColumnName, SqliteType.Text);
                var remarkParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.RemarkColumnName, SqliteType.Text);
                var aliasParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.AliasColumnName, SqliteType.Text);
                var typeParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.TypeColumnName, SqliteType.Integer);
                var flagParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.ContactFlagColumnName, SqliteType.Integer);
                var deleteFlagParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.ContactDeleteFlagColumnName, SqliteType.Integer);
                var verifyFlagParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.ContactVerifyFlagColumnName, SqliteType.Integer);
                var businessAccountParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.IsBusinessAccountColumnName, SqliteType.Integer);
                var sourceKindParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.SourceKindColumnName, SqliteType.Integer);
                var updatedAtParameter = command.Parameters.Add(DecryptionBackgroundServiceSqlLiteralCatalog.UpdatedAtColumnName, SqliteType.Integer);
                // The whole batch shares one UpdatedAt value, in Unix seconds.
                updatedAtParameter.Value = DateTimeOffset.Now.ToUnixTimeSeconds();

                var total = 0;
                foreach (var contact in groupedContacts)
                {
                    // Cancellation is checked before each row, and the exception it throws lands
                    // in the catch block, which rolls the batch back.
                    cancellationToken.ThrowIfCancellationRequested();
                    usernameParameter.Value = contact.Username;
                    displayNameParameter.Value = contact.DisplayName;
                    nickNameParameter.Value = contact.NickName;
                    // An empty or null remark or alias is stored as SQL NULL rather than as an
                    // empty string.
                    remarkParameter.Value = string.IsNullOrEmpty(contact.Remark) ? DBNull.Value : contact.Remark;
                    aliasParameter.Value = string.IsNullOrEmpty(contact.Alias) ? DBNull.Value : contact.Alias;
                    typeParameter.Value = contact.Type;
                    flagParameter.Value = contact.Flag;
                    deleteFlagParameter.Value = contact.DeleteFlag;
                    verifyFlagParameter.Value = contact.VerifyFlag;
                    businessAccountParameter.Value = contact.IsBusinessAccount ? 1 : 0;
                    sourceKindParameter.Value = (int)contact.SourceKind;
                    // The affected count for each row comes from the catalog's upsert statement,
                    // and the counts are summed into the total that is returned.
                    var affected = await command.ExecuteNonQueryAsync(cancellationToken);
                    total += affected;
                }

                await transaction.CommitAsync(cancellationToken);
                return total;
            }
            catch
            {
                // The transaction is rolled back before the original exception is rethrown, so
                // callers still see the failure.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }
    }
}
