/*
 * How an alita account folder was tied to its owner: by UID or path (strong), or by a direct name
 * match, an MD5 match of the UIN, or the order of the folders (weak); and the names of the files
 * that a HarmonyOS chat-app backup holds.
 */
namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;

public enum HarmonyAlitaOwnerMatchKind
{
    None,
    Uid,
    Path,
    DirectMatch,
    Md5Match,
    OrderFallback,
}

internal static class WeChatBackupRestoreConstants
{
    internal const string DbStorageShardPrefix = "db_storage";
    internal const string ShardFileExt = ".db";
    internal const string HarmonyBackupInfoJsonName = "backup_info.json";
}
