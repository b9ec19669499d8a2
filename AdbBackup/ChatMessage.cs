/*
 * Wraps a Douyin message with a sender name fixed at construction. The time text, source
 * description and message text are recomputed on every read.
 */
using App.Records;
using Localization;
using WeChatDecrypt.Recovery.Core.Douyin;

namespace AdbBackup;

internal sealed class ChatMessage(DouyinMessage message, string senderName)
{
    public string ConversationId => message.ConversationId;

    public string SenderUid => message.SenderUid;

    public string SenderName { get; } = senderName;

    public bool IsDeleted => message.IsDeleted;

    public bool IsSelf => message.IsSelf;

    public long CreatedUnixMs => message.CreatedTimeUnixMs;

    public string CreatedTimeText => BackupCatalog.FormatUnixMilliseconds(message.CreatedTimeUnixMs);

    public string FormatMessage => BackupCatalog.DescribeRecoverySource(message);

    /// <summary>
    /// The text falls back from the summary to the raw content JSON, then to an empty-content
    /// label.
    /// </summary>
    public string Text => message.TextSummary ?? message.RawContentJson ?? UiStrings.EmptyMessageContent();
}
