namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

/// <summary>
/// 深度清理执行的单条命令。
/// </summary>
/// <param name="CommandId">命令标识。</param>
/// <param name="Title">命令标题。</param>
/// <param name="Executable">可执行文件。</param>
/// <param name="Arguments">命令行参数。</param>
/// <param name="Description">命令说明。</param>
/// <param name="RequiresAdmin">是否需要管理员权限。</param>
public sealed record DeepReleaseCommandSpec(
    string CommandId,
    string Title,
    string Executable,
    IReadOnlyList<string> Arguments,
    string Description,
    bool RequiresAdmin);

/// <summary>
/// 深度清理单条命令的执行结果。
/// </summary>
/// <param name="CommandId">命令标识。</param>
/// <param name="Executed">是否已执行。</param>
/// <param name="ExitCode">进程退出码。</param>
/// <param name="Output">标准输出与标准错误的合并结果。</param>
/// <param name="ErrorMessage">执行失败的原因。</param>
public sealed record DeepReleaseCommandResult(
    string CommandId,
    bool Executed,
    int ExitCode,
    string Output,
    string? ErrorMessage = null);
