/*
 * Records the outcome of importing one optional module's database: per-table row statistics,
 * parsed records, rejection counts by reason, and expected tables that were missing. The importer
 * registers each table with AddTable before calling AddRecord or AddRejection for it, because
 * those index the table dictionary directly and throw KeyNotFoundException for an unregistered
 * name. Totals are summed from the per-table statistics on each read. With no tables registered,
 * every total is zero and the balance checks pass. A result built by Unavailable still fails
 * IsComplete, because its ErrorReason is set and its empty QuickCheckResult is not "ok".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// 单个预期表格的导入统计。
/// </summary>
public sealed class OptionalModuleTableStatistics
{
    /// <summary>预期的表格名称。</summary>
    public string TableName { get; internal set; } = string.Empty;

    /// <summary>物理表格是否存在。</summary>
    public bool Exists { get; internal set; }

    /// <summary>物理表格内的全部数据行总和。</summary>
    public int RawRows { get; internal set; }

    /// <summary>成功解析的数据行数。</summary>
    public int ParsedRows { get; internal set; }

    /// <summary>因为行解析转换失败导致被系统拒绝接纳的数据行。</summary>
    public int RejectedRows { get; internal set; }

    /// <summary>表级错误原因，没有错误则为 null。</summary>
    public string? ErrorReason { get; internal set; }

    /// <summary>原始行数是否等于解析行数与拒绝行数之和。</summary>
    public bool IsBalanced => RawRows == ParsedRows + RejectedRows;
}

/// <summary>
/// 可选模块的导入结果。
/// </summary>
public sealed class OptionalModuleImportResult
{
    /// <summary>
    /// The count of this list must equal the summed ParsedRows for IsBalanced to hold. AddRecord is
    /// the only place that keeps the two in step.
    /// </summary>
    private readonly List<OptionalModuleRecord> _records = [];
    /// <summary>
    /// Keys are case-insensitive, so a record whose SourceTable differs only in case from the
    /// registered name still finds its statistics.
    /// </summary>
    private readonly Dictionary<string, OptionalModuleTableStatistics> _tables =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reasons are compared ordinally, so reasons differing only in case are counted separately.
    /// </summary>
    private readonly Dictionary<string, int> _rejectionReasons = new(StringComparer.Ordinal);
    private readonly List<string> _missingExpectedTables = [];

    /// <summary>导入的可选模块。</summary>
    public OptionalModuleKind Module { get; internal set; }

    /// <summary>导入源所属账户的隔离键。</summary>
    public string AccountIsolationKey { get; internal set; } = string.Empty;

    /// <summary>检验导入源数据库的物理路径。</summary>
    public string SourcePhysicalDatabasePath { get; internal set; } = string.Empty;

    /// <summary>SQLite 完整性快速检查的结果文本。</summary>
    public string QuickCheckResult { get; internal set; } = string.Empty;

    /// <summary>致命错误原因。</summary>
    public string? ErrorReason { get; internal set; }

    /// <summary>成功解析的记录。</summary>
    public IReadOnlyList<OptionalModuleRecord> Records => _records;

    /// <summary>各个特定表格的入库统计明细。</summary>
    public IReadOnlyDictionary<string, OptionalModuleTableStatistics> Tables => _tables;

    /// <summary>按原因统计的拒绝行数。</summary>
    public IReadOnlyDictionary<string, int> RejectionReasons => _rejectionReasons;

    /// <summary>缺失的预期表格。</summary>
    public IReadOnlyList<string> MissingExpectedTables => _missingExpectedTables;

    /// <summary>统计的全部原始行数。</summary>
    public int RawRows => _tables.Values.Sum(static table => table.RawRows);

    /// <summary>所有表格的解析行数合计。</summary>
    public int ParsedRows => _tables.Values.Sum(static table => table.ParsedRows);

    /// <summary>所有表格的拒绝行数合计。</summary>
    public int RejectedRows => _tables.Values.Sum(static table => table.RejectedRows);

    /// <summary>完整性快速检查是否通过。</summary>
    public bool QuickCheckPassed => string.Equals(
        QuickCheckResult,
        "ok",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>原始行数等于解析与拒绝数之和，记录数等于解析行数，且每个表格均平衡。</summary>
    public bool IsBalanced =>
        RawRows == ParsedRows + RejectedRows &&
        Records.Count == ParsedRows &&
        _tables.Values.All(static table => table.IsBalanced);

    /// <summary>导入完整且没有任何原始行。</summary>
    public bool IsEmpty => IsComplete && RawRows == 0;

    /// <summary>没有致命错误、快速检查通过、行数平衡、无拒绝行且无缺失表格。</summary>
    public bool IsComplete =>
        string.IsNullOrWhiteSpace(ErrorReason) &&
        QuickCheckPassed &&
        IsBalanced &&
        RejectedRows == 0 &&
        _missingExpectedTables.Count == 0;

    /// <summary>
    /// Registering a name that already exists (ignoring case) replaces the earlier statistics and
    /// discards their counts. RawRows and ErrorReason are left for the caller to set on the
    /// returned object.
    /// </summary>
    internal OptionalModuleTableStatistics AddTable(string tableName, bool exists)
    {
        var table = new OptionalModuleTableStatistics { TableName = tableName, Exists = exists };
        _tables[tableName] = table;
        return table;
    }

    /// <summary>
    /// Appending the record and bumping the table's ParsedRows together keeps Records.Count equal
    /// to ParsedRows.
    /// </summary>
    internal void AddRecord(OptionalModuleRecord record)
    {
        _records.Add(record);
        _tables[record.SourceTable].ParsedRows++;
    }

    /// <summary>
    /// For example, calling AddRejection("t", "bad", 2) twice leaves table t with RejectedRows 4
    /// and the reason "bad" with a count of 4.
    /// </summary>
    internal void AddRejection(string tableName, string reason, int count = 1)
    {
        // A zero or negative count changes nothing, so it cannot lower the counters.
        if (count <= 0)
        {
            return;
        }

        _tables[tableName].RejectedRows += count;
        // A reason seen for the first time starts at count; a reason seen again adds count to its
        // running total.
        _rejectionReasons[reason] = _rejectionReasons.TryGetValue(reason, out var current)
            ? current + count
            : count;
    }

    internal void AddMissingTable(string tableName)
    {
        // The duplicate check ignores case, so the first spelling added is the one kept, in
        // insertion order.
        if (!_missingExpectedTables.Contains(tableName, StringComparer.OrdinalIgnoreCase))
        {
            _missingExpectedTables.Add(tableName);
        }
    }

    /// <summary>
    /// 构造表示数据源不可用的导入结果。
    /// </summary>
    public static OptionalModuleImportResult Unavailable(OptionalModuleKind module, string accountIsolationKey, string path, string reason) =>
        new()
        {
            Module = module,
            AccountIsolationKey = accountIsolationKey,
            SourcePhysicalDatabasePath = path,
            ErrorReason = reason
        };
}

/// <summary>
/// SQLite 单元格值的安全投影。
/// </summary>
public sealed record OptionalModuleValue
{
    /// <summary>SQLite 性质的物理类存储：INTEGER / REAL / TEXT / BLOB / NULL。</summary>
    public string StorageClass { get; init; } = string.Empty;

    /// <summary>TEXT 值。</summary>
    public string? Text { get; init; }

    /// <summary>INTEGER 值。</summary>
    public long? Integer { get; init; }

    /// <summary>REAL 内部存储的浮点数据。</summary>
    public double? Real { get; init; }

    /// <summary>BLOB 的完整字节总数。</summary>
    public long? ByteLength { get; init; }

    /// <summary>完整 BLOB 的 SHA-256 哈希。</summary>
    public string? Sha256 { get; init; }

    /// <summary>BLOB 的十六进制前缀预览。</summary>
    public string? PreviewHex { get; init; }
}
