/*
 * Loads iOS call and contact rows from the local SQLite offline store into record objects, and
 * reports two counts. Each method opens its own connection, using a prefix from UiStrings.Gr()
 * joined with databasePath, and runs InitializeSchemaAsync before it reads anything. Query texts
 * come from UiStrings members. Fields are read by column position, so each query's column order
 * fixes the mapping. The calls share no connection or other state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services
{
    public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore,
                                     IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore,
                                     IChatroomMemberDataStore
    {
        public async Task<IReadOnlyList<IosCallRecord>> GetIosCallRecordsAsync(CancellationToken cancellationToken)
        {
            // Rows are added one at a time and the list is returned as IReadOnlyList, so a query
            // with no rows gives an empty list rather than null.
            List<IosCallRecord> list = new List<IosCallRecord>();
            await using (SqliteConnection connection = new SqliteConnection(string.Concat(global::Localization.UiStrings.Gr(), databasePath)))
            {
                await connection.OpenAsync(cancellationToken);
                // Schema setup has to follow OpenAsync and come before the query, and it runs
                // again on every call.
                await InitializeSchemaAsync(connection, cancellationToken);
                await using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = global::Localization.UiStrings.bgN();
                    await using (SqliteDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        // The token goes to the open, schema setup, execution and each ReadAsync,
                        // so cancellation can take effect between rows.
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            // Ordinals 0 to 7 must match the select list of the bgN query. Both
                            // flags treat any nonzero integer as true, so 1 and -1 both make
                            // IsOutgoing true, while 0 makes it false.
                            list.Add(new IosCallRecord
                            {
                                Address = reader.GetString(0),
                                CallTime = reader.GetInt64(1),
                                DurationSeconds = reader.GetDouble(2),
                                IsOutgoing = reader.GetInt64(3) != 0,
                                IsAnswered = reader.GetInt64(4) != 0,
                                SourceDatabasePath = reader.GetString(5),
                                SourceTable = reader.GetString(6),
                                SourceLocalId = reader.GetInt64(7),
                            });
                        }
                        // Returning inside the using blocks still disposes the reader, then the
                        // command, then the connection.
                        return list;
                    }
                }
            }
        }

        public async Task<IReadOnlyList<IosContactRecord>> GetIosContactRecordsAsync(CancellationToken cancellationToken)
        {
            List<IosContactRecord> list = new List<IosContactRecord>();
            await using (SqliteConnection connection = new SqliteConnection(string.Concat(global::Localization.UiStrings.Gr(), databasePath)))
            {
                await connection.OpenAsync(cancellationToken);
                await InitializeSchemaAsync(connection, cancellationToken);
                await using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = global::Localization.UiStrings.bgn();
                    await using (SqliteDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            // Ordinal 0 is never read, so the mapping starts at 1. Phones and
                            // Emails each come from a single text column passed to SplitLines.
                            // Ordinals 1 to 15 must keep the bgn query's column order.
                            list.Add(new IosContactRecord
                            {
                                FirstName = reader.GetString(1),
                                LastName = reader.GetString(2),
                                MiddleName = reader.GetString(3),
                                Nickname = reader.GetString(4),
                                Organization = reader.GetString(5),
                                Department = reader.GetString(6),
                                JobTitle = reader.GetString(7),
                                Note = reader.GetString(8),
                                Phones = SplitLines(reader.GetString(9)),
                                Emails = SplitLines(reader.GetString(10)),
                                CreationTime = reader.GetInt64(11),
                                ModificationTime = reader.GetInt64(12),
                                SourceDatabasePath = reader.GetString(13),
                                SourceTable = reader.GetString(14),
                                SourceLocalId = reader.GetInt64(15),
                            });
                        }
                        return list;
                    }
                }
            }
        }

        public async Task<(long MessagesCount, long ContactsCount)> GetCountsAsync(CancellationToken cancellationToken)
        {
            // This connection exists only to run schema setup, and it is closed before any
            // counting starts, so both counts run against the prepared store.
            await using (SqliteConnection connection = new SqliteConnection(string.Concat(global::Localization.UiStrings.Gr(), databasePath)))
            {
                await connection.OpenAsync(cancellationToken);
                await InitializeSchemaAsync(connection, cancellationToken);
            }

            // The two counts run one after the other, with a different UiStrings value each time.
            // The bgO result becomes MessagesCount and the bgo result becomes ContactsCount.
            long messagesCount = await CountPendingMessagesAsync(global::Localization.UiStrings.bgO(), cancellationToken);
            long contactsCount = await CountPendingMessagesAsync(global::Localization.UiStrings.bgo(), cancellationToken);
            return (messagesCount, contactsCount);
        }
    }
}
