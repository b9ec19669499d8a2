/*
 * Writes a batch of reminder records into the local SQLite store in one transaction and returns
 * counts for the batch. The input is copied to a list, and each record becomes one parameterised
 * command on a shared connection and transaction. The affected-row counts of these commands are
 * summed. Any failure rolls the whole batch back and rethrows; on success a separate count query
 * completes the result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
    public async Task<MessageSaveResult> SaveOfflineRemindersAsync(IEnumerable<IosReminderRecord> reminders, CancellationToken cancellationToken = default(CancellationToken))
    {
        if (reminders == null)
            throw new ArgumentNullException(Localization.UiStrings.BIZ());
        // Copying the sequence once lets it be looped over and counted later without enumerating
        // the caller's source a second time.
        List<IosReminderRecord> written = new List<IosReminderRecord>(reminders);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // One Unix-seconds timestamp is taken before the loop and written to every row of the
        // batch.
        long lastModified = now.ToUnixTimeSeconds();
        long before = 0L;
        await using SqliteConnection conn = await this.OpenConnectionAsync(cancellationToken);
        await using SqliteTransaction transaction = conn.BeginTransaction();
        try
        {
            foreach (IosReminderRecord reminder in written)
            {
                // Cancellation is checked for each record; throwing here reaches the catch, which
                // rolls back rows already written.
                cancellationToken.ThrowIfCancellationRequested();
                await using SqliteCommand cmd = conn.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = Localization.UiStrings.bil();
                cmd.Parameters.AddWithValue(Localization.UiStrings.biM(), reminder.ReminderId);
                cmd.Parameters.AddWithValue(Localization.UiStrings.BPV(), reminder.Title);
                cmd.Parameters.AddWithValue(Localization.UiStrings.bim(), reminder.Notes);
                cmd.Parameters.AddWithValue(Localization.UiStrings.biN(), reminder.CreatedTime);
                cmd.Parameters.AddWithValue(Localization.UiStrings.bIX(), reminder.ModifiedTime);
                // Null due and completed times are passed as DBNull.Value, so the column gets SQL
                // NULL.
                cmd.Parameters.AddWithValue(Localization.UiStrings.bin(), (object?)reminder.DueTime ?? DBNull.Value);
                cmd.Parameters.AddWithValue(Localization.UiStrings.biO(), (object?)reminder.CompletedTime ?? DBNull.Value);
                // Booleans are stored as the integers 1 or 0.
                cmd.Parameters.AddWithValue(Localization.UiStrings.bio(), reminder.Completed ? 1 : 0);
                cmd.Parameters.AddWithValue(Localization.UiStrings.biP(), reminder.Flagged ? 1 : 0);
                cmd.Parameters.AddWithValue(Localization.UiStrings.bIx(), reminder.MarkedForDeletion ? 1 : 0);
                cmd.Parameters.AddWithValue(Localization.UiStrings.BmN(), reminder.SourceDatabasePath);
                cmd.Parameters.AddWithValue(Localization.UiStrings.BPy(), lastModified);
                // Sums the rows each command reports as affected; this total becomes AddedCount.
                before += await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
        // For example, 10 records with 7 affected rows give AddedCount 7 and TrueDuplicateCount 3.
        return new MessageSaveResult
        {
            InputCount = written.Count,
            AddedCount = before,
            TrueDuplicateCount = written.Count - before,
            CacheUniqueCount = await this.CountPendingMessagesAsync(Localization.UiStrings.bgq(), cancellationToken)
        };
    }
}
