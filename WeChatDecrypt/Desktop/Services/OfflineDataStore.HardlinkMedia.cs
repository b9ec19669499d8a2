/*
 * Synchronises the stored hardlink media table with a fresh set of records. Incoming records are
 * deduplicated by source table and row id, then compared against a snapshot of every stored row,
 * and only the differences are written. In one transaction, new or changed records are upserted
 * and stored keys absent from the input are deleted. The added, updated, unchanged and removed
 * counts are returned, and any failure rolls the transaction back so the table stays as it was.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
    public async Task<HardlinkMediaSaveResult> SaveHardlinkMediaAsync(IEnumerable<HardlinkMediaRecord> records, CancellationToken cancellationToken = default)
    {
        // When several records share a source table and row id, only the first in input order is
        // kept. The list is then sorted ordinally by table and then by row id, so writes happen in
        // a fixed order; for example, inputs (A,2), (A,1), (A,2') give [(A,1), (A,2)].
        List<HardlinkMediaRecord> mediaRecords = records
            .GroupBy(record => new HardlinkKey(record.SourceTable, record.SourceRowId))
            .Select(group => group.First())
            .OrderBy(record => record.SourceTable, StringComparer.Ordinal)
            .ThenBy(record => record.SourceRowId)
            .ToList();
        // Snapshot of the stored rows, keyed the same way as the input; a later stored row with
        // the same key overwrites an earlier one.
        var recordsByIdentity = new Dictionary<HardlinkKey, HardlinkMediaRecord>();

        await using var connection = new SqliteConnection(Localization.UiStrings.Gr() + databasePath);
        await connection.OpenAsync(cancellationToken);
        // Base tables are created before the read so the select also works on a new, empty
        // database.
        await CreateBaseTablesAsync(connection, cancellationToken);

        await using (SqliteCommand selectCommand = connection.CreateCommand())
        {
            selectCommand.CommandText = Localization.UiStrings.bgk();
            await using SqliteDataReader reader = await selectCommand.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                HardlinkMediaRecord stored = ReadHardlinkMediaRecord(reader);
                recordsByIdentity[new HardlinkKey(stored.SourceTable, stored.SourceRowId)] = stored;
            }
        }

        int addedCount = 0;
        int updatedCount = 0;
        int unchangedCount = 0;
        // Counting runs against the snapshot before any write, so the counts describe the table as
        // it was before this call.
        foreach (HardlinkMediaRecord record in mediaRecords)
        {
            var identity = new HardlinkKey(record.SourceTable, record.SourceRowId);
            if (!recordsByIdentity.TryGetValue(identity, out HardlinkMediaRecord? stored))
            {
                addedCount++;
            }
            else if (stored == record)
            {
                unchangedCount++;
            }
            else
            {
                updatedCount++;
            }
        }

        // Stored keys missing from the input are the ones to delete, so an empty input removes
        // every stored row.
        HashSet<HardlinkKey> currentKeys = mediaRecords
            .Select(record => new HardlinkKey(record.SourceTable, record.SourceRowId))
            .ToHashSet();
        List<HardlinkKey> removedKeys = recordsByIdentity.Keys
            .Where(identity => !currentKeys.Contains(identity))
            .ToList();

        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            foreach (HardlinkMediaRecord record in mediaRecords)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var identity = new HardlinkKey(record.SourceTable, record.SourceRowId);
                // This uses the same test as the counting loop, so only records counted as added
                // or updated are written.
                if (recordsByIdentity.TryGetValue(identity, out HardlinkMediaRecord? stored) && stored == record)
                {
                    continue;
                }

                await using SqliteCommand upsertCommand = connection.CreateCommand();
                upsertCommand.Transaction = transaction;
                upsertCommand.CommandText = Localization.UiStrings.bhx();
                BindHardlinkMediaParameters(upsertCommand, record);
                // Every written row gets the current Unix time in seconds, while skipped unchanged
                // rows keep their earlier value.
                upsertCommand.Parameters.AddWithValue(Localization.UiStrings.BPy(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                await upsertCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (HardlinkKey removedKey in removedKeys)
            {
                await using SqliteCommand deleteCommand = connection.CreateCommand();
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText = Localization.UiStrings.bhY();
                deleteCommand.Parameters.AddWithValue(Localization.UiStrings.Bmc(), removedKey.DirectoryName);
                deleteCommand.Parameters.AddWithValue(Localization.UiStrings.BmD(), removedKey.LinkTime);
                await deleteCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // Rolling back and rethrowing leaves no partial upserts or deletes and passes the
            // original exception on to the caller.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        // InputCount is the count after deduplication rather than the raw input size, and
        // CacheUniqueCount reports the same number.
        return new HardlinkMediaSaveResult
        {
            InputCount = mediaRecords.Count,
            AddedCount = addedCount,
            UpdatedCount = updatedCount,
            UnchangedCount = unchangedCount,
            RemovedCount = removedKeys.Count,
            CacheUniqueCount = mediaRecords.Count
        };
    }
}
