namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// 受控的朋友圈附属资料解析上下文。
/// </summary>
public sealed class SnsParseContext
{
    /// <summary>
    /// 账号隔离键。
    /// </summary>
    public string AccountIsolationKey { get; init; } = string.Empty;

    /// <summary>
    /// 外部可选资源根路径。
    /// </summary>
    public string? ResourceRootPath { get; init; }
}
