/*
 * Adapts SMS data for display. IosSmsConversationCard presents one conversation in a list, and
 * IosSmsBubble presents one message. Each fills blank fields with fallback labels and turns unix
 * timestamps into text.
 */
using System;

namespace WeChatDecrypt.Desktop.Models;

public sealed partial class IosSmsConversationCard
{
    public IosSmsConversationCard(IosSmsConversation conversation) { Conversation = conversation; }
    public IosSmsConversation Conversation { get; }
    public long ChatRowId => Conversation.ChatRowId;
    /// <summary>
    /// PeerNumber is empty only when the display name, chat identifier and peer list are all empty;
    /// in that case the no-recipient label is shown.
    /// </summary>
    public string Title => Conversation.PeerNumber.Length == 0 ? SharedStrings.Cs("性能页.SmsDbView.baFo", "（无收件人）", "（无收件人）") : Conversation.PeerNumber;
    public string MessageCountText => Conversation.MessageCount + SharedStrings.Cs("性能页.SmsDbView.IsjF", "条", "条");
    public string ServiceName => Conversation.ServiceName;
    public bool IsGroup => Conversation.IsGroup;
    /// <summary>
    /// A non-positive latest timestamp leaves the time blank. Otherwise the unix seconds are shown
    /// in local time.
    /// </summary>
    public string LastTimeText => Conversation.LatestTimestampUtc <= 0 ? string.Empty : DateTimeOffset.FromUnixTimeSeconds(Conversation.LatestTimestampUtc).ToLocalTime().ToString(SharedStrings.Cs("性能页.SmsDbView.IsjX", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm"));
}

public sealed class IosSmsBubble
{
    public IosSmsBubble(IosSmsRecord record) { Record = record; }
    public IosSmsRecord Record { get; }
    public bool IsFromMe => Record.IsFromMe;
    /// <summary>
    /// A non-empty body always wins. An empty body shows the attachment marker when the message has
    /// an attachment, and the empty-message marker otherwise.
    /// </summary>
    public string BodyText => Record.Body.Length > 0 ? Record.Body : (Record.HasAttachment ? SharedStrings.Cs("性能页.SmsDbView.baFe", "[附件]", "[附件]") : SharedStrings.Cs("性能页.SmsDbView.baFq", "[空消息]", "[空消息]"));
    public string TimeText => IosContactCard.FormatUnixTime(Record.TimestampUtc);
    /// <summary>
    /// Messages from the user get the "me" label whatever their handle is. Incoming messages fall
    /// back to the unknown-number label when the handle is empty.
    /// </summary>
    public string SenderText => Record.IsFromMe ? SharedStrings.Cs("性能页.IosBackupInfoDlg.IsjJ", "我", "我") : (Record.HandleNumber.Length > 0 ? Record.HandleNumber : SharedStrings.Cs("性能页.SmsDbView.baFa", "未知号码", "未知号码"));
    /// <summary>
    /// An empty service falls back to the SMS label.
    /// </summary>
    public string ServiceLabel => Record.Service.Length > 0 ? Record.Service : SharedStrings.Cs("性能页.SmsDbView.baFm", "短信", "短信");
}
