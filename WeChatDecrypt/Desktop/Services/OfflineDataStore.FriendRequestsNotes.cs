/*
 * Saves batches of recovered iOS friend-request and note records into the offline SQLite database,
 * with one parameterized insert per record and one transaction per batch. Each method copies its
 * input and stamps every row with the same import time. It adds up the rows each insert reports as
 * affected and commits only after the whole batch succeeds. Any failure or cancellation rolls the
 * batch back and rethrows the original exception. After commit, each method builds a
 * MessageSaveResult: the duplicate count is the input count minus the rows added, and the cache
 * count comes from CountPendingMessagesAsync for the matching table.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 离线数据存储服务实现
/// </summary>
public partial class OfflineDataStore : IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, IAssociatedMessageDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
    /// <summary>
    /// CreateBaseTablesAsync runs on the new connection before the transaction begins, so table
    /// setup is not part of the batch that a failure rolls back.
    /// </summary>
    public async Task<MessageSaveResult> SaveFriendRequestsAsync(
        IEnumerable<IosFriendRequestRecord> friendRequests,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(friendRequests);

        // Copying the input enumerates it once, so the loop and InputCount see the same records
        // even when the argument is a lazy sequence.
        var normalizedRecords = new List<IosFriendRequestRecord>(friendRequests);
        var addedCount = 0L;
        // Taken once, so every row of the batch gets the same ImportTime, in Unix seconds.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        await using var connection = new SqliteConnection(OfflineDatabaseContext.GetConnectionString(databasePath));
        await connection.OpenAsync(cancellationToken);
        await CreateBaseTablesAsync(connection, cancellationToken);
        var transaction = connection.BeginTransaction();

        try
        {
            foreach (var record in normalizedRecords)
            {
                cancellationToken.ThrowIfCancellationRequested();

                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = SqlFriendRequests;
                command.Parameters.AddWithValue(DbFriendRequests.UsrName, record.UsrName);
                command.Parameters.AddWithValue(DbFriendRequests.Type, record.Type);
                command.Parameters.AddWithValue(DbFriendRequests.OpCode, record.OpCode);
                command.Parameters.AddWithValue(DbFriendRequests.CreateTime, record.CreateTime);
                command.Parameters.AddWithValue(DbFriendRequests.ServerId, record.ServerId);
                // Booleans are stored as 1 or 0, and a null Content is stored as an empty string.
                command.Parameters.AddWithValue(DbFriendRequests.IsSender, record.IsSender ? 1 : 0);
                command.Parameters.AddWithValue(DbFriendRequests.Status, record.Status);
                command.Parameters.AddWithValue(DbFriendRequests.Content, record.Content ?? string.Empty);
                command.Parameters.AddWithValue(DbFriendRequests.SourceDatabasePath, record.SourceDatabasePath);
                command.Parameters.AddWithValue(DbFriendRequests.SourceTable, record.SourceTable);
                command.Parameters.AddWithValue(DbFriendRequests.SourceLocalId, record.SourceLocalId);
                command.Parameters.AddWithValue(DbFriendRequests.ImportTime, timestamp);

                // Each insert adds its affected-row count to the total, so an insert that affects
                // no row ends up counted in TrueDuplicateCount instead of AddedCount.
                var previousCount = addedCount;
                Exception? caughtFriendRequestInsertException = null;
                try
                {
                    addedCount = previousCount + await command.ExecuteNonQueryAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    caughtFriendRequestInsertException = ex;
                }

                if (caughtFriendRequestInsertException != null)
                {
                    // Rethrowing through ExceptionDispatchInfo keeps the original stack trace and
                    // sends the failure to the outer catch, which rolls back the whole batch.
                    ExceptionDispatchInfo.Capture(caughtFriendRequestInsertException).Throw();
                }
            }

            // Commit is reached only after every record was inserted; the cancellation check
            // inside the loop throws into the catch below instead.
            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            var caughtFriendRequestsException = ex;
            // Rolling back discards every row inserted so far in this batch, so a failed call adds
            // nothing before the exception is rethrown with its original trace.
            await transaction.RollbackAsync(cancellationToken);
            ExceptionDispatchInfo.Capture(caughtFriendRequestsException).Throw();
            throw;
        }
        finally
        {
            if (transaction != null)
            {
                await transaction.DisposeAsync();
            }
        }

        // Example: 10 records where 7 inserts affect one row and 3 affect none give InputCount 10,
        // AddedCount 7 and TrueDuplicateCount 3.
        var saveResult = new MessageSaveResult
        {
            InputCount = normalizedRecords.Count,
            AddedCount = addedCount,
            TrueDuplicateCount = normalizedRecords.Count - addedCount,
            CacheUniqueCount = await CountPendingMessagesAsync(DbFriendRequests.Table, cancellationToken)
        };
        return saveResult;
    }

    /// <summary>
    /// Follows the same batch pattern as friend requests, but the connection comes from
    /// OpenConnectionAsync, and there is no separate table setup call here.
    /// </summary>
    public async Task<MessageSaveResult> SaveNotesAsync(
        IEnumerable<IosNoteRecord> notes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notes);

        var normalizedRecords = new List<IosNoteRecord>(notes);
        var addedCount = 0L;
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        await using var connection = await OpenConnectionAsync(cancellationToken);
        var transaction = connection.BeginTransaction();

        try
        {
            foreach (var record in normalizedRecords)
            {
                cancellationToken.ThrowIfCancellationRequested();

                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = SqlNotes;
                command.Parameters.AddWithValue(DbNotes.NoteId, record.NoteId);
                command.Parameters.AddWithValue(DbNotes.Title, record.Title);
                command.Parameters.AddWithValue(DbNotes.Summary, record.Summary);
                command.Parameters.AddWithValue(DbNotes.BodyText, record.BodyText);
                // The three flags are stored as 1 or 0; the other fields are passed through
                // unchanged.
                command.Parameters.AddWithValue(DbNotes.BodyDecoded, record.BodyDecoded ? 1 : 0);
                command.Parameters.AddWithValue(DbNotes.BodySource, record.BodySource);
                command.Parameters.AddWithValue(DbNotes.ModifiedTime, record.ModifiedTime);
                command.Parameters.AddWithValue(DbNotes.MarkedForDeletion, record.MarkedForDeletion ? 1 : 0);
                command.Parameters.AddWithValue(DbNotes.IsDeleted, record.IsDeleted ? 1 : 0);
                command.Parameters.AddWithValue(DbNotes.RecoverySource, record.RecoverySource);
                command.Parameters.AddWithValue(DbNotes.SourceDatabasePath, record.SourceDatabasePath);
                command.Parameters.AddWithValue(DbNotes.ImportTime, timestamp);

                var previousCount = addedCount;
                Exception? caughtNoteInsertException = null;
                try
                {
                    addedCount = previousCount + await command.ExecuteNonQueryAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    caughtNoteInsertException = ex;
                }

                if (caughtNoteInsertException != null)
                {
                    ExceptionDispatchInfo.Capture(caughtNoteInsertException).Throw();
                }
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            var caughtNotesException = ex;
            // Any failure, including cancellation from the loop check, undoes the whole note batch
            // before the exception is rethrown.
            await transaction.RollbackAsync(cancellationToken);
            ExceptionDispatchInfo.Capture(caughtNotesException).Throw();
            throw;
        }
        finally
        {
            if (transaction != null)
            {
                await transaction.DisposeAsync();
            }
        }

        // The cache count is requested for the notes table only after the transaction has been
        // committed and disposed.
        var saveResult = new MessageSaveResult
        {
            InputCount = normalizedRecords.Count,
            AddedCount = addedCount,
            TrueDuplicateCount = normalizedRecords.Count - addedCount,
            CacheUniqueCount = await CountPendingMessagesAsync(DbNotes.Table, cancellationToken)
        };
        return saveResult;
    }
}
