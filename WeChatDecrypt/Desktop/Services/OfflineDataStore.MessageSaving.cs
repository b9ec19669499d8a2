using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services
{
    public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore
        , IAvatarDataStore
        , IHardlinkMediaDataStore
        , ISearchCanonicalDataStore
        , IExtendedContentDataStore
        , IChatroomMemberDataStore
    {
        public async Task SaveMessagesAsync(IEnumerable<MessageInfo> messages, string dataDir, string? username, CancellationToken ct = default)
        {
            // A single username is wrapped so the internal method handles one or many.
            await SaveMessagesInternalAsync(messages, new[] { username }, true, ct);
        }
        public async Task SaveMessagesAsync(IEnumerable<MessageInfo> messages, string dataDir, CancellationToken ct = default)
        {
            await SaveMessagesInternalAsync(messages, null, true, ct);
        }
        public async Task SaveMessagesAsync(IEnumerable<MessageInfo> messages, string dataDir, bool onlyAdd, CancellationToken ct = default)
        {
            await SaveMessagesInternalAsync(messages, null, onlyAdd, ct);
        }

        private async Task<MessageSaveResult> SaveMessagesInternalAsync(IEnumerable<MessageInfo> messages, IEnumerable<string?>? usernames, bool updateExisting, CancellationToken ct)
        {
            // Materialized once because the list is counted, scanned by Any and iterated again
            // below.
            var messageList = messages as IReadOnlyList<MessageInfo> ?? messages.ToList();
            await using var connection = new SqliteConnection(Localization.UiStrings.Gr() + databasePath);
            await connection.OpenAsync(ct);
            await CreateBaseTablesAsync(connection, ct);

            var batch = new List<MessageInfo>(1000);
            // Null and whitespace usernames are dropped so they never reach the delete.
            var usernameSet = usernames != null
                ? new HashSet<string>(usernames.Where(u => !string.IsNullOrWhiteSpace(u))!)
                : new HashSet<string>();

            await using var transaction = connection.BeginTransaction(false);
            try
            {
                var hasExisting = messageList.Any(HasSourceLocation) && await HasRecoveredDataAsync(connection, transaction, ct);
                if (hasExisting)
                {
                    await InsertMessagesBatchAsync(connection, transaction, messageList, ct);
                }

                // Baseline for the added count, taken inside the same transaction as the final
                // count.
                var preexistingCount = await CountMessagesAsync(connection, transaction, ct);
                var totalAdded = hasExisting ? await InsertMessageRowsAsync(connection, transaction, messageList, ct) : 0L;

                foreach (var message in messageList)
                {
                    ct.ThrowIfCancellationRequested();
                    batch.Add(message);
                    if (!string.IsNullOrEmpty(message.Username))
                    {
                        usernameSet.Add(message.Username);
                    }
                    // Rows are flushed every thousand messages so no single insert call grows with
                    // the input.
                    if (batch.Count >= 1000)
                    {
                        totalAdded += await InsertMessagesAsync(connection, transaction, batch, ct);
                        batch.Clear();
                    }
                }

                if (batch.Count > 0)
                {
                    totalAdded += await InsertMessagesAsync(connection, transaction, batch, ct);
                }

                if (updateExisting)
                {
                    // The set holds the passed usernames plus every non-empty message Username.
                    await DeleteUsernamesAsync(connection, transaction, usernameSet, ct);
                }

                // Worked example: 100 rows before, 1,500 inputs, 1,200 reported written, 1,150
                // after gives 50 added, 1,150 updated and 300 true duplicates.
                var cacheUniqueCount = await CountMessagesAsync(connection, transaction, ct);
                var addedCount = cacheUniqueCount - preexistingCount;
                var updatedCount = totalAdded - addedCount;
                var duplicateCount = messageList.Count - totalAdded;
                // A negative count means the tallies disagree; throwing here inside the try rolls
                // the whole save back.
                if (addedCount < 0 || updatedCount < 0 || duplicateCount < 0)
                {
                    throw new InvalidOperationException(Localization.UiStrings.bix());
                }

                var result = new MessageSaveResult
                {
                    InputCount = messageList.Count,
                    AddedCount = addedCount,
                    UpdatedCount = updatedCount,
                    TrueDuplicateCount = duplicateCount,
                    CacheUniqueCount = cacheUniqueCount
                };
                // Commit only after the result is built, so a failed count never commits.
                await transaction.CommitAsync(ct);
                return result;
            }
            catch
            {
                // Bare throw keeps the original stack after the rollback.
                await transaction.RollbackAsync(ct);
                throw;
            }
        }
    }
}
