/*
 * Reads a decrypted QQ NT database through a read-only SQLite connection and turns its rows into
 * MessageInfo records for the offline store. ImportDecryptedDatabaseAsync first builds the
 * uid-to-number map from table 40020. It then hands that map to ReadTable, together with one
 * shared message list, one shared media list and the report, for NTMsgU64 and then
 * Structured41280. When a data directory is given, the collected media entries are linked to local
 * files, and a dry run stops at that point with only the session count filled in. Otherwise
 * sessions are registered in the store and the messages are saved, and the added and duplicate
 * counts are copied into the report.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core.Qq;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 把一份已解密的 QQ NT 账户库导入本机离线库,
/// 作为独立来源 QQ(SourceRole = "qq"),与微信消息并存。
///
/// - 以只读方式打开解密后的副本;
/// - 正文由 QqMsgBodyParser 解析;
/// - 写入复用 OfflineDataStore 的会话登记与消息入库,并统计新增与重复条数。
/// </summary>
public sealed class QqImportService
{
    public const string SourceRole = "qq";

    /// <summary>
    /// Counters filled while rows are read; in a dry run Imported and Duplicates stay 0 and only
    /// Sessions is set, from the distinct usernames.
    /// </summary>
    public sealed class ImportReport
    {
        public bool DryRun { get; init; }
        public int Sessions { get; set; }
        public long RowsRead { get; set; }
        public long Imported { get; set; }
        public long Duplicates { get; set; }
        public long TextMessages { get; set; }
        public long PlaceholderMessages { get; set; }
        public long SenderOwn { get; set; }
        public long SenderPeer { get; set; }
        /// <summary>正文存在但未能归类为已知类型的条数(仍作为占位存入)。</summary>
        public long UnparsedBlobs { get; set; }
        public long UidMapped { get; set; }
        /// <summary>
        /// MinCreateTime 0 means no positive timestamp has been seen yet; ReadTable treats 0 as
        /// unset, so times 500 then 300 leave Min at 300 and Max at 500.
        /// </summary>
        public long MinCreateTime { get; set; }
        public long MaxCreateTime { get; set; }
        /// <summary>成功关联到本地媒体文件(由 QqMediaIndex.LinkMessages 生成)的图片数。</summary>
        public long MediaLinked { get; set; }
        /// <summary>未能关联到本地媒体文件的条目数。</summary>
        public long MediaNotFound { get; set; }
        /// <summary>
        /// KindCounts is keyed by QqMessageKind names as produced by ToString; TableCounts is keyed
        /// by the source table name.
        /// </summary>
        public Dictionary<string, int> KindCounts { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, long> TableCounts { get; } = new(StringComparer.Ordinal);

        /// <summary>本次读取到的非零消息 ID(msgId)集合。</summary>
        public HashSet<long> LiveMsgIds { get; } = new();
        /// <summary>本次解析出的 uid → QQ 号映射(来自 40020)。</summary>
        public Dictionary<string, string> UidToQq { get; } = new(StringComparer.Ordinal);
    }

    public async Task<ImportReport> ImportDecryptedDatabaseAsync(
        string plainDbPath,
        OfflineDataStore store,
        string ownerQq,
        bool dryRun = false,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        string? ntDataDir = null)
    {
        // 1) 打开已解密的副本并做只读解析(原始库不动)
        var report = new ImportReport { DryRun = dryRun };

        // 2) 预扫 40020 建立 uid→QQ 号映射
        var uidToQq = report.UidToQq;
        // ReadTable adds each message whose parsed body carried media, paired with the same
        // MessageInfo object that goes into the message list.
        var mediaItems = new List<(MessageInfo msg, QqMediaInfo media)>();

        // Pooling=False makes disposing the connection close it outright instead of returning it
        // to a pool, so the decrypted file is not held open after this block.
        await using (var conn = new SqliteConnection($"Data Source={plainDbPath};Mode=ReadOnly;Pooling=False"))
        {
            await conn.OpenAsync(cancellationToken);
            ReadUidMap(conn, uidToQq);
            report.UidMapped = uidToQq.Count;

            // 3) 解析 NTMsgU64
            var allMessages = new List<MessageInfo>();
            // Both calls append to allMessages with NTMsgU64 rows first; TableCounts relies on
            // SourceTable to tell the two tables apart within the shared list.
            ReadTable(conn, "NTMsgU64", false, ownerQq, uidToQq, allMessages, report, mediaItems, cancellationToken);

            // 4) 解析 Structured41280,补充导入
            ReadTable(conn, "Structured41280", true, ownerQq, uidToQq, allMessages, report, mediaItems, cancellationToken);

            // 4.5) 关联本地媒体文件
            if (ntDataDir != null)
            {
                // This runs before the dry-run check, so media counts are reported even when
                // nothing is written.
                var link = new QqMediaIndex().LinkMessages(mediaItems, ntDataDir);
                report.MediaLinked = link.ImagesLinked;
                report.MediaNotFound = link.NotFound;
            }

            // A dry run leaves the store untouched and sends no progress message.
            if (dryRun)
            {
                Summarize(allMessages, report);
                return report;
            }

            // 5) 先登记会话/联系人,再导入消息
            var sessions = allMessages
                .GroupBy(m => m.Username, StringComparer.Ordinal)
                .Select(g => new ContactInfo
                {
                    Username = g.Key,
                    NickName = ResolveSessionName(g.Key, uidToQq)
                })
                .ToList();
            report.Sessions = sessions.Count;

            await store.EnsureSessionsAsync(sessions, cancellationToken);

            // 6) 消息入库,统计新增与重复条数
            var saveResult = await store.SaveMessagesWithResultAsync(allMessages, true, cancellationToken);
            report.Imported = saveResult.AddedCount;
            report.Duplicates = saveResult.TrueDuplicateCount;
            progress?.Report($"QQ 导入 {report.Imported} 条（{report.Duplicates} 条已存在）  会话 {report.Sessions} 个");
        }

        return report;
    }

    // ---------- 解析层 ----------

    /// <summary>
    /// 预扫 40020 表建立 <c>uid → QQ 号</c> 映射:
    /// 每行取以 uid 前缀开头的字符串列与大于 10000 的整数列,两者都有时记录;表不可读时忽略。
    /// </summary>
    private static void ReadUidMap(SqliteConnection conn, Dictionary<string, string> uidToQq)
    {
        // Only SqliteException is swallowed, for example when the table is missing; the map then
        // stays empty and ResolveSexUid uses uids as they are.
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM [40020]";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string? uid = null;
                string? qq = null;
                // Every column is scanned because the query selects *; if several columns match in
                // one row the last one wins, and a later row with the same uid overwrites an
                // earlier mapping.
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i)) continue;
                    var v = reader.GetValue(i);
                    if (v is string s && s.StartsWith("u_on", StringComparison.Ordinal))
                        uid = s;
                    else if (v is long l && l > 10000)
                        qq = l.ToString();
                }
                if (uid != null && qq != null)
                    uidToQq[uid] = qq;
            }
        }
        catch (SqliteException) { }
    }

    /// <summary>
    /// Returns the mapped number when the map holds a non-empty entry; an unmapped uid comes back
    /// unchanged and an empty one becomes QqPeers.NotAvailable.
    /// </summary>
    private static string ResolveSexUid(string sexUid, Dictionary<string, string> uidToQq)
    {
        if (sexUid.Length > 0 && uidToQq.TryGetValue(sexUid, out var qq) && !string.IsNullOrEmpty(qq))
            return qq;
        return sexUid.Length > 0 ? sexUid : QqPeers.NotAvailable;
    }

    /// <summary>
    /// Keeps the text after the prefix, so GroupPrefix+"123" becomes GroupDisplayPrefix+"123"; a
    /// username matching neither prefix serves as its own name.
    /// </summary>
    private static string ResolveSessionName(string username, Dictionary<string, string> uidToQq)
    {
        // 群会话与 C2C 会话各自换成可读的显示前缀
        if (username.StartsWith(QqPeers.GroupPrefix, StringComparison.Ordinal))
            return QqPeers.GroupDisplayPrefix + username[QqPeers.GroupPrefix.Length..];
        if (username.StartsWith(QqPeers.UserPrefix, StringComparison.Ordinal))
            return QqPeers.UserDisplayPrefix + username[QqPeers.UserPrefix.Length..];
        return username;
    }

    private void ReadTable(SqliteConnection conn, string table, bool structured, string? ownerQq, Dictionary<string, string> uidToQq, List<MessageInfo> messages, ImportReport report, List<(MessageInfo msg, QqMediaInfo media)> mediaItems, CancellationToken ct)
    {
        var role = table;
        using var cmd = conn.CreateCommand();
        // Ordinals 0 to 5 match in both queries. Structured41280 reads [40800] and [40090] as peer
        // and sender codes, with time at 8 and body at 9, while NTMsgU64 reads time from [40800]
        // at 6 and the body from [40020] at 7.
        cmd.CommandText = structured
            ? "SELECT rowid,[40001],[40003],[40010],[40021],[40050],[40800],[40090],[40030],[40033] FROM \"Structured41280\""
            : "SELECT rowid,[40001],[40003],[40010],[40021],[40050],[40800],[40020],[40030],[40033] FROM \"NTMsgU64\"";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Checked once per row, so cancellation can stop a large table midway; the exception
            // then leaves the caller before any store call.
            ct.ThrowIfCancellationRequested();
            report.RowsRead++;

            var localId = reader.GetInt64(0);
            // A null msgId becomes 0 and is left out of LiveMsgIds, but the row is still imported
            // with ServerId 0.
            var msgId = reader.IsDBNull(1) ? 0L : reader.GetInt64(1);
            if (msgId != 0)
                report.LiveMsgIds.Add(msgId);
            var chatType = reader.IsDBNull(3) ? 0L : reader.GetInt64(3);
            var peerUidRaw = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);
            var nickSnapshot = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
            var timeIndex = structured ? 8 : 6;
            var bodyIndex = structured ? 9 : 7;
            var time = reader.IsDBNull(timeIndex) ? 0L : reader.GetInt64(timeIndex);
            var body = reader.IsDBNull(bodyIndex) ? null : (byte[])reader[bodyIndex];

            // 发送者:chatType 为 1 或 2 时是自己发出
            var isMine = chatType is 1 or 2;

            string username;
            string? senderName;
            if (structured)
            {
                var peerCode = reader.IsDBNull(6) ? 0L : reader.GetInt64(6);
                var senderCode = reader.IsDBNull(7) ? 0L : reader.GetInt64(7);
                // When column 6 holds no positive code, the nickname snapshot is tried as a
                // number; if that also fails, the session becomes GroupPrefix+"0".
                if (peerCode <= 0)
                    peerCode = long.TryParse(nickSnapshot, out var parsedCode) ? parsedCode : 0L;
                username = QqPeers.GroupPrefix + peerCode;
                // Sender name in order of precedence: own rows use ownerQq, which may be null;
                // chatType 3 rows use the system name; then a positive sender code; otherwise the
                // raw peer uid.
                senderName = isMine
                    ? ownerQq
                    : chatType == 3
                        ? QqPeers.SystemSenderName
                        : senderCode > 0 ? senderCode.ToString() : peerUidRaw;
            }
            else
            {
                // For own messages the peer comes from the snapshot column instead of the peer uid
                // column, then goes through the same uid mapping.
                var peer = ResolveSexUid(isMine ? nickSnapshot : peerUidRaw, uidToQq);
                username = QqPeers.UserPrefix + peer;
                senderName = isMine ? ownerQq : peer;
            }
            var parsed = QqMsgBodyParser.Parse(body);
            // Only an Unknown result with a non-null body counts as an unparsed blob; every
            // non-text kind is still counted as a placeholder below.
            if (parsed.Kind == QqMessageKind.Unknown && body != null) report.UnparsedBlobs++;

            // TryGetValue leaves c at 0 for a kind not seen yet, so the first occurrence stores 1.
            report.KindCounts.TryGetValue(parsed.Kind.ToString(), out var c);
            report.KindCounts[parsed.Kind.ToString()] = c + 1;
            if (parsed.Kind is QqMessageKind.Text or QqMessageKind.GroupHint)
                report.TextMessages++;
            else
                report.PlaceholderMessages++;
            // Rows with isMine count as SenderOwn; all others, including chatType 3 system rows,
            // count as SenderPeer.
            if (isMine) report.SenderOwn++; else report.SenderPeer++;

            if (time > 0)
            {
                if (report.MinCreateTime == 0 || time < report.MinCreateTime) report.MinCreateTime = time;
                if (time > report.MaxCreateTime) report.MaxCreateTime = time;
            }

            var msg = new MessageInfo
            {
                Username = username,
                Content = parsed.Content,
                MessageType = parsed.ToMessageType(),
                IsSender = isMine,
                SenderName = senderName,
                CreateTime = time,
                ServerId = msgId,
                SourceDatabaseRole = WeChatDecrypt.Recovery.Core.Qq.QqSourceSchema.Role,
                SourceDatabasePath = WeChatDecrypt.Recovery.Core.Qq.QqSourceSchema.DatabasePath,
                SourceTable = role,
                SourceLocalId = localId,
                ResourceId = parsed.Media?.Md5
            };
            messages.Add(msg);
            if (parsed.Media != null) mediaItems.Add((msg, parsed.Media));
        }

        // Counts by SourceTable over the whole shared list, so rows added by the other table's
        // call do not affect this table's count.
        report.TableCounts[role] = messages.Count(m => m.SourceTable == role);
    }

    private static void Summarize(List<MessageInfo> msgs, ImportReport report)
    {
        // Uses the same ordinal comparison as the session grouping on the writing path, so both
        // paths report the same session count for the same messages.
        report.Sessions = msgs.Select(m => m.Username).Distinct(StringComparer.Ordinal).Count();
    }
}
