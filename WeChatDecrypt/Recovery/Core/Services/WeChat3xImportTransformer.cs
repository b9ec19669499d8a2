/*
 * Builds a fresh SQLite database from decrypted message shards and an optional contacts/sessions
 * database. Transform checks the input paths, deletes any existing output and creates the shared
 * tables. It then calls CopyMessages, which reads every shard into memory grouped by talker, gives
 * talkers and chatroom senders IDs through TalkerIdMap, writes Name2Id, then one hashed-name table
 * per talker. CopyContacts and CopySessions then each reopen the second source read-only and copy
 * its Friend and Session rows. All writes go through one destination connection that stays open
 * for the whole run, and each bulk insert runs in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace WeChatDecrypt.Recovery.Core.Services;

public static class WeChat3xImportTransformer
{
    /// <summary>
    /// Returns the per-talker tables and the contact and session row counts. The contact and
    /// session counts stay 0 when no second database path is given. Any existing file at
    /// outputDbPath is replaced, not appended to.
    /// </summary>
    public static WeChat3xImportSummary Transform(
        IReadOnlyList<string> decryptedMsgDbPaths,
        string? decryptedMicroMsgDbPath,
        string outputDbPath)
    {
        ArgumentNullException.ThrowIfNull(decryptedMsgDbPaths);
        if (string.IsNullOrWhiteSpace(outputDbPath))
        {
            throw new ArgumentException("Output 3x DB path is required.", nameof(outputDbPath));
        }

        // Every shard is checked before anything is deleted or written, so a missing input leaves
        // an existing output file untouched.
        foreach (var dbPath in decryptedMsgDbPaths)
        {
            if (!File.Exists(dbPath))
            {
                throw new FileNotFoundException("MSG DB not found.", dbPath);
            }
        }

        // An empty or whitespace path means contacts and sessions are skipped rather than treated
        // as an error.
        var hasMmDb = !string.IsNullOrWhiteSpace(decryptedMicroMsgDbPath);
        if (hasMmDb && !File.Exists(decryptedMicroMsgDbPath))
        {
            throw new FileNotFoundException("MM DB not found.", decryptedMicroMsgDbPath);
        }

        if (File.Exists(outputDbPath))
        {
            // Clearing the pools closes any pooled connections still holding the old file, so the
            // delete can succeed.
            SqliteConnection.ClearAllPools();
            File.Delete(outputDbPath);
        }

        var parent = Path.GetDirectoryName(outputDbPath);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        var talkerTables = new List<WeChat3xTalkerTable>();
        var contactRows = 0;
        var sessionRows = 0;

        using (var dest = OpenDatabase(outputDbPath))
        {
            dest.Open();
            // Because any old output was just deleted, IF NOT EXISTS always creates these tables
            // fresh here. The per-talker message tables are created later by CopyMessages.
            Execute(dest, """
CREATE TABLE IF NOT EXISTS Name2Id (userName TEXT);
CREATE TABLE IF NOT EXISTS WCContactV3 (UserName TEXT, NickName TEXT, Alias TEXT, Remark TEXT, Type INTEGER, Reserved1 INTEGER);
CREATE TABLE IF NOT EXISTS SessionAbstract (username TEXT, sort_timestamp INTEGER, summary TEXT, unread INTEGER);
""");

            talkerTables.AddRange(CopyMessages(decryptedMsgDbPaths, dest));

            if (hasMmDb)
            {
                // Both copies open the second source separately and run after the messages,
                // against the same open destination connection.
                contactRows = CopyContacts(decryptedMicroMsgDbPath!, dest);
                sessionRows = CopySessions(decryptedMicroMsgDbPath!, dest);
            }
        }

        // The pools are cleared again after the destination is disposed, so no pooled handle keeps
        // the new file open for the caller.
        SqliteConnection.ClearAllPools();
        return new WeChat3xImportSummary(talkerTables, contactRows, sessionRows);
    }

    /// <summary>
    /// Holds everything from all shards in memory until the last shard is read, because one
    /// talker's rows can come from several files and sender IDs must be final before Name2Id is
    /// written. Returns one summary per talker, in ordinal order of talker name.
    /// </summary>
    private static List<WeChat3xTalkerTable> CopyMessages(
        IReadOnlyList<string> decryptedMsgDbPaths,
        SqliteConnection dest)
    {
        // One talker may be sharded across MSG0.db, MSG1.db, ..., so gather every
        // shard before writing.
        var byTalker = new Dictionary<string, List<ImportedMessage>>(StringComparer.Ordinal);
        var senderIds = new TalkerIdMap();

        // Shards are read in the order given, and that order decides which sender gets each ID
        // first.
        foreach (var sourcePath in decryptedMsgDbPaths)
        {
            using var src = OpenReadOnlySource(sourcePath);
            src.Open();
            // A shard without an MSG table is skipped silently and adds no rows.
            if (!TableExists(src, "MSG"))
            {
                continue;
            }

            using var selectCommand = src.CreateCommand();
            selectCommand.CommandText = """
SELECT localId, msgSvrId, type, createTime, COALESCE(talker, 'UNKNOWN'),
       strContent, strBizData, mediaStrBytes, compContent
FROM MSG
""";
            using var reader = selectCommand.ExecuteReader();
            while (reader.Read())
            {
                var localId = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
                var talkerRowId = senderIds.GetOrAddId(reader.GetString(4));
                var type = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
                var createTime = reader.IsDBNull(3) ? 0 : reader.GetInt64(3);
                // COALESCE in the query makes this column non-null, so rows with no talker are
                // grouped under the literal talker UNKNOWN.
                var talker = reader.GetString(4);
                var content = reader.IsDBNull(5) ? null : reader.GetString(5);
                long? serverId = reader.IsDBNull(1) ? null : reader.GetInt64(1);
                var bytesExtra = reader.IsDBNull(7) ? null : (byte[])reader[7];
                var compContent = reader.IsDBNull(8) ? null : (byte[])reader[8];

                if (!byTalker.TryGetValue(talker, out var rows))
                {
                    rows = new List<ImportedMessage>();
                    byTalker[talker] = rows;
                }

                // Only talkers ending in @chatroom are treated as group chats. This decides both
                // how the body is decoded and whether a sender ID is recorded.
                var isChatRoom = talker.EndsWith("@chatroom", StringComparison.Ordinal);
                var decoded = WeChat3xMessageBodyDecoder.Decode(content, bytesExtra, compContent, isChatRoom);

                long? senderRowId = null;
                // Sender stays null for one-to-one chats and for group messages where the decoder
                // gives no sender.
                if (isChatRoom && !string.IsNullOrEmpty(decoded.SenderWxid))
                {
                    // IDs start at 1 and are shared with the talkers across all chatrooms and
                    // shards. For example, if the first two group messages read from chatroom C
                    // are from senders A then B, C gets 1, A gets 2 and B gets 3, and a later
                    // message from A reuses 2.
                    senderRowId = senderIds.GetOrAddId(decoded.SenderWxid!);
                }

                rows.Add(new ImportedMessage(
                    localId,
                    talkerRowId,
                    type,
                    createTime,
                    decoded.Content,
                    serverId,
                    senderRowId));
            }
        }

        // Written before the message tables, so the Sender values stored in them match the rowids
        // in Name2Id.
        senderIds.SaveTalkerIds(dest);

        var summaries = new List<WeChat3xTalkerTable>();
        // Sorting by talker makes the table creation order and the returned list the same whatever
        // the shard order.
        foreach (var (talker, unsortedRows) in byTalker.OrderBy(static x => x.Key, StringComparer.Ordinal))
        {
            var tableName = MessageTableNameFor(talker);
            CreateMessageTable(dest, tableName);
            InsertMessages(dest, tableName, unsortedRows);
            summaries.Add(new WeChat3xTalkerTable(talker, tableName, unsortedRows.Count));
        }
        return summaries;
    }

    /// <summary>
    /// The table name is placed inside double quotes in the SQL, so it must come from
    /// MessageTableNameFor, which gives only letters, digits and an underscore.
    /// </summary>
    private static void CreateMessageTable(SqliteConnection dest, string tableName)
    {
        Execute(dest, $"""
CREATE TABLE IF NOT EXISTS "{tableName}"
    ("localId" INTEGER, "TalkerId" INTEGER, "Type" INTEGER, "CreateTime" INTEGER,
     "DisplayContent" TEXT, "Sender" INTEGER, "MsgSvrID" INTEGER);
""");
    }

    /// <summary>
    /// All rows for one talker go in a single transaction. The command and its seven parameters are
    /// built once and reused with new values for each row.
    /// </summary>
    private static void InsertMessages(
        SqliteConnection dest,
        string tableName,
        List<ImportedMessage> rows)
    {
        using var transaction = dest.BeginTransaction();
        using var command = dest.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
INSERT INTO "{tableName}"
    ("localId", "TalkerId", "Type", "CreateTime", "DisplayContent", "Sender", "MsgSvrID")
VALUES
    ($localId, $talkerId, $type, $createTime, $content, $senderId, $serverId);
""";

        var localIdParam = command.CreateParameter();
        localIdParam.ParameterName = "$localId";
        command.Parameters.Add(localIdParam);
        var talkerIdParam = command.CreateParameter();
        talkerIdParam.ParameterName = "$talkerId";
        command.Parameters.Add(talkerIdParam);
        var typeParam = command.CreateParameter();
        typeParam.ParameterName = "$type";
        command.Parameters.Add(typeParam);
        var createTimeParam = command.CreateParameter();
        createTimeParam.ParameterName = "$createTime";
        command.Parameters.Add(createTimeParam);
        var contentParam = command.CreateParameter();
        contentParam.ParameterName = "$content";
        command.Parameters.Add(contentParam);
        var senderIdParam = command.CreateParameter();
        senderIdParam.ParameterName = "$senderId";
        command.Parameters.Add(senderIdParam);
        var serverIdParam = command.CreateParameter();
        serverIdParam.ParameterName = "$serverId";
        command.Parameters.Add(serverIdParam);

        // Rows are written in ascending localId. OrderBy is stable, so equal localIds from
        // different shards keep their shard-read order, and since the table has no key both rows
        // are kept.
        foreach (var row in rows.OrderBy(static row => row.RowId))
        {
            localIdParam.Value = row.RowId;
            talkerIdParam.Value = row.TalkerRowId;
            typeParam.Value = row.MessageType;
            createTimeParam.Value = row.CreateTime;
            contentParam.Value = (object?)row.Content ?? DBNull.Value;
            // Null sender or server IDs are stored as SQL NULL instead of being dropped.
            senderIdParam.Value = (object?)row.SenderId ?? DBNull.Value;
            serverIdParam.Value = (object?)row.ServerId ?? DBNull.Value;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Reads all Friend rows into memory, then writes them in one transaction. Returns the number
    /// of rows copied, or 0 when the source has no Friend table.
    /// </summary>
    private static int CopyContacts(string decryptedMicroMsgDbPath, SqliteConnection dest)
    {
        // The table is cleared before the source check, so the contacts table ends empty even when
        // Friend is missing.
        Execute(dest, "DELETE FROM WCContactV3;");
        using var src = OpenReadOnlySource(decryptedMicroMsgDbPath);
        src.Open();
        if (!TableExists(src, "Friend"))
        {
            return 0;
        }

        var rows = new List<(string User, string Remark, string Alias, string Nick, long LastSeen)>();
        using (var selectCommand = src.CreateCommand())
        {
            selectCommand.CommandText = """
SELECT userName,
       COALESCE(conRemark, ''),
       COALESCE(customizedWxId, ''),
       COALESCE(nickname, ''),
       COALESCE(lastUpdateTime, 0)
FROM Friend;
""";
            using var reader = selectCommand.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((
                    reader.GetString(0),
                    reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    reader.IsDBNull(4) ? 0 : reader.GetInt64(4)));
            }
        }

        using var transaction = dest.BeginTransaction();
        using var insert = dest.CreateCommand();
        insert.Transaction = transaction;
        // Type is always written as 0, and Reserved1 holds the source lastUpdateTime.
        insert.CommandText = """
INSERT OR REPLACE INTO WCContactV3 (rowid, UserName, NickName, Alias, Remark, Type, Reserved1)
VALUES ($rowId, $userName, $nickName, $alias, $remark, 0, $lastSeen);
""";
        var p0 = insert.CreateParameter();
        p0.ParameterName = "$rowId";
        insert.Parameters.Add(p0);
        var p1 = insert.CreateParameter();
        p1.ParameterName = "$userName";
        insert.Parameters.Add(p1);
        var p2 = insert.CreateParameter();
        p2.ParameterName = "$remark";
        insert.Parameters.Add(p2);
        var p3 = insert.CreateParameter();
        p3.ParameterName = "$alias";
        insert.Parameters.Add(p3);
        var p4 = insert.CreateParameter();
        p4.ParameterName = "$nickName";
        insert.Parameters.Add(p4);
        var p5 = insert.CreateParameter();
        p5.ParameterName = "$lastSeen";
        insert.Parameters.Add(p5);

        // Rowids are assigned 1, 2, 3 and so on in source read order, so each contact gets its own
        // rowid and REPLACE never overwrites another row from this run.
        var rowId = 0;
        foreach (var row in rows)
        {
            rowId++;
            p0.Value = rowId;
            p1.Value = row.User;
            p2.Value = row.Remark;
            p3.Value = row.Alias;
            p4.Value = row.Nick;
            p5.Value = row.LastSeen;
            insert.ExecuteNonQuery();
        }
        transaction.Commit();
        return rows.Count;
    }

    /// <summary>
    /// Follows the same pattern as CopyContacts for Session: clear the table, read all rows, insert
    /// them in one transaction and return the count, or 0 if the table is missing. Unlike contacts,
    /// the rowids are left to SQLite.
    /// </summary>
    private static int CopySessions(string decryptedMicroMsgDbPath, SqliteConnection dest)
    {
        Execute(dest, "DELETE FROM SessionAbstract;");
        using var src = OpenReadOnlySource(decryptedMicroMsgDbPath);
        src.Open();
        if (!TableExists(src, "Session"))
        {
            return 0;
        }

        var rows = new List<(string Talker, long Time, string Content, long Unread)>();
        using (var selectCommand = src.CreateCommand())
        {
            selectCommand.CommandText = """
SELECT strUsrName,
       COALESCE(nTime, 0),
       COALESCE(strContent, ''),
       COALESCE(nUnReadCount, 0)
FROM Session;
""";
            using var reader = selectCommand.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((
                    reader.GetString(0),
                    reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                    reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    reader.IsDBNull(3) ? 0 : reader.GetInt64(3)));
            }
        }

        using var transaction = dest.BeginTransaction();
        using var insert = dest.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO SessionAbstract (username, sort_timestamp, summary, unread)
VALUES ($userName, $time, $content, $unread);
""";
        var p2 = insert.CreateParameter();
        p2.ParameterName = "$userName";
        insert.Parameters.Add(p2);
        var p3 = insert.CreateParameter();
        p3.ParameterName = "$time";
        insert.Parameters.Add(p3);
        var p4 = insert.CreateParameter();
        p4.ParameterName = "$content";
        insert.Parameters.Add(p4);
        var p5 = insert.CreateParameter();
        p5.ParameterName = "$unread";
        insert.Parameters.Add(p5);

        foreach (var row in rows)
        {
            p2.Value = row.Talker;
            p3.Value = row.Time;
            p4.Value = row.Content;
            p5.Value = row.Unread;
            insert.ExecuteNonQuery();
        }
        transaction.Commit();
        return rows.Count;
    }

    /// <summary>
    /// Maps a username to a table name. The UTF-8 bytes are MD5-hashed, and the 16-byte digest is
    /// written as 32 lowercase hex digits after "Msg_", giving a 36-character name. The same
    /// username always maps to the same table, and null or empty input throws.
    /// </summary>
    public static string MessageTableNameFor(string username)
    {
        if (string.IsNullOrEmpty(username))
        {
            throw new ArgumentException("Username must not be null or empty.", nameof(username));
        }
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes(username));
        return "Msg_" + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Looks the name up in sqlite_master with type 'table', so views and indexes with that name
    /// don't count.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type = 'table' AND name = $name;";
        var parameter = command.CreateParameter();
        parameter.ParameterName = "$name";
        parameter.Value = tableName;
        command.Parameters.Add(parameter);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// ReadWriteCreate creates the file if it is absent. With pooling off, disposing the connection
    /// closes the file.
    /// </summary>
    private static SqliteConnection OpenDatabase(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };

        return new SqliteConnection(builder.ToString());
    }

    /// <summary>
    /// Sources open read-only, so the decrypted inputs are never changed.
    /// </summary>
    private static SqliteConnection OpenReadOnlySource(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };

        return new SqliteConnection(builder.ToString());
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Gives talker and sender wxids sequential numeric IDs in first-seen order. GetOrAddId must be
    /// called for every talker and sender before SaveTalkerIds writes the table.
    /// </summary>
    private sealed class TalkerIdMap
    {
        private readonly Dictionary<string, long> _ids = new(StringComparer.Ordinal);
        private long _nextId = 1L;

        public long GetOrAddId(string wxid)
        {
            if (_ids.TryGetValue(wxid, out var existing))
            {
                return existing;
            }

            var id = _nextId++;
            _ids[wxid] = id;
            return id;
        }

        public void SaveTalkerIds(SqliteConnection dest)
        {
            // Name2Id is emptied first, and it stays empty when no message was read.
            Execute(dest, "DELETE FROM Name2Id;");
            if (_ids.Count == 0)
            {
                return;
            }

            using var transaction = dest.BeginTransaction();
            using var cmd = dest.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = "INSERT INTO Name2Id (rowid, userName) VALUES ($rowId, $userName);";
            var rowParam = cmd.CreateParameter();
            rowParam.ParameterName = "$rowId";
            cmd.Parameters.Add(rowParam);
            var nameParam = cmd.CreateParameter();
            nameParam.ParameterName = "$userName";
            cmd.Parameters.Add(nameParam);
            foreach (var kv in _ids)
            {
                // Each ID is stored as the rowid, which is how message Sender values link back to
                // a wxid.
                rowParam.Value = kv.Value;
                nameParam.Value = kv.Key;
                cmd.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Holds one message row in memory between reading the shards and writing the per-talker table.
    /// </summary>
    private readonly record struct ImportedMessage(
        long RowId,
        long TalkerRowId,
        long MessageType,
        long CreateTime,
        string? Content,
        long? ServerId,
        long? SenderId);
}
