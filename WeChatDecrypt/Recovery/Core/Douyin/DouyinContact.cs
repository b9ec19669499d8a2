using System.Runtime.CompilerServices;

namespace WeChatDecrypt.Recovery.Core.Douyin
{
    /// <summary>抖音联系人（好友/会话对端）。</summary>
    public sealed record DouyinContact(
        string Uid,
        string? SecUid,
        string? Nickname,
        string? Remark,
        string? AvatarUrl);
}
