/*
 * Collects the outcome of importing a social-feed database: the parsed timeline, interaction and
 * auxiliary records, a search document for each timeline and interaction, and row statistics for
 * each table. The importer must register each source table with AddTable before adding records or
 * rejections for it, because those calls look the table up by name and throw when it is absent.
 * Totals are summed from the table statistics on every read. IsBalanced and IsComplete compare
 * those totals with the record lists to confirm that every raw row was either parsed or rejected.
 * Unavailable builds a result that carries only an error.
 */
using WeChatDecrypt.Recovery.Core;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Row accounting for one source table. The setters are internal, so only code in the same assembly
/// fills them in.
/// </summary>
public sealed class SnsTableStatistics
{
    private readonly List<string> _missingColumns = new();

    public string TableName { get; internal set; } = string.Empty;
    public bool Exists { get; internal set; }
    public bool SchemaValid { get; internal set; }
    public int RawRows { get; internal set; }
    public int ParsedRows { get; internal set; }
    public int RejectedRows { get; internal set; }
    public int ResolvedAssociationRows { get; internal set; }
    public int UnresolvedAssociationRows { get; internal set; }
    public IReadOnlyList<string> MissingColumns => _missingColumns;
    public string ErrorReason { get; internal set; } = string.Empty;
    /// <summary>
    /// Example: 10 raw rows with 8 parsed and 2 rejected is balanced, but IsComplete is still false
    /// because the rejection count is not zero.
    /// </summary>
    public bool IsBalanced => RawRows == ParsedRows + RejectedRows;
    public bool IsComplete => Exists && SchemaValid && IsBalanced && RejectedRows == 0;
    /// <summary>
    /// This replaces the list rather than appending to it, so a repeated call leaves only the last
    /// set of column names.
    /// </summary>
    internal void SetMissingColumns(IEnumerable<string> columns)
    {
        _missingColumns.Clear();
        _missingColumns.AddRange(columns);
    }
}

public sealed class SnsImportResult
{
    private readonly List<SnsTimelineRecord> _timelines = new();
    private readonly List<SnsInteractionRecord> _interactions = new();
    private readonly List<SnsAuxiliaryRecord> _auxiliaryRecords = new();
    private readonly List<SnsSearchDocument> _searchDocuments = new();
    /// <summary>
    /// Table names are matched case-insensitively, so "SnsInfo" and "snsinfo" reach the same
    /// statistics entry. Reason keys in the dictionaries below are counted case-sensitively.
    /// </summary>
    private readonly Dictionary<string, SnsTableStatistics> _tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _rejectionReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _warningReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _associationReasons = new(StringComparer.Ordinal);
    private readonly List<string> _unregisteredNonEmptyTables = new();

    public string AccountIsolationKey { get; internal set; } = string.Empty;
    public string SourcePhysicalDatabasePath { get; internal set; } = string.Empty;
    public string QuickCheckResult { get; internal set; } = string.Empty;
    public string? ErrorReason { get; internal set; }
    public IReadOnlyList<SnsTimelineRecord> Timelines => _timelines;
    public IReadOnlyList<SnsInteractionRecord> Interactions => _interactions;
    public IReadOnlyList<SnsAuxiliaryRecord> AuxiliaryRecords => _auxiliaryRecords;
    public IReadOnlyList<SnsSearchDocument> SearchDocuments => _searchDocuments;
    public IReadOnlyDictionary<string, SnsTableStatistics> Tables => _tables;
    public IReadOnlyDictionary<string, int> RejectionReasons => _rejectionReasons;
    public IReadOnlyDictionary<string, int> WarningReasons => _warningReasons;
    public IReadOnlyDictionary<string, int> AssociationReasons => _associationReasons;
    public IReadOnlyList<string> UnregisteredNonEmptyTables => _unregisteredNonEmptyTables;
    public int RegisteredTableCount => _tables.Count;
    /// <summary>
    /// A registered table that was not found counts toward RegisteredTableCount but not toward
    /// ExistingTableCount.
    /// </summary>
    public int ExistingTableCount => _tables.Values.Count(static table => table.Exists);
    public int EmptyTableCount => _tables.Values.Count(static table => table.Exists && table.RawRows == 0);
    public int RawRows => _tables.Values.Sum(static table => table.RawRows);
    public int ParsedRows => _tables.Values.Sum(static table => table.ParsedRows);
    public int RejectedRows => _tables.Values.Sum(static table => table.RejectedRows);
    public int ResolvedAssociationRows => _tables.Values.Sum(static table => table.ResolvedAssociationRows);
    public int UnresolvedAssociationRows => _tables.Values.Sum(static table => table.UnresolvedAssociationRows);
    public int ResourceCount => _timelines.Sum(static timeline => timeline.Resources.Count);
    public bool QuickCheckPassed => string.Equals(QuickCheckResult, "ok", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Auxiliary records get no search document, so the search-document check counts only timelines
    /// and interactions. With no tables registered and no records added, every count is zero and
    /// the result is balanced.
    /// </summary>
    public bool IsBalanced =>
        RawRows == ParsedRows + RejectedRows &&
        ParsedRows == _timelines.Count + _interactions.Count + _auxiliaryRecords.Count &&
        _searchDocuments.Count == _timelines.Count + _interactions.Count &&
        _tables.Values.All(static table => table.IsBalanced);
    /// <summary>
    /// A result from Unavailable fails this check on ErrorReason, and also because its empty
    /// QuickCheckResult is not "ok".
    /// </summary>
    public bool IsComplete =>
        string.IsNullOrWhiteSpace(ErrorReason) &&
        QuickCheckPassed &&
        IsBalanced &&
        RejectedRows == 0 &&
        _tables.Values.All(static table => table.IsComplete) &&
        _unregisteredNonEmptyTables.Count == 0;

    /// <summary>
    /// Throws KeyNotFoundException for a table that was never registered.
    /// </summary>
    public SnsTableStatistics ForTable(string tableName) => _tables[tableName];

    internal SnsTableStatistics AddTable(string tableName)
    {
        var statistics = new SnsTableStatistics { TableName = tableName };
        // Dictionary.Add throws on a name that is already registered, including one that differs
        // only in case.
        _tables.Add(tableName, statistics);
        return statistics;
    }

    internal void AddTimeline(SnsTimelineRecord record)
    {
        _timelines.Add(record);
        // The statistics are looked up by the record's SourceTable, so that table must already be
        // registered.
        _tables[record.SourceTable].ParsedRows++;
        _searchDocuments.Add(new SnsSearchDocument
        {
            AccountIsolationKey = record.AccountIsolationKey,
            CanonicalIdentity = record.CanonicalIdentity,
            EntityKind = "timeline",
            Title = record.Title,
            Body = record.Body,
            Keywords = record.Keywords,
            TimestampUnix = record.PublishedAtUnix,
            SourceDatabasePath = record.SourceDatabasePath,
            SourceTable = record.SourceTable,
            SourceRowId = record.SourceRowId
        });
    }

    internal void ReplaceResources(Func<SnsResourceRecord, SnsResourceRecord> enrich)
    {
        for (var index = 0; index < _timelines.Count; index++)
        {
            var timeline = _timelines[index];
            // This comparison is ordinal and case-sensitive, unlike SnsTables.IsTimeline. Only
            // timelines from "sns_info" have their resources passed through enrich, and each is
            // replaced by a copy holding the new array.
            if (timeline.SourceTable != SnsTables.HarmonyTimeline) continue;
            _timelines[index] = timeline with { Resources = timeline.Resources.Select(enrich).ToArray() };
        }
    }

    internal void AddInteraction(SnsInteractionRecord record)
    {
        _interactions.Add(record);
        var statistics = _tables[record.SourceTable];
        statistics.ParsedRows++;
        // Each interaction is counted as either resolved or unresolved, so the two counts add up
        // to that table's parsed interaction rows.
        if (record.TimelineAssociationStatus == SnsCoreContract.AssociationResolved)
            statistics.ResolvedAssociationRows++;
        else
        {
            statistics.UnresolvedAssociationRows++;
            // A missing failure reason is tallied under "unknown.reason".
            AddReason(_associationReasons, record.TimelineAssociationFailureReason ?? "unknown.reason", 1);
        }
        _searchDocuments.Add(new SnsSearchDocument
        {
            AccountIsolationKey = record.AccountIsolationKey,
            CanonicalIdentity = record.CanonicalIdentity,
            EntityKind = record.Kind,
            Title = record.Title,
            Body = record.Body,
            Keywords = record.Keywords,
            TimestampUnix = record.CreatedAtUnix,
            SourceDatabasePath = record.SourceDatabasePath,
            SourceTable = record.SourceTable,
            SourceRowId = record.SourceRowId
        });
    }

    internal void AddAuxiliary(SnsAuxiliaryRecord record)
    {
        _auxiliaryRecords.Add(record);
        _tables[record.SourceTable].ParsedRows++;
    }

    internal void RecordRejection(string tableName, string reason, int count = 1)
    {
        // A zero or negative count is ignored, so it cannot lower the rejection total.
        if (count <= 0) return;
        _tables[tableName].RejectedRows += count;
        AddReason(_rejectionReasons, reason, count);
    }

    internal void RecordWarning(string reason, int count = 1)
    {
        // Warnings are not tied to a table and do not affect row balance.
        if (count > 0) AddReason(_warningReasons, reason, count);
    }

    internal void SetUnregisteredTables(IEnumerable<string> tables)
    {
        _unregisteredNonEmptyTables.Clear();
        // Sorting ordinally gives the same order whatever order the names arrive in.
        _unregisteredNonEmptyTables.AddRange(tables.OrderBy(static value => value, StringComparer.Ordinal));
    }

    /// <summary>
    /// No tables are registered, so every row total is zero.
    /// </summary>
    public static SnsImportResult Unavailable(string path, string accountIsolationKey, string reason) => new()
    {
        SourcePhysicalDatabasePath = path,
        AccountIsolationKey = accountIsolationKey,
        ErrorReason = reason
    };

    private static void AddReason(IDictionary<string, int> target, string reason, int count)
    {
        // Adds the count to an existing tally or starts a new one. For example, adding 2 to a
        // reason already at 3 stores 5.
        target[reason] = target.TryGetValue(reason, out var current) ? current + count : count;
    }
}
