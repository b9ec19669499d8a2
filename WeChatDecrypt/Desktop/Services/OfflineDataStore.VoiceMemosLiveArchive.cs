/*
 * Runs two read-only queries against the offline SQLite store, each opening its own connection,
 * executing one fixed SQL text from SearchCanonicalRecordSql and mapping rows by column position
 * into a new list. The voice memo query gets its connection from OpenConnectionAsync. The live
 * archive query builds a read-only pooled connection on databasePath and filters by a source file
 * key derived from the given relative path. The two methods share no state.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services
{
    /// <summary>
    /// SQLite 查询服务。
    /// </summary>
    public partial class OfflineDataStore : IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore,
        ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore, IAssociatedMessageDataStore
    {
        /// <summary>
        /// 查询 iOS 语音备忘录的元数据。
        /// </summary>
        public async Task<IReadOnlyList<IosVoiceMemoRecord>> QueryIosVoiceMemosAsync(CancellationToken ct = default)
        {
            var results = new List<IosVoiceMemoRecord>();
            await using var conn = await OpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = SearchCanonicalRecordSql.IosVoiceMemoSnapshotQuery;
            // Columns are read by ordinal, so the SELECT order of IosVoiceMemoSnapshotQuery must
            // match positions 0 to 8.
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Only column 5 is checked for NULL. The other columns are read directly, so the
                // query must not return NULL there. For IsDeleted, any nonzero value becomes true
                // (2 becomes true, 0 becomes false).
                results.Add(new IosVoiceMemoRecord
                {
                    RecordingId = reader.GetInt64(0),
                    Label = reader.GetString(1),
                    RelativePath = reader.GetString(2),
                    DurationSeconds = reader.GetDouble(3),
                    RecordedTime = reader.GetInt64(4),
                    EvictedTime = reader.IsDBNull(5) ? null : reader.GetInt64(5),
                    IsDeleted = reader.GetInt64(6) != 0,
                    RecoverySource = reader.GetString(7),
                    SourceDatabasePath = reader.GetString(8),
                });
            }
            // When no rows match, an empty list is returned rather than null.
            return results;
        }

        /// <summary>
        /// 按来源文件返回 anti-recall archive 中的 live 消息行。
        /// </summary>
        public async Task<IReadOnlyList<LiveArchiveRow>> QueryLiveArchiveRowsNotInDatabaseAsync(
            string relativePath,
            CancellationToken ct = default)
        {
            var results = new List<LiveArchiveRow>();
            // This connection is built from databasePath and opened explicitly here instead of
            // through OpenConnectionAsync.
            await using var conn = new SqliteConnection(SearchCanonicalRecordSql.ReadOnlyPooled(databasePath));
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = SearchCanonicalRecordSql.LiveArchiveRowsByFileQuery;
            // The bound value is the archive key that AntiRecallArchiveService.ArchiveSourceFile
            // produces from relativePath, not the raw path itself.
            cmd.Parameters.AddWithValue(SearchCanonicalRecordSql.ArchiveSourceFileParameterName, AntiRecallArchiveService.ArchiveSourceFile(relativePath));
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Every column is checked for NULL. A NULL sender flag leaves IsSender null rather
                // than false.
                results.Add(new LiveArchiveRow
                {
                    LocalId = reader.IsDBNull(0) ? null : reader.GetInt64(0),
                    ServerId = reader.IsDBNull(1) ? null : reader.GetInt64(1),
                    LocalType = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                    CreateTime = reader.IsDBNull(3) ? null : reader.GetInt64(3),
                    IsSender = reader.IsDBNull(4) ? null : reader.GetInt64(4) != 0,
                    SenderName = reader.IsDBNull(5) ? null : reader.GetString(5),
                    Content = reader.IsDBNull(6) ? null : reader.GetString(6),
                });
            }
            return results;
        }
    }
}
