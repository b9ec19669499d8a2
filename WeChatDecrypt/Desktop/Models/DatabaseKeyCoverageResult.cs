/*
 * Summarises one key-reconciliation run over a set of databases. The per-database items are stored
 * as given, and every count is a LINQ count over them, filtered mostly on FileExists. Items in the
 * SkippedTooSmall state stay in the expected total but are subtracted from it to form the
 * auditable total. Key, HMAC, open and quick_check counts must therefore match the auditable
 * total, while file presence and capability registration must cover every item. IsComplete also
 * needs at least one item and zero issues or unexplained items. Summary gives one status line, and
 * BuildDetail expands it with one line per database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeChatDecrypt.Recovery.Core.Services;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>一次密钥对账中的全部数据库覆盖结果。</summary>
public sealed class DatabaseKeyCoverageResult
{
    /// <summary>
    /// Kept as passed in. Each count property enumerates it again on every read, so nothing is
    /// cached and the counts reflect the list at the moment they are read.
    /// </summary>
    private readonly IReadOnlyList<DatabaseKeyCoverageItem> items;
    /// <summary>
    /// Supplied by the caller rather than derived from Items. IsComplete requires it to equal the
    /// auditable count: with 10 items of which 2 were skipped as too small, exactly 8 key entries
    /// are needed.
    /// </summary>
    private readonly int keyEntryCount;
    /// <summary>
    /// Appears only in the detail text, shown as seconds with one decimal place.
    /// </summary>
    private readonly TimeSpan duration;

    /// <summary>创建数据库覆盖结果。</summary>
    public DatabaseKeyCoverageResult(
        IReadOnlyList<DatabaseKeyCoverageItem> items,
        int keyEntryCount,
        TimeSpan duration)
    {
        this.items = items;
        this.keyEntryCount = keyEntryCount;
        this.duration = duration;
    }

    /// <summary>逐个数据库的覆盖、校验、打开及质检结果。</summary>
    public IReadOnlyList<DatabaseKeyCoverageItem> Items { get => items; }

    /// <summary>密钥条目数。</summary>
    public int KeyEntryCount { get => keyEntryCount; }

    /// <summary>密钥对账与全部数据库验证的总耗时。</summary>
    public TimeSpan Duration { get => duration; }

    /// <summary>应覆盖的数据库总数。</summary>
    public int ExpectedDatabaseCount => Items.Count;

    /// <summary>当前目录中实际存在的数据库总数。</summary>
    public int PhysicalDatabaseCount =>
        Items.Count(static item => item.FileExists);

    /// <summary>HMAC 校验通过的数据库数量。</summary>
    public int ValidKeyCount =>
        Items.Count(static item => item.FileExists && item.HmacValid);

    /// <summary>成功打开 SQLite 的数据库数量。</summary>
    public int OpenedDatabaseCount =>
        Items.Count(static item => item.FileExists && item.SqliteOpened);

    /// <summary>已通过 SQLite quick_check 的数据库数量。</summary>
    public int QuickCheckCount =>
        Items.Count(static item => item.FileExists && item.QuickCheckPassed);

    /// <summary>已通过数据库级完整 quick_check 的文件数。</summary>
    public int FullDatabaseQuickCheckCount =>
        Items.Count(static item =>
            item.FileExists
            && item.QuickCheckPassed
            && item.QuickCheckScope == DatabaseQuickCheckScope.FullDatabase);

    /// <summary>物理表范围的 SQLite 质检数量（不等于数据库级完整质检）。</summary>
    public int PhysicalTableQuickCheckCount =>
        Items.Count(static item =>
            item.FileExists
            && item.QuickCheckPassed
            && item.QuickCheckScope == DatabaseQuickCheckScope.PhysicalTables);

    /// <summary>已登记数据库能力的数据库数量。</summary>
    public int RegisteredDatabaseCount =>
        Items.Count(static item =>
            item.FileExists && item.Capability is not null);

    /// <summary>已接入的不同数据库能力数量。</summary>
    public int IntegratedCapabilityCount =>
        Items
            .Where(static item => item.FileExists && item.Capability?.IsIntegrated == true)
            .Select(static item => item.Capability!.Id)
            .Distinct(StringComparer.Ordinal)
            .Count();

    /// <summary>数据库能力总数。</summary>
    public int TotalCapabilityCount => DatabaseCapabilityRegistry.All.Count;

    /// <summary>因文件过小而跳过验证的数据库数量。</summary>
    public int SkippedTooSmallCount =>
        Items.Count(static item =>
            item.State == DatabaseCoverageState.SkippedTooSmall);

    /// <summary>纳入对账的数据库数量。</summary>
    public int AuditableDatabaseCount =>
        ExpectedDatabaseCount - SkippedTooSmallCount;

    /// <summary>仍需用户修复的异常数量。</summary>
    public int IssueCount =>
        Items.Count(static item =>
            item.State != DatabaseCoverageState.SkippedTooSmall
            && (item.State != DatabaseCoverageState.Ready
                || !item.QuickCheckPassed
                || item.StorageSnapshot is null));

    /// <summary>用途未知或失败原因未知的数据库数量。</summary>
    public int UnexplainedCount =>
        Items.Count(static item =>
            item.State != DatabaseCoverageState.SkippedTooSmall
            && (item.Capability is null
                || (item.State != DatabaseCoverageState.Ready
                    && string.IsNullOrWhiteSpace(item.ErrorReason))));

    /// <summary>覆盖、HMAC、打开、quick_check、能力登记及异常状态一致。</summary>
    public bool IsComplete =>
        ExpectedDatabaseCount > 0
        && PhysicalDatabaseCount == ExpectedDatabaseCount
        && KeyEntryCount == AuditableDatabaseCount
        && ValidKeyCount == AuditableDatabaseCount
        && OpenedDatabaseCount == AuditableDatabaseCount
        && QuickCheckCount == AuditableDatabaseCount
        && RegisteredDatabaseCount == ExpectedDatabaseCount
        && IssueCount == 0
        && UnexplainedCount == 0;

    /// <summary>用于界面展示的一行摘要。</summary>
    public string Summary =>
        $"数据密钥 {ValidKeyCount}/{AuditableDatabaseCount}，"
        + $"SQLite {OpenedDatabaseCount}/{AuditableDatabaseCount}，"
        + $"真实能力接入 {IntegratedCapabilityCount}/{TotalCapabilityCount}"
        + (IsComplete ? "：完成" : "：未完成")
        + (SkippedTooSmallCount <= 0
            ? string.Empty
            : $"，不纳入验证的小空库 {SkippedTooSmallCount}");

    /// <summary>生成可粘贴到问题反馈中的覆盖明细。</summary>
    public string BuildDetail()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine(Summary);
        // This line divides by ExpectedDatabaseCount, whereas Summary divides by the auditable
        // count. With 10 items and 2 skipped, a fully verified run therefore reads 8/10 for quick
        // checks here but 8/8 in Summary.
        builder.AppendLine(
            $"文件 {PhysicalDatabaseCount}/{ExpectedDatabaseCount}，"
            + $"密钥条目 {KeyEntryCount}/{ExpectedDatabaseCount}，"
            + $"快速质检 {QuickCheckCount}/{ExpectedDatabaseCount}，"
            + $"完整质检 {FullDatabaseQuickCheckCount}，"
            + $"物理表质检 {PhysicalTableQuickCheckCount}，"
            + $"未知 {UnexplainedCount}，耗时 {Duration.TotalSeconds:F1} 秒。");
        // Writes one line per item in list order, with fields separated by " | ". Optional parts
        // are appended only when they carry a value.
        foreach (var item in Items)
        {
            // The tick depends only on State being Ready. A ticked item can still count toward
            // IssueCount when its quick check did not pass or it has no storage snapshot, and it
            // counts as unexplained when its Capability is null.
            builder.Append(item.State == DatabaseCoverageState.Ready ? "✓ " : "✗ ");
            builder.Append(item.RelativePath);
            builder.Append(" | ");
            builder.Append(item.CapabilityDisplayName);
            builder.Append(" | ");
            builder.Append(item.ParserDisplayName);
            builder.Append(" | ");
            builder.Append(item.StateDisplayName);
            // Table and record counts are written only for Ready items, so other states show no
            // zero counts.
            if (item.State == DatabaseCoverageState.Ready)
                builder.Append($" | {item.TableCount} 张表 / {item.RecordCount} 条记录");
            if (!string.IsNullOrWhiteSpace(item.Warning))
            {
                builder.Append(" | ");
                builder.Append(item.Warning);
            }

            // The snapshot and the snapshot error are checked independently, so both can appear on
            // the same line.
            if (item.StorageSnapshot is not null)
            {
                builder.Append(" | ");
                builder.Append(item.StorageSnapshot.ToDiagnosticString());
            }

            if (!string.IsNullOrWhiteSpace(item.StorageSnapshotError))
            {
                builder.Append(" | 页面结构分析失败：");
                builder.Append(item.StorageSnapshotError);
            }

            // An ErrorReason is printed for any state. For a non-Ready item, a blank reason is
            // what makes it count toward UnexplainedCount.
            if (!string.IsNullOrWhiteSpace(item.ErrorReason))
            {
                builder.Append(" | ");
                builder.Append(item.ErrorReason);
            }

            builder.AppendLine();
        }

        // TrimEnd drops the newline left by the last AppendLine. With an empty Items list, only
        // the two header lines remain.
        return builder.ToString().TrimEnd();
    }
}
