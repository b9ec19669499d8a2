/*
 * Reads a decrypted SQLite full-text search database and reconciles each indexed message with a
 * row in a target message database, sorting every content row into MessageSearchImportResult as
 * rejected, unresolved or resolved. Parse opens the search database, loads the Name2Id session
 * names and the Range table, then opens the target databases through SearchShardSet, indexed by
 * the values in each one's Timestamp table. Each of the four shard content tables is read row by
 * row and checked against its aux table. Each checked row then resolves session id to username and
 * table name, local id to one Range, its timestamp to one target database, and finally to the
 * target row. Structural problems become issue or reason codes on the result; only cancellation
 * escapes as an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Records;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core.Services;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 解析当前链路内已解密的消息搜索库。
/// 这个组件只做消息真源解析，不参与任何界面刷新或数据库写入。
/// </summary>
public sealed class MessageSearchParser
{
    /// <summary>
    /// Reason codes stored on the result; the table-level ones are written as "code:tableName", for
    /// example "content_table_missing:FTS5IndexMessage_2_content".
    /// </summary>
    public const string SearchDatabaseUnavailable = "message_search_database_unavailable";
    public const string ContentTableMissing = "content_table_missing";
    public const string ContentSchemaMismatch = "content_schema_mismatch";
    public const string InvalidContentRow = "invalid_content_row";
    public const string AuxTableMissing = "aux_table_missing";
    public const string AuxSchemaMismatch = "aux_schema_mismatch";
    public const string AuxRowMissing = "aux_row_missing";
    public const string AuxRowMismatch = "aux_row_mismatch";
    public const string Name2IdTableMissing = "name2id_table_missing";
    public const string SessionNameMissing = "session_name_missing";
    public const string RangeTableMissing = "range_table_missing";
    public const string RangeMissing = "range_missing";
    public const string RangeOverlap = "range_overlap";
    public const string TimestampDatabaseMissing = "timestamp_database_missing";
    public const string TimestampDatabaseAmbiguous = "timestamp_database_ambiguous";
    public const string TargetTableMissing = "target_table_missing";
    public const string TargetRowMissing = "target_row_missing";
    public const string TargetTableReadFailed = "target_table_read_failed";
    public const string LocalTypeMismatch = "local_type_mismatch";
    public const string SortSequenceMismatch = "sort_sequence_mismatch";
    public const string CreateTimeMismatch = "create_time_mismatch";
    /// <summary>
    /// Fixed relative path stamped on every record, whatever file path was actually opened.
    /// </summary>
    public const string SearchSourceDatabasePath = "message/message_fts.db";

    /// <summary>
    /// Columns each shard content table must have. ColumnsExist matches them case-insensitively,
    /// and the SELECT in ParseShard reads c1rowid first, so reader ordinals differ from this order.
    /// </summary>
    private static readonly string[] RequiredContentColumns =
    {
        "c0content",
        "c1rowid",
        "c2c0id",
        "c3id",
        "c6c1type",
        "c8c3status",
        "c10c5sorttime",
        "c11c6createtime"
    };

    /// <summary>
    /// Columns each shard aux table must have before LoadAuxRows runs; without them every content
    /// row of that shard is rejected with aux_schema_mismatch.
    /// </summary>
    private static readonly string[] RequiredAuxColumns =
    {
        "messagelocalid",
        "messageseq",
        "messagesvrid"
    };

    /// <summary>
    /// Shards are numbered 0 to 3 and map to the tables FTS5IndexMessage_{n}_content and
    /// FTS5IndexMessage_{n}_aux.
    /// </summary>
    private const int SearchShardCount = 4;
    /// <summary>
    /// Copies the target sequence to an array on the caller's thread, then runs the synchronous
    /// Parse on the thread pool. A null path is not checked here; Parse reports it as an
    /// unavailable source. If the token is already cancelled, Task.Run completes as cancelled
    /// without running Parse.
    /// </summary>
    public static Task<MessageSearchImportResult> ParseAsync(
        string decryptedSearchDatabasePath,
        IEnumerable<MessageSearchTargetDatabase> targetDatabases,
        CancellationToken cancellationToken = default)
    {
        if (targetDatabases is null)
        {
            throw new ArgumentNullException(nameof(targetDatabases));
        }

        var targetArray = targetDatabases.ToArray();
        return Task.Run(
            () => Parse(decryptedSearchDatabasePath, targetArray, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Steps must run in this order: session names and ranges are read once and shared by every
    /// shard, and the target databases must be open before any record can be resolved. The using on
    /// targetLookup closes every target connection on both success and failure.
    /// </summary>
    private static MessageSearchImportResult Parse(
        string searchDatabasePath,
        IReadOnlyList<MessageSearchTargetDatabase> targetDatabases,
        CancellationToken cancellationToken)
    {
        var result = new MessageSearchImportResult();
        // A missing or blank path returns an empty result marked unavailable instead of throwing.
        if (string.IsNullOrWhiteSpace(searchDatabasePath) || !File.Exists(searchDatabasePath))
        {
            result.MarkSourceUnavailable(SearchDatabaseUnavailable);
            return result;
        }

        try
        {
            using var connection = OpenReadOnly(searchDatabasePath);
            // Both loaders return null when their table or columns are absent. ParseShard still
            // runs, and every otherwise valid record becomes unresolved with name2id_table_missing
            // or range_table_missing.
            var sessionNames = LoadSessionNames(connection, result, cancellationToken);
            var ranges = LoadLocalRanges(connection, result, cancellationToken);
            using var targetLookup = SearchShardSet.OpenSources(targetDatabases, result, cancellationToken);

            // Shards run one after another on the same connection; a missing table in one shard is
            // recorded and the loop moves on.
            for (var shard = 0; shard < SearchShardCount; shard++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ParseShard(
                    connection,
                    shard,
                    sessionNames,
                    ranges,
                    targetLookup,
                    result,
                    cancellationToken);
            }

            // Reached only when all shards finish; the exception paths below return without it.
            result.EnsureReconciled();
            return result;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the awaiting caller instead of being recorded as a
            // source failure.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as a malformed SQL read, keeps whatever the result already
            // gathered and adds the exception message as the unavailable reason.
            result.MarkSourceUnavailable(ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Processes one shard. Rows pass through the checks in a fixed order, and the first failing
    /// check decides the outcome: content row readable, aux table usable, aux row present, aux
    /// fields equal, then ResolveSessionAndTimestamp. CountRawRow runs for every row before any
    /// check, so raw counts include rows later rejected.
    /// </summary>
    private static void ParseShard(
        SqliteConnection connection,
        int shard,
        IReadOnlyDictionary<long, string>? sessionNames,
        IReadOnlyDictionary<long, List<MessageIdRange>>? ranges,
        SearchShardSet targetLookup,
        MessageSearchImportResult result,
        CancellationToken cancellationToken)
    {
        var contentTable = $"FTS5IndexMessage_{shard}_content";
        var auxTable = $"FTS5IndexMessage_{shard}_aux";

        // With no content table, nothing is counted for the shard, because there are no rows to
        // account for.
        if (!TableExists(connection, contentTable))
        {
            result.AddSourceIssue(ContentTableMissing + ":" + contentTable);
            return;
        }

        // When the schema does not match, rows cannot be read column by column. Instead they are
        // counted and rejected in bulk: a table of 50 rows adds 50 raw rows for this shard and 50
        // rejections under invalid_content_row, with no per-record detail.
        if (!ColumnsExist(connection, contentTable, RequiredContentColumns))
        {
            var rejectedRows = CountRows(connection, contentTable);
            result.AddSourceIssue(ContentSchemaMismatch + ":" + contentTable);
            for (var index = 0; index < rejectedRows; index++)
            {
                result.CountRawRow(shard);
            }
            result.AddRejectedCount(rejectedRows, InvalidContentRow);
            return;
        }

        // Aux problems do not stop the shard; the content rows are still read so each one can be
        // counted and rejected with auxFailureCode.
        Dictionary<long, AuxRow>? auxRows = null;
        string? auxFailureCode = null;
        if (!TableExists(connection, auxTable))
        {
            auxFailureCode = AuxTableMissing;
            result.AddSourceIssue(AuxTableMissing + ":" + auxTable);
        }
        else if (!ColumnsExist(connection, auxTable, RequiredAuxColumns))
        {
            auxFailureCode = AuxSchemaMismatch;
            result.AddSourceIssue(AuxSchemaMismatch + ":" + auxTable);
        }
        else
        {
            auxRows = LoadAuxRows(connection, auxTable, cancellationToken);
        }

        // Every c1rowid read goes in here, even from rows later rejected, so the orphan count at
        // the end counts only aux rows that no content row refers to.
        var parsedAuxIds = new HashSet<long>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT c1rowid,c0content,c2c0id,c3id,c6c1type,c8c3status,c10c5sorttime,c11c6createtime FROM " + contentTable;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.CountRawRow(shard);
            // A null or unconvertible c1rowid reads as 0, and the row is then looked up under aux
            // rowid 0.
            var auxId = ReadRequiredInt64(reader, 0);
            parsedAuxIds.Add(auxId);
            // TryReadRecord always outputs a record, even on failure, so the rejection keeps the
            // fields that could be read, with 0 in the rest.
            if (!TryReadRecord(reader, shard, contentTable, auxId, out var record))
            {
                result.MarkRejected(record, InvalidContentRow);
                continue;
            }

            if (auxFailureCode is not null)
            {
                result.MarkRejected(record, auxFailureCode);
                continue;
            }

            // auxRows is null only when auxFailureCode was set above. This test mainly catches
            // content rows whose rowid has no aux row with namearrayindex -1, or whose aux row had
            // an unreadable value.
            if (auxRows is null || !auxRows.TryGetValue(auxId, out var auxRow))
            {
                result.MarkRejected(record, AuxRowMissing);
                continue;
            }

            // Pairs by ordinal: aux messagelocalid with content c2c0id, messageseq with c3id, and
            // messagesvrid with c8c3status. Any single difference rejects the row.
            if (auxRow.MessageLocalId != record.MessageLocalId ||
                auxRow.SortSequence != record.SortSequence ||
                auxRow.SessionId != record.SessionId)
            {
                result.MarkRejected(record, AuxRowMismatch);
                continue;
            }

            ResolveSessionAndTimestamp(record, sessionNames, ranges, targetLookup, result, cancellationToken);
        }

        if (auxRows is not null)
        {
            // Example: aux rowids {1,2,3} and content rowids {1,3} add 1 to OrphanAuxRows.
            result.OrphanAuxRows += auxRows.Keys.Count(id => !parsedAuxIds.Contains(id));
        }
    }

    /// <summary>
    /// Resolves one aux-checked record in stages. The first failing stage marks it unresolved with
    /// that stage's code and stops. Fields set by earlier stages stay on the record, so an
    /// unresolved record may already carry a username, table name or timestamp.
    /// </summary>
    private static void ResolveSessionAndTimestamp(
        MessageSearchRecord record,
        IReadOnlyDictionary<long, string>? sessionNames,
        IReadOnlyDictionary<long, List<MessageIdRange>>? ranges,
        SearchShardSet targetLookup,
        MessageSearchImportResult result,
        CancellationToken cancellationToken)
    {
        if (sessionNames is null)
        {
            result.MarkUnresolved(record, Name2IdTableMissing);
            return;
        }

        // Session ids missing from Name2Id and names that are empty or whitespace are treated the
        // same.
        if (!sessionNames.TryGetValue(record.SessionId, out var username) || string.IsNullOrWhiteSpace(username))
        {
            result.MarkUnresolved(record, SessionNameMissing);
            return;
        }

        record.ConversationUsername = username;
        // The target table name is derived from the username alone, and the target local id is
        // simply the search record's MessageLocalId.
        record.TargetTable = WeChatDecrypt.Recovery.Core.Services.WeChat3xImportTransformer.MessageTableNameFor(username);
        record.TargetLocalId = record.MessageLocalId;

        if (ranges is null)
        {
            result.MarkUnresolved(record, RangeTableMissing);
            return;
        }

        // Both range bounds are inclusive. Example: for a session with ranges [1,100] and
        // [101,200], local id 100 matches only the first. If another range [50,150] also exists,
        // id 100 matches two ranges and the record is unresolved as range_overlap.
        var matchedRanges = ranges.TryGetValue(record.SessionId, out var sessionRanges)
            ? sessionRanges.Where(range => record.MessageLocalId >= range.StartSequence && record.MessageLocalId <= range.EndSequence).ToList()
            : new List<MessageIdRange>();
        if (matchedRanges.Count == 0)
        {
            result.MarkUnresolved(record, RangeMissing);
            return;
        }

        if (matchedRanges.Count != 1)
        {
            result.MarkUnresolved(record, RangeOverlap);
            return;
        }

        // The timestamp comes from the matched Range row's IsLocalDB column. It selects the target
        // database whose Timestamp table holds that value.
        record.DatabaseTimestamp = matchedRanges[0].DatabaseTimestamp;
        var sources = targetLookup.GetSourcesFor(record.DatabaseTimestamp.Value);
        // No opened target database lists this timestamp, either because none has it or because
        // the database that had it failed to open in OpenSources.
        if (sources.Count == 0)
        {
            result.MarkUnresolved(record, TimestampDatabaseMissing);
            return;
        }

        // Two or more target databases list the same timestamp, so the record cannot be assigned
        // to one of them.
        if (sources.Count != 1)
        {
            result.MarkUnresolved(record, TimestampDatabaseAmbiguous);
            return;
        }

        var source = sources[0];
        record.SourceDatabasePath = source.SourceDatabasePath;
        record.SourceDatabaseRole = source.Role;

        // The result's status determines the unresolved code. Only Found falls through to the
        // field comparison below.
        var readResult = source.LookupTarget(record.TargetTable, record.MessageLocalId, cancellationToken);
        if (readResult.Status == TargetLookupStatus.TableMissing)
        {
            result.MarkUnresolved(record, TargetTableMissing);
            return;
        }

        if (readResult.Status == TargetLookupStatus.RowMissing)
        {
            result.MarkUnresolved(record, TargetRowMissing);
            return;
        }

        if (readResult.Status == TargetLookupStatus.ReadFailed)
        {
            result.MarkUnresolved(record, TargetTableReadFailed);
            return;
        }

        // Differences in local type, sort sequence or create time are warnings only; the record is
        // still marked resolved. AddWarnings is called even when the list is empty.
        var warnings = new List<string>();
        if (readResult.LocalType != record.LocalType)
        {
            warnings.Add(LocalTypeMismatch);
        }

        if (readResult.SortSequence != record.SortSequence)
        {
            warnings.Add(SortSequenceMismatch);
        }

        if (readResult.CreateTime != record.CreateTime)
        {
            warnings.Add(CreateTimeMismatch);
        }

        result.AddWarnings(record, warnings);
        result.MarkResolved(record);
    }

    /// <summary>
    /// Maps Name2Id rowid to UsrName. A missing table or UsrName column records a source issue and
    /// returns null, which the resolver treats as name2id_table_missing. A name that converts to
    /// null is stored as an empty string, and the resolver later rejects it as a missing name.
    /// </summary>
    private static Dictionary<long, string> LoadSessionNames(
        SqliteConnection connection,
        MessageSearchImportResult result,
        CancellationToken cancellationToken)
    {
        if (!TableExists(connection, "Name2Id") || !ColumnsExist(connection, "Name2Id", "UsrName"))
        {
            result.AddSourceIssue(Name2IdTableMissing);
            return null!;
        }

        var map = new Dictionary<long, string>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT rowid,UsrName FROM Name2Id WHERE UsrName IS NOT NULL";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
            {
                map[reader.GetInt64(0)] = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        return map;
    }

    /// <summary>
    /// Groups Range rows by SemanticId into lists of (IsLocalDB, StartSeq, EndSeq). Overlaps are
    /// not checked here; they show up per record as range_overlap.
    /// </summary>
    private static Dictionary<long, List<MessageIdRange>> LoadLocalRanges(
        SqliteConnection connection,
        MessageSearchImportResult result,
        CancellationToken cancellationToken)
    {
        if (!TableExists(connection, "Range") ||
            !ColumnsExist(connection, "Range", "IsLocalDB", "StartSeq", "EndSeq", "SemanticId"))
        {
            result.AddSourceIssue(RangeTableMissing);
            return null!;
        }

        var map = new Dictionary<long, List<MessageIdRange>>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT IsLocalDB,StartSeq,EndSeq,SemanticId FROM Range";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A row with any null or unconvertible field, or with StartSeq greater than EndSeq, is
            // skipped. Each such row adds its own invalid_content_row source issue, so one bad
            // table can add many.
            if (!TryReadInt64(reader, 0, out var databaseTimestamp) ||
                !TryReadInt64(reader, 1, out var startSequence) ||
                !TryReadInt64(reader, 2, out var endSequence) ||
                !TryReadInt64(reader, 3, out var sessionId) ||
                startSequence > endSequence)
            {
                result.AddSourceIssue(InvalidContentRow);
                continue;
            }

            if (!map.TryGetValue(sessionId, out var ranges))
            {
                ranges = new List<MessageIdRange>();
                map[sessionId] = ranges;
            }

            ranges.Add(new MessageIdRange(databaseTimestamp, startSequence, endSequence));
        }

        return map;
    }

    /// <summary>
    /// Keys each aux row by rowid and reads only rows with namearrayindex = -1. Rows with any
    /// unreadable value are left out silently, so their content rows are later rejected as
    /// aux_row_missing.
    /// </summary>
    private static Dictionary<long, AuxRow> LoadAuxRows(
        SqliteConnection connection,
        string auxTable,
        CancellationToken cancellationToken)
    {
        var map = new Dictionary<long, AuxRow>();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT rowid,messagelocalid,messageseq,messagesvrid FROM " + auxTable +
            " WHERE namearrayindex=-1";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (TryReadInt64(reader, 0, out var rowId) &&
                TryReadInt64(reader, 1, out var messageLocalId) &&
                TryReadInt64(reader, 2, out var sortSequence) &&
                TryReadInt64(reader, 3, out var sessionId))
            {
                map[rowId] = new AuxRow(messageLocalId, sortSequence, sessionId);
            }
        }

        return map;
    }

    /// <summary>
    /// Builds a record from the content reader's ordinals 1 to 7 and returns whether every required
    /// integer converted. A null content value becomes an empty string and does not cause failure.
    /// </summary>
    private static bool TryReadRecord(
        SqliteDataReader reader,
        int shard,
        string contentTable,
        long auxId,
        out MessageSearchRecord record)
    {
        var content = reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? string.Empty;
        // The non-short-circuit & reads every column even after one fails, so all out values are
        // assigned, and the record still carries each value that did convert.
        var hasIntegerColumns =
            TryReadInt64(reader, 2, out var messageLocalId) &
            TryReadInt64(reader, 3, out var sortSequence) &
            TryReadInt64(reader, 4, out var localType) &
            TryReadInt64(reader, 5, out var sessionId) &
            TryReadOptionalInt64(reader, 6, out var senderId) &
            TryReadInt64(reader, 7, out var createTime);

        record = new MessageSearchRecord
        {
            SearchSourceDatabasePath = SearchSourceDatabasePath,
            SourceTable = contentTable,
            SourceRowId = auxId,
            SearchShard = shard,
            Content = content,
            MessageLocalId = messageLocalId,
            SortSequence = sortSequence,
            LocalType = localType,
            SessionId = sessionId,
            SenderId = senderId,
            CreateTime = createTime
        };
        return hasIntegerColumns;
    }

    /// <summary>
    /// Collapses both null and unconvertible values to 0; the caller cannot tell these apart from a
    /// real 0.
    /// </summary>
    private static long ReadRequiredInt64(SqliteDataReader reader, int ordinal) => TryReadInt64(reader, ordinal, out var value) ? value : 0L;

    /// <summary>
    /// Unlike TryReadInt64, a null value counts as success with 0. An unconvertible non-null value
    /// still fails, for example text "abc" in c10c5sorttime.
    /// </summary>
    private static bool TryReadOptionalInt64(SqliteDataReader reader, int ordinal, out long value)
    {
        if (reader.IsDBNull(ordinal))
        {
            value = 0;
            return true;
        }

        return TryReadInt64(reader, ordinal, out value);
    }

    /// <summary>
    /// Converts whatever SQLite returned through Convert.ToInt64. Integers pass, the text "42"
    /// becomes 42, and a real 3.7 rounds to 4. A blob throws InvalidCastException and unparsable
    /// text throws FormatException, and both return false with 0.
    /// </summary>
    private static bool TryReadInt64(SqliteDataReader reader, int ordinal, out long value)
    {
        if (reader.IsDBNull(ordinal))
        {
            value = 0;
            return false;
        }

        try
        {
            value = Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Builds the connection through SqliteConnectionFactory with the default cache mode and opens
    /// it; the caller owns it and must dispose it.
    /// </summary>
    private static SqliteConnection OpenReadOnly(string databasePath)
    {
        var connection = SqliteConnectionFactory.OpenConnection(databasePath, SqliteCacheMode.Default);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Uses a parameterised match on sqlite_master; SQLite's default = comparison on the name is
    /// case-sensitive, unlike the HashSet used by ReadTables.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@table";
        command.Parameters.AddWithValue("@table", tableName);
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    private static bool ColumnsExist(SqliteConnection connection, string tableName, params string[] requiredColumns)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(" + tableName + ")";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (!reader.IsDBNull(1))
            {
                columns.Add(reader.GetString(1));
            }
        }

        return requiredColumns.All(columns.Contains);
    }

    /// <summary>
    /// Used only to size the bulk rejection when a content table's schema does not match.
    /// </summary>
    private static int CountRows(SqliteConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM " + tableName;
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Inclusive local-id bounds for one session, together with the timestamp of the database that
    /// holds them.
    /// </summary>
    private readonly record struct MessageIdRange(long DatabaseTimestamp, long StartSequence, long EndSequence);

    private readonly record struct AuxRow(long MessageLocalId, long SortSequence, long SessionId);

    /// <summary>
    /// Outcome of one target lookup. LocalType, SortSequence and CreateTime have meaning only when
    /// Status is Found; the other factories set them to 0.
    /// </summary>
    private readonly record struct TargetRowResult(
        TargetLookupStatus Status,
        long LocalType,
        long SortSequence,
        long CreateTime)
    {
        public static TargetRowResult Found(long localType, long sortSequence, long createTime)
        {
            return new TargetRowResult(
                TargetLookupStatus.Found,
                localType,
                sortSequence,
                createTime);
        }

        /// <summary>
        /// Expression-bodied, so each access builds a new value.
        /// </summary>
        public static TargetRowResult CreateTableMissing => new(TargetLookupStatus.TableMissing, 0, 0, 0);
        public static TargetRowResult CreateRowMissing => new(TargetLookupStatus.RowMissing, 0, 0, 0);
        public static TargetRowResult CreateReadFailed => new(TargetLookupStatus.ReadFailed, 0, 0, 0);
    }

    private enum TargetLookupStatus
    {
        Found,
        TableMissing,
        RowMissing,
        ReadFailed
    }
    /// <summary>
    /// Owns every target SourceDatabase that opened, plus an index from each Timestamp value to the
    /// databases listing it. Dispose closes all of them.
    /// </summary>
    private sealed class SearchShardSet : IDisposable
    {
        private readonly List<SourceDatabase> _readers;
        private readonly Dictionary<long, IReadOnlyList<SourceDatabase>> _readersByTimestamp;

        private SearchShardSet(
            List<SourceDatabase> readers,
            Dictionary<long, IReadOnlyList<SourceDatabase>> readersByTimestamp)
        {
            _readers = readers;
            _readersByTimestamp = readersByTimestamp;
        }

        /// <summary>
        /// Opens each target in turn. A failure of the listed exception kinds becomes a target
        /// issue naming the path, and that target is skipped. Example: A lists {10,20} and B lists
        /// {20}, giving 10→[A] and 20→[A,B], so records stamped 20 are later marked ambiguous.
        /// </summary>
        public static SearchShardSet OpenSources(
            IReadOnlyList<MessageSearchTargetDatabase> targetDatabases,
            MessageSearchImportResult result,
            CancellationToken cancellationToken)
        {
            var readers = new List<SourceDatabase>();
            var byTimestamp = new Dictionary<long, List<SourceDatabase>>();

            foreach (var target in targetDatabases)
            {
                // No SearchShardSet owns the opened readers yet, so they are disposed here before
                // the cancellation exception is thrown.
                if (cancellationToken.IsCancellationRequested)
                {
                    foreach (var opened in readers)
                    {
                        opened.Dispose();
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                }
                try
                {
                    var reader = SourceDatabase.OpenDatabase(target);
                    readers.Add(reader);
                    foreach (var timestamp in reader.MessageIds)
                    {
                        if (!byTimestamp.TryGetValue(timestamp, out var candidates))
                        {
                            candidates = new List<SourceDatabase>();
                            byTimestamp[timestamp] = candidates;
                        }

                        candidates.Add(reader);
                    }
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException or SqliteException or InvalidDataException or ArgumentException)
                {
                    result.AddTargetDatabaseIssue(target.SourceDatabasePath + ":target_database_unavailable:" + ex.Message);
                }
            }

            // Each candidate list is frozen into an array so callers get read-only results.
            return new SearchShardSet(
                readers,
                byTimestamp.ToDictionary(
                    pair => pair.Key,
                    pair => (IReadOnlyList<SourceDatabase>)pair.Value.ToArray()));
        }

        /// <summary>
        /// Returns an empty array on a miss, never null, so callers check only Count.
        /// </summary>
        public IReadOnlyList<SourceDatabase> GetSourcesFor(long timestamp)
        {
            return _readersByTimestamp.TryGetValue(timestamp, out var readers)
                ? readers
                : Array.Empty<SourceDatabase>();
        }

        public void Dispose()
        {
            foreach (var reader in _readers)
            {
                reader.Dispose();
            }
        }
    }

    /// <summary>
    /// One open target database. It holds the connection, the table names and Timestamp values read
    /// at open time, and a per-table row cache filled lazily by LookupTarget.
    /// </summary>
    private sealed class SourceDatabase : IDisposable
    {
        private readonly SqliteConnection _connection;
        private readonly HashSet<string> _tables;
        private readonly string _sourceDatabasePath;
        private readonly string _sourceDatabaseRole;
        private readonly IReadOnlyCollection<long> _timestamps;
        /// <summary>
        /// Case-insensitive cache keyed by table name. A null entry records a SqliteException from
        /// an earlier load; that table then returns ReadFailed without another attempt.
        /// </summary>
        private readonly Dictionary<string, RowIndex?> _metadataByTable = new(StringComparer.OrdinalIgnoreCase);

        private SourceDatabase(
            SqliteConnection connection,
            string sourceDatabasePath,
            string sourceDatabaseRole,
            HashSet<long> timestamps,
            HashSet<string> tables)
        {
            _connection = connection;
            _sourceDatabasePath = sourceDatabasePath;
            _sourceDatabaseRole = sourceDatabaseRole;
            _timestamps = timestamps;
            _tables = tables;
        }

        public string SourceDatabasePath => _sourceDatabasePath;
        public string Role => _sourceDatabaseRole;
        public IReadOnlyCollection<long> MessageIds => _timestamps;
        /// <summary>
        /// Validates the file, derives the reported path and role, and loads table names and
        /// timestamps. It throws when the file, the Timestamp table or any readable timestamp is
        /// missing; OpenSources catches these as FileNotFoundException or InvalidDataException.
        /// </summary>
        public static SourceDatabase OpenDatabase(MessageSearchTargetDatabase target)
        {
            if (string.IsNullOrWhiteSpace(target.DecryptedDatabasePath) ||
                !File.Exists(target.DecryptedDatabasePath))
            {
                throw new FileNotFoundException(
                    "Target message database does not exist.",
                    target.DecryptedDatabasePath);
            }

            // Without an explicit source path, the reported path becomes "message/" plus the
            // decrypted file name, then is normalized by DatabaseCapabilityRegistry.
            var sourcePath = string.IsNullOrWhiteSpace(target.SourceDatabasePath)
                ? "message/" + Path.GetFileName(target.DecryptedDatabasePath)
                : target.SourceDatabasePath;
            sourcePath = DatabaseCapabilityRegistry.NormalizeRelativePath(sourcePath);
            // Without an explicit role, a normalized file name starting with "message_" (any case)
            // is classed as History and anything else as Primary. For example,
            // "message/message_1.db" is History and "message/msg.db" is Primary.
            var role = string.IsNullOrWhiteSpace(target.SourceDatabaseRole)
                ? Path.GetFileName(sourcePath).StartsWith("message_", StringComparison.OrdinalIgnoreCase)
                    ? MessageDatabaseRoles.History
                    : MessageDatabaseRoles.Primary
                : target.SourceDatabaseRole;

            // The connection is disposed on any failure inside the try and the exception rethrown;
            // on success, ownership passes to the new SourceDatabase.
            var connection = OpenReadOnly(target.DecryptedDatabasePath);
            try
            {
                var tables = ReadTables(connection);
                if (!tables.Contains("Timestamp"))
                {
                    throw new InvalidDataException("Target message database has no Timestamp table.");
                }

                var timestamps = new HashSet<long>();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT Timestamp FROM Timestamp";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Unreadable Timestamp values are skipped; the database is rejected only if
                    // none are left.
                    if (TryReadInt64(reader, 0, out var timestamp))
                    {
                        timestamps.Add(timestamp);
                    }
                }

                if (timestamps.Count == 0)
                {
                    throw new InvalidDataException("Target message database has no valid semantic timestamps.");
                }

                return new SourceDatabase(connection, sourcePath, role, timestamps, tables);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The table check uses the set of names read at open time. The first lookup for a table
        /// loads all its rows into memory, and later lookups for that table use the cache. A
        /// cancellation during the load propagates and leaves no cache entry.
        /// </summary>
        public TargetRowResult LookupTarget(
            string? tableName,
            long localId,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(tableName) || !_tables.Contains(tableName))
            {
                return TargetRowResult.CreateTableMissing;
            }

            if (!_metadataByTable.TryGetValue(tableName, out var metadata))
            {
                try
                {
                    metadata = LoadMessageMetadata(tableName, cancellationToken);
                    _metadataByTable[tableName] = metadata;
                }
                catch (SqliteException)
                {
                    _metadataByTable[tableName] = null;
                    return TargetRowResult.CreateReadFailed;
                }
            }

            if (metadata is null)
            {
                return TargetRowResult.CreateReadFailed;
            }

            if (!metadata.Rows.TryGetValue(localId, out var rowMetadata))
            {
                return TargetRowResult.CreateRowMissing;
            }

            return TargetRowResult.Found(
                rowMetadata.LocalType,
                rowMetadata.SortSequence,
                rowMetadata.CreateTime);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        /// <summary>
        /// Reads local_id, local_type, sort_seq and create_time for the whole table into a
        /// dictionary. The name is bracket-quoted with "]" doubled, so it stays a single
        /// identifier. A row with any unreadable field is skipped, so its local id later returns
        /// RowMissing. When local_id repeats, the last row read wins.
        /// </summary>
        private RowIndex LoadMessageMetadata(string tableName, CancellationToken cancellationToken)
        {
            var rows = new Dictionary<long, TargetRowValues>();
            using var command = _connection.CreateCommand();
            command.CommandText =
                "SELECT local_id,local_type,sort_seq,create_time FROM [" +
                tableName.Replace("]", "]]", StringComparison.Ordinal) +
                "]";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!TryReadInt64(reader, 0, out var valueLocalId) ||
                    !TryReadInt64(reader, 1, out var localType) ||
                    !TryReadInt64(reader, 2, out var sortSequence) ||
                    !TryReadInt64(reader, 3, out var createTime))
                {
                    continue;
                }

                rows[valueLocalId] = new TargetRowValues(localType, sortSequence, createTime);
            }

            return new RowIndex(rows);
        }

        /// <summary>
        /// A case-insensitive set, so LookupTarget's table check ignores case.
        /// </summary>
        private static HashSet<string> ReadTables(SqliteConnection connection)
        {
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    tables.Add(reader.GetString(0));
                }
            }

            return tables;
        }
    }

    /// <summary>
    /// Per-table map from local_id to the three compared values, held in SourceDatabase's cache.
    /// </summary>
    private sealed record RowIndex(IReadOnlyDictionary<long, TargetRowValues> Rows);

    /// <summary>
    /// The target row's values that ResolveSessionAndTimestamp compares against the search record
    /// to raise mismatch warnings.
    /// </summary>
    private readonly record struct TargetRowValues(long LocalType, long SortSequence, long CreateTime);
}
