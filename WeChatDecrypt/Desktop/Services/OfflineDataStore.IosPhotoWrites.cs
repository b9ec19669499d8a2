/*
 * Imports a batch of iOS photo-library records into the IOS_PHOTO_ASSET SQLite table at
 * databasePath and reports what the import changed. The method opens its own connection and makes
 * sure the base tables and seed data exist. It then inserts every record inside one immediate
 * transaction, adding up how many rows were really written. Any failure or cancellation rolls back
 * the whole batch. After the commit, the counts go into a MessageSaveResult, together with a row
 * count from CountRowsAsync.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

public partial class OfflineDataStore : IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IChatroomMemberDataStore, IAssociatedMessageDataStore, IExtendedContentDataStore
{
    /// <summary>
    /// 保存 iOS 相簿照片记录到 IOS_PHOTO_ASSET。PK (fileId) 去重；批量事务。
    /// </summary>
    public async Task<MessageSaveResult> SaveIosPhotoRecordsAsync(IEnumerable<IosPhotoRecord> records, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(records);

        // Copies the sequence once, so a lazy input is enumerated a single time and its Count
        // stays fixed for the result.
        var list = new List<IosPhotoRecord>(records);
        // One timestamp is taken for the whole call, so every row imported in this batch gets the
        // same importedAt value.
        var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var actuallyAdded = 0L;

        await using var connection = new SqliteConnection("Data Source=" + databasePath);
        await connection.OpenAsync(cancellationToken);
        // Tables are created before seeding, and both happen before the transaction, so the
        // inserts below always find the schema in place.
        await CreateBaseTablesAsync(connection, cancellationToken);
        SeedTables(connection);

        // deferred: false starts an immediate transaction, which takes the write lock here rather
        // than at the first insert.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            foreach (var record in list)
            {
                // Cancellation is checked between records. The exception it throws reaches the
                // catch below, so no part of a cancelled batch is kept.
                cancellationToken.ThrowIfCancellationRequested();

                await using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = """
                        INSERT OR IGNORE INTO IOS_PHOTO_ASSET
                            (fileId, fileName, assetDirectory, relativePath, mediaType,
                             assetId, assetSubtype, dateCreatedTime, trashedTime,
                             pixelWidth, pixelHeight, durationSeconds,
                             isFavorite, isHidden, isDeleted, isFilePresent, isCloudPlaceholder, isOrphanedFile,
                             isLivePhotoComplement, fileSize, sha256, uniformTypeIdentifier, sourceBackupPath,
                             isPhotoDataResidual, residualKind, importedAt)
                        VALUES ($fileId, $fileName, $assetDirectory, $relativePath, $mediaType,
                                $assetId, $assetSubtype, $dateCreatedTime, $trashedTime,
                                $pixelWidth, $pixelHeight, $durationSeconds,
                                $isFavorite, $isHidden, $isDeleted, $isFilePresent, $isCloudPlaceholder, $isOrphanedFile,
                                $isLiveComplement, $fileSize, $sha256, $uti, $sourcePath,
                                $isResidual, $residualKind, $importedAt)
                        """;
                cmd.Parameters.AddWithValue("$fileId", record.FileId);
                cmd.Parameters.AddWithValue("$fileName", record.FileName);
                // Optional text fields are stored as empty strings rather than NULL.
                cmd.Parameters.AddWithValue("$assetDirectory", record.AssetDirectory ?? string.Empty);
                cmd.Parameters.AddWithValue("$relativePath", record.RelativePath ?? string.Empty);
                // A null or empty media type falls back to IosPhotoResidualKind.GenericMedia.
                cmd.Parameters.AddWithValue("$mediaType", string.IsNullOrEmpty(record.MediaType) ? IosPhotoResidualKind.GenericMedia : record.MediaType);
                cmd.Parameters.AddWithValue("$assetId", record.AssetId);
                cmd.Parameters.AddWithValue("$assetSubtype", record.AssetSubtype);
                cmd.Parameters.AddWithValue("$dateCreatedTime", record.DateCreatedTime);
                cmd.Parameters.AddWithValue("$trashedTime", record.TrashedTime);
                cmd.Parameters.AddWithValue("$pixelWidth", record.Width);
                cmd.Parameters.AddWithValue("$pixelHeight", record.Height);
                cmd.Parameters.AddWithValue("$durationSeconds", record.DurationSeconds);
                // Boolean flags are stored as integer 0 or 1.
                cmd.Parameters.AddWithValue("$isFavorite", record.IsFavorite ? 1 : 0);
                cmd.Parameters.AddWithValue("$isHidden", record.IsHidden ? 1 : 0);
                cmd.Parameters.AddWithValue("$isDeleted", record.IsDeleted ? 1 : 0);
                cmd.Parameters.AddWithValue("$isFilePresent", record.IsFilePresent ? 1 : 0);
                cmd.Parameters.AddWithValue("$isCloudPlaceholder", record.IsCloudPlaceholder ? 1 : 0);
                cmd.Parameters.AddWithValue("$isOrphanedFile", record.IsOrphanedFile ? 1 : 0);
                cmd.Parameters.AddWithValue("$isLiveComplement", record.IsLivePhotoComplement ? 1 : 0);
                cmd.Parameters.AddWithValue("$fileSize", record.FileSize);
                cmd.Parameters.AddWithValue("$sha256", record.Sha256 ?? string.Empty);
                cmd.Parameters.AddWithValue("$uti", record.UniformTypeIdentifier ?? string.Empty);
                cmd.Parameters.AddWithValue("$sourcePath", record.SourceBackupPath ?? string.Empty);
                cmd.Parameters.AddWithValue("$isResidual", record.IsPhotoDataResidual ? 1 : 0);
                cmd.Parameters.AddWithValue("$residualKind", record.ResidualKind ?? string.Empty);
                cmd.Parameters.AddWithValue("$importedAt", nowUnix);

                // ExecuteNonQueryAsync returns 1 for an inserted row and 0 when INSERT OR IGNORE
                // skips a conflicting one. For example, with 5 records of which 2 have a fileId
                // already stored, actuallyAdded ends at 3.
                actuallyAdded += await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // Undoes every insert from this call, then rethrows the original exception unchanged.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        // TrueDuplicateCount is input minus added, so the example above gives 5 - 3 = 2. It also
        // includes a fileId that repeats within the same list, since only its first occurrence
        // inserts. CacheUniqueCount is queried only after the commit, so it reflects this batch.
        var result = new MessageSaveResult
        {
            InputCount = list.Count,
            AddedCount = actuallyAdded,
            TrueDuplicateCount = list.Count - actuallyAdded,
            CacheUniqueCount = await CountRowsAsync(null, cancellationToken)
        };
        return result;
    }
}
