/*
 * Plain data carriers for the clue flow. Callers fill DeletedFriendClueInput, and Analyze turns
 * each kept input into a DeletedFriendClueItem with init-only properties, then wraps the sorted
 * items in a DeletedFriendClueSummary whose counts it sets from that same list. HasSharedGroup,
 * PrimarySharedGroupName, HasHistoricalMessages and TotalCount are computed on every read from the
 * stored lists and counts, so they cannot drift from them. DeletedFriendClueFilter chooses which
 * of those flags Filter tests.
 */
namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// 线索分析与导出所需的输入项；由上游将联系人、群成员、来源库统计合并后传入。
/// </summary>
public sealed class DeletedFriendClueInput
{
    /// <summary>微信内部账号标识（哈希或 wxid_*）。</summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>用户手动查找/搜索添加所需的微信号；无则留空。</summary>
    public string Alias { get; set; } = string.Empty;

    /// <summary>展示名（优先备注 / 昵称）。</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>当前群成员快照中出现的群聊名称列表。</summary>
    public IReadOnlyList<string> SharedGroupNames { get; set; } = Array.Empty<string>();

    /// <summary>可统计到的关联历史文本消息条数，不代表恢复完整性。</summary>
    public int HistoricalMessageCount { get; set; }

    /// <summary>最近一条文本消息时间；无则 null。</summary>
    public DateTimeOffset? LatestMessageTimestamp { get; set; }

    /// <summary>线索来源分类（取并集展示）。</summary>
    public IReadOnlyList<string> EvidenceSources { get; set; } = Array.Empty<string>();
}

/// <summary>线索统计卡片与列表行使用的结构化快照。</summary>
public sealed class DeletedFriendClueItem
{
    /// <summary>微信内部账号标识。</summary>
    public string UserName { get; init; } = string.Empty;

    /// <summary>微信原始 alias（可能为空或 wxid_*）。</summary>
    public string Alias { get; init; } = string.Empty;

    /// <summary>展示名。</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>头像首字（UI 首字母兜底）。</summary>
    public string AvatarInitial { get; init; } = string.Empty;

    /// <summary>用户手动查找/搜索添加最可操作的标识：优先 alias，其次 userName。</summary>
    public string PreferredWeChatId { get; init; } = string.Empty;

    /// <summary>是否具备可搜索微信号（alias 存在且非内部 ID）。</summary>
    public bool HasSearchableWeChatId { get; init; }

    /// <summary>共同群名称列表（可能为空）。</summary>
    public IReadOnlyList<string> SharedGroups { get; init; } = Array.Empty<string>();

    /// <summary>是否命中当前群聊成员快照。</summary>
    public bool HasSharedGroup => SharedGroups.Count > 0;

    /// <summary>首个共同群名称；无命中时为空字符串。</summary>
    public string PrimarySharedGroupName => SharedGroups.Count > 0 ? SharedGroups[0] : string.Empty;

    /// <summary>关联历史文本消息条数（0 表示无可展示历史）。</summary>
    public int HistoricalMessageCount { get; init; }

    /// <summary>是否具备可导出的历史消息证据。</summary>
    public bool HasHistoricalMessages => HistoricalMessageCount > 0;

    /// <summary>最近消息时间；无则 null。</summary>
    public DateTimeOffset? LatestMessageTimestamp { get; init; }

    /// <summary>证据来源分类列表。</summary>
    public IReadOnlyList<string> EvidenceSources { get; init; } = Array.Empty<string>();

    /// <summary>脱敏微信号（免费预览与默认展示使用）。</summary>
    public string RedactedWeChatId { get; init; } = string.Empty;

    /// <summary>主线索标签文案（如「可搜索微信号」「通过共同群找到」）。</summary>
    public string PrimaryClueBadgeText { get; init; } = string.Empty;

    /// <summary>加回建议文案（用于详情与导出）。</summary>
    public string AddBackAdvice { get; init; } = string.Empty;
}

/// <summary>摘要卡片三项聚合计数（由线索列表派生，保证分析结果与统计一致）。</summary>
public sealed class DeletedFriendClueSummary
{
    /// <summary>合并去重后的线索明细，按「可操作线索优先」排序。</summary>
    public IReadOnlyList<DeletedFriendClueItem> Items { get; init; } = Array.Empty<DeletedFriendClueItem>();

    /// <summary>线索总数；等于 Items.Count。</summary>
    public int TotalCount => Items.Count;

    /// <summary>具备可搜索微信号的线索数。</summary>
    public int SearchableWeChatIdCount { get; init; }

    /// <summary>命中当前群聊快照的线索数。</summary>
    public int WithSharedGroupCount { get; init; }

    /// <summary>具备可导出历史消息的线索数。</summary>
    public int WithHistoryCount { get; init; }
}

/// <summary>线索列表的分段过滤器。</summary>
public enum DeletedFriendClueFilter
{
    /// <summary>
    /// This value, and any value outside the four, makes Filter return the summary's full list
    /// unchanged.
    /// </summary>
    All,
    /// <summary>
    /// Keeps items whose trimmed alias passed IsSearchableWeChatId.
    /// </summary>
    SearchableWeChatId,
    /// <summary>
    /// Keeps items with at least one non-blank shared group left after trimming and de-duplication.
    /// </summary>
    SharedGroup,
    /// <summary>
    /// Keeps items whose message count, with negatives already clamped to zero, is above zero.
    /// </summary>
    HasHistory
}
