using System.Runtime.CompilerServices;

namespace WeChatDecrypt.Recovery.Core.Douyin
{
    /// <summary>抖音单条消息。RecoverySource 标注来源渠道。</summary>
    public sealed record DouyinMessage(
        string? MsgUuid,
        string? ServerId,
        string? ConversationId,
        string? SenderUid,
        bool IsSelf,
        int MessageType,
        long CreatedTimeUnixMs,
        string? TextSummary,
        string? RawContentJson,
        bool IsDeleted,
        string? RecoverySource);
}
