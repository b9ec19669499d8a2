/*
 * Tallies the import of one message database's media mapping. Every raw row must end up either
 * parsed or rejected. Separate counters track how many parsed rows were linked and how many were
 * resolved to local files, and the latter are split by hardlink or fallback check. Rejections and
 * unresolved rows are also counted by reason string. IsComplete requires no error, a balanced
 * count and zero unresolved rows.
 */
using System;
using System.Collections.Generic;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// 单个消息库媒体全局映射的导入结果。
/// 原始行与已解析行必须严格对账，避免损坏媒体映射被静默丢弃。
/// </summary>
public sealed class MessageMediaImportStats
{
    /// <summary>
    /// Ordinal keys, so reasons that differ only in letter case are counted separately.
    /// </summary>
    private readonly Dictionary<string, long> _rejectionReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _unresolvedReasons = new(StringComparer.Ordinal);

    public MessageMediaImportStats(string databaseRole)
    {
        DatabaseRole = databaseRole;
    }

    public string DatabaseRole { get; }

    public string? RelativePath { get; set; }

    public long RawRows { get; set; }

    public long ParsedRows { get; set; }

    public long RejectedRows { get; set; }

    /// <summary>成功补齐消息 LocalId 链接的全局资源数量。</summary>
    public long LinkedRows { get; set; }

    /// <summary>成功绑定到现有本地安全文件的消息数量。</summary>
    public long ResolvedRows { get; set; }

    /// <summary>硬链接校验通过且被实际采用的消息数量。</summary>
    public long HardlinkResolvedRows { get; set; }

    /// <summary>硬链接明确校验失败后，扩展名回退校验通过且被实际采用的消息数量。</summary>
    public long FallbackResolvedRows { get; set; }

    /// <summary>
    /// The private setter leaves MarkUnresolved as the only way to raise this count, keeping it
    /// equal to the sum of UnresolvedReasons.
    /// </summary>
    public long UnresolvedRows { get; private set; }

    public string? ErrorReason { get; set; }

    public IReadOnlyDictionary<string, long> RejectionReasons => _rejectionReasons;

    public IReadOnlyDictionary<string, long> UnresolvedReasons => _unresolvedReasons;

    /// <summary>
    /// Example: 10 raw, 8 parsed and 2 rejected are balanced. Unresolved rows play no part in this
    /// equation and are checked only by IsComplete.
    /// </summary>
    public bool IsBalanced => RawRows == ParsedRows + RejectedRows;

    public bool IsComplete => string.IsNullOrEmpty(ErrorReason) && IsBalanced && UnresolvedRows == 0;

    /// <summary>
    /// A zero or negative count is ignored, so neither the total nor the reason map moves. For
    /// example, Reject("x", 3) followed by Reject("x") gives RejectedRows 4 and x = 4.
    /// </summary>
    public void Reject(string reason, long count = 1)
    {
        if (count <= 0)
        {
            return;
        }

        RejectedRows += count;
        _rejectionReasons[reason] = _rejectionReasons.TryGetValue(reason, out var previous)
            ? previous + count
            : count;
    }

    /// <summary>
    /// Works like Reject: it ignores non-positive counts and creates each reason key on first use.
    /// </summary>
    public void MarkUnresolved(string reason, long count = 1)
    {
        if (count <= 0)
        {
            return;
        }

        UnresolvedRows += count;
        _unresolvedReasons[reason] = _unresolvedReasons.TryGetValue(reason, out var previous)
            ? previous + count
            : count;
    }
}
