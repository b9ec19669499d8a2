namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// QQ 会话名与发送者名的固定片段:群会话与 C2C 会话的内部前缀、显示前缀和占位名。
/// </summary>
internal static class QqPeers
{
    public const string GroupPrefix = "qq_group_";
    public const string UserPrefix = "qq_";
    public const string GroupDisplayPrefix = "QQ群 ";
    public const string UserDisplayPrefix = "QQ ";
    public const string SystemSenderName = "system";
    public const string NotAvailable = "N/A";
}
