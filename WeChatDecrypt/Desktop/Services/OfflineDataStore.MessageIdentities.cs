using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Desktop.Services
{
    public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
    {
        public async Task<List<MessageIdentity>> GetMessageIdentitiesAsync(string talkerId, CancellationToken ct = default)
        {
            var identities = new List<MessageIdentity>();
            await using var conn = new SqliteConnection(UiStrings.Gr() + databasePath);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = UiStrings.bHN();
            cmd.Parameters.AddWithValue(UiStrings.bGh(), talkerId);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Checked on every row, so cancellation also stops the loop while rows are being
                // processed.
                ct.ThrowIfCancellationRequested();
                var localId = reader.IsDBNull(0) ? 0L : reader.GetInt64(0);
                var svrId = reader.IsDBNull(1) ? 0L : reader.GetInt64(1);
                var createTime = reader.IsDBNull(2) ? 0L : reader.GetInt64(2);
                string? contentFingerPrint = null;
                if (!reader.IsDBNull(3))
                {
                    var rawContent = reader.GetString(3);
                    // Empty content gets no fingerprint, the same as NULL content.
                    if (rawContent.Length > 0)
                    {
                        contentFingerPrint = MessageRecordCarver.ComputeContentFingerprint(rawContent);
                    }
                }
                // A zero, negative or NULL id or time becomes null here, so each identity part is
                // either positive or absent.
                identities.Add(new MessageIdentity(
                    localId > 0 ? localId : null,
                    svrId > 0 ? svrId : null,
                    createTime > 0 ? createTime : null,
                    contentFingerPrint));
            }

            return identities;
        }

        private static async Task<bool> HasRecoveredDataAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken ct)
        {
            await using var cmd = connection.CreateCommand();
            // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction
            // unless the command is enlisted in that transaction.
            cmd.Transaction = transaction;
            cmd.CommandText = UiStrings.bHn();
            var result = await cmd.ExecuteScalarAsync(ct);
            // No row, a NULL value and zero all count as no recovered data.
            return result != null && result != DBNull.Value && Convert.ToInt64(result) != 0;
        }

        public async Task<bool> HasOfflineDatabaseAsync(CancellationToken ct = default)
        {
            await using var conn = new SqliteConnection(UiStrings.Gr() + databasePath);
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = UiStrings.bHO();
            // A null result converts to 0, so it reads as no offline database.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) > 0;
        }
    }
}
