/*
 * Reads each prepared chat database read-only and files it under an AccountBuilder keyed by
 * platform, account key and, only when that key is empty, the database's directory. For each
 * database it loads profile, conversation, member and message rows into that builder. Databases
 * with no recognised layout are handled in one of two ways: user-center databases only contribute
 * profile records, which are assigned later to the single account that shows a trace of each uid,
 * and other chat databases are keyed by their directory name. Once every live row is loaded,
 * messages from journal rows, retained tables and freelist scan candidates are added as recovered.
 * A recovered message is kept only if its uuid never appeared in live rows. Build then counts
 * messages per conversation and derives each conversation's peer and title.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using App.NtfsStreams;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.GenericSqlite;
using WeChatDecrypt.Recovery.Core.Services;

namespace WeChatDecrypt.Recovery.Core.Douyin;

public static class DouyinSemanticParser
{
    /// <summary>
    /// Because throwOnInvalidBytes is set, GetString throws on malformed input instead of inserting
    /// replacement characters. DecodeUtf8 catches that exception, so a binary blob becomes null
    /// rather than garbled text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Each inner array lists alternative column names for one output slot, and ReadRows fills the
    /// slot from whichever of them exist. The callers read the slots as uid, secUid, plain
    /// nickname, remark, avatar URL, and a JSON value that serves as the fallback for both display
    /// name and avatar.
    /// </summary>
    private static readonly string[][] ProfileColumns =
    [
        [global::Resources.Messages.Bfh(), global::Resources.Messages.BfI(), global::Resources.Messages.Ha(), global::Resources.Messages.P()],
        [global::Resources.Messages.Bfi(), global::Resources.Messages.BfJ(), global::Resources.Messages.Bfj()],
        [global::Resources.Messages.BfK(), global::Resources.Messages.sn(), global::Resources.Messages.BBD(), global::Resources.Messages.Bfk(), global::Resources.Messages.BfL(), global::Resources.Messages.Bfl()],
        [global::Resources.Messages.BfM(), global::Resources.Messages.BBd(), global::Resources.Messages.Bfm()],
        [global::Resources.Messages.BfN(), global::Resources.Messages.Bfg(), global::Resources.Messages.Bfn()],
        [global::Resources.Messages.BfO(), global::Resources.Messages.fY(), global::Resources.Messages.Bfo(), global::Resources.Messages.BfP(), global::Resources.Messages.Bfp()]
    ];

    /// <summary>
    /// Both ReadAccountLevelEvidence and AddAccountLevelEvidence read these tables with
    /// ProfileColumns. A table that is absent yields no rows, because ReadTable returns null for
    /// it.
    /// </summary>
    private static readonly string[] ProfileTables =
    [
        global::Resources.Messages.BfQ(), global::Resources.Messages.Bfq(), global::Resources.Messages.BfR(),
        global::Resources.Messages.Beo(), global::Resources.Messages.Bfr(), global::Resources.Messages.BfS()
    ];

    /// <summary>
    /// The order of these keys is their priority: FirstDisplayName returns the first one that holds
    /// a non-blank string.
    /// </summary>
    private static readonly string[] DisplayNameKeys =
    [
        global::Resources.Messages.BBD(), global::Resources.Messages.sn(), global::Resources.Messages.Bfk(),
        global::Resources.Messages.BfL(), global::Resources.Messages.Bfl()
    ];

    /// <summary>
    /// FirstDisplayName descends into these object-valued properties only when no DisplayNameKeys
    /// entry matches at the current level.
    /// </summary>
    private static readonly string[] NestedProfileKeys =
    [
        global::Resources.Messages.BfP(), global::Resources.Messages.Bfp(), global::Resources.Messages.fY(), global::Resources.Messages.Bfo()
    ];

    /// <summary>
    /// The slots are: conversation id, title, a type compared with 2 to mark a group, two flag
    /// values that are OR'd together, and a uid/secUid pair. The pair is passed to AddContact only
    /// when its second value is present.
    /// </summary>
    private static readonly string[][] ConversationColumns =
    [
        [global::Resources.Messages.sh(), global::Resources.Messages.Bfs(), global::Resources.Messages.BfT()],
        [global::Resources.Messages.HA()],
        [global::Resources.Messages.yo(), global::Resources.Messages.Bft()],
        [global::Resources.Messages.BfU(), global::Resources.Messages.Bfu()],
        [global::Resources.Messages.BfV()],
        [global::Resources.Messages.Bfv()],
        [global::Resources.Messages.BfW()]
    ];

    /// <summary>
    /// The slots are: conversation id, member uid, the member's secUid for AddContact, and the
    /// value stored in Members. BuildConversation later uses that stored value as a last title
    /// fallback.
    /// </summary>
    private static readonly string[][] MemberColumns =
    [
        [global::Resources.Messages.sh(), global::Resources.Messages.BfT()],
        [global::Resources.Messages.Ha(), global::Resources.Messages.BfI(), global::Resources.Messages.P()],
        [global::Resources.Messages.Bfw(), global::Resources.Messages.BfJ(), global::Resources.Messages.Bfj()],
        [global::Resources.Messages.BBE()]
    ];

    /// <summary>
    /// BuildMessage reads these slots by position: uuid, a second id, conversation id, sender uid,
    /// sender secUid, type, created time, fallback time, raw content and deleted flag. Live rows,
    /// scan candidates and journal rows are all mapped through this array, so the slot order must
    /// stay fixed.
    /// </summary>
    private static readonly string[][] MessageColumns =
    [
        [global::Resources.Messages.BfX(), global::Resources.Messages.Bfs(), global::Resources.Messages.Bfx()],
        [global::Resources.Messages.BfY(), global::Resources.Messages.Bfy()],
        [global::Resources.Messages.sh(), global::Resources.Messages.BfT()],
        [global::Resources.Messages.si()],
        [global::Resources.Messages.BfZ()],
        [global::Resources.Messages.yo()],
        [global::Resources.Messages.Bfz(), global::Resources.Messages.BGA(), global::Resources.Messages.BGa()],
        [global::Resources.Messages.BGB()],
        [global::Resources.Messages.il()],
        [global::Resources.Messages.BGb()]
    ];

    /// <summary>
    /// The slots are: uuid, conversation id, type, timestamp and body. The body is used directly as
    /// display text and is not passed through the content formatter.
    /// </summary>
    private static readonly string[][] RetainedMessageColumns =
    [
        [global::Resources.Messages.BfX()],
        [global::Resources.Messages.sh()],
        [global::Resources.Messages.yo()],
        [global::Resources.Messages.Bfz()],
        [global::Resources.Messages.BGC()]
    ];

    /// <summary>
    /// This public entry point runs the full parse without any journal rows.
    /// </summary>
    public static IReadOnlyList<DouyinAccountResult> Parse(
        IReadOnlyList<SqliteShardPreparation> databases,
        IReadOnlyList<SqliteDeletedRecordReport> scans,
        ICollection<string>? notes = null,
        CancellationToken cancellationToken = default) => ParseWithJournal(databases, scans, notes, cancellationToken, null);

    internal static IReadOnlyList<DouyinAccountResult> ParseWithJournal(
        IReadOnlyList<SqliteShardPreparation> databases,
        IReadOnlyList<SqliteDeletedRecordReport> scans,
        ICollection<string>? notes,
        CancellationToken cancellationToken,
        IReadOnlyList<RecoveredRow>? journalRows)
    {
        // ToDictionary throws ArgumentException if two scans share a SourcePath. Scans are later
        // looked up by each database's PreparedPath, not by its SourcePath.
        var scansBySource = scans.ToDictionary(static scan => scan.SourcePath, StringComparer.Ordinal);
        // Journal groups are also looked up by PreparedPath, so only groups whose key equals some
        // prepared path are ever applied.
        var journalBySource = (journalRows ?? []).GroupBy(static row => row.GetKey(), StringComparer.Ordinal)
            .ToDictionary(static g => g.Key, static g => g.ToList(), StringComparer.Ordinal);
        // The directory part is non-empty only when the account key is empty. As a result, unnamed
        // databases from different directories stay separate, while named ones from different
        // directories merge into one account.
        var accounts = new Dictionary<(DouyinPlatform Platform, string AccountKey, string AccountDirectory), AccountBuilder>();
        // Retained tables are set aside until every database has been read, because they are used
        // only if the account's HasActivity ends up true.
        var chatDatabases = new List<(AccountBuilder Account, SqliteShardPreparation Database, TableSchema Table)>();
        var chatScans = new List<(AccountBuilder Account, SqliteDeletedRecordReport Scan, TableSchema Table)>();
        // Profile records from user-center databases that have no account of their own; they are
        // applied once all accounts exist.
        var accountLevelEvidence = new List<ContactRecord>();

        foreach (var preparation in databases)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = preparation.PreparedPath;
            if (path is null)
            {
                continue;
            }

            try
            {
                using var connection = DouyinDatabaseDecryptor.OpenReadOnlyConnection(path, SqliteOpenMode.ReadOnly);
                // A null layout means the source path matched no known platform layout.
                var layout = DouyinBackupLayoutDetector.ResolvePlatformAccount(preparation.SourcePath);
                if (layout is null)
                {
                    // A user-center database contributes profile records only and never creates an
                    // account.
                    if (DouyinPassphraseDeriver.IsUserCenterDatabase(preparation.SourcePath))
                    {
                        AddAccountLevelEvidence(connection, accountLevelEvidence, cancellationToken);
                        continue;
                    }

                    // A database with a null layout is kept only if it contains at least one of
                    // these two tables; any other database is skipped without a note.
                    if (ReadTable(connection, global::Resources.Messages.BFZ()) is null &&
                        ReadTable(connection, global::Resources.Messages.BFz()) is null)
                    {
                        continue;
                    }

                    // An unrecognised chat database is still read: its containing directory is what
                    // identifies the account.
                    var owner = Path.GetDirectoryName(preparation.SourcePath);
                    // The platform is forced to iOS because the two tables just probed are the
                    // conversation and message tables that the iOS branch reads. When the
                    // directory has no numeric name, the account key is empty and the directory
                    // itself keys the account.
                    layout = (DouyinPlatform.Ios, DouyinBackupLayoutDetector.GetNumericName(owner) ?? string.Empty);
                }

                var (platform, accountKey) = layout.Value;
                var ios = platform == DouyinPlatform.Ios;
                var directoryKey = accountKey.Length == 0 ? Path.GetDirectoryName(preparation.SourcePath) ?? string.Empty : string.Empty;

                var key = (platform, accountKey, directoryKey);
                if (!accounts.TryGetValue(key, out var account))
                {
                    accounts.Add(key, account = new AccountBuilder(accountKey, platform));
                }

                // Profile rows in a chat database go straight into its own account. Because
                // AddContact keeps the first non-null value of each field, these values win over
                // evidence applied later.
                ReadAccountLevelEvidence(connection, account, cancellationToken);

                var conversationTables = ios
                    ? new[] { global::Resources.Messages.BFZ(), global::Resources.Messages.BfB() }
                    : new[] { global::Resources.Messages.BfA(), global::Resources.Messages.Bfa() };
                foreach (var tableName in conversationTables)
                {
                    foreach (var row in ReadRows(connection, ReadTable(connection, tableName), ConversationColumns, cancellationToken))
                    {
                        if (row[0] is not { } conversationId)
                        {
                            continue;
                        }

                        var conversation = account.GetOrAddConversation(conversationId);
                        // The ??= keeps the first non-null title seen across all tables and
                        // databases of the account.
                        conversation.Title ??= row[1];
                        // IntegerValue yields 0 for unparsable text, so only a literal 2 marks a
                        // group. The |= means a conversation seen as a group once stays a group.
                        conversation.IsGroup |= IntegerValue(row[2]) == 2;
                        conversation.IsFlagged |= IsTrue(row[3]) || IsTrue(row[4]);
                        if (row[6] is not null)
                        {
                            account.AddContact(row[5], row[6]);
                        }
                    }
                }

                var memberTable = ReadTable(connection, ios ? global::Resources.Messages.BfC() : global::Resources.Messages.Bfb());
                foreach (var row in ReadRows(connection, memberTable, MemberColumns, cancellationToken))
                {
                    if (row[0] is not { } conversationId || row[1] is not { } memberUid)
                    {
                        continue;
                    }

                    // TryAdd keeps the first stored value for each member.
                    account.GetOrAddConversation(conversationId).Members.TryAdd(memberUid, row[3]);
                    if (row[2] is not null)
                    {
                        account.AddContact(memberUid, row[2]);
                    }
                }

                var table = ReadTable(connection, ios ? global::Resources.Messages.BFz() : global::Resources.Messages.By());
                foreach (var row in ReadRows(connection, table, MessageColumns, cancellationToken))
                {
                    // BuildMessage returns null only when the row has no conversation id.
                    var parsedMessage = BuildMessage(account.SelfUid, row);
                    if (parsedMessage is null)
                    {
                        // The uuid is recorded with index -1 so recovered copies of it are
                        // rejected. A later live row with the same uuid still replaces this
                        // marker.
                        account.MarkUuidSeen(row[0]);
                        continue;
                    }

                    account.AddMessage(parsedMessage);
                    // This slot is treated as the sender's secUid. AddContact ignores the call
                    // when SenderUid is null or blank.
                    if (row[4] is not null)
                    {
                        account.AddContact(parsedMessage.SenderUid, row[4]);
                    }
                }

                if (table is not null)
                {
                    // HasActivity becomes true once the message table has any uuid column, even if
                    // the table holds no rows. It is the gate for reading retained tables.
                    account.HasActivity |= MessageColumns[0].Any(table.Columns.ContainsKey);
                    if (scansBySource.TryGetValue(path, out var scan))
                    {
                        chatScans.Add((account, scan, table));
                    }

                    if (journalBySource.TryGetValue(path, out var rows))
                    {
                        foreach (var row in rows)
                        {
                            // Journal rows are applied after this database's live rows, so every
                            // live uuid from it is already in messageIndex and matching rows are
                            // skipped as recovered.
                            ApplyJournaledInsert(account, table, row.Values);
                        }
                    }
                }

                // The same retained table name is used on both platforms.
                var retainedTable = ReadTable(connection, global::Resources.Messages.Bfc());
                if (retainedTable is not null)
                {
                    chatDatabases.Add((account, preparation, retainedTable));
                }
            }
            catch (SqliteException ex)
            {
                // A SqliteException skips the rest of this database and is recorded as a note;
                // other exception types propagate.
                AddNote(notes, preparation, ex);
            }
        }

        // This runs after every live table has been read, so HasTraceOf sees all contacts, members
        // and live messages. Messages recovered from retained tables and scans are not yet present
        // at this point.
        ApplyAccountLevelEvidence(accounts, accountLevelEvidence);

        foreach (var (account, staging, retainedTable) in chatDatabases)
        {
            if (!account.HasActivity)
            {
                continue;
            }

            try
            {
                // PreparedPath is non-null here, because only databases with a prepared path were
                // added to chatDatabases.
                using var connection = DouyinDatabaseDecryptor.OpenReadOnlyConnection(staging.PreparedPath!, SqliteOpenMode.ReadOnly);
                foreach (var row in ReadRows(connection, retainedTable, RetainedMessageColumns, cancellationToken))
                {
                    if (row[0] is not { } uuid || row[1] is not { } conversationId)
                    {
                        continue;
                    }

                    var body = row[4];
                    if (body is null)
                    {
                        continue;
                    }

                    // The positional arguments leave the second id, sender and raw content null,
                    // set outgoing to false, and pass true in the deleted position that
                    // BuildMessage also uses.
                    account.AddRecoveredMessage(new DouyinMessage(
                        uuid,
                        null,
                        conversationId,
                        null,
                        false,
                        IntegerValue(row[2]),
                        TimestampValue(row[3]),
                        body,
                        null,
                        true,
                        global::Resources.Messages.BfD()));
                }
            }
            catch (SqliteException ex)
            {
                AddNote(notes, staging, ex);
            }
        }

        foreach (var (account, report, table) in chatScans)
        {
            foreach (var candidate in report.Candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Candidate values are indexed by the live table's column positions, so a
                // candidate with a different column count cannot be mapped and is skipped.
                if (candidate.ColumnCount != table.Columns.Count)
                {
                    continue;
                }

                // A candidate must come from the live message table or from the one fixed
                // alternative table name.
                if (!candidate.TableName.Equals(table.TableName, StringComparison.OrdinalIgnoreCase) &&
                    candidate.TableName != global::Resources.Messages.SI())
                {
                    continue;
                }

                // This rebuilds the slots in MessageColumns order by looking up each alternative's
                // position in the live schema. The first non-null value wins, which matches the
                // coalescing that ReadRows performs.
                var values = MessageColumns
                    .Select(columns => columns
                        .Where(table.Columns.ContainsKey)
                        .Select(column => ColumnText(candidate.Values[table.Columns[column]]))
                        .FirstOrDefault(static value => value is not null))
                    .ToArray();
                var message = BuildMessage(account.SelfUid, values);
                // A candidate is kept only if it has a uuid and its conversation id starts with
                // one of the two prefixes that BuildConversation treats as single or group. This
                // drops fragments that do not look like messages.
                if (message?.MsgUuid is null ||
                    (!message.ConversationId.StartsWith(global::Resources.Messages.Bfd(), StringComparison.Ordinal) &&
                     !message.ConversationId.StartsWith(global::Resources.Messages.BfE(), StringComparison.Ordinal)))
                {
                    continue;
                }

                account.AddRecoveredMessage(message with
                {
                    IsDeleted = true,
                    RecoverySource = global::Resources.Messages.zX()
                });
            }
        }

        return accounts.Values.Select(static a => a.Build()).ToArray();
    }

    /// <summary>
    /// Turns one MessageColumns-shaped row into a message, or returns null when the conversation id
    /// is missing. The message is outgoing only when SelfUid is non-empty and equals the sender. A
    /// created time of 0 falls back to the second time slot, and empty formatted text becomes null.
    /// </summary>
    private static DouyinMessage? BuildMessage(string selfUid, string?[] row)
    {
        var conversationId = row[2];
        if (conversationId is null)
        {
            return null;
        }

        var isDeleted = IsTrue(row[9]);
        var createdAt = TimestampValue(row[6]);
        var formatted = DouyinMessageContentFormatter.FormatContent(IntegerValue(row[5]), row[8], isDeleted);
        return new DouyinMessage(
            row[0],
            row[1],
            conversationId,
            row[3],
            selfUid.Length > 0 && row[3] == selfUid,
            IntegerValue(row[5]),
            createdAt != 0L ? createdAt : TimestampValue(row[7]),
            formatted.DisplayText.Length == 0 ? null : formatted.DisplayText,
            row[8],
            isDeleted,
            isDeleted ? global::Resources.Messages.Bfe() : null);
    }

    /// <summary>
    /// Values are positional by schema column index, so a row whose length differs from the live
    /// column count is ignored.
    /// </summary>
    private static void ApplyJournaledInsert(AccountBuilder account, TableSchema table, object[] values)
    {
        if (values.Length != table.Columns.Count)
        {
            return;
        }

        // Each slot takes the first alternative column whose formatted value is not null,
        // mirroring ReadRows and the scan mapping.
        var row = MessageColumns
            .Select(columns => columns
                .Where(table.Columns.ContainsKey)
                .Select(column => RowExtractor.FormatValue(values[table.Columns[column]]))
                .FirstOrDefault(static value => value is not null))
            .ToArray();
        var message = BuildMessage(account.SelfUid, row);
        if (message?.MsgUuid is null)
        {
            return;
        }

        // This applies the same prefix filter as scan candidates, so journal rows that are not
        // messages are dropped.
        if (!message.ConversationId.StartsWith(global::Resources.Messages.Bfd(), StringComparison.Ordinal) &&
            !message.ConversationId.StartsWith(global::Resources.Messages.BfE(), StringComparison.Ordinal))
        {
            return;
        }

        account.AddRecoveredMessage(message with
        {
            IsDeleted = true,
            RecoverySource = global::Resources.Messages.BfF()
        });
    }

    /// <summary>
    /// The query returns one row per column: field 0 gives the position and field 1 the name. Names
    /// are matched case-insensitively. A table that yields no columns, including a missing one,
    /// returns null, which every caller treats as "skip".
    /// </summary>
    private static TableSchema? ReadTable(SqliteConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = global::Resources.Messages.xY() + tableName + global::Resources.Messages.xy();
        using var reader = command.ExecuteReader();
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            columns.Add(reader.GetString(1), reader.GetInt32(0));
        }

        return columns.Count == 0 ? null : new TableSchema(tableName, columns);
    }

    /// <summary>
    /// The method is a lazy iterator: the query runs only when enumeration starts. The connection
    /// must therefore stay open until enumeration finishes, which every caller ensures by
    /// enumerating inside its using block.
    /// </summary>
    private static IEnumerable<string?[]> ReadRows(
        SqliteConnection connection,
        TableSchema? table,
        string[][] columns,
        CancellationToken cancellationToken)
    {
        if (table is null)
        {
            yield break;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Each slot becomes a single select expression. With no matching column, a fixed
        // expression is used; with one column, that column; with several, they are joined inside a
        // wrapper. Every slot keeps its position, so each row always has columns.Length entries.
        var selected = columns.Select(candidates =>
        {
            var present = candidates
                .Where(table.Columns.ContainsKey)
                .Select(static name => global::Resources.Messages.bIv() + name + global::Resources.Messages.bIW())
                .ToArray();
            return present.Length switch
            {
                0 => global::Resources.Messages.yd(),
                1 => present[0],
                _ => global::Resources.Messages.aBR() + string.Join(global::Resources.Messages.eU(), present) + global::Resources.Messages.cr()
            };
        }).ToArray();

        using var command = connection.CreateCommand();
        command.CommandText =
            $"{(global::Resources.Messages.SG())}{string.Join(global::Resources.Messages.eU(), selected)}{(global::Resources.Messages.yA())}{table.TableName}{(global::Resources.Messages.nW())}";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = new string?[columns.Length];
            for (var index = 0; index < row.Length; index++)
            {
                var value = reader.GetValue(index);
                // DBNull becomes null, and a blob becomes strict UTF-8 text or null. Any other
                // value is converted with the invariant culture, so a real such as 1.5 always
                // keeps a '.' separator.
                row[index] = value is DBNull
                    ? null
                    : value is byte[] bytes
                        ? DecodeUtf8(bytes)
                        : Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            yield return row;
        }
    }

    /// <summary>
    /// Text is preferred over integer, and integer over real. The result is null when the value has
    /// none of the three.
    /// </summary>
    private static string? ColumnText(SqliteDeletedColumnValue value) =>
        value.Text
        ?? value.Integer?.ToString(CultureInfo.InvariantCulture)
        ?? value.Real?.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, non-integer text such as "2.0", and values outside the int range all give 0.
    /// </summary>
    private static int IntegerValue(string? value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;

    /// <summary>
    /// A value is true if it is any non-zero integer or if it equals the fixed literal, ignoring
    /// case. Null is false.
    /// </summary>
    private static bool IsTrue(string? value) =>
        (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result != 0L) ||
        string.Equals(value, global::Resources.Messages.VZ(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Magnitudes below 1e11 are treated as seconds and scaled to milliseconds; for example
    /// "1234.5" becomes 1234500. Larger values are kept unchanged, fractional milliseconds are
    /// truncated by the cast, and unparsable or out-of-range input gives 0.
    /// </summary>
    private static long TimestampValue(string? value)
    {
        if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
        {
            return 0L;
        }

        if (result > -100000000000m && result < 100000000000m)
        {
            result *= 1000m;
        }

        return result >= long.MinValue && result <= long.MaxValue ? (long)result : 0L;
    }

    private static string? DecodeUtf8(byte[] bytes)
    {
        try
        {
            return StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// When isUrl is set, an absolute URI with one of the two accepted schemes is returned
    /// unchanged. Otherwise, or if that check fails, the value is parsed as JSON: one optional
    /// wrapper property is unwrapped, and the first string in the array property is returned. Text
    /// that is not JSON yields null.
    /// </summary>
    private static string? ReadAvatarUrl(string? value, bool isUrl)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (isUrl &&
            Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme == global::Resources.Messages.Bff() || uri.Scheme == global::Resources.Messages.BfG()))
        {
            return value;
        }

        try
        {
            using var document = JsonDocument.Parse(value);
            var element = document.RootElement;
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(global::Resources.Messages.Bfg(), out var inner))
            {
                element = inner;
            }

            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(global::Resources.Messages.Bew(), out var urls) &&
                urls.ValueKind == JsonValueKind.Array &&
                urls.GetArrayLength() > 0 &&
                urls[0].ValueKind == JsonValueKind.String)
            {
                return urls[0].GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Only the source file name and the SQLite error code go into the note.
    /// </summary>
    private static void AddNote(ICollection<string>? notes, SqliteShardPreparation preparation, SqliteException ex)
    {
        if (notes != null)
        {
            notes.Add($"{Path.GetFileName(preparation.SourcePath)}{(global::Resources.Messages.BfH())}{ex.SqliteErrorCode}{(global::Resources.Messages.jM())}");
        }
    }

    /// <summary>
    /// Slots map to AddContact as uid, secUid, display name, remark and avatar. The avatar comes
    /// from the URL slot first and from the JSON slot otherwise.
    /// </summary>
    private static void ReadAccountLevelEvidence(SqliteConnection connection, AccountBuilder account, CancellationToken cancellationToken)
    {
        foreach (var tableName in ProfileTables)
        {
            foreach (var row in ReadRows(connection, ReadTable(connection, tableName), ProfileColumns, cancellationToken))
            {
                account.AddContact(
                    row[0],
                    row[1],
                    DisplayName(row[2], row[5]),
                    row[3],
                    ReadAvatarUrl(row[4], isUrl: true) ?? ReadAvatarUrl(row[5], isUrl: false));
            }
        }
    }

    /// <summary>
    /// This uses the same row mapping as ReadAccountLevelEvidence, but collects the records for
    /// ResolveOwner instead of assigning them to an account.
    /// </summary>
    private static void AddAccountLevelEvidence(SqliteConnection connection, List<ContactRecord> evidence, CancellationToken cancellationToken)
    {
        foreach (var tableName in ProfileTables)
        {
            foreach (var row in ReadRows(connection, ReadTable(connection, tableName), ProfileColumns, cancellationToken))
            {
                evidence.Add(new ContactRecord(
                    row[0],
                    row[1],
                    DisplayName(row[2], row[5]),
                    row[3],
                    ReadAvatarUrl(row[4], isUrl: true) ?? ReadAvatarUrl(row[5], isUrl: false)));
            }
        }
    }

    /// <summary>
    /// Each record goes to the account ResolveOwner picks. A record with no single owner is
    /// dropped.
    /// </summary>
    private static void ApplyAccountLevelEvidence(
        Dictionary<(DouyinPlatform Platform, string AccountKey, string AccountDirectory), AccountBuilder> accounts,
        List<ContactRecord> evidence)
    {
        if (evidence.Count == 0 || accounts.Count == 0)
        {
            return;
        }

        var candidates = accounts.Values.ToArray();
        foreach (var record in evidence)
        {
            ResolveOwner(candidates, record.Uid)?.AddContact(record.Uid, record.SecUid, record.Nickname, record.Remark, record.AvatarUrl);
        }
    }

    /// <summary>
    /// Exactly one account with a trace of the uid wins. Several matches are ambiguous and give
    /// null. When there is no match or the uid is blank, the record falls back to the only account,
    /// if exactly one exists.
    /// </summary>
    private static AccountBuilder? ResolveOwner(IReadOnlyList<AccountBuilder> accounts, string? uid)
    {
        if (!string.IsNullOrWhiteSpace(uid))
        {
            var matches = accounts.Where(account => account.HasTraceOf(uid)).ToArray();
            if (matches.Length == 1)
            {
                return matches[0];
            }

            if (matches.Length > 1)
            {
                return null;
            }
        }

        return accounts.Count != 1 ? null : accounts[0];
    }

    /// <summary>
    /// A non-blank plain value is returned as is, without trimming. Otherwise the JSON is searched,
    /// and invalid JSON yields null.
    /// </summary>
    private static string? DisplayName(string? plain, string? json)
    {
        if (!string.IsNullOrWhiteSpace(plain))
        {
            return plain;
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            return FirstDisplayName(document.RootElement, 0);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// At each level the direct keys are checked before the nested objects. The search reaches at
    /// most depth 2, that is, the root plus two nested levels, and the result is trimmed.
    /// </summary>
    private static string? FirstDisplayName(JsonElement element, int depth)
    {
        if (element.ValueKind != JsonValueKind.Object || depth > 2)
        {
            return null;
        }

        foreach (var name in DisplayNameKeys)
        {
            if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }
        }

        foreach (var name in NestedProfileKeys)
        {
            if (element.TryGetProperty(name, out var nested) && nested.ValueKind == JsonValueKind.Object)
            {
                var found = FirstDisplayName(nested, depth + 1);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Columns maps each column name, case-insensitively, to its ordinal in the table.
    /// </summary>
    private sealed record TableSchema(string TableName, Dictionary<string, int> Columns);

    private sealed record ContactRecord(string? Uid, string? SecUid, string? Nickname, string? Remark, string? AvatarUrl);

    /// <summary>
    /// This is a mutable accumulator for one conversation. MessageCount and DeletedCount are filled
    /// only in Build.
    /// </summary>
    private sealed class ConversationState
    {
        public string? Title { get; set; }

        public bool IsGroup { get; set; }

        public bool IsFlagged { get; set; }

        public int MessageCount { get; set; }

        public int DeletedCount { get; set; }

        /// <summary>
        /// Maps member uid to the value from MemberColumns slot 3; only the first value per uid is
        /// kept.
        /// </summary>
        public Dictionary<string, string?> Members { get; } = new(StringComparer.Ordinal);
    }

    private sealed class AccountBuilder
    {
        private readonly DouyinPlatform platform;
        private readonly Dictionary<string, DouyinContact> contacts = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ConversationState> conversations = new(StringComparer.Ordinal);
        private readonly List<DouyinMessage> messages = new();
        /// <summary>
        /// Maps each uuid to its position in messages, or to -1 for uuids seen on rows that
        /// produced no message. AddRecoveredMessage treats any key in it as already seen.
        /// </summary>
        private readonly Dictionary<string, int> messageIndex = new(StringComparer.Ordinal);
        private readonly List<DouyinMessage> recoveredMessages = new();
        /// <summary>
        /// Keeps a second recovered copy of the same uuid, from another source, from being added.
        /// </summary>
        private readonly HashSet<string> recoveredUuids = new(StringComparer.Ordinal);

        public AccountBuilder(string selfUid, DouyinPlatform platform)
        {
            this.platform = platform;
            SelfUid = selfUid;
        }

        public string SelfUid { get; }

        public bool HasActivity { get; set; }

        public ConversationState GetOrAddConversation(string conversationId)
        {
            if (!conversations.TryGetValue(conversationId, out var conversation))
            {
                conversations.Add(conversationId, conversation = new ConversationState());
            }

            return conversation;
        }

        /// <summary>
        /// The first non-null value of each field wins across calls. For example, (u, null, "A")
        /// followed by (u, "s", "B") gives secUid "s" and nickname "A". A blank uid or the fixed
        /// excluded value is ignored.
        /// </summary>
        public void AddContact(string? uid, string? secUid, string? nickname = null, string? remark = null, string? avatarUrl = null)
        {
            if (string.IsNullOrWhiteSpace(uid) || uid == global::Resources.Messages.o())
            {
                return;
            }

            contacts.TryGetValue(uid, out var existing);
            contacts[uid] = new DouyinContact(
                uid,
                existing?.SecUid ?? secUid,
                existing?.Nickname ?? nickname,
                existing?.Remark ?? remark,
                existing?.AvatarUrl ?? avatarUrl);
        }

        /// <summary>
        /// Each call scans every collection linearly. Conversation ids count as a trace when any
        /// ':'-separated segment equals the uid.
        /// </summary>
        public bool HasTraceOf(string uid) =>
            contacts.ContainsKey(uid) ||
            messages.Any(message => message.SenderUid == uid) ||
            recoveredMessages.Any(message => message.SenderUid == uid) ||
            conversations.Values.Any(conversation => conversation.Members.ContainsKey(uid)) ||
            conversations.Keys.Any(conversationId => conversationId.Split(':').Any(part => part == uid));

        /// <summary>
        /// For a duplicate uuid, a live message replaces a stored deleted one; otherwise the first
        /// copy is kept. A -1 marker fails the index test, so the message is appended and the
        /// marker is replaced. Messages without a uuid are always appended.
        /// </summary>
        public void AddMessage(DouyinMessage message)
        {
            var uuid = message.MsgUuid;
            if (uuid != null)
            {
                if (messageIndex.TryGetValue(uuid, out var index) && index >= 0)
                {
                    if (messages[index].IsDeleted && !message.IsDeleted)
                    {
                        messages[index] = message;
                    }

                    return;
                }

                messageIndex[uuid] = messages.Count;
            }

            messages.Add(message);
        }

        public void MarkUuidSeen(string? uuid)
        {
            if (uuid != null)
            {
                // TryAdd keeps a real index that is already recorded from being overwritten by -1.
                messageIndex.TryAdd(uuid, -1);
            }
        }

        public void AddRecoveredMessage(DouyinMessage message)
        {
            var uuid = message.MsgUuid;
            // A message is rejected when its uuid is null, already seen live, or already
            // recovered. Because only live uuids are in messageIndex, live rows must be added
            // before recovered ones for this check to hold.
            if (uuid != null && !messageIndex.ContainsKey(uuid) && recoveredUuids.Add(uuid))
            {
                recoveredMessages.Add(message);
            }
        }

        /// <summary>
        /// A message whose conversation id never appeared in a conversation table still gets a
        /// conversation, created here.
        /// </summary>
        public DouyinAccountResult Build()
        {
            foreach (var message in messages.Concat(recoveredMessages))
            {
                var conversation = GetOrAddConversation(message.ConversationId);
                if (message.IsDeleted)
                {
                    conversation.DeletedCount++;
                }
                else
                {
                    conversation.MessageCount++;
                }
            }

            return new DouyinAccountResult(
                SelfUid,
                platform,
                contacts.Values.ToArray(),
                conversations.Select(pair => BuildConversation(pair.Key, pair.Value)).ToArray(),
                messages.ToArray(),
                recoveredMessages.ToArray());
        }

        /// <summary>
        /// An id with the single-chat prefix is never treated as a group, even if its state is
        /// flagged as one. For a four-part single id with self as part 2 or part 3, the other part
        /// is the peer; for example, parts[2]="100" with self "100" and parts[3]="200" gives peer
        /// "200". Otherwise the peer is the sole non-self member, and without a SelfUid there is no
        /// peer.
        /// </summary>
        private DouyinConversation BuildConversation(string conversationId, ConversationState state)
        {
            string? peerUid = null;
            var isSingle = conversationId.StartsWith(global::Resources.Messages.Bfd(), StringComparison.Ordinal);
            var isGroup = !isSingle && (state.IsGroup || conversationId.StartsWith(global::Resources.Messages.BfE(), StringComparison.Ordinal));
            if (SelfUid.Length > 0 && !isGroup)
            {
                var parts = conversationId.Split(':');
                if (isSingle && parts.Length == 4)
                {
                    peerUid = parts[2] == SelfUid ? parts[3] : parts[3] == SelfUid ? parts[2] : null;
                }

                if (peerUid == null)
                {
                    // Take(2) is enough to tell whether exactly one other member exists.
                    var others = state.Members.Keys.Where(uid => uid != SelfUid).Take(2).ToArray();
                    if (others.Length == 1)
                    {
                        peerUid = others[0];
                    }
                }
            }

            var title = state.Title;
            if (!string.IsNullOrWhiteSpace(peerUid))
            {
                contacts.TryGetValue(peerUid, out var contact);
                state.Members.TryGetValue(peerUid, out var memberName);
                // A stored title is kept. Only when there is none does the title fall back to the
                // peer's remark, then nickname, then member value.
                title ??= contact?.Remark ?? contact?.Nickname ?? memberName;
            }

            return new DouyinConversation(conversationId, title, peerUid, isGroup, state.IsFlagged, state.MessageCount, state.DeletedCount);
        }
    }
}
