using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.Qq;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 从已解密的 QQ NT 消息库里按 (表名, rowid) 读出每条消息正文中的媒体信息(MD5、文件名、大小、目录提示),
/// 供 QqMediaIndex 反查尚无 MD5 的离线消息。
/// </summary>
internal static class QqMsgMediaReader
{
    /// <summary>键与 QqImportService 写入的 SourceTable / SourceLocalId 对应。</summary>
    public static string NormalizeKey(string? table, long localId) => (table ?? string.Empty) + ":" + localId;

    public static Dictionary<string, QqMediaInfo>? ReadMediaByRowId(string plainDbPath)
    {
        if (!File.Exists(plainDbPath)) return null;
        var result = new Dictionary<string, QqMediaInfo>(StringComparer.Ordinal);
        using var conn = new SqliteConnection($"Data Source={plainDbPath};Mode=ReadOnly;Pooling=False");
        conn.Open();
        // Same tables and body columns that QqImportService reads.
        ReadTable(conn, "NTMsgU64", "SELECT rowid,[40020] FROM \"NTMsgU64\"", result);
        ReadTable(conn, "Structured41280", "SELECT rowid,[40033] FROM \"Structured41280\"", result);
        return result;
    }

    private static void ReadTable(SqliteConnection conn, string table, string sql, Dictionary<string, QqMediaInfo> result)
    {
        using (var exists = conn.CreateCommand())
        {
            exists.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name";
            exists.Parameters.AddWithValue("$name", table);
            if (exists.ExecuteScalar() is null) return;
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(1) || reader[1] is not byte[] body) continue;
            var media = QqMsgBodyParser.Parse(body).Media;
            if (media is null) continue;
            result[NormalizeKey(table, reader.GetInt64(0))] = media with { Md5 = media.Md5?.ToLowerInvariant() };
        }
    }
}
