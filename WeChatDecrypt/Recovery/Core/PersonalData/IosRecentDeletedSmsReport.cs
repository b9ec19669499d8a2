/*
 * Holds the immutable result of reading recently deleted messages from an iOS Messages database:
 * whether the database opened, why it did not, counts by category, the extracted items and
 * diagnostic lines.
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// iOS Messages database から最近削除されたメッセージを抽出した結果です。
/// </summary>
/// <param name="DatabasePath">解析した Messages の chat.db パスです。</param>
/// <param name="Succeeded">データベースを開けた場合は true です。</param>
/// <param name="FailureReason">開けなかった場合の表示用理由です。</param>
/// <param name="RecentlyDeletedCount">`Recently Deleted` に残る room message の件数です。</param>
/// <param name="StillInActiveCount">削除日時付きだが通常 chat にも残るメッセージの件数です。</param>
/// <param name="EmptyTextCount">本文列が空で、attributedBody などの回復候補が残っている件数です。</param>
/// <param name="RecoverablePartCount">回復可能なパートの件数です。</param>
/// <param name="Messages">抽出したメッセージの一覧です。</param>
/// <param name="Diagnostics">アプリ内ログ / コンソールで使う補足情報です。</param>
public sealed record IosRecentDeletedSmsReport(
    string DatabasePath,
    bool Succeeded,
    string FailureReason,
    int RecentlyDeletedCount,
    int StillInActiveCount,
    int EmptyTextCount,
    int RecoverablePartCount,
    System.Collections.Generic.IReadOnlyList<IosRecentDeletedSmsItem> Messages,
    System.Collections.Generic.IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Copies the caller's sequence into a read-only array, so later changes to the source list do
    /// not show in the report. A null argument throws from ToArray.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<IosRecentDeletedSmsItem> Messages { get; } =
        System.Array.AsReadOnly(System.Linq.Enumerable.ToArray(Messages));

    /// <summary>
    /// The diagnostics are copied the same way.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Diagnostics { get; } =
        System.Array.AsReadOnly(System.Linq.Enumerable.ToArray(Diagnostics));
}
