/*
 * Accumulates the outcome of importing one database as per-table row counts plus tallies of
 * rejection, association and warning reasons, and derives balance and completeness checks from
 * them. The importer must call AddTable for a table before AddRecord or AddRejection names it,
 * because both index the table dictionary and throw on a missing key. Result-level totals are
 * summed from the per-table statistics each time they are read, so they never drift from the
 * tables. Unavailable builds a result holding only a path, key and error; its IsComplete is false
 * because QuickCheckResult stays empty.
 */
namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Row accounting for one registered table; parsed and rejected rows are mutually exclusive.
/// </summary>
public sealed class GeneralTableStatistics
{
    /// <summary>
    /// Replaced as a whole by SetMissingColumns and exposed read-only through MissingColumns.
    /// </summary>
    private readonly List<string> missingColumns = new();

    public string TableName { get; internal set; } = string.Empty;
    public bool Exists { get; internal set; }
    public bool SchemaValid { get; internal set; }
    public int RawRows { get; internal set; }
    public int ParsedRows { get; internal set; }
    public int RejectedRows { get; internal set; }
    public int ResolvedAssociationRows { get; internal set; }
    public int PartialAssociationRows { get; internal set; }
    public int UnresolvedAssociationRows { get; internal set; }
    public string ErrorReason { get; internal set; } = string.Empty;
    public IReadOnlyList<string> MissingColumns => missingColumns;
    /// <summary>
    /// Every raw row must be counted once as parsed or rejected; with 10 raw, 8 parsed and 2
    /// rejected this passes, yet IsComplete still fails because RejectedRows is 2.
    /// </summary>
    public bool IsBalanced => RawRows == ParsedRows + RejectedRows;
    public bool IsComplete => Exists && SchemaValid && IsBalanced && RejectedRows == 0;

    internal void SetMissingColumns(IEnumerable<string> columns)
    {
        // Clearing first makes a repeated call replace the list rather than append to it.
        this.missingColumns.Clear();
        this.missingColumns.AddRange(columns);
    }
}

/// <summary>
/// Result for one validated physical database.
/// </summary>
public sealed class GeneralRecordImportResult
{
    private readonly List<GeneralRecord> records = new();
    /// <summary>
    /// Keys ignore case, so "Msg" and "msg" name one table and a second AddTable for either throws.
    /// </summary>
    private readonly Dictionary<string, GeneralTableStatistics> tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> rejectionReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> associationReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> warningReasons = new(StringComparer.Ordinal);
    private readonly List<string> unregisteredNonEmptyTables = new();

    public string AccountIsolationKey { get; internal set; } = string.Empty;
    public string SourcePhysicalDatabasePath { get; internal set; } = string.Empty;
    public string QuickCheckResult { get; internal set; } = string.Empty;
    public string ErrorReason { get; internal set; } = string.Empty;
    public IReadOnlyList<GeneralRecord> Records => records;
    public IReadOnlyDictionary<string, GeneralTableStatistics> Tables => tables;
    public IReadOnlyDictionary<string, int> RejectionReasons => rejectionReasons;
    public IReadOnlyDictionary<string, int> AssociationReasons => associationReasons;
    public IReadOnlyDictionary<string, int> WarningReasons => warningReasons;
    public IReadOnlyList<string> UnregisteredNonEmptyTables => unregisteredNonEmptyTables;
    public int RegisteredTableCount => tables.Count;
    public int ExistingTableCount => tables.Values.Count(table => table.Exists);
    public int EmptyTableCount => tables.Values.Count(table => table.Exists && table.RawRows == 0);
    public int RawRows => tables.Values.Sum(table => table.RawRows);
    public int ParsedRows => tables.Values.Sum(table => table.ParsedRows);
    public int RejectedRows => tables.Values.Sum(table => table.RejectedRows);
    public int ResolvedAssociationRows => tables.Values.Sum(table => table.ResolvedAssociationRows);
    public int PartialAssociationRows => tables.Values.Sum(table => table.PartialAssociationRows);
    public int UnresolvedAssociationRows => tables.Values.Sum(table => table.UnresolvedAssociationRows);
    /// <summary>
    /// Passes only when QuickCheckResult is "ok" in any casing; the empty default fails.
    /// </summary>
    public bool QuickCheckPassed => string.Equals(QuickCheckResult, "ok", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Also ties the stored record list to the summed ParsedRows; AddRecord raises both by one per
    /// call.
    /// </summary>
    public bool IsBalanced => RawRows == ParsedRows + RejectedRows
        && Records.Count == ParsedRows
        && tables.Values.All(table => table.IsBalanced);
    /// <summary>
    /// Any unregistered table that has rows blocks completion even when every registered table is
    /// clean.
    /// </summary>
    public bool IsComplete => string.IsNullOrWhiteSpace(ErrorReason)
        && QuickCheckPassed
        && IsBalanced
        && RejectedRows == 0
        && tables.Values.All(table => table.IsComplete)
        && unregisteredNonEmptyTables.Count == 0;
    /// <summary>
    /// Throws KeyNotFoundException for a name never passed to AddTable.
    /// </summary>
    public GeneralTableStatistics ForTable(string tableName) => tables[tableName];

    internal GeneralTableStatistics AddTable(string tableName)
    {
        var statistics = new GeneralTableStatistics { TableName = tableName };
        // Dictionary.Add throws ArgumentException when the name, ignoring case, is already
        // registered.
        this.tables.Add(tableName, statistics);
        return statistics;
    }

    internal void AddRecord(GeneralRecord record)
    {
        this.records.Add(record);
        // The record's SourceTable must already be registered; the record is appended before this
        // lookup.
        var statistics = this.tables[record.SourceTable];
        statistics.ParsedRows++;
        var status = record.MessageAssociation.Status;
        // The status is matched in turn against three values; only the second and third feed
        // association reasons, and a status matching none counts as parsed but lands in no
        // association bucket.
        if (status == global::Localization.UiStrings.PD())
        {
            statistics.ResolvedAssociationRows++;
        }
        else if (status == global::Localization.UiStrings.LY())
        {
            statistics.PartialAssociationRows++;
            AddAssociationReasons(record.MessageAssociation.FailureReason);
        }
        else if (status == global::Localization.UiStrings.qL())
        {
            statistics.UnresolvedAssociationRows++;
            AddAssociationReasons(record.MessageAssociation.FailureReason);
        }
    }

    internal void AddRejection(string tableName, string reason, int count = 1)
    {
        // Zero or negative counts change nothing, neither the table nor the reason tally.
        if (count <= 0)
        {
            return;
        }

        // Looks up the table before touching the reason tally, so an unregistered name throws with
        // no counts changed.
        this.tables[tableName].RejectedRows += count;
        Increment(this.rejectionReasons, reason, count);
    }

    /// <summary>
    /// Warnings are tallied by reason only and affect neither table counts nor IsComplete.
    /// </summary>
    internal void AddWarning(string reason, int count = 1)
    {
        if (count > 0)
        {
            Increment(this.warningReasons, reason, count);
        }
    }

    internal void SetUnregisteredTables(IEnumerable<string> tableNames)
    {
        this.unregisteredNonEmptyTables.Clear();
        // Sorted ordinally so the list comes out in a stable order whatever order the names
        // arrived in.
        this.unregisteredNonEmptyTables.AddRange(tableNames.OrderBy(name => name, StringComparer.Ordinal));
    }

    public static GeneralRecordImportResult Unavailable(string path, string accountIsolationKey, string reason) => new()
    {
        SourcePhysicalDatabasePath = path,
        AccountIsolationKey = accountIsolationKey,
        ErrorReason = reason
    };

    private void AddAssociationReasons(string reasons)
    {
        // Reasons arrive joined by '|'; " a | b||a " yields "a", "b", "a", adding 2 to a and 1 to
        // b, while null or blank input adds nothing.
        foreach (var reason in (reasons ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            Increment(this.associationReasons, reason, 1);
        }
    }

    private static void Increment(IDictionary<string, int> counts, string key, int count)
    {
        // Adds count to the existing tally, or starts the key at count.
        counts[key] = counts.TryGetValue(key, out var existing) ? existing + count : count;
    }
}
