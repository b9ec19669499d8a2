/*
 * Maps a record source to its label: LiveSqliteRow gets the live label, and every other source
 * value gets the carved label.
 */
namespace WeChatDecrypt.Recovery.Core.Qq;

public static class MobileQqRecordSourceNames
{
    public const string Live = "mobile_qq_live";
    public const string Carved = "mobile_qq_carved";

    public static string For(MobileQqRecordSource source) =>
        source switch
        {
            MobileQqRecordSource.LiveSqliteRow => Live,
            _ => Carved,
        };
}
