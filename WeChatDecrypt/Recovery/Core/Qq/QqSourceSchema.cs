namespace WeChatDecrypt.Recovery.Core.Qq;

/// <summary>
/// 导入的 QQ NT 消息库在离线库里登记的来源角色与库文件名。
/// </summary>
public static class QqSourceSchema
{
    public const string Role = "qq";
    public const string DatabasePath = "nt_msg.db";
}
