/*
 * Replaces the whole cached set of extended-content records for one domain with a new input set in
 * one SQLite transaction, and reports how the cache changed. Input is first validated, normalized
 * and deduplicated by canonical key, before the database is opened. Then the stored hashes for the
 * domain are loaded and each input is classified as added, updated or unchanged. Records are
 * written, stored keys missing from the input are deleted, and the final count and result are
 * checked before commit. Any exception rolls the transaction back, so the cache keeps its earlier
 * contents.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore :
    IAssociatedMessageDataStore,
    IOfflineDataStore,
    IAvatarDataStore,
    IHardlinkMediaDataStore,
    ISearchCanonicalDataStore,
    IExtendedContentDataStore,
    IChatroomMemberDataStore
{
    public async Task<ExtendedContentReplaceResult> ReplaceExtendedContentAsync(
        ExtendedContentDomain domain,
        IEnumerable<ExtendedContentRecord> records,
        CancellationToken cancellationToken)
    {
        ValidateDomain(domain);
        if (records == null)
        {
            throw new ArgumentNullException(Localization.UiStrings.BIZ());
        }

        var inputCount = 0;
        // Keyed by canonical key with ordinal comparison. The first record for a key is kept;
        // later copies with the same hash are dropped, and a copy with a different hash aborts the
        // whole call.
        var recordsByKey = new Dictionary<string, ExtendedContentRecord>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Counts every input record, including duplicates. For example, two records with key
            // "a" and equal hashes give InputCount 2 but UniqueInputCount 1.
            inputCount++;
            if (record == null)
            {
                throw new ArgumentException(Localization.UiStrings.bhT(), Localization.UiStrings.BIZ());
            }

            var normalized = NormalizeExtendedContentRecord(domain, record);
            if (recordsByKey.TryGetValue(normalized.CanonicalKey, out var existing))
            {
                if (!string.Equals(existing.ContentHash, normalized.ContentHash, StringComparison.Ordinal))
                {
                    throw new InvalidDataException(string.Concat(
                        Localization.UiStrings.bht(),
                        $"{Localization.UiStrings.bhU()}{domain}{Localization.UiStrings.kl()}",
                        Localization.UiStrings.bhu(),
                        normalized.CanonicalKey,
                        Localization.UiStrings.DT()));
                }
            }
            else
            {
                recordsByKey.Add(normalized.CanonicalKey, normalized);
            }
        }

        await using var connection = new SqliteConnection(Localization.UiStrings.Gr() + databasePath);
        await connection.OpenAsync(cancellationToken);
        await CreateBaseTablesAsync(connection, cancellationToken);

        await using var transaction = connection.BeginTransaction(false);
        try
        {
            // Maps each canonical key already stored for this domain to its content hash. It is
            // read inside the transaction, so the classification below matches the rows that the
            // writes then change.
            var previousHashes = await LoadExtendedContentHashesAsync(connection, transaction, domain, cancellationToken);

            var addedCount = 0;
            var updatedCount = 0;
            var unchangedCount = 0;
            foreach (var record in recordsByKey.Values)
            {
                // Example: stored {a:h1, b:h2} and input {a:h1, c:h3} give unchanged 1 (a), added
                // 1 (c), updated 0, and b becomes a deleted key.
                if (!previousHashes.TryGetValue(record.CanonicalKey, out var previousHash))
                {
                    addedCount++;
                }
                else if (string.Equals(previousHash, record.ContentHash, StringComparison.Ordinal))
                {
                    unchangedCount++;
                }
                else
                {
                    updatedCount++;
                }
            }

            // Ordinal sorting gives the deletes a fixed order for the same inputs.
            var deletedKeys = previousHashes.Keys
                .Where(key => !recordsByKey.ContainsKey(key))
                .OrderBy(key => key, StringComparer.Ordinal)
                .ToList();

            // One timestamp is taken for the call and shared by every record written here.
            var updatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await WriteExtendedContentRecordsAsync(connection, transaction, recordsByKey.Values, previousHashes, updatedAt, cancellationToken);
            await DeleteExtendedContentRecordsAsync(connection, transaction, domain, deletedKeys, cancellationToken);

            var cacheUniqueCount = await CountExtendedContentRecordsAsync(connection, transaction, domain, cancellationToken);
            // After the writes and deletes, the domain must hold exactly the unique input keys. A
            // mismatch throws inside the try, so nothing is committed.
            if (cacheUniqueCount != recordsByKey.Count)
            {
                throw new InvalidDataException(string.Concat(
                    Localization.UiStrings.bhV(),
                    $"{Localization.UiStrings.bhv()}{domain}{Localization.UiStrings.bhW()}{recordsByKey.Count}{Localization.UiStrings.kl()}",
                    $"{Localization.UiStrings.bhw()}{cacheUniqueCount}{Localization.UiStrings.DT()}"));
            }

            var result = new ExtendedContentReplaceResult
            {
                InputCount = inputCount,
                UniqueInputCount = recordsByKey.Count,
                PreviousCacheUniqueCount = previousHashes.Count,
                AddedCount = addedCount,
                UpdatedCount = updatedCount,
                DeletedCount = deletedKeys.Count,
                UnchangedCount = unchangedCount,
                CacheUniqueCount = cacheUniqueCount
            };
            if (!result.IsBalanced)
            {
                throw new InvalidDataException(Localization.UiStrings.bhX());
            }

            await transaction.CommitAsync(cancellationToken);
            return result;
        }
        catch
        {
            // Rollback is only tried while the transaction still has its connection.
            // CancellationToken.None stops the caller's token from cancelling the rollback. An
            // InvalidOperationException from it is swallowed so that the rethrow below reports the
            // first error.
            if (transaction.Connection != null)
            {
                try
                {
                    await transaction.RollbackAsync(CancellationToken.None);
                }
                catch (InvalidOperationException)
                {
                }
            }

            throw;
        }
    }
}
