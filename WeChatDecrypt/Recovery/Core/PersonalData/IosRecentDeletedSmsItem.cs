namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// iOS Messages database から最近削除されたメッセージを UI / CLI 向けに正規化した項目です。
/// </summary>
/// <param name="MessageRowId">message.ROWID です。</param>
/// <param name="Guid">message.guid です。</param>
/// <param name="DeletedUnixSeconds">iOS Cocoa 秒から変換した削除日時の Unix 秒です。</param>
/// <param name="MessageUnixSeconds">元メッセージ日時の Unix 秒です。</param>
/// <param name="IsFromMe">自分が送ったメッセージなら true です。</param>
/// <param name="Sender">handle.id から解決した送信者識別子です。</param>
/// <param name="ChatIdentifier">聊天會話識別子です。</param>
/// <param name="ChatName">会話表示名です。</param>
/// <param name="Text">抽出済み本文です。</param>
/// <param name="StillInActiveChat">通常会話リストにも残る場合は true です。</param>
/// <param name="SyncState">CloudKit 同期状態の前段分類です。</param>
/// <param name="Service">iMessage / SMS などのサービス種別です。</param>
/// <param name="DestinationCallerId">複数 line がある時の送信元側識別子です。</param>
/// <param name="ChatRowId">聊天クエリで使う chat.ROWID です。</param>
public sealed record IosRecentDeletedSmsItem(
    long MessageRowId,
    string Guid,
    long DeletedUnixSeconds,
    long MessageUnixSeconds,
    bool IsFromMe,
    string Sender,
    string ChatIdentifier,
    string ChatName,
    string Text,
    bool StillInActiveChat,
    string SyncState,
    string Service,
    string DestinationCallerId,
    long ChatRowId)
{
    /// <summary>
    /// 抽出元を UI / 検索で使う表示用ラベルです。
    /// </summary>
    public string Source => Sharedios2010BackupChatsRecovery.M_I_Caches_sqlite_Source;
}
