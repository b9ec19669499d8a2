/*
 * Replaces everything stored for one conversation in a local SQLite database inside a single
 * transaction. It opens a connection and ensures the base tables exist. It then deletes the
 * conversation's earlier message rows and writes or overwrites its session row. Messages are
 * streamed into InsertMessagesAsync in batches of 1000, DeleteUsernamesAsync is called for the
 * same username, and the work is committed. Any exception rolls back the whole transaction and is
 * rethrown.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services
{
    public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
    {
        /// <summary>
        /// Requires a non-null session with a non-blank Username. The messages sequence is
        /// enumerated once, and each item's Username is overwritten, so the caller's MessageInfo
        /// objects are changed.
        /// </summary>
        public async Task SaveSessionDataAsync(SessionInfo session, IEnumerable<MessageInfo> messages, CancellationToken ct)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (string.IsNullOrWhiteSpace(session.Username))
                throw new ArgumentException("会话缺少用户名", nameof(session));

            // This single value keys every delete and insert below, so all rows written here
            // belong to one conversation.
            var writeUsername = session.Username;
            await using var conn = new SqliteConnection(ReadConnStr + databasePath);
            await conn.OpenAsync(ct);
            // Table creation runs before the transaction begins and is not part of it.
            await CreateBaseTablesAsync(conn, ct);
            // The cast is needed because BeginTransactionAsync returns a general DbTransaction.
            // Each command below must be assigned this tx explicitly.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);
            try
            {
                // 清除该会话之前的数据（避免重复密钥）
                await using (var delCmd = conn.CreateCommand())
                {
                    delCmd.Transaction = tx;
                    delCmd.CommandText = "DELETE FROM messages WHERE username = @u";
                    delCmd.Parameters.AddWithValue("@u", writeUsername);
                    await delCmd.ExecuteNonQueryAsync(ct);
                }

                // 插入会话信息
                await using (var sesCmd = conn.CreateCommand())
                {
                    sesCmd.Transaction = tx;
                    sesCmd.CommandText = @"INSERT OR REPLACE INTO sessions (username, displayName, nickName, remark, alias, lastMessage, lastMessageTime, messageCount, exportedAt, sourceFile)
                    VALUES (@u, @displayName, @nickName, @remark, @alias, @lastMessage, @lastMessageTime, @msgCount, @exportedAt, @source)";
                    sesCmd.Parameters.AddWithValue("@u", writeUsername);
                    // A blank DisplayName falls back to the username. A blank NickName falls back
                    // to DisplayName, which may itself be null: with NickName "" and DisplayName
                    // null, nickName is stored as NULL.
                    sesCmd.Parameters.AddWithValue("@displayName", string.IsNullOrWhiteSpace(session.DisplayName) ? writeUsername : session.DisplayName);
                    sesCmd.Parameters.AddWithValue("@nickName", (object?)(string.IsNullOrWhiteSpace(session.NickName) ? session.DisplayName : session.NickName) ?? System.DBNull.Value);
                    sesCmd.Parameters.AddWithValue("@remark", (object?)session.Remark ?? System.DBNull.Value);
                    sesCmd.Parameters.AddWithValue("@alias", (object?)session.Alias ?? System.DBNull.Value);
                    sesCmd.Parameters.AddWithValue("@lastMessage", (object?)session.LastMessage ?? System.DBNull.Value);
                    // A null conversion result is stored as NULL, not as 0.
                    sesCmd.Parameters.AddWithValue("@lastMessageTime", ToUnixTimeSecondsOrNull(session.LastMessageTime) is long lastTime ? lastTime : System.DBNull.Value);
                    sesCmd.Parameters.AddWithValue("@msgCount", session.MessageCount);
                    // Records the local clock in Unix seconds, refreshed on every save.
                    sesCmd.Parameters.AddWithValue("@exportedAt", DateTimeOffset.Now.ToUnixTimeSeconds());
                    sesCmd.Parameters.AddWithValue("@source", (object?)session.SourceFile ?? System.DBNull.Value);
                    await sesCmd.ExecuteNonQueryAsync(ct);
                }

                // 分批次插入消息
                var batch = new List<MessageInfo>(1000);
                foreach (var msg in messages)
                {
                    ct.ThrowIfCancellationRequested();
                    msg.Username = writeUsername;
                    batch.Add(msg);

                    // With 2500 messages, batches of 1000 and 1000 are inserted inside the loop,
                    // and the remaining 500 after it.
                    if (batch.Count >= 1000)
                    {
                        await InsertMessagesAsync(conn, tx, batch, ct);
                        batch.Clear();
                    }
                }

                if (batch.Count > 0)
                    await InsertMessagesAsync(conn, tx, batch, ct);
                // Runs inside the same transaction after all inserts, so a failure here also
                // undoes the inserts.
                await DeleteUsernamesAsync(conn, tx, new[] { writeUsername }, ct);
                await tx.CommitAsync(ct);
            }
            catch
            {
                // Because of the rollback, a failed or cancelled save leaves this conversation's
                // earlier rows in place. The bare throw keeps the original stack trace.
                await tx.RollbackAsync(ct);
                throw;
            }
        }
    }
}
