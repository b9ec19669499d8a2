/*
 * The locate session hands its collected diagnostics and candidates out as read-only copies, so a
 * result never changes when the session goes on collecting.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

public static partial class XiaomiWechatBackupLocator
{
    private sealed partial class LocateSession
    {
        private static IReadOnlyList<T> ToReadOnlyList<T>(List<T> items) => items.ToArray();
    }
}
