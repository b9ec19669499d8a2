/*
 * Writes batches of recovered evidence records into SQLite inside a single transaction, one source
 * file at a time. For each batch it reads the keys already stored for that path and runs a second
 * path-bound statement. It then inserts every record, counting as added those whose key was not
 * read before. The table's row total is read before commit, and any failure rolls the whole call
 * back and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services
{
    /// <summary>
    /// 离线数据存储 - SQLite 事务写入
    /// </summary>
    public partial class OfflineDataStore
    {
        public async Task<RecoveredEvidenceReplaceResult> ReplaceRecoveredEvidenceAsync(
            IEnumerable<RecoveredEvidenceSourceBatch> batches,
            CancellationToken ct = default)
        {
            if (batches == null) throw new ArgumentNullException(nameof(batches));
            // Materialized once so the batches are enumerated a single time for validation,
            // counting and writing.
            var batchList = batches.ToList();
            foreach (var batch in batchList)
            {
                // Every batch must carry both a path and a hash; this is checked before any
                // connection opens, so bad input writes nothing.
                if (string.IsNullOrWhiteSpace(batch.SourceFile) || string.IsNullOrWhiteSpace(batch.SourceFileSha256))
                    throw new ArgumentException(Services.Interfaces.OfflineStorageText.Resources.Get("bb9k8l"), nameof(batches));
            }

            // Example: two batches holding 3 and 5 records give SourceCount 2 and InputCount 8.
            var result = new RecoveredEvidenceReplaceResult
            {
                SourceCount = batchList.Count,
                InputCount = batchList.Sum(batch => batch.Records.Count)
            };
            // One timestamp for the whole call, so every row inserted here gets the same
            // first-seen value.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            await using var conn = new SqliteConnection(_connectionString!);
            await conn.OpenAsync(ct);
            // Tables are ensured before the transaction begins, so the reads and writes below have
            // their schema.
            await CreateBaseTablesAsync(conn, ct);
            await using var transaction = conn.BeginTransaction();
            try
            {
                foreach (var batch in batchList)
                {
                    ct.ThrowIfCancellationRequested();
                    // Ordinal comparison, so keys must match exactly, including case.
                    var componentKeys = new HashSet<string>(StringComparer.Ordinal);
                    await using (var existing = conn.CreateCommand())
                    {
                        existing.Transaction = transaction;
                        existing.CommandText = Services.Interfaces.OfflineStorageText.Resources.Get("wqf61y");
                        existing.Parameters.AddWithValue("@path", batch.SourceFile);
                        await using var reader = await existing.ExecuteReaderAsync(ct);
                        while (await reader.ReadAsync(ct)) componentKeys.Add(reader.GetString(0));
                    }

                    await using (var delete = conn.CreateCommand())
                    {
                        delete.Transaction = transaction;
                        delete.CommandText = Services.Interfaces.OfflineStorageText.Resources.Get("qhviu4");
                        delete.Parameters.AddWithValue("@path", batch.SourceFile);
                        await delete.ExecuteNonQueryAsync(ct);
                    }

                    foreach (var record in batch.Records)
                    {
                        ct.ThrowIfCancellationRequested();
                        // The set is not updated inside this loop, so two records in one batch
                        // sharing a key that was not read before are each counted as added.
                        if (!componentKeys.Contains(record.EvidenceKey)) result.AddedCount++;

                        await using var insert = conn.CreateCommand();
                        insert.Transaction = transaction;
                        insert.CommandText = Services.Interfaces.OfflineStorageText.Resources.Get("ecaxgv");
                        BindEvidenceParameters(insert, record);
                        insert.Parameters.AddWithValue("@first_seen", now);
                        await insert.ExecuteNonQueryAsync(ct);
                    }
                }

                await using (var countCommand = conn.CreateCommand())
                {
                    countCommand.Transaction = transaction;
                    countCommand.CommandText = "SELECT COUNT(*) FROM recovered_evidence_records;";
                    var count = await countCommand.ExecuteScalarAsync(ct);
                    // A null or DBNull scalar is reported as zero rows.
                    result.TotalCount = count is null || count == DBNull.Value ? 0L : Convert.ToInt64(count);
                }

                await transaction.CommitAsync(ct);
            }
            catch
            {
                // Undoes every batch written so far, then rethrows the original exception.
                await transaction.RollbackAsync(ct);
                throw;
            }
            return result;
        }
    }
}
