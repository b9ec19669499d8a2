using System.Runtime.CompilerServices;

namespace WeChatDecrypt.Recovery.Core.Douyin
{
    /// <summary>抖音会话。</summary>
    public sealed record DouyinConversation(
        string ConversationId,
        string? Name,
        string? PeerUid,
        bool IsGroup,
        bool IsStranger,
        int MessageCount,
        int DeletedCount);
}
