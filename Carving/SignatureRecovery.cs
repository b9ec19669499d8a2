/*
 * Turns SQLite table rows, both live rows and records recovered from deleted space, into typed
 * items and merges them into one list. TableReader learns a table's columns and, where the rowid
 * column sits at ordinal 0, its root page. It then yields live rows through SelectRows, and
 * deleted ones from a SqliteDeletedRecordReport plus freeblock records. Each row travels as a TableRow
 * that pairs a shared column map with a value array. RecordLoader maps rows to KeyedRow items with
 * a source label, and RecordMerger seeds the caller's list with live items before adding recovered
 * ones that are neither known rowids nor duplicate keys. ContactItemBuilder gathers trimmed,
 * case-insensitively distinct phones and emails for one contact.
 */
using App.NtfsStreams;
using Microsoft.Data.Sqlite;
using System.Text;
using WeChatDecrypt.Recovery.Core.GenericSqlite;
using WeChatDecrypt.Recovery.Core.PersonalData;

namespace Carving
{
    /// <summary>
    /// Built once per table; the column map it fills is shared by every TableRow it produces, so values
    /// are found by ordinal.
    /// </summary>
    internal sealed class TableReader
    {
        private readonly string TableName;
        /// <summary>
        /// Ordinal of the single key column whose name matches the rowid column name, or -1;
        /// recovered rows that lack a value there get the candidate's rowid.
        /// </summary>
        private readonly int RowidOrdinal;
        /// <summary>
        /// Stays 0 unless that column is at ordinal 0 and a positive root page is found; 0 turns
        /// off the freeblock scan.
        /// </summary>
        private readonly uint TableRootPage;
        /// <summary>
        /// Column name to ordinal, matched ignoring case; Add throws if the metadata query returns
        /// the same name twice.
        /// </summary>
        private readonly Dictionary<string, int> Columns = new(StringComparer.OrdinalIgnoreCase);

        internal TableReader(SqliteConnection connection, string tableName)
        {
            TableName = tableName;
            using SqliteCommand info = connection.CreateCommand();
            info.CommandText = Resources.Messages.RetrieveColumns();
            info.Parameters.AddWithValue(Resources.Messages.ParameterNameTableName(), tableName);
            List<(int ordinal, string name)> primaryKeyColumns = [];
            // Each metadata row gives the ordinal in field 0, the mapped name in field 1, a name
            // in field 2 kept for key columns, and a nonzero field 3 for columns that count toward
            // the key.
            using (SqliteDataReader columnRows = info.ExecuteReader())
                while (columnRows.Read())
                {
                    int ordinal = columnRows.GetInt32(0);
                    Columns.Add(columnRows.GetString(1), ordinal);
                    if (columnRows.GetInt32(3) != 0)
                        primaryKeyColumns.Add((ordinal, columnRows.GetString(2)));
                }
            // Example: one flagged column at ordinal 0 whose field-2 name matches gives 0; two
            // flagged columns, or none, give -1.
            RowidOrdinal = primaryKeyColumns.Count == 1 && primaryKeyColumns[0].name.Equals(Resources.Messages.RowidColumnName(), StringComparison.OrdinalIgnoreCase) ? primaryKeyColumns[0].ordinal : -1;
            if (RowidOrdinal is 0)
            {
                // Reuses the same command, so the table-name parameter added above still applies
                // to this query.
                info.CommandText = Resources.Messages.RetrieveRootPage();
                // Only a positive long is accepted; null, a non-long result or 0 leaves the root
                // page at 0.
                if (info.ExecuteScalar() is long rootPage && rootPage > 0)
                    TableRootPage = (uint)rootPage;
            }
        }

        /// <summary>
        /// True for an empty list, since All holds vacuously.
        /// </summary>
        internal bool HasAllColumns(params string[] columns) =>
            columns.All(Columns.ContainsKey);

        /// <summary>
        /// Returns the first name, in the given order, that exists, or null when none do or the
        /// list is empty.
        /// </summary>
        internal string? FirstAvailableColumn(params string[] columns) =>
            columns.FirstOrDefault(Columns.ContainsKey);

        /// <summary>
        /// Reads every live row, wraps its values with the shared column map and passes it to map;
        /// results are buffered in a list, and cancellation is checked once per row.
        /// </summary>
        internal List<T> SelectRows<T>(SqliteConnection connection, Func<TableRow, T> map, CancellationToken cancellationToken)
        {
            List<T> rows = [];
            using SqliteCommand cmd = connection.CreateCommand();
            // Doubles any quote in the table name and wraps it in quotes so the name is read as
            // one identifier.
            cmd.CommandText = Resources.Messages.SelectWildcardFrom() + "\"" + TableName.Replace("\"", "\"\"") + "\"" + Resources.Messages.Semicolon();
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A fresh array per row is needed because each TableRow keeps the array it is given
                // rather than copying it.
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(map(new TableRow(Columns, values)));
            }

            return rows;
        }

        /// <summary>
        /// Lazily yields recovered rows: first the report's candidates that fit this table, then
        /// records from freeblocks under the table's root page. Nothing runs until enumerated.
        /// </summary>
        internal IEnumerable<TableRow> EnumerateDeletedRecords(string databasePath, SqliteDeletedRecordReport report, CancellationToken cancellationToken)
        {
            foreach (SqliteDeletedRecordCandidate candidate in report.Candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A candidate is kept only when its column count matches and its table name is
                // this table or the schema table name; a 5-value candidate for a 6-column table is
                // skipped.
                if (candidate.ColumnCount != Columns.Count ||
                    candidate.TableName != TableName &&
                    candidate.TableName != Resources.Messages.SqliteSchemaTableName())
                    continue;
                // Integer values take precedence; otherwise the text, which may be null, is used.
                object?[] values = candidate.Values.Select(static value => value.Integer is { } integer
                    ? (object?)integer
                    : value.Text).ToArray();
                // A rowid alias column stored as null in the record is filled from the candidate's
                // rowid, so recovered rows carry an id like live ones.
                if (RowidOrdinal >= 0 && values[RowidOrdinal] is null)
                    values[RowidOrdinal] = candidate.RowId;

                yield return new TableRow(Columns, values);
            }

            // The freeblock pass needs a known root page and a report that succeeded, whose page
            // size it reuses.
            if (TableRootPage is 0 || !report.Succeeded)
                yield break;
            foreach (object?[] values in FreeblockRecords.EnumerateFreeblockRecords(databasePath, TableRootPage, Columns.Count, report.PageSize, cancellationToken))
                yield return new TableRow(Columns, values);
        }
    }

    /// <summary>
    /// Pairs a column map with one row's values; lookups by name go through the map to an index
    /// into the array.
    /// </summary>
    internal readonly struct TableRow : IEquatable<TableRow>
    {
        private readonly IReadOnlyDictionary<string, int> columnIndexes;
        private readonly object?[] values;

        public TableRow(IReadOnlyDictionary<string, int> columnIndexes, object?[] Values)
        {
            this.columnIndexes = columnIndexes;
            values = Values;
        }

        public IReadOnlyDictionary<string, int> GetColumnIndexes() => columnIndexes;

        public IReadOnlyDictionary<string, int> ColumnIndexes { init => columnIndexes = value; }

        public object?[] Values { get => values; init => values = value; }

        /// <summary>
        /// Yields null for a null name, an unknown column, or a stored null.
        /// </summary>
        private object? GetValue(string? column) =>
            column is null || !GetColumnIndexes().TryGetValue(column, out int ordinal) ? null : Values[ordinal];

        /// <summary>
        /// Long values are formatted with the invariant culture; null and any other type give an
        /// empty string, never null.
        /// </summary>
        internal string GetString(string column) =>
            GetValue(column) switch
            {
                string value => value,
                long value => value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => string.Empty
            };

        /// <summary>
        /// Text is parsed as an invariant integer, so "42" gives 42 while "4.2" or "abc" give null.
        /// </summary>
        internal long? GetInt64(string column) =>
            GetValue(column) switch
            {
                long value => value,
                string value when long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long parsed) => parsed,
                _ => null
            };

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(Resources.Messages.SchemaRowOpen());
            builder.Append(Resources.Messages.PrintMemberColumns());
            // PrintMembers always returns true, so a space always precedes the closing brace.
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(Resources.Messages.PrintMemberValues());
            builder.Append(GetColumnIndexes());
            builder.Append(Resources.Messages.PrintMemberComma());
            builder.Append(Values);
            return true;
        }

        public static bool operator !=(TableRow left, TableRow right) => !(left == right);

        public static bool operator ==(TableRow left, TableRow right) => left.Equals(right);

        /// <summary>
        /// Dictionary and array go through the default comparer, which compares them by reference,
        /// so two rows with equal contents in different arrays are unequal.
        /// </summary>
        public override int GetHashCode() => (EqualityComparer<IReadOnlyDictionary<string, int>>.Default.GetHashCode(columnIndexes) * -1521134295) + EqualityComparer<object?[]>.Default.GetHashCode(values);

        public override bool Equals(object? obj) => obj is TableRow other && Equals(other);

        public bool Equals(TableRow other) => EqualityComparer<IReadOnlyDictionary<string, int>>.Default.Equals(columnIndexes, other.columnIndexes) && EqualityComparer<object?[]>.Default.Equals(values, other.values);

        public void Deconstruct(out IReadOnlyDictionary<string, int> columnIndexes, out object?[] Values)
        {
            columnIndexes = GetColumnIndexes();
            Values = this.Values;
        }
    }

    /// <summary>
    /// Pairs a mapped item with its rowid, which is null when none is known; RecordMerger uses the
    /// rowid to skip rows it already has.
    /// </summary>
    internal readonly struct KeyedRow<T0> : IEquatable<KeyedRow<T0>>
    {
        private readonly long? rowId;
        private readonly T0 item;

        public KeyedRow(long? rowId, T0 item)
        {
            this.rowId = rowId;
            this.item = item;
        }

        public long? GetRowId() => rowId;

        public long? RowId { init => rowId = value; }

        public T0 Value { get => item; init => item = value; }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(Resources.Messages.ContactRowOpen());
            builder.Append(Resources.Messages.PrintMemberColumns());
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(Resources.Messages.PrintMemberRowId());
            builder.Append(GetRowId().ToString());
            builder.Append(Resources.Messages.PrintMemberItem());
            builder.Append(Value);
            return true;
        }

        public static bool operator !=(KeyedRow<T0> left, KeyedRow<T0> right) => !(left == right);

        public static bool operator ==(KeyedRow<T0> left, KeyedRow<T0> right) => left.Equals(right);

        /// <summary>
        /// Equality and hash combine the rowid and the item through their default comparers, so the
        /// same rowid with different contents counts as distinct.
        /// </summary>
        public override int GetHashCode() => (EqualityComparer<long?>.Default.GetHashCode(rowId) * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(item!);

        public override bool Equals(object? obj) => obj is KeyedRow<T0> && Equals((KeyedRow<T0>)obj);

        public bool Equals(KeyedRow<T0> other) => EqualityComparer<long?>.Default.Equals(rowId, other.rowId) && EqualityComparer<T0>.Default.Equals(item, other.item);

        public void Deconstruct(out long? rowId, out T0 item)
        {
            rowId = GetRowId();
            item = Value;
        }
    }

    /// <summary>
    /// Builds the result in the caller's list: the constructor adds all current items, and each
    /// Carve call appends recovered ones keyed by T1.
    /// </summary>
    internal sealed class RecordMerger<T0, T1>
    {
        private readonly List<T0> Items;
        private readonly Func<T0, T1> ToKey;
        /// <summary>
        /// Rowids of the current rows; recovered rows with these ids are always dropped.
        /// </summary>
        private readonly HashSet<long> IgnoredRowids;
        private readonly HashSet<T1> Keys;
        /// <summary>
        /// Rowids already appended by Carve, so a rowid seen in several passes is added only once.
        /// </summary>
        private readonly HashSet<long> EmittedRowids = [];

        internal RecordMerger(List<T0> items, List<KeyedRow<T0>> current, Func<T0, T1> toKey)
        {
            Items = items;
            ToKey = toKey;
            IgnoredRowids = [.. current.Where(static row => row.GetRowId().HasValue).Select(static row => row.GetRowId()!.Value)];
            // Keys of all current items, including those without a rowid, so later recovered
            // copies are recognized.
            Keys = [.. current.Select(row => toKey(row.Value))];
            Items.AddRange(current.Select(static row => row.Value));
        }

        /// <summary>
        /// May be called more than once; Keys and EmittedRowids persist between calls.
        /// </summary>
        internal void Carve(IEnumerable<KeyedRow<T0>> previous, bool skipDuplicates)
        {
            foreach (KeyedRow<T0> row in previous)
            {
                if (row.GetRowId() is long rowid && (IgnoredRowids.Contains(rowid) || EmittedRowids.Contains(rowid)))
                    continue;

                // Keys.Add records the key before the decision, so it counts for later rows.
                // Example: with current keys {a}, a row with rowid 7 and key a is kept when
                // skipDuplicates is false but skipped when true; a row with no rowid and key a is
                // always skipped.
                if (!Keys.Add(ToKey(row.Value)) && (skipDuplicates || row.GetRowId() is null))
                    continue;
                Items.Add(row.Value);
                if (row.GetRowId() is not null)
                    EmittedRowids.Add(row.GetRowId()!.Value);
            }
        }
    }

    internal sealed partial class RecordLoader<T0, T1>(string tableName, string[] requiredColumns, Func<TableRow, string, KeyedRow<T0>?> map, Func<T0, T1> toKey, string[]? alternativeColumns = null)
    {
        /// <summary>
        /// Map receives a row and a source label and returns null for rows it rejects.
        /// </summary>
        private string TableName = tableName;
        private string[] RequiredColumns = requiredColumns;
        private Func<TableRow, string, KeyedRow<T0>?> Map = map;
        private Func<T0, T1> ToKey = toKey;
        private string[]? AlternativeColumns = alternativeColumns;

        /// <summary>
        /// Returns null when the table lacks a required column or, if alternatives are given, has
        /// none of them; otherwise every live row mapped with the source label.
        /// </summary>
        internal List<KeyedRow<T0>>? LoadRows(SqliteConnection connection, string source, CancellationToken cancellationToken)
        {
            TableReader definition = new(connection, TableName);
            if (!definition.HasAllColumns(RequiredColumns) || AlternativeColumns is not null && definition.FirstAvailableColumn(AlternativeColumns) is null)
                return null;
            // OfType drops rows for which Map returned null.
            return [.. definition.SelectRows(connection, row => Map(row, source), cancellationToken).OfType<KeyedRow<T0>>()];
        }

        /// <summary>
        /// Runs CarveCopy against the path that RecoveryUtilities.WithTemporaryCopy supplies for
        /// databasePath and returns the merger it builds.
        /// </summary>
        internal RecordMerger<T0, T1> CarveRows(string databasePath, List<T0> items, List<string> failures, bool skipDuplicates, CancellationToken cancellationToken, Action<RecordMerger<T0, T1>>? beforeCarving = null) =>
            RecoveryUtilities.WithTemporaryCopy(databasePath, copyPath => CarveCopy(copyPath, items, failures, skipDuplicates, cancellationToken, beforeCarving), false);

        /// <summary>
        /// Uses the same Map as live rows, with the carved source name as label, so carved items
        /// can be told apart by their source.
        /// </summary>
        private KeyedRow<T0>? MapCarvedRow(TableRow row) => Map(row, Resources.Messages.CarvedSourceName());
    }

    /// <summary>
    /// Collects one contact's phones and emails before turning them into a PersonalContactItem; the
    /// name can be replaced later.
    /// </summary>
    internal sealed class ContactItemBuilder(string name, bool isDeleted, string? source = null)
    {
        private bool IsDeleted = isDeleted;
        private string? Source = source;
        private readonly List<string> Phones = [];
        private readonly List<string> Emails = [];
        private string Name = name;

        internal string GetName() => Name;
        internal void SetName(string value) => Name = value;

        internal void AddPhone(string phone) => AddDistinct(Phones, phone);
        internal void AddEmail(string email) => AddDistinct(Emails, email);

        internal bool HasPhones() => Phones.Count != 0;

        /// <summary>
        /// Matches with the comparer of the given set, not the case-insensitive one used when
        /// adding.
        /// </summary>
        internal bool HasPhoneIn(IReadOnlySet<string> knownPhones) => Phones.Any(knownPhones.Contains);

        /// <summary>
        /// The first phone added becomes the primary phone, or an empty string when there are none.
        /// </summary>
        internal PersonalContactItem Build() => new(
            GetName(),
            Phones.FirstOrDefault() ?? string.Empty,
            Phones,
            Emails,
            IsDeleted,
            Source);

        /// <summary>
        /// Trims and skips empty or whitespace-only values; duplicates compare ignoring case, so
        /// the first spelling wins: adding "Ann" then " ann " keeps only "Ann".
        /// </summary>
        private static void AddDistinct(List<string> values, string value)
        {
            string trimmed = value.Trim();
            if (trimmed.Length > 0 && !values.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                values.Add(trimmed);
        }
    }
}
