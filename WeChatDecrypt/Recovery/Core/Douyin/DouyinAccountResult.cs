using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace WeChatDecrypt.Recovery.Core.Douyin
{
    /// <summary>抖音单个账号的解析结果快照。</summary>
    public sealed record DouyinAccountResult(
        string Uid,
        DouyinPlatform Platform,
        IReadOnlyList<DouyinContact> Contacts,
        IReadOnlyList<DouyinConversation> Conversations,
        IReadOnlyList<DouyinMessage> Messages,
        IReadOnlyList<DouyinMessage> RecoveredDeletedMessages);
}
