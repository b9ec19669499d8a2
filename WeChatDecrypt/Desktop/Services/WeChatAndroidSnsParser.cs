/*
 * Reads an Android SNS SQLite database read-only into an SnsImportResult. ParseAsync checks the
 * account key and runs Parse on the thread pool. Parse opens the file inside one deferred
 * transaction, runs the quick_check and encoding checks, then calls ParseTable for the timeline
 * table and then for the interaction table. ParseTable checks the table and its columns, selects
 * each column's storage class, byte length and size-capped value, and passes each row through
 * ReadRow and a row parser whose protobuf helpers throw ParseException, recorded as a per-row
 * rejection. The timeline pass must run first because it fills the dictionary the interaction pass
 * links against, and a byte counter passed by ref caps both tables together.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core.Qq;
using WireField = WeChatDecrypt.Recovery.Core.Qq.QqProtobuf.Field;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 以只读方式解析 Android SnsMicroMsg.db 中的朋友圈时间线表与互动表。按列名读取，
/// 并以严格的 protobuf 有线编码校验各缓冲区字段。
/// </summary>
public static class WeChatAndroidSnsParser
{
    /// <summary>
    /// Rows beyond this count are never selected; ParseTable records them as rejected before
    /// reading the table.
    /// </summary>
    public const int MaximumRowsPerTable = 100_000;
    /// <summary>
    /// Byte cap per blob cell, enforced twice: the SQL CASE returns NULL above it, and ReadRow
    /// rejects the row from the reported length.
    /// </summary>
    public const int MaximumBlobBytes = 1_048_576;
    public const int MaximumTextBytes = 262_144;
    /// <summary>
    /// Cap on occurrences of one repeated protobuf field, checked in RepeatedBytes.
    /// </summary>
    public const int MaximumChildrenPerRow = 4_096;
    /// <summary>
    /// Shared by both tables through the ref counter: 128 × 1,048,576 = 134,217,728 bytes.
    /// </summary>
    public const long MaximumTotalPayloadBytes = 128L * 1_048_576L;

    /// <summary>
    /// Written as SourceDatabasePath on every record; the real full path is kept only on the
    /// result.
    /// </summary>
    private const string Evidence = "wechat-android/SnsMicroMsg.db";
    /// <summary>
    /// Strict decoding throws DecoderFallbackException on malformed bytes, and ParseTable turns
    /// that into a single-row rejection for invalid UTF-8.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// The order of these arrays sets the order of the SELECT projections, and ReadRow walks the
    /// columns in that same order, so both sides must stay in step.
    /// </summary>
    private static readonly string[] TimelineColumns = ["id", "createTime", "type"];
    private static readonly string[] TimelineTextColumns = ["userName"];
    private static readonly string[] TimelineBlobColumns = ["attrBuf", "curActionBuf"];
    private static readonly string[] InteractionColumns = ["topic", "id", "isUnread", "createTime", "type", "action", "from64CommentId", "commentflag"];
    private static readonly string[] InteractionTextColumns = ["fromUserName", "clientId"];
    private static readonly string[] InteractionBlobColumns = ["curActionBuf", "refActionBuf"];

    /// <exception cref="ArgumentException">账号隔离键为空。</exception>
    public static Task<SnsImportResult> ParseAsync(string dbPath, SnsParseContext context, CancellationToken cancellationToken = default)
    {
        // A whitespace-only isolation key is rejected here, before any database work starts.
        ArgumentNullException.ThrowIfNull(context);
        if (string.IsNullOrWhiteSpace(context.AccountIsolationKey)) throw new ArgumentException(AppText.SnsAccountIsolationKeyRequired, nameof(context));
        // The token goes to Task.Run as well, so a cancellation before the delegate starts leaves
        // the task cancelled without calling Parse.
        return Task.Run(() => Parse(dbPath, context.AccountIsolationKey, cancellationToken), cancellationToken);
    }

    /// <exception cref="OperationCanceledException">取消检查</exception>
    private static SnsImportResult Parse(string dbPath, string accountIsolationKey, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A blank or missing path gives an Unavailable result instead of an exception.
        if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath)) return SnsImportResult.Unavailable(dbPath ?? string.Empty, accountIsolationKey, AppText.SnsAndroidMicroMsgDbRequired);

        // Both tables are registered before any I/O, so their stats exist even when parsing stops
        // early, and the catch block below can walk them.
        var result = new SnsImportResult { AccountIsolationKey = accountIsolationKey, SourcePhysicalDatabasePath = Path.GetFullPath(dbPath) };
        result.AddTable(SnsMicroMsgSchemaV1.TimelineTable);
        result.AddTable(SnsMicroMsgSchemaV1.InteractionTable);
        try
        {
            // Pooling is off, so disposing closes the underlying connection and its file handle.
            // DefaultTimeout is in seconds and bounds waits on a locked file.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = result.SourcePhysicalDatabasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 5 }.ToString());
            connection.Open();
            // A deferred transaction takes its read lock at the first statement and holds it, so
            // every later query reads the same snapshot of the file.
            using var transaction = connection.BeginTransaction(deferred: true);
            using (var command = Command(connection, transaction, "PRAGMA quick_check"))
            {
                // The raw quick_check text is kept, and QuickCheckPassed decides whether the run
                // continues.
                result.QuickCheckResult = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
            }
            if (!result.QuickCheckPassed)
            {
                result.ErrorReason = AppText.SnsAndroidSQLiteCheckFailed;
                return result;
            }
            using (var command = Command(connection, transaction, "PRAGMA encoding"))
            {
                // Text columns are later cast to BLOB and decoded as UTF-8, so a database in any
                // other encoding, or one returning a non-string, is stopped before any table is
                // read.
                if (command.ExecuteScalar() is not string encoding || !string.Equals(encoding, SnsMicroMsgSchemaV1.Utf8Encoding, StringComparison.OrdinalIgnoreCase))
                {
                    result.ErrorReason = AppText.SnsAndroidSQLiteEncodingUnsupported;
                    return result;
                }
            }

            // Keyed by tid. The timeline pass fills it and the interaction pass only reads it to
            // set the association fields.
            var timelineRecords = new Dictionary<long, SnsTimelineRecord>();
            long totalPayloadBytes = 0;
            ParseTable(connection, transaction, SnsMicroMsgSchemaV1.TimelineTable, TimelineColumns, TimelineTextColumns, TimelineBlobColumns,
                result, timelineRecords, ref totalPayloadBytes, cancellationToken);
            ParseTable(connection, transaction, SnsMicroMsgSchemaV1.InteractionTable, InteractionColumns, InteractionTextColumns, InteractionBlobColumns,
                result, timelineRecords, ref totalPayloadBytes, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not turned into an error reason by the filter
            // below.
            throw;
        }
        catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only the listed exception types are absorbed; any other exception propagates to the
            // caller.
            result.ErrorReason = AppText.SnsAndroidParseFailedPrefix + exception.GetType().Name;
            foreach (var table in result.Tables.Values)
            {
                // Rows neither parsed nor rejected yet are counted as rejected. Example: RawRows
                // 10, ParsedRows 4, RejectedRows 1 gives 5. A table that was never reached has
                // RawRows 0 and adds 0.
                result.RecordRejection(table.TableName, AppText.SnsAndroidParseTableFailed, table.RawRows - table.ParsedRows - table.RejectedRows);
            }
        }
        return result;
    }

    private static void ParseTable(SqliteConnection connection, SqliteTransaction transaction, string tableName, string[] integerColumns, string[] textColumns, string[] blobColumns,
        SnsImportResult result, Dictionary<long, SnsTimelineRecord> timelineRecords, ref long totalPayloadBytes, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var stats = result.ForTable(tableName);
        // The table name is bound as a parameter for the sqlite_master lookup. The count is 1 only
        // when a table of exactly that name exists.
        using (var command = Command(connection, transaction, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $table"))
        {
            command.Parameters.AddWithValue("$table", tableName);
            stats.Exists = (long)command.ExecuteScalar()! == 1;
        }
        if (!stats.Exists)
        {
            stats.ErrorReason = AppText.SnsAndroidTableMissing;
            return;
        }
        long rawRows;
        using (var command = Command(connection, transaction, "SELECT COUNT(*) FROM " + tableName))
        {
            rawRows = (long)command.ExecuteScalar()!;
            // Above this bound the whole result gets an error reason and the table is left with
            // RawRows unset. Below it, the checked cast to int cannot overflow.
            if (rawRows > 1_073_741_823) { result.ErrorReason = AppText.SnsAndroidRawRowsExceedLimit; return; }
            stats.RawRows = checked((int)rawRows);
        }
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Column 1 of table_info is the column name. The set ignores case, matching how SQLite
        // treats column names.
        using (var command = Command(connection, transaction, "PRAGMA main.table_info(" + tableName + ")"))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read()) columns.Add(reader.GetString(1));
        }
        // Collects every expected column that is absent, so the stats can list them all at once
        // before all rows are rejected.
        var requiredColumns = integerColumns.Concat(textColumns).Concat(blobColumns).Where(column => !columns.Contains(column)).ToArray();
        if (requiredColumns.Length > 0)
        {
            stats.SetMissingColumns(requiredColumns);
            stats.ErrorReason = AppText.SnsAndroidTableSchemaIncompatible;
            result.RecordRejection(tableName, AppText.SnsAndroidTableSchemaIncompatible, stats.RawRows);
            return;
        }
        stats.SchemaValid = true;
        // Rows past the limit are rejected up front, and parsing continues over the first
        // MaximumRowsPerTable rows by id. Example: 100,250 raw rows records 250 rejections here.
        if (stats.RawRows > MaximumRowsPerTable) { stats.ErrorReason = AppText.SnsAndroidTableOverLimit; result.RecordRejection(tableName, AppText.SnsAndroidTableOverLimit, stats.RawRows - MaximumRowsPerTable); }

        // Projection layout: index 0 is id, then two entries per integer column (typeof, value)
        // and three per text or blob column (typeof, byte length, value). The timeline table
        // yields 1 + 3·2 + 3·3 = 16 columns.
        var projections = new List<string> { "id" };
        foreach (var column in integerColumns)
        {
            projections.Add("typeof(" + column + ")");
            // Non-integer cells come back as NULL, so the reader never converts a real or a text
            // value into a long.
            projections.Add("CASE WHEN typeof(" + column + ") = 'integer' THEN " + column + " END");
        }
        foreach (var column in textColumns.Concat(blobColumns))
        {
            var maximum = textColumns.Contains(column) ? MaximumTextBytes : MaximumBlobBytes;
            var storageClass = textColumns.Contains(column) ? SnsMicroMsgSchemaV1.StorageTextClass : SnsMicroMsgSchemaV1.StorageBlobClass;
            projections.Add("typeof(" + column + ")");
            // Casting to BLOB first makes length() count bytes rather than characters for text
            // cells.
            projections.Add("length(CAST(" + column + " AS BLOB))");
            // The value is returned only when the storage class matches and the size is within the
            // cap. Oversized or mistyped data is therefore never loaded, and ReadRow rejects the
            // row from the typeof and length columns instead.
            projections.Add("CASE WHEN typeof(" + column + ") = '" + storageClass + "' AND length(CAST(" + column + " AS BLOB)) <= " + maximum + " THEN CAST(" + column + " AS BLOB) END");
        }
        // Ordering by id fixes which rows fall inside the row limit.
        using var selected = Command(connection, transaction, "SELECT " + string.Join(',', projections) + " FROM " + tableName + " ORDER BY id LIMIT " + MaximumRowsPerTable);
        using var rows = selected.ExecuteReader();
        // Canonical identities are tracked per table call, so a duplicate is detected only within
        // the same table.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        while (rows.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Every exception caught below rejects just this row, and the loop moves on to the
                // next one.
                var row = ReadRow(rows, integerColumns, textColumns, blobColumns, ref totalPayloadBytes);
                var warnings = new List<string>();
                if (tableName == SnsMicroMsgSchemaV1.TimelineTable)
                {
                    var timeline = ParseTimelineRow(row, result.AccountIsolationKey, warnings);
                    // The timeline identity is derived from tid alone, so this check catches a
                    // repeated tid before timelineRecords.Add, which would throw on a repeated
                    // key.
                    if (!identities.Add(timeline.CanonicalIdentity)) throw Reject(AppText.SnsAndroidTimelineDuplicate);
                    result.AddTimeline(timeline);
                    timelineRecords.Add(timeline.Tid, timeline);
                }
                else
                {
                    var interaction = ParseInteractionRow(row, result.AccountIsolationKey, timelineRecords, warnings);
                    if (!identities.Add(interaction.CanonicalIdentity)) throw Reject(AppText.SnsAndroidInteractionDuplicate);
                    result.AddInteraction(interaction);
                }
                // Each distinct warning is counted once per row, however many times the row raised
                // it.
                foreach (var warning in warnings.Distinct(StringComparer.Ordinal)) result.RecordWarning(warning, 1);
            }
            catch (ParseException exception) { result.RecordRejection(tableName, exception.Message, 1); }
            catch (System.Text.DecoderFallbackException) { result.RecordRejection(tableName, AppText.SnsAndroidTextInvalidUtf8, 1); }
            catch (OverflowException) { result.RecordRejection(tableName, AppText.SnsAndroidNumericOutOfRange, 1); }
            // The counter is checked after every row, whether it was accepted or rejected. Once
            // over the cap, the remaining rows are rejected in bulk and the table stops. Because
            // the counter is shared, an overflow during the timeline pass makes the interaction
            // pass reject its first row and stop.
            if (totalPayloadBytes > MaximumTotalPayloadBytes)
            {
                stats.ErrorReason = AppText.SnsAndroidTotalPayloadOverLimit;
                result.RecordRejection(tableName, AppText.SnsAndroidTotalPayloadOverLimit, stats.RawRows - stats.ParsedRows - stats.RejectedRows);
                return;
            }
        }
    }

    /// <exception cref="Exception">fail closed 行检查</exception>
    private static RowData ReadRow(SqliteDataReader reader, string[] integerColumns, string[] textColumns, string[] blobColumns, ref long totalPayloadBytes)
    {
        var row = new RowData();
        // Projection 0 is the id column, which becomes the SourceRowId and LocalId.
        row.SetRowId(reader.GetInt64(0));
        var index = 1;
        foreach (var column in integerColumns)
        {
            // Each integer column uses two projections: its typeof must be 'integer', otherwise
            // the row is rejected, and then its value is read.
            if (reader.GetString(index++) != SnsMicroMsgSchemaV1.StorageIntegerClass) throw Reject(AppText.SnsAndroidNumericOutOfRange);
            row.GetIntegerColumns().Add(column, reader.GetInt64(index++));
        }
        foreach (var column in textColumns.Concat(blobColumns))
        {
            bool text = textColumns.Contains(column);
            var storageClass = reader.GetString(index++);
            // A NULL cell has a NULL length, which is counted as 0 bytes.
            var length = reader.IsDBNull(index) ? 0L : reader.GetInt64(index);
            index++;
            var maximum = text ? MaximumTextBytes : MaximumBlobBytes;
            // The size is checked before the storage class, so an oversized cell of the wrong
            // class reports the size limit.
            if (length > maximum) throw Reject(text ? AppText.SnsAndroidTextOverLimit : AppText.SnsAndroidBlobOverLimit);
            // NULL is accepted for both text and blob columns and becomes an empty string or
            // array. Non-empty values are enforced later by Required or ParseMessage.
            if (storageClass != SnsMicroMsgSchemaV1.StorageNullClass && storageClass != (text ? SnsMicroMsgSchemaV1.StorageTextClass : SnsMicroMsgSchemaV1.StorageBlobClass))
                throw Reject(text ? AppText.SnsAndroidScalarTextHasInvalidStorageClass : AppText.SnsAndroidBlobHasInvalidStorageClass);
            // Bytes are added to the running total before the value is read, so the cap also
            // bounds memory.
            totalPayloadBytes += length;
            if (totalPayloadBytes > MaximumTotalPayloadBytes) throw Reject(AppText.SnsAndroidTotalPayloadOverLimit);
            // The earlier checks already rejected any cell the SQL CASE blanked out, so NULL here
            // can only mean a real SQL NULL.
            var value = reader.IsDBNull(index) ? [] : (byte[])reader.GetValue(index);
            index++;
            // DecodeText applies the text cap and strict UTF-8. Its DecoderFallbackException is
            // caught in ParseTable.
            if (text) row.GetTextColumns().Add(column, DecodeText(value)); else row.GetBlobColumns().Add(column, value);
        }
        return row;
    }

    /// <exception cref="Exception">fail closed protobuf 与列契约验证</exception>
    private static SnsTimelineRecord ParseTimelineRow(RowData row, string accountIsolationKey, List<string> warnings)
    {
        // The scalar columns are checked first: createTime must be in the ValidateUnix range,
        // userName must not be blank, id must be non-zero, and type must fit an int or an
        // OverflowException rejects the row.
        var tid = row.GetIntegerColumns()["id"];
        var publishedAt = ValidateUnix(row.GetIntegerColumns()["createTime"]);
        var username = Required(row.GetTextColumns()["userName"]);
        if (tid == 0) throw Reject(AppText.SnsAndroidIdIsNull);
        var contentType = checked((int)row.GetIntegerColumns()["type"]);

        // attrBuf must be non-empty and correctly wire-encoded.
        var attrBuf = ParseMessage(row.GetBlobColumns()["attrBuf"], expectEmpty: true);
        // Field 1 is a decimal string. NumberStyles.None rejects signs and whitespace, and the
        // ulong-to-long comparison lets a negative tid match its unsigned decimal form (see
        // ToUInt).
        if (!ulong.TryParse(Required(Text(attrBuf, 1)), NumberStyles.None, CultureInfo.InvariantCulture, out var declaredTid) || (long)declaredTid != tid) throw Reject(AppText.SnsAndroidAttrBufferIdentityMismatch);
        if (!string.Equals(Required(Text(attrBuf, 2)), username, StringComparison.Ordinal)) throw Reject("Android 朋友圈 attrBuf 用户名与记录不一致");
        // Field 4 must be present, but a value that differs from createTime only adds a warning.
        WarnOnUnixMismatch(ReadUInt64(attrBuf, 4, required: true), publishedAt, AppText.SnsAndroidAttrBufferCreateTimeMismatch, warnings);
        var content = Text(attrBuf, 5);
        // Field 8 is a nested message, read through Bytes. Field 2 inside it, when present, must
        // equal the type column.
        var contentDesc = Bytes(attrBuf, 8);
        int? declaredContentType = ReadInt32(contentDesc, 2);
        if (declaredContentType is not null && declaredContentType.Value != contentType) throw Reject(AppText.SnsAndroidDeclaredTypeMismatch);
        var title = Text(contentDesc, 3);
        var resources = ParseResources(contentDesc);

        var nickname = string.Empty;
        int? declaredLikeCount = null;
        int? declaredCommentCount = null;
        IReadOnlyList<SnsTimelineInteractionRecord> likes = [];
        IReadOnlyList<SnsTimelineInteractionRecord> comments = [];
        // curActionBuf may be empty. In that case the nickname stays empty, the declared counts
        // stay null and the like and comment lists stay empty.
        var curActionBuf = ParseMessage(row.GetBlobColumns()["curActionBuf"], expectEmpty: false);
        if (curActionBuf.Count > 0)
        {
            // Field 1 must equal the tid compared as ulong, and field 2 must equal userName
            // exactly.
            if (ReadUInt64(curActionBuf, 1, required: true) != (ulong)tid) throw Reject(AppText.SnsAndroidActionBufferIdentityMismatch);
            if (!string.Equals(Required(Text(curActionBuf, 2)), username, StringComparison.Ordinal)) throw Reject(AppText.SnsAndroidActionBufferUserMismatch);
            nickname = Text(curActionBuf, 3);
            WarnOnUnixMismatch(ReadUInt64(curActionBuf, 4), publishedAt, AppText.SnsAndroidActionBufferCreateTimeMismatch, warnings);
            declaredLikeCount = ReadInt32(curActionBuf, 7);
            declaredCommentCount = ReadInt32(curActionBuf, 10);
            // Likes come from repeated field 9 with type 1, and comments from field 12 with type
            // 2.
            likes = ParseTimelineInteractions(curActionBuf, 9, 1);
            comments = ParseTimelineInteractions(curActionBuf, 12, 2);
            // Two declared counts are compared with each parsed list: fields 7 and 8 for likes, 10
            // and 11 for comments. If either one differs, a warning is added.
            WarnOnCountMismatch(declaredLikeCount, ReadInt32(curActionBuf, 8), likes.Count, AppText.SnsAndroidLikeCountMismatch, warnings);
            WarnOnCountMismatch(declaredCommentCount, ReadInt32(curActionBuf, 11), comments.Count, AppText.SnsAndroidCommentCountMismatch, warnings);
        }
        // Title fallback order is the field 3 title, then the body cut to 160 UTF-16 characters,
        // then the nickname, then the username. Example: a 300-character body with no title gives
        // its first 160 characters.
        if (title.Length == 0) title = content.Length > 0 ? content[..Math.Min(content.Length, 160)] : nickname.Length > 0 ? nickname : username;
        return new SnsTimelineRecord
        {
            AccountIsolationKey = accountIsolationKey, Tid = tid, TidUnsigned = ToUInt(tid), Username = username, Nickname = nickname,
            PublishedAtUnix = publishedAt, PublishedAtUtc = DateTimeOffset.FromUnixTimeSeconds(publishedAt), ContentType = contentType, Title = title, Body = content,
            Resources = resources, DeclaredLikeCount = declaredLikeCount, DeclaredCommentCount = declaredCommentCount, Likes = likes, Comments = comments,
            Keywords = Distinct([username, nickname, title, .. likes.Concat(comments).SelectMany(item => new[] { item.Username, item.Nickname, item.Content, item.ReplyUsername })]),
            Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray(), CanonicalIdentity = "android-sns-timeline-v1:" + ToUInt(tid),
            SourceDatabasePath = Evidence, SourceTable = SnsMicroMsgSchemaV1.TimelineTable, SourceRowId = row.GetRowId()
        };
    }

    /// <summary>
    /// Ordinals follow list position: an optional article link from field 4 comes first, then one
    /// image entry per field 5 sub-message. With a link and two media, the ordinals are 0, 1 and 2.
    /// </summary>
    private static List<SnsResourceRecord> ParseResources(List<WireField> contentDesc)
    {
        var resources = new List<SnsResourceRecord>();
        var articleUrl = Url(Text(contentDesc, 4));
        if (articleUrl.Length > 0) resources.Add(new SnsResourceRecord { Ordinal = resources.Count, Kind = "article-link", Url = articleUrl, Title = Text(contentDesc, 3), LocationStatus = AppText.SnsResourceSourceRecorded });
        foreach (var mediaField in RepeatedBytes(contentDesc, 5))
        {
            var media = ParseMessage(mediaField.Bytes);
            // Url rejects the whole row for any non-empty value that is not an absolute http or
            // https address.
            var url = Url(Text(media, 4));
            var thumbnail = Url(Text(media, 6));
            resources.Add(new SnsResourceRecord
            {
                Ordinal = resources.Count,
                Kind = "image",
                MediaId = Text(media, 1),
                MediaType = ReadInt32(media, 2),
                Url = url,
                ThumbnailUrl = thumbnail,
                AndroidStorageFlags = ReadInt32(media, 24),
                LocationStatus = url.Length + thumbnail.Length == 0 ? AppText.SnsResourceLocationUnresolved : AppText.SnsResourceSourceRecorded
            });
        }
        return resources;
    }

    /// <summary>
    /// Each repeated entry becomes one record whose kind is set by expectedType, 1 for a like and 2
    /// for a comment.
    /// </summary>
    private static IReadOnlyList<SnsTimelineInteractionRecord> ParseTimelineInteractions(List<WireField> action, int field, int expectedType)
    {
        var results = new List<SnsTimelineInteractionRecord>();
        foreach (var raw in RepeatedBytes(action, field))
        {
            // An empty entry is rejected, so every like or comment must carry at least one field.
            var item = ParseMessage(raw.Bytes, expectEmpty: true);
            // The entry's type field 4 is optional, but when present it must match the list it
            // came from.
            if (ReadInt32(item, 4) is { } declaredType && declaredType != expectedType) throw Reject(AppText.SnsAndroidInteractionTypeMismatch);
            var declaredCreateTime = ReadUInt64(item, 6);
            // A missing or zero time stays 0. Any other value goes through a checked long cast and
            // then the Unix range check.
            var createdAt = declaredCreateTime is null or 0 ? 0 : ValidateUnix(checked((long)declaredCreateTime.Value));
            results.Add(new SnsTimelineInteractionRecord
            {
                Kind = expectedType == 1 ? "like" : "comment",
                Username = Required(Text(item, 1)),
                Nickname = Text(item, 2),
                Content = Text(item, 5),
                ReplyUsername = Text(item, 9),
                CreatedAtUnix = createdAt,
                CommentIdUnsigned = DecodeUInt64(item, 12, 7).ToString(CultureInfo.InvariantCulture),
                ReplyCommentIdUnsigned = DecodeUInt64(item, 11, 8).ToString(CultureInfo.InvariantCulture)
            });
        }
        return results;
    }

    /// <exception cref="Exception">fail closed reference、identity 与 protobuf 验证</exception>
    private static SnsInteractionRecord ParseInteractionRow(RowData row, string accountIsolationKey, IReadOnlyDictionary<long, SnsTimelineRecord> timelineRecords, List<string> warnings)
    {
        // topic holds the feed id and must be non-zero. Only type 1 (like) and type 2 (comment)
        // are accepted.
        var feedId = row.GetIntegerColumns()["topic"];
        var createdAt = ValidateUnix(row.GetIntegerColumns()["createTime"]);
        if (feedId == 0) throw Reject(AppText.SnsAndroidIdIsNull);
        var rawType = checked((int)row.GetIntegerColumns()["type"]);
        if (rawType is not 1 and not 2) throw Reject(AppText.SnsAndroidInteractionTypeUnsupported);
        // Both flag columns must hold exactly 0 or 1; any other value rejects the row.
        bool isUnread = ReadFlag(row.GetIntegerColumns()["isUnread"]);
        bool sourceMarkedSentByAccount = ReadFlag(row.GetIntegerColumns()["action"]);
        var action = ParseMessage(row.GetBlobColumns()["curActionBuf"], expectEmpty: true);
        // The action buffer's field 5 must be present and must equal the type column.
        if (ReadUInt64(action, 5, required: true) != (ulong)rawType) throw Reject(AppText.SnsAndroidActionBufferTypeMismatch);
        var fromUsername = Required(Text(action, 1));
        var toUsername = Text(action, 2);
        // The sender in field 1 must match the fromUserName column exactly, so both must be
        // non-blank.
        if (!string.Equals(fromUsername, Required(row.GetTextColumns()["fromUserName"]), StringComparison.Ordinal)) throw Reject(AppText.SnsAndroidActionBufferScalarUserMismatch);
        WarnOnUnixMismatch(ReadUInt64(action, 7), createdAt, AppText.SnsAndroidActionTimestampMismatch, warnings);
        var fromNickname = Text(action, 3);
        var toNickname = Text(action, 4);
        var content = Text(action, 8);
        var commentId = ReadUInt64(action, 10) ?? 0;
        var comment64 = ReadUInt64(action, 13) ?? 0;
        // Field 13 takes precedence over field 10. The result must agree with the from64CommentId
        // column when both are non-zero. Example: field 10 = 55, field 13 absent and the column 0
        // gives 55; a column value of 66 rejects the row.
        var actionCommentId = comment64 != 0 ? comment64 : commentId;
        var scalarComment64 = (ulong)row.GetIntegerColumns()["from64CommentId"];
        if (actionCommentId != 0 && scalarComment64 != 0 && actionCommentId != scalarComment64) throw Reject(AppText.SnsAndroidCommentIdsMismatch);
        var effectiveCommentId = actionCommentId != 0 ? actionCommentId : scalarComment64;
        // A comment needs a non-zero id; a like may have none.
        if (rawType == 2 && effectiveCommentId == 0) throw Reject(AppText.SnsAndroidIdIsNull);
        var commentFlag = checked((int)row.GetIntegerColumns()["commentflag"]);
        var scalarVoiceLength = ReadUInt64(action, 15);
        // Field 15 is compared with commentflag, and a mismatch only adds a warning.
        if (scalarVoiceLength is not null && (long)scalarVoiceLength.Value != commentFlag) warnings.Add(AppText.SnsAndroidActionVoiceLengthMismatch);
        var refAction = ParseMessage(row.GetBlobColumns()["refActionBuf"]);
        // The values in refActionBuf are discarded. The fields are read only so that duplicates,
        // wrong wire types, invalid UTF-8 and oversized text still reject the row.
        foreach (var field in new[] { 1, 2, 3, 4, 8 }) _ = Text(refAction, field);
        foreach (var field in new[] { 5, 6, 7, 9, 10, 12, 13, 15 }) _ = ReadUInt64(refAction, field);
        // A missing timeline record does not reject the interaction; it only changes the
        // association fields.
        var hasTimeline = timelineRecords.TryGetValue(feedId, out var timeline);
        var kind = rawType == 1 ? "like" : "comment";
        // Likes are keyed by feed and the URI-escaped sender, so one sender can have one like per
        // feed. Comments are keyed by feed and effective comment id. Example sender "a b" is
        // written as "a%20b".
        var identity = "android-sns-interaction-v1:" + kind + ":" + ToUInt(feedId) + ":" + (rawType == 1 ? Uri.EscapeDataString(fromUsername) : effectiveCommentId.ToString(CultureInfo.InvariantCulture));
        return new SnsInteractionRecord
        {
            AccountIsolationKey = accountIsolationKey, LocalId = row.GetRowId(), FeedId = feedId, FeedIdUnsigned = ToUInt(feedId), ParentIdUnsigned = ToUInt(row.GetIntegerColumns()["id"]),
            CreatedAtUnix = createdAt, CreatedAtUtc = DateTimeOffset.FromUnixTimeSeconds(createdAt), RawType = rawType, Kind = kind, FromUsername = fromUsername, ToUsername = toUsername,
            FromNickname = fromNickname, ToNickname = toNickname, Content = content, Body = content, CommentId = unchecked((long)commentId), Comment64Id = unchecked((long)(comment64 != 0 ? comment64 : scalarComment64)),
            CommentIdUnsigned = effectiveCommentId.ToString(CultureInfo.InvariantCulture), ReplyCommentIdUnsigned = DecodeUInt64(action, 12, 9).ToString(CultureInfo.InvariantCulture), ClientId = row.GetTextColumns()["clientId"], CommentFlag = commentFlag,
            IsUnread = isUnread, IsSentByAccount = sourceMarkedSentByAccount, IsRelativeToAccount = sourceMarkedSentByAccount, DeleteStatus = 0,
            SerializedComment = SnsParser.CreateBlobDescriptor("curActionBuf", row.GetBlobColumns()["curActionBuf"], false),
            SerializedReference = SnsParser.CreateBlobDescriptor("refActionBuf", row.GetBlobColumns()["refActionBuf"], false),
            SourceDatabaseRole = Localization.SmsLiterals.TimelineDatabaseRole(),
            TimelineAssociationStatus = hasTimeline ? "与本地朋友圈时间线建立关联" : "未在本地朋友圈时间线中找到关联记录", TimelineAssociationFailureReason = hasTimeline ? null : "本地朋友圈时间线中不存在对应互动记录", TimelineCanonicalIdentity = timeline?.CanonicalIdentity,
            Title = (rawType == 1 ? "点赞：" : "评论：") + (fromNickname.Length > 0 ? fromNickname : fromUsername),
            Keywords = Distinct([fromUsername, toUsername, fromNickname, toNickname, kind]), Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray(), CanonicalIdentity = identity,
            SourceDatabasePath = Evidence, SourceTable = SnsMicroMsgSchemaV1.InteractionTable, SourceRowId = row.GetRowId()
        };
    }

    /// <exception cref="Exception">fail closed 有线编码检查</exception>
    private static List<WireField> ParseMessage(byte[] bytes, bool expectEmpty = false)
    {
        // With expectEmpty set, an empty buffer is rejected before parsing. Any buffer the strict
        // parser refuses, or one with more than 65,536 fields, is also rejected.
        if ((expectEmpty && bytes.Length == 0) || !QqProtobuf.TryParseStrict(bytes, out var fields)) throw Reject(AppText.SnsAndroidBlobNotWireEncoded);
        if (fields.Count > 65_536) throw Reject(AppText.SnsAndroidProtoFieldCountOverLimit);
        return fields;
    }

    /// <summary>
    /// Returns null when the field is absent. A second occurrence rejects the row even if its wire
    /// type matches, and so does an unexpected wire type (0 for varint, 2 for length-delimited).
    /// </summary>
    private static WireField? Optional(List<WireField> fields, int number, int wireType)
    {
        WireField? match = null;
        foreach (var field in fields)
        {
            if (field.Number != number) continue;
            if (match is not null) throw Reject(AppText.SnsAndroidDuplicateProtoField);
            if (field.WireType != wireType) throw Reject(AppText.SnsAndroidProtoFieldHasUnexpectedWireType);
            match = field;
        }
        return match;
    }

    /// <summary>
    /// An absent text field becomes an empty string and still passes through the strict UTF-8
    /// decode.
    /// </summary>
    private static string Text(List<WireField> fields, int number) => DecodeText(Optional(fields, number, 2)?.Bytes ?? []);

    private static ulong? ReadUInt64(List<WireField> fields, int number, bool required = false)
    {
        // Only varint fields are accepted. A required field that is absent throws a rejection;
        // otherwise null is returned.
        if (Optional(fields, number, 0) is { } field) return (ulong)field.Varint;
        if (required) throw Reject("Android SNS 关键 protobuf 字段缺失");
        return null;
    }

    /// <summary>
    /// Checked narrowing: a varint above int.MaxValue throws OverflowException, which rejects the
    /// row as numeric out of range.
    /// </summary>
    private static int? ReadInt32(List<WireField> fields, int number) => ReadUInt64(fields, number) is { } value ? checked((int)value) : null;
    /// <summary>
    /// An absent sub-message is parsed from an empty array rather than skipped.
    /// </summary>
    private static List<WireField> Bytes(List<WireField> fields, int number) => ParseMessage(Optional(fields, number, 2)?.Bytes ?? []);

    /// <summary>
    /// Unlike Optional, this returns every occurrence. It rejects the row if there are more than
    /// MaximumChildrenPerRow occurrences or if any one is not length-delimited.
    /// </summary>
    private static IReadOnlyList<WireField> RepeatedBytes(List<WireField> fields, int number)
    {
        var values = fields.Where(field => field.Number == number).ToArray();
        if (values.Length > MaximumChildrenPerRow) throw Reject(AppText.SnsAndroidSameFieldCountOverLimit);
        if (values.Any(field => field.WireType != 2)) throw Reject(AppText.SnsAndroidProtoFieldHasUnexpectedWireType);
        return values;
    }

    /// <summary>
    /// Returns the primary field when it is non-zero, otherwise the fallback, otherwise 0. Both
    /// reads go through Optional, so a duplicate in either field rejects the row.
    /// </summary>
    private static ulong DecodeUInt64(List<WireField> fields, int number, int fallback)
    {
        var value = ReadUInt64(fields, number) ?? 0;
        var fallbackValue = ReadUInt64(fields, fallback) ?? 0;
        return value != 0 ? value : fallbackValue;
    }

    private static string DecodeText(byte[] bytes)
    {
        // The byte cap is checked before decoding, so oversized text is never turned into a
        // string.
        if (bytes.Length > MaximumTextBytes) throw Reject(AppText.SnsAndroidTextOverLimit);
        return StrictUtf8.GetString(bytes);
    }

    /// <summary>
    /// Empty passes through unchanged. Otherwise the value must be at most 16 × 1024 = 16,384 UTF-8
    /// bytes and an absolute http or https URI. The original string is returned, not the parsed
    /// Uri.
    /// </summary>
    private static string Url(string value)
    {
        if (value.Length == 0) return value;
        if (StrictUtf8.GetByteCount(value) > 16 * 1024) throw Reject(AppText.SnsAndroidTextOverLimit);
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")) throw Reject(AppText.SnsResourceUrlUnsupported);
        return value;
    }

    /// <summary>
    /// Blank and whitespace-only values reject the row with the missing-id message, whatever the
    /// field is.
    /// </summary>
    private static string Required(string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) return value;
        throw Reject(AppText.SnsAndroidIdIsNull);
    }

    /// <summary>
    /// Both bounds are inclusive Unix seconds. For example, 0 is rejected and every value from
    /// 946,684,800 up to 32,503,680,000 passes.
    /// </summary>
    private static long ValidateUnix(long value)
    {
        if (value is < 946_684_800 or > 32_503_680_000) throw Reject(AppText.SnsUnixSecondRangeInvalid);
        return value;
    }

    /// <summary>
    /// Only 0 and 1 are valid; any other value throws a rejection instead of being treated as true.
    /// </summary>
    private static bool ReadFlag(long value) => value switch { 0 => false, 1 => true, _ => throw Reject(AppText.SnsAndroidInteractionIoDirectionInvalid) };

    /// <summary>
    /// Reinterprets the bits as unsigned before formatting. Example: -1 becomes
    /// "18446744073709551615".
    /// </summary>
    private static string ToUInt(long value) => unchecked((ulong)value).ToString(CultureInfo.InvariantCulture);
    private static string[] Distinct(IEnumerable<string> values) => values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).ToArray();
    private static void WarnOnUnixMismatch(ulong? declared, long expected, string message, List<string> warnings)
    {
        // A missing declared time never warns; only a present value that differs does.
        if (declared is not null && (long)declared.Value != expected) warnings.Add(message);
    }
    private static void WarnOnCountMismatch(int? scalar, int? actionCount, int parsedCount, string message, List<string> warnings)
    {
        // A null count is skipped, and a warning is added if either present count differs from the
        // parsed list size.
        if ((scalar is { } value && value != parsedCount) || (actionCount is { } action && action != parsedCount)) warnings.Add(message);
    }
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction transaction, string text)
    {
        var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires every command on a connection with an active transaction
        // to have that transaction assigned, so every query is built through this helper.
        command.Transaction = transaction;
        command.CommandText = text;
        return command;
    }
    private static ParseException Reject(string message) => new(message);
    /// <summary>
    /// Only this private type is caught as a row rejection, so other exception types are never
    /// mistaken for row-level failures.
    /// </summary>
    private sealed class ParseException(string message) : Exception(message);
    /// <summary>
    /// Case-insensitive dictionaries let the parsers look up columns regardless of how the schema
    /// spells them. Each column is added once per row, so a repeated name in the column arrays
    /// would throw on Add.
    /// </summary>
    private sealed class RowData
    {
        private long rowId;
        private readonly Dictionary<string, long> integerColumns = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> textColumns = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, byte[]> blobColumns = new(StringComparer.OrdinalIgnoreCase);

        public long GetRowId() => rowId;
        public void SetRowId(long value) => rowId = value;
        public Dictionary<string, long> GetIntegerColumns() => integerColumns;
        public Dictionary<string, string> GetTextColumns() => textColumns;
        public Dictionary<string, byte[]> GetBlobColumns() => blobColumns;
    }
}
