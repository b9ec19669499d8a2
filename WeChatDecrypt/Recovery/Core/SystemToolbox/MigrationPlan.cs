namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

/// <summary>迁移计划。</summary>
/// <param name="Kind">应用种类。</param>
/// <param name="SourcePath">原始目录。</param>
/// <param name="TargetPath">目标目录。</param>
/// <param name="SourceBytes">被搬动的体积。</param>
/// <param name="RequiredTargetBytes">目标盘需要的空闲空间（含盘缓冲）。</param>
/// <param name="AvailableTargetBytes">目标盘现存的空闲空间。</param>
/// <param name="IsProcessRunning">目标进程是否仍在运行。</param>
/// <param name="IsReady">红线全部满足时为 true；任一未满足时为 false。</param>
/// <param name="BlockingReason">不可执行时的原因；空字符串表示可以执行。</param>
public sealed record MigrationPlan(
    MigrationAppKind Kind,
    string SourcePath,
    string TargetPath,
    long SourceBytes,
    long RequiredTargetBytes,
    long AvailableTargetBytes,
    bool IsProcessRunning,
    bool IsReady,
    string BlockingReason);
