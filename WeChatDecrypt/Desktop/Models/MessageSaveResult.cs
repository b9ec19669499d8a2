/*
 * Immutable audit of message saving. IsBalanced checks that every input candidate is accounted for
 * as added, updated or already present, and Add merges two audits into a new one.
 */
namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// 消息保存的审计结果。全局指纹缓存只能作为内存候选集，不能再当作消息行已落盘的证明。
/// </summary>
public sealed partial record MessageSaveResult
{
    /// <summary>
    /// One shared instance is returned by every read of Empty; its init-only properties can't
    /// change later, and with-expressions produce copies.
    /// </summary>
    private static readonly MessageSaveResult EmptyResult = new();

    public static MessageSaveResult Empty => EmptyResult;

    /// <summary>送入保存器的内部消息候选行数。</summary>
    public long InputCount { get; init; }

    /// <summary>本次由目标库缺失判定实际插入的行数。</summary>
    public long AddedCount { get; init; }

    /// <summary>身份匹配但标识字段发生变化而执行更新的行数。</summary>
    public long UpdatedCount { get; init; }

    /// <summary>目标库已具有同一身份且无需改动的候选数量，不能解释为“跳过数据丢失”。</summary>
    public long TrueDuplicateCount { get; init; }

    /// <summary>底层指纹缓存报告的内部唯一数量，只保留为缓存诊断字段。</summary>
    public long CacheUniqueCount { get; init; }

    public bool IsBalanced => InputCount == AddedCount + UpdatedCount + TrueDuplicateCount;

    /// <summary>
    /// The four audited counts are summed, but CacheUniqueCount is taken from other alone. For
    /// example, {input 5, added 3, duplicate 2, cache 7} merged with {input 4, updated 4, cache 9}
    /// gives input 9, added 3, updated 4, duplicate 2, cache 9.
    /// </summary>
    public MessageSaveResult Add(MessageSaveResult other) => new()
    {
        InputCount = InputCount + other.InputCount,
        AddedCount = AddedCount + other.AddedCount,
        UpdatedCount = UpdatedCount + other.UpdatedCount,
        TrueDuplicateCount = TrueDuplicateCount + other.TrueDuplicateCount,
        CacheUniqueCount = other.CacheUniqueCount
    };
}
