/*
 * Names in an iOS backup that the personal-data parsers use: the backup's file manifest, and the
 * source label of the SMS records recovered from the Messages caches database.
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData;

internal static class BackupBlobResolver
{
    internal const string BackupManifestDatabaseFileName = "Manifest.db";
}

internal static class Sharedios2010BackupChatsRecovery
{
    internal const string M_I_Caches_sqlite_Source = "Messages caches (sqlite)";
}
