/*
 * The names that the extended iOS artifact parser looks for in a backup: the manifest, and the
 * files, tables and columns of the system Photos, Notes, Voice Memos and Safari history databases,
 * as those public formats name them; plus the status texts its reports carry.
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData
{
    internal static class WeChatIosBackupCodec
    {
        internal const string BackupManifestPlistFileName = "Manifest.db";
        internal const string SqlTableNameParameterName = "$name";
        internal const string InferredBodyLocator = "inferred-gzip-body";
        internal const string CoreDataFlagSource = "core-data-deletion-flag";

        internal const string PhotosDatabaseFileName = "Photos.sqlite";
        internal const string PhotosDatabaseManifestPath = "Media/PhotoData/Photos.sqlite";
        internal const string PhotosAssetTable = "ZASSET";
        internal const string PhotosAdditionalAssetTable = "ZADDITIONALASSETATTRIBUTES";
        internal const string PhotosAssetIdColumn = "Z_PK";
        internal const string PhotosFilenameColumn = "ZFILENAME";
        internal const string PhotosDirectoryColumn = "ZDIRECTORY";
        internal const string PhotosDateAddedColumn = "ZADDEDDATE";
        internal const string PhotosHiddenColumn = "ZHIDDEN";
        internal const string PhotosTrashedDateColumn = "ZTRASHEDDATE";
        internal const string PhotosTrashedStateColumn = "ZTRASHEDSTATE";

        internal const string NotesDatabaseFileName = "NoteStore.sqlite";
        internal const string NotesDatabaseManifestPath = "NoteStore.sqlite";
        internal const string NotesNoteTable = "ZICCLOUDSYNCINGOBJECT";
        internal const string NotesAuxiliaryTable = "ZICNOTEDATA";
        internal const string NotesNoteIdColumn = "Z_PK";
        internal const string NotesTitleColumn = "ZTITLE1";
        internal const string NotesZNoteTitleColumn = "ZTITLE";
        internal const string NotesSnippetColumn = "ZSNIPPET";
        internal const string NotesModifiedColumn = "ZMODIFICATIONDATE1";
        internal const string NotesMarkedForDeletionColumn = "ZMARKEDFORDELETION";
        internal const string NotesDataColumn = "ZNOTEDATA";
        internal const string NotesZData = "ZDATA";

        internal const string VoiceMemosDatabaseFileName = "CloudRecordings.db";
        internal const string VoiceMemosDatabaseManifestPath = "Media/Recordings/CloudRecordings.db";
        internal const string VoiceMemosRecordTable = "ZCLOUDRECORDING";
        internal const string VoiceMemosRecordingIdColumn = "Z_PK";
        internal const string VoiceMemosCustomLabelColumn = "ZCUSTOMLABEL";
        internal const string VoiceMemosUserLabelColumn = "ZCUSTOMLABELFORSORTING";
        internal const string VoiceMemosEnclosingLabelColumn = "ZENCRYPTEDTITLE";
        internal const string VoiceMemosFallbackTitleColumn = "ZUNIQUEID";
        internal const string VoiceMemosDateColumn = "ZDATE";
        internal const string VoiceMemosDurationColumn = "ZDURATION";
        internal const string VoiceMemosPathColumn = "ZPATH";
        internal const string VoiceMemosUnlinkDateColumn = "ZEVICTIONDATE";

        internal const string SafariHistoryDatabaseFileName = "History.db";
        internal const string SafariHistoryDatabaseManifestPath = "Library/Safari/History.db";
        internal const string SafariItemTable = "history_items";
        internal const string SafariVisitTable = "history_visits";
        internal const string SafariItemIdColumn = "id";
        internal const string SafariUrlColumn = "url";
        internal const string SafariItemVisitCountColumn = "visit_count";
        internal const string SafariVisitItemIdColumn = "history_item";
        internal const string SafariVisitTimeColumn = "visit_time";
        internal const string SafariVisitTitleColumn = "title";

        /// <summary>The table name comes from the constants above, never from input.</summary>
        internal static string BuildSelectAllSqlStatement(string table) => $"SELECT * FROM \"{table.Replace("\"", "\"\"")}\"";

        internal static string BuildTableExistsSqlStatement() => $"SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = {SqlTableNameParameterName} LIMIT 1";
    }
}

namespace WeChatDecrypt
{
    internal static class WeChatSqliteRecovery
    {
        internal const string StatusNotFound = "not-found";
        internal const string StatusNoRecords = "no-records";
        internal const string SqliteDeletedRecordDiagnosticPrefix = "deleted-record scan failed: ";
        internal const string ManifestSource = "manifest";
    }
}
