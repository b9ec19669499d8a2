using Microsoft.Data.Sqlite;
using Records;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public static class ChatroomMemberImportParser
{
    public static List<ChatroomMemberNameRecord> Parse(string decryptedContactDbPath, string? decryptedContactFtsDbPath = null)
    {
        Dictionary<string, ChatroomMemberNameRecord> index = new(StringComparer.Ordinal);

        // Both databases are optional. A blank path or missing file skips that source, and with
        // neither present the result is empty.
        if (!string.IsNullOrWhiteSpace(decryptedContactDbPath)
            && File.Exists(decryptedContactDbPath))
        {
            using SqliteConnection contactConnection = CreateConnection(decryptedContactDbPath);
            LoadBizContactMembers(contactConnection, index);
        }

        if (!string.IsNullOrWhiteSpace(decryptedContactFtsDbPath)
            && File.Exists(decryptedContactFtsDbPath))
        {
            using SqliteConnection ftsConnection = CreateConnection(decryptedContactFtsDbPath);
            LoadBizMemberFallbackContacts(ftsConnection, index);
        }

        List<ChatroomMemberNameRecord> result = [];
        foreach (ChatroomMemberNameRecord record in index.Values)
        {
            // The contact pass creates a record even when both remark and nickname are empty, so
            // records with no name are dropped here.
            if (record.HasAnyName)
            {
                result.Add(record);
            }
        }

        return result;
    }

    private static void LoadBizContactMembers(SqliteConnection connection, Dictionary<string, ChatroomMemberNameRecord> index)
    {
        // A database without these tables adds nothing instead of making the query fail.
        if (!TableExists(connection, "BizChatUserAliasOldInfo")
            || !TableExists(connection, "Contact")
            || !TableExists(connection, "AliasUsernameMapping"))
        {
            return;
        }

        using SqliteCommand command = connection.CreateCommand();
        // Takes the highest-rowid alias row per room whose Contact row has type bit 1 set. The
        // member name prefers the current Contact username over mOldUsrName, and names ending in
        // @chatroom are excluded so a room is never listed as its own member.
        command.CommandText = """
            SELECT
                COALESCE(chatroom.usrName, ''),
                COALESCE(contact.usrName, alias.mOldUsrName, ''),
                alias.mRemark,
                alias.mNickName
            FROM (
                SELECT usrName
                FROM Contact
                WHERE type & 1 = 1
            ) AS chatroom
            JOIN (
                SELECT
                    username,
                    max(rowid) AS chatroom_rowid
                FROM BizChatUserAliasOldInfo
                GROUP BY username
            ) AS room
                ON room.username = chatroom.usrName
            JOIN BizChatUserAliasOldInfo AS alias
                ON alias.rowid = room.chatroom_rowid
            LEFT JOIN Contact AS contact
                ON contact.alias = alias.mAlias
            LEFT JOIN AliasUsernameMapping AS mapping
                ON mapping.alias = alias.mAlias
            WHERE COALESCE(contact.usrName, alias.mOldUsrName, '') <> ''
              AND COALESCE(contact.usrName, alias.mOldUsrName, '') NOT LIKE '%@chatroom';
            """;

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            string roomUsername = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            string memberUsername = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            // Trimming makes whitespace-only names count as empty, so they are skipped below.
            string? remark = reader.IsDBNull(2) ? null : reader.GetString(2).Trim();
            string? nickName = reader.IsDBNull(3) ? null : reader.GetString(3).Trim();

            if (roomUsername.Length == 0 || memberUsername.Length == 0)
            {
                continue;
            }

            ChatroomMemberNameRecord record = GetOrCreateRecord(index, roomUsername, memberUsername);
            if (!string.IsNullOrEmpty(remark))
            {
                // ??= keeps the first non-empty value. A later row for the same member, such as
                // one multiplied by the LEFT JOIN on alias, never overwrites it.
                record.Remark ??= remark;
            }

            if (!string.IsNullOrEmpty(nickName))
            {
                record.NickName ??= nickName;
            }
        }
    }

    private static void LoadBizMemberFallbackContacts(SqliteConnection connection, Dictionary<string, ChatroomMemberNameRecord> index)
    {
        if (!TableExists(connection, "userinfo2")
            || !TableExists(connection, "Contact"))
        {
            return;
        }

        using SqliteCommand command = connection.CreateCommand();
        // Takes the highest-rowid userinfo2 row per room for the listed betype values. The member
        // name prefers UsernameInfo.userNameOld over firstChatroomUserName.
        command.CommandText = """
            SELECT
                COALESCE(chatroom.usrName, ''),
                COALESCE(username.userNameOld, member.firstChatroomUserName, ''),
                member.alias
            FROM (
                SELECT usrName
                FROM Contact
                WHERE type & 1 = 1
            ) AS chatroom
            JOIN (
                SELECT
                    firstChatroomUserName,
                    alias,
                    max(rowid) AS member_rowid
                FROM userinfo2
                WHERE betype IN (2302755680, 1175302756)
                  AND firstChatroomUserName IS NOT NULL
                  AND firstChatroomUserName <> ''
                GROUP BY firstChatroomUserName
            ) AS room
                ON room.firstChatroomUserName = chatroom.usrName
            JOIN userinfo2 AS member
                ON member.rowid = room.member_rowid
            LEFT JOIN UsernameInfo AS username
                ON username.userName = member.alias
            WHERE COALESCE(username.userNameOld, member.firstChatroomUserName, '') <> ''
              AND COALESCE(username.userNameOld, member.firstChatroomUserName, '') NOT LIKE '%@chatroom';
            """;

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            string roomUsername = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            string memberUsername = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            string groupAlias = reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim();

            if (roomUsername.Length == 0 || memberUsername.Length == 0 || groupAlias.Length == 0)
            {
                continue;
            }

            ChatroomMemberNameRecord record = GetOrCreateRecord(index, roomUsername, memberUsername);
            // Only this pass sets GroupAlias, and rows with an empty alias were skipped before the
            // record was created.
            record.GroupAlias ??= groupAlias;
        }
    }

    private static ChatroomMemberNameRecord GetOrCreateRecord(
        Dictionary<string, ChatroomMemberNameRecord> index,
        string roomUsername,
        string memberUsername)
    {
        string key = $"{roomUsername}\u001f{memberUsername}";
        if (!index.TryGetValue(key, out ChatroomMemberNameRecord? record))
        {
            record = new ChatroomMemberNameRecord
            {
                RoomUsername = roomUsername,
                MemberUsername = memberUsername,
            };
            index.Add(key, record);
        }

        return record;
    }

    private static bool TableExists(SqliteConnection connection, string tableName)
    {
        using SqliteCommand command = connection.CreateCommand();
        // The table name is passed as a parameter, not spliced into the SQL text.
        command.CommandText = "SELECT name FROM sqlite_master WHERE name = $token LIMIT 1";
        command.Parameters.AddWithValue("$token", tableName);
        return command.ExecuteScalar() != null;
    }

    private static SqliteConnection CreateConnection(string databasePath)
    {
        SqliteConnection connection = SqliteConnectionFactory.OpenConnection(databasePath, SqliteCacheMode.Default);
        connection.Open();
        return connection;
    }
}
