/*
 * Builds a read-only merged view of one logical account whose data is spread over several SQLite
 * source databases. Every public read runs a callback through AccountMergeWorkflow.ReadAsync,
 * which supplies the resolved account entry and a map from source id to database path. Each
 * callback first checks that the resolved primary and source list still match what the caller
 * expected. LoadAsync gathers conversation candidates from every member database, merges them by
 * username, and asks LogicalMessageProjector for each conversation's newest message and counts.
 * ReadPageAsync pages one conversation's messages, and ReadPresentationAsync collects avatar paths
 * and chatroom member names for a set of usernames.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// The optional expectedPrimary and expectedSources act as guards: when given, every read throws if
/// the workflow now resolves a different first member or a different ordered member list.
/// </summary>
public sealed class LogicalAccountReadStore(
    AccountMergeWorkflow workflow, IEnumerable<MergeWorkflowSource> sources, string logicalId,
    string? expectedPrimary = null, IEnumerable<string>? expectedSources = null)
{
    readonly AccountMergeWorkflow _workflow = workflow;
    /// <summary>
    /// The sources are copied once, so every read passes the same set to the workflow.
    /// </summary>
    readonly MergeWorkflowSource[] _sources = sources.ToArray();
    readonly string? _expectedPrimary = expectedPrimary;
    /// <summary>
    /// Null disables the source-list check. The order matters because ValidateState compares with
    /// SequenceEqual.
    /// </summary>
    readonly string[]? _expectedSources = expectedSources?.ToArray();
    public string LogicalId { get; } = logicalId;
    /// <summary>
    /// For each member, up to five queries add conversation candidates. All candidates are then
    /// merged by key and enriched by the projector into one snapshot with total decoded messages
    /// and per-type counts.
    /// </summary>
    public Task<LogicalAccountSnapshot> LoadAsync(CancellationToken token = default) =>
        _workflow.ReadAsync(_sources, LogicalId, (entry, sourcePaths) =>
        {
            // The check runs inside the callback, so it tests the entry resolved for this very
            // read.
            ValidateState(entry);
            // SourceKind stays null unless Conversation separates a username by source. The same
            // username from different members usually lands in one list, whose first element comes
            // from the earliest member processed.
            var conversations = new Dictionary<(string Username, string? SourceKind), List<SessionInfo>>();
            foreach (var member in entry.Members)
            {
                // sourcePaths is indexed by SourceId, so a member without a path makes the indexer
                // throw.
                using var connection = Open(sourcePaths[member.SourceId]);
                // Microsoft.Data.Sqlite rejects commands on a connection with a pending
                // transaction unless the command is bound to it. That is why this command and
                // TableExists set Transaction.
                using var transaction = connection.BeginTransaction();
                using var command = connection.CreateCommand();
                // The first branch takes profile rows, finding the identity by the profile's username
                // and falling back to the identity username when m_nsUsrName is blank, and counts
                // items newer than the header's last-read time.
                // The second branch adds contacts no profile covers, limited to names of at most
                // 512 characters from letters, digits and -_.@.
                command.Transaction = transaction; command.CommandText = """
                    SELECT CASE WHEN g.m_nsUsrName IS NULL OR TRIM(g.m_nsUsrName) = '' THEN c.UsrName ELSE g.m_nsUsrName END,
                           COALESCE(NULLIF(TRIM(g.m_nsFullPY), ''), NULLIF(TRIM(c.NickName), ''), CASE WHEN g.m_nsUsrName IS NULL OR TRIM(g.m_nsUsrName) = '' THEN c.UsrName ELSE g.m_nsUsrName END),
                           c.NickName,
                           NULLIF(TRIM(g.m_nsReMark), ''), NULLIF(TRIM(g.m_nsAliasName), ''), g.m_uiType, g.m_uiFriendScene,
                           g.m_uiDelFlagv2, g.m_uiVerifyFlag, g.m_uiBizFlag, g.m_uiContactSource,
                           COALESCE(SUM(CASE WHEN i.local_id IS NOT NULL AND i.created_time > chi.local_last_read_time THEN 1 ELSE 0 END), 0)
                    FROM galaxy_friend_profile_v1 AS g
                    INNER JOIN galaxy_identity_v1 AS gi ON
                        (gi.wxid = g.m_nsUsrName OR ((g.m_nsUsrName IS NULL OR TRIM(g.m_nsUsrName) = '') AND gi.username = g.username))
                        AND gi.account_wxid = g.account_wxid
                    INNER JOIN Contact AS c ON
                        ((g.m_nsUsrName IS NOT NULL AND TRIM(g.m_nsUsrName) <> '' AND c.UsrName = g.m_nsUsrName)
                        OR ((g.m_nsUsrName IS NULL OR TRIM(g.m_nsUsrName) = '') AND c.UsrName = gi.username))
                    LEFT JOIN galaxy_chat_header_v1 AS chi ON chi.wxid = gi.wxid AND chi.account_wxid = gi.account_wxid
                    LEFT JOIN galaxy_chat_item_v1 AS i ON
                        i.wxid = gi.wxid AND i.entity_id = chi.entity_id
                        AND i.account_wxid = gi.account_wxid
                    WHERE gi.username <> ''
                    GROUP BY CASE WHEN g.m_nsUsrName IS NULL OR TRIM(g.m_nsUsrName) = '' THEN c.UsrName ELSE g.m_nsUsrName END
                    UNION ALL
                    SELECT c.UsrName, COALESCE(NULLIF(TRIM(c.NickName), ''), c.UsrName), c.NickName, NULLIF(TRIM(c.Remark), ''),
                           c.Alias, c.Type, c.ContactFlag, c.DeleteFlag, c.VerifyFlag, 0,
                           CASE WHEN c.UsrName GLOB '*@chatroom' THEN 1 ELSE 0 END, 0
                    FROM Contact AS c
                    WHERE length(c.UsrName) <= 512 AND c.UsrName <> '' AND c.UsrName NOT GLOB '*[^-_.@a-zA-Z0-9]*' AND NOT EXISTS
                    (SELECT 1 FROM galaxy_friend_profile_v1
                     WHERE (m_nsUsrName IS NOT NULL AND TRIM(m_nsUsrName) <> '' AND m_nsUsrName = c.UsrName)
                        OR ((m_nsUsrName IS NULL OR TRIM(m_nsUsrName) = '') AND username = c.UsrName))
                    """;
                // Columns map positionally onto SessionInfo. In the contact-only branch, column 9
                // is always 0, column 10 is 1 for names ending in @chatroom and otherwise 0, and
                // column 11 is 0.
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Cancellation is checked per row so a long read can stop between rows.
                        // MessageCount here only feeds PrimarySourceMessageCount in
                        // AddConversation and is replaced later by the projector's count.
                        token.ThrowIfCancellationRequested(); AddConversation(new SessionInfo
                        {
                            Username = reader.GetString(0),
                            DisplayName = ColumnValue(1, reader) ?? reader.GetString(0),
                            NickName = ColumnValue(2, reader) ?? string.Empty, Remark = ColumnValue(3, reader),
                            Alias = ColumnValue(4, reader), ContactType = reader.GetInt64(5),
                            ContactFlag = reader.GetInt64(6), DeleteFlag = reader.GetInt64(7),
                            VerifyFlag = reader.GetInt64(8), IsBusinessAccount = reader.GetInt64(9) != 0,
                            ContactSourceKind = (ContactSourceKind)reader.GetInt32(10), MessageCount = reader.GetInt32(11), IsOffline = true
                        }, conversations, entry, member);
                    }
                }
                // This query finds gh_ identities from profiles with m_uiType 0 and friend scene
                // 31 or 46 that have no Contact row. Only the username column is used below.
                command.CommandText = """
                    SELECT p.username, COALESCE(NULLIF(TRIM(MIN(NULLIF(TRIM(i.item_name), ''))), ''),
                           NULLIF(TRIM(MIN(NULLIF(TRIM(i.name), ''))), ''), NULLIF(TRIM(MIN(NULLIF(TRIM(i.nickname), ''))), ''), p.username),
                           NULLIF(TRIM(MIN(NULLIF(TRIM(i.remark), ''))), '')
                    FROM galaxy_friend_profile_v1 AS p
                    INNER JOIN galaxy_identity_v1 AS gi ON gi.wxid = p.m_nsUsrName AND gi.account_wxid = p.account_wxid
                    LEFT JOIN galaxy_chat_item_v1 AS i ON i.wxid = gi.wxid AND i.account_wxid = gi.account_wxid
                    WHERE p.m_uiType = 0 AND p.m_uiFriendScene IN (31,46) AND gi.username <> ''
                      AND gi.username GLOB 'gh_*'
                      AND NOT EXISTS (SELECT 1 FROM Contact AS c WHERE c.UsrName = gi.username)
                    GROUP BY p.username
                    """;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) AddConversation(reader.GetString(0), conversations, entry, member);
                }
                if (member.Channel == MemberChannel.IosBackup)
                {
                    // Each extra table is checked first because it need not exist in every source
                    // database.
                    if (TableExists(connection, transaction, "chat_conversations"))
                    {
                        command.CommandText = """
                            SELECT conversation_key FROM chat_conversations
                            WHERE is_official_account <> 0 AND conversation_key GLOB 'gh_*'
                            """;
                        using var reader = command.ExecuteReader();
                        while (reader.Read()) AddConversation(reader.GetString(0), conversations, entry, member);
                    }
                    if (TableExists(connection, transaction, "fmessage_msg"))
                    {
                        // With LIMIT 1 the scalar is 1 when any row exists and null when the table
                        // is empty. Convert.ToInt64(null) gives 0, so an empty table adds nothing.
                        command.CommandText = "SELECT 1 FROM fmessage_msg LIMIT 1";
                        if (Convert.ToInt64(command.ExecuteScalar()) > 0) AddConversation(Localization.UiStrings.Tg(), conversations, entry, member);
                    }
                }
            }
            var sessions = new List<SessionInfo>();
            var typeCounts = new Dictionary<int, long>();
            long logicalMessages = 0;
            foreach (var conversation in conversations)
            {
                token.ThrowIfCancellationRequested();
                // The first entry receives the merged values. The other entries only contribute
                // names and primary-source counts.
                var first = conversation.Value[0];
                // Precedence is the first non-blank remark across entries, then the first
                // non-blank display name that differs from the username, then the username. For
                // example, entries [remark null, name "alice"] and [remark "Boss"] give "Boss".
                first.DisplayName = conversation.Value.Select(session => session.Remark).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?? conversation.Value.Select(session => session.DisplayName).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)
                        && value != first.Username)
                    ?? first.Username;
                // Source-split conversations get a suffix so that entries with the same username
                // stay distinguishable.
                if (conversation.Key.SourceKind is not null)
                    first.DisplayName += Localization.UiStrings.DH() + conversation.Key.SourceKind;
                // Offset 0 and count 1 fetch only the newest message. Passing the key's SourceKind
                // keeps a split conversation's counts to its own source.
                var page = LogicalMessageProjector.ReadPage(entry, sourcePaths, conversation.Value[0].Username,
                    0, 1, null, 600_000, 16 * 1024 * 1024, token,
                    new LogicalMessageQuery(null, null, null, true, conversation.Key.SourceKind));
                first.MessageCount = page.DecodedCount;
                // Whatever the projector counted but could not decode is reported as pending. For
                // example, total 120 and decoded 100 give 20.
                first.LogicalPendingCount = page.TotalCount - page.DecodedCount;
                // Only entries from the primary member carry a non-zero value, which
                // AddConversation sets.
                first.PrimarySourceMessageCount = conversation.Value.Sum(session => session.PrimarySourceMessageCount);
                if (page.Messages.Count > 0)
                {
                    first.LastMessage = MessageText(page.Messages[0].Primary);
                    first.LastMessageTime = page.Messages[0].Primary.CreateDateTime;
                }
                logicalMessages += page.DecodedCount;
                // Type counts are summed across conversations, so a type seen in several chats
                // accumulates.
                foreach (var tuple in page.TypeCounts) typeCounts[tuple.Key] = typeCounts.GetValueOrDefault(tuple.Key) + tuple.Value;
                sessions.Add(first);
            }
            // Sessions are ordered newest last message first. Ties are broken by ordinal username
            // so the order does not depend on dictionary enumeration.
            return new LogicalAccountSnapshot(sessions.OrderByDescending(session => session.LastMessageTime).ThenBy(session => session.Username, StringComparer.Ordinal)
                .ToArray(), logicalMessages, typeCounts);
        }, token);
    /// <summary>
    /// The caller's query is copied with `with`, forcing IncludeIosSupplements and the session's
    /// LogicalSourceFilter, so a split conversation pages only its own source.
    /// </summary>
    public Task<LogicalMessagePage> ReadPageAsync(
        SessionInfo session, int offset, int count, string? revision,
        LogicalMessageQuery query, CancellationToken token = default) => _workflow.ReadAsync(
        _sources, LogicalId, (entry, sourcePaths) =>
        {
            ValidateState(entry);
            return LogicalMessageProjector.ReadPage(entry, sourcePaths, session.Username, offset, count, revision,
                600_000, 16 * 1024 * 1024, token, query with
            {
                IncludeIosSupplements = true, SourceFilter = session.LogicalSourceFilter
            });
        }, token);
    public Task<LogicalMessagePresentation> ReadPresentationAsync(SessionInfo session, IEnumerable<string> usernames, CancellationToken token = default)
    {
        // Blank names are dropped and duplicates removed before any database is opened, so each
        // username is queried once per member.
        var requestedUsernames = usernames.Where(username => !string.IsNullOrWhiteSpace(username)).Distinct(StringComparer.Ordinal).ToArray();
        return _workflow.ReadAsync(_sources, LogicalId, (entry, sourcePaths) =>
        {
            ValidateState(entry);
            var images = new Dictionary<string, string>(StringComparer.Ordinal);
            var members = new Dictionary<string, ChatroomMemberNameRecord>(StringComparer.Ordinal);
            // A session with a source filter reads only that member, and an unfiltered session
            // reads all members in entry order.
            foreach (var member in entry.Members.Where(member => session.LogicalSourceFilter is null || session.LogicalSourceFilter == member.SourceId))
            {
                using var connection = Open(sourcePaths[member.SourceId]);
                using var transaction = connection.BeginTransaction();
                // Chunks of 400 keep each statement's host-parameter count bounded.
                foreach (var chunk in requestedUsernames.Chunk(400))
                {
                    token.ThrowIfCancellationRequested();
                    using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    // Placeholders @u0 to @uN-1 match the parameters bound just below. Both
                    // queries in a chunk reuse them on the same command.
                    var placeholders = string.Join(", ", chunk.Select((_, index) => "@u" + index));
                    for (var index = 0; index < chunk.Length; index++)
                        command.Parameters.AddWithValue("@u" + index, chunk[index]);
                    if (TableExists(connection, transaction, "avatar_images"))
                    {
                        command.CommandText = $"SELECT username, path FROM avatar_images WHERE username IN ({placeholders})";
                        using var reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            var key = reader.GetString(0);
                            var path = reader.GetString(1);
                            // The first usable path per username wins across members. A usable
                            // path is absolute, does not start with two backslashes and exists on
                            // disk when read.
                            if (!images.ContainsKey(key) && Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\", StringComparison.Ordinal) && File.Exists(path)) images[key] = path;
                        }
                    }
                    if (TableExists(connection, transaction, "chatroom_members"))
                    {
                        command.CommandText = $"SELECT DISTINCT member_wxid, display_name, nick_name FROM chatroom_members WHERE chatroom_wxid = @room AND member_wxid IN ({placeholders})";
                        // @room is added once per chunk because the command is created fresh for
                        // each chunk.
                        command.Parameters.AddWithValue("@room", session.Username);
                        using var reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            var key = reader.GetString(0);
                            // One record per member username is shared across chunks and members.
                            // Later rows only fill fields that are still blank.
                            if (!members.TryGetValue(key, out var name))
                                members.Add(key, name = new ChatroomMemberNameRecord { MemberUsername = key, RoomUsername = session.Username });
                            if (string.IsNullOrWhiteSpace(name.GroupAlias)) name.GroupAlias = ColumnValue(1, reader);
                            if (string.IsNullOrWhiteSpace(name.NickName)) name.NickName = ColumnValue(2, reader);
                        }
                    }
                }
            }
            return new LogicalMessagePresentation(images, members);
        }, token);
    }
    /// <summary>
    /// Members[0] is treated as the primary source. Either mismatch throws
    /// InvalidOperationException and aborts the whole read.
    /// </summary>
    void ValidateState(LogicalAccountEntry entry)
    {
        if (_expectedPrimary is not null && entry.Members[0].SourceId != _expectedPrimary)
            throw new InvalidOperationException("The selected primary source changed. Refresh the account list.");
        if (_expectedSources is not null && !entry.Members.Select(member => member.SourceId).SequenceEqual(_expectedSources))
            throw new InvalidOperationException("The resolved source set changed. Review the conflict again.");
    }
    /// <summary>
    /// Only usernames starting with the sW() prefix are keyed by source id; all others get a null
    /// SourceKind and merge across members.
    /// </summary>
    static (string Username, string? SourceKind) Conversation(string username, string sourceKind) =>
        (username, username.StartsWith(Localization.UiStrings.sW(), StringComparison.Ordinal) ? sourceKind : null);
    /// <summary>
    /// Builds a bare offline session for a username not yet present under its key. The default
    /// display name depends on IosBackupPresentation.IsFriendRequestsSession.
    /// </summary>
    void AddConversation(string username, Dictionary<(string Username, string? SourceKind), List<SessionInfo>> conversations, LogicalAccountEntry entry, LogicalMember source)
    {
        var key = Conversation(username, source.SourceId);
        if (!conversations.ContainsKey(key)) AddConversation(new SessionInfo
        { Username = username, DisplayName = IosBackupPresentation.IsFriendRequestsSession(username) ? Localization.UiStrings.Ti() : username, IsOffline = true }, conversations, entry, source);
    }
    /// <summary>
    /// Unlike the string overload, this one always appends, so the same key can gather one entry
    /// per member.
    /// </summary>
    void AddConversation(SessionInfo session, Dictionary<(string Username, string? SourceKind), List<SessionInfo>> conversations, LogicalAccountEntry entry, LogicalMember source)
    {
        var key = Conversation(session.Username, source.SourceId);
        if (!conversations.TryGetValue(key, out var members))
        {
            members = [];
            conversations.Add(key, members);
        }
        // The key's source kind becomes the session's filter: null for merged conversations, or a
        // source id for split ones that later reads keep to.
        session.LogicalSourceFilter = key.Item2;
        // Only the primary member's rows carry their query count. All others contribute 0 to the
        // later sum.
        session.PrimarySourceMessageCount = source.SourceId == entry.Members[0].SourceId ? session.MessageCount : 0;
        members.Add(session);
        // The check runs after the add, so the 50,001st distinct key throws and the whole load
        // fails.
        if (conversations.Count > 50_000) throw new InvalidOperationException("The merged chat list is too large for one desktop snapshot.");
    }
    /// <summary>
    /// Type 1 messages show their content as is. Every other type is shown as its described type
    /// name between two localized strings.
    /// </summary>
    static string MessageText(MessageInfo message) => message.MessageType != 1
        ? Localization.UiStrings.gx() + IosBackupPresentation.DescribeMessageType(message.MessageType) + Localization.UiStrings.gY()
        : message.Content;
    /// <summary>
    /// Opens the file read-only with pooling off, so disposing the connection releases the file. If
    /// Open throws, the connection is disposed before rethrowing.
    /// </summary>
    static SqliteConnection Open(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false
        }.ToString());
        try { connection.Open(); return connection; }
        catch { connection.Dispose(); throw; }
    }
    static bool TableExists(SqliteConnection connection, SqliteTransaction transaction, string table)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The table name is bound as a parameter and the count is compared with zero.
        command.CommandText = """
            SELECT count(*) FROM sqlite_master
            WHERE type = 'table' AND name = @table
            """;
        command.Parameters.AddWithValue("@table", table);
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }
    /// <summary>
    /// Database NULL becomes null, and any other value is read as a string.
    /// </summary>
    static string? ColumnValue(int ordinal, SqliteDataReader reader) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
}
/// <summary>
/// SourceId indexes the path map and identifies the primary, and Channel decides whether the iOS
/// backup tables are read.
/// </summary>
public sealed record LogicalMember(string SourceId, MemberChannel Channel);
