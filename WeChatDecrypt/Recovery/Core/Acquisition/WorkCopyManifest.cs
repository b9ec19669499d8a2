using System.Linq;
using WeChatDecrypt.Recovery.Core.Native;

namespace WeChatDecrypt.Recovery.Core.Acquisition;

/// <summary>
/// 单个被复制到作业空间并验证过哈希的文件。
/// </summary>
/// <param name="SourcePath">原始路径。</param>
/// <param name="WorkCopyPath">作业空间内的副本路径。</param>
/// <param name="SizeBytes">副本大小。</param>
/// <param name="SourceSha256">复制前源文件的 SHA-256。</param>
/// <param name="WorkCopySha256">复制后副本的 SHA-256，验证时应与 <paramref name="SourceSha256"/> 一致。</param>
/// <param name="HashMatch">源与副本哈希是否一致。</param>
/// <param name="ImportedAt">导入作业空间的时间。</param>
public sealed record WorkCopyItem(
    string SourcePath,
    string WorkCopyPath,
    long SizeBytes,
    string SourceSha256,
    string WorkCopySha256,
    bool HashMatch,
    DateTimeOffset ImportedAt)
{
    /// <summary>一致性快照组键。</summary>
    public string SnapshotGroup { get; init; } = string.Empty;

    /// <summary>源快照类型。</summary>
    public string SnapshotKind { get; init; } = SqliteSnapshotKind.TextCandidates;

    /// <summary>快照尝试次数。</summary>
    public int SnapshotAttempts { get; init; } = 1;
}

/// <summary>
/// 恢复作业空间清单：列出被复制并验证过的资料。
/// </summary>
public sealed record WorkCopyManifest(
    string SessionId,
    string SourceRoot,
    string WorkRoot,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    IReadOnlyList<WorkCopyItem> Items)
{
    /// <summary>所有资料是否均通过哈希验证。</summary>
    public bool AllVerified => Items.All(i => i.HashMatch);
    /// <summary>总字节数。</summary>
    public long TotalBytes => Items.Sum(i => i.SizeBytes);
}
