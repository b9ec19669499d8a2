/*
 * Models for importing extended content. A per-domain status holds row counts, rejection and
 * structural reason counts and an optional cache-replace result. The aggregate result keeps one
 * status per domain, sums their counts, and gathers issues and searchable records as statuses are
 * added. Completeness is checked bottom-up: the replace result must balance, each domain status
 * must be complete, and the aggregate needs every enum domain present and no issues. Records,
 * message keys and snapshots carry their source database path and table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Desktop.Models;
/// <summary>
/// 单个扩展内容域的导入批次状态；原因计数的键按序数比较，大小写敏感。
/// </summary>
public sealed class ExtendedContentDomainImportStatus
{
    public ExtendedContentDomain Domain { get; init; }

    public string SourceDatabaseRole { get; init; } = string.Empty;

    public string SourceDatabasePath { get; init; } = string.Empty;

    public int RawRows { get; init; }

    public int ParsedRows { get; init; }

    public int RejectedRows { get; init; }

    public bool SourceComplete { get; init; }

    /// <summary>
    /// True for a source that was read fully, with no error, a cache result and zero raw rows. It
    /// does not depend on IsComplete, so it says nothing about the cache counts balancing.
    /// </summary>
    public bool IsEmpty => SourceComplete && string.IsNullOrWhiteSpace(ErrorReason) && Cache is not null && RawRows == 0;

    public string? ErrorReason { get; init; }

    public IReadOnlyDictionary<string, int> RejectionReasonCounts { get; init; } =
        new Dictionary<string, int>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, int> StructuralReasonCounts { get; init; } =
        new Dictionary<string, int>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, int> ReasonCounts
    {
        get
        {
            // Builds a new dictionary on every read. Structural counts are merged into a copy of
            // the rejection counts, and shared keys are summed. For example, rejection {"bad":2}
            // with structural {"bad":1,"x":3} gives {"bad":3,"x":3}.
            Dictionary<string, int> counts = new(RejectionReasonCounts, StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> reason in StructuralReasonCounts)
            {
                counts[reason.Key] = counts.TryGetValue(reason.Key, out int existing) ? existing + reason.Value : reason.Value;
            }
            return counts;
        }
    }

    public ExtendedContentReplaceResult? Cache { get; init; }

    /// <summary>
    /// Checks only the rejection counts against RejectedRows; structural counts are not part of
    /// this sum.
    /// </summary>
    public bool RejectionReasonsBalanced => RejectionReasonCounts.Values.Sum() == RejectedRows;

    /// <summary>
    /// Needs RejectedRows to be zero, so any rejection makes the domain incomplete even when its
    /// reasons balance. The row equation must also hold, for example 10 raw = 10 parsed + 0
    /// rejected.
    /// </summary>
    public bool IsComplete =>
        SourceComplete
        && string.IsNullOrWhiteSpace(ErrorReason)
        && RawRows == ParsedRows + RejectedRows
        && RejectedRows == 0
        && RejectionReasonsBalanced
        && StructuralReasonCounts.Count == 0
        && Cache is not null
        && Cache.IsBalanced;
}
/// <summary>
/// `RawRows`/`ParsedRows`/`RejectedRows` 只从各域状态再次求和，不能手写同一事实。
/// `Issues` 去重后保持首次出现顺序，便于 UI 与报告交叉比对。
/// </summary>
public sealed class ExtendedContentImportResult
{
    private readonly Dictionary<ExtendedContentDomain, ExtendedContentDomainImportStatus> _domains = new();
    private readonly List<string> _issues = new();
    private readonly List<ExtendedContentRecord> _searchableRecords = new();
    /// <summary>
    /// Records from every AddDomainStatus call, appended in call order.
    /// </summary>
    internal IReadOnlyList<ExtendedContentRecord> SearchableRecords => _searchableRecords;

    public string AccountIsolationKey { get; internal set; } = string.Empty;

    public FavoriteImportResult? Favorites { get; internal set; }

    public EmoticonImportResult? Emoticons { get; internal set; }

    public GeneralRecordImportResult? General { get; internal set; }

    public SnsImportResult? Sns { get; internal set; }

    public OptionalModuleImportResult? BizChat { get; internal set; }

    public OptionalModuleImportResult? WeClaw { get; internal set; }

    public OptionalModuleImportResult? Solitaire { get; internal set; }

    public IReadOnlyDictionary<ExtendedContentDomain, ExtendedContentDomainImportStatus> Domains => _domains;

    public IReadOnlyList<string> Issues => _issues;

    public int RawRows => _domains.Values.Sum(static g => g.RawRows);

    public int ParsedRows => _domains.Values.Sum(static g => g.ParsedRows);

    public int RejectedRows => _domains.Values.Sum(static g => g.RejectedRows);

    /// <summary>
    /// Domains without a cache result contribute 0. The sum is a long because each CacheUniqueCount
    /// is a long.
    /// </summary>
    public long CacheUniqueRows => _domains.Values.Sum(static g => g.Cache?.CacheUniqueCount ?? 0);

    /// <summary>
    /// The dictionary is keyed by domain, so its count must equal the number of values
    /// Enum.GetValues returns. Any issue blocks completion, including one added directly through
    /// AddIssue.
    /// </summary>
    public bool IsComplete =>
        _domains.Count == Enum.GetValues<ExtendedContentDomain>().Length
        && _domains.Values.All(static g => g.IsComplete)
        && _issues.Count == 0;

    internal void AddDomainStatus(ExtendedContentDomainImportStatus status, IEnumerable<ExtendedContentRecord>? searchableRecords = null)
    {
        // Adding a status again for the same domain replaces that status. Searchable records are
        // still appended, and issues from the earlier status stay in the list.
        _domains[status.Domain] = status;
        if (searchableRecords is not null)
        {
            _searchableRecords.AddRange(searchableRecords);
        }
        if (!status.IsComplete)
        {
            // The fallback text is used only when ErrorReason is null. A failed status with no
            // error, such as one with rejected rows, still produces an issue.
            AddIssue($"{status.SourceDatabaseRole}：{status.ErrorReason ?? "批次校验未通过"}");
        }
    }

    internal void AddIssue(string issue)
    {
        // Blank issues are dropped. Duplicates are found with an ordinal linear scan, so the first
        // occurrence keeps its position.
        if (!string.IsNullOrWhiteSpace(issue) && !_issues.Contains(issue, StringComparer.Ordinal))
        {
            _issues.Add(issue);
        }
    }
}
/// <summary>
/// 扩展内容的缓存投影及其来源标识。
/// </summary>
public sealed class ExtendedContentRecord
{
    public ExtendedContentDomain Domain { get; set; }

    public string CanonicalKey { get; set; } = string.Empty;

    public string SourceDatabaseRole { get; set; } = string.Empty;

    public string SourceDatabasePath { get; set; } = string.Empty;

    public string SourceTable { get; set; } = string.Empty;

    public long SourceRowId { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string SearchText { get; set; } = string.Empty;

    public long SortTime { get; set; }

    public string PayloadJson { get; set; } = "{}";

    public string ParseStatus { get; set; } = string.Empty;

    public string? FailureReason { get; set; }

    public string ContentHash { get; set; } = string.Empty;

    public long ImportTime { get; set; }
}
/// <summary>
/// 缓存替换的计数结果：输入、重复、分类与最终唯一数必须彼此平衡。
/// </summary>
public sealed class ExtendedContentReplaceResult
{
    public int InputCount { get; set; }

    public int UniqueInputCount { get; set; }

    /// <summary>
    /// Derived rather than stored. For example, 10 inputs with 8 unique give 2 duplicates.
    /// </summary>
    public int DuplicateInputCount => InputCount - UniqueInputCount;

    public long PreviousCacheUniqueCount { get; set; }

    public int AddedCount { get; set; }

    public int UpdatedCount { get; set; }

    public int DeletedCount { get; set; }

    public int UnchangedCount { get; set; }

    public long CacheUniqueCount { get; set; }

    /// <summary>
    /// Example: unique 8 = added 3 + updated 2 + unchanged 3, and previous 5 + added 3 − deleted 1
    /// = cache 7. Deleted rows are not counted among the unique inputs.
    /// </summary>
    public bool IsBalanced =>
        InputCount >= UniqueInputCount
        && UniqueInputCount == AddedCount + UpdatedCount + UnchangedCount
        && PreviousCacheUniqueCount + AddedCount - DeletedCount == CacheUniqueCount
        && CacheUniqueCount >= 0;
}
/// <summary>
/// 消息在账号库内的来源身份。
/// </summary>
/// <param name="SourceDatabasePath">消息所在的账号库。</param>
/// <param name="SourceTable">消息所在表名。</param>
/// <param name="SourceLocalId">表内数字身份；同一账号库和表中才具有唯一性。</param>
public readonly record struct MessageSourceKey(
    string SourceDatabasePath,
    string SourceTable,
    long SourceLocalId);
/// <summary>
/// 关联消息在已解密账号库内的展示快照。
/// </summary>
public sealed record AssociatedMessageSnapshot
{
    public string SourceDatabasePath { get; init; } = string.Empty;

    public string SourceTable { get; init; } = string.Empty;

    public long SourceLocalId { get; init; }

    public string Content { get; init; } = string.Empty;

    public long CreateTime { get; init; }
}
