namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Table and parameter names of the imported iOS notes (ImportedIosNotes).
/// </summary>
internal static class DbNotes
{
    public const string Table = "ImportedIosNotes";
    public const string NoteId = "@NoteId";
    public const string Title = "@Title";
    public const string Summary = "@Summary";
    public const string BodyText = "@BodyText";
    public const string BodyDecoded = "@BodyDecoded";
    public const string BodySource = "@BodySource";
    public const string ModifiedTime = "@ModifiedTime";
    public const string MarkedForDeletion = "@MarkedForDeletion";
    public const string IsDeleted = "@IsDeleted";
    public const string RecoverySource = "@RecoverySource";
    public const string SourceDatabasePath = "@SourceDatabasePath";
    public const string SourceTable = "@SourceTable";
    public const string SourceLocalId = "@SourceLocalId";
    public const string CreatedTime = "@CreatedTime";
    public const string ImportTime = "@ImportTime";
}

/// <summary>
/// Table and parameter names of the imported iOS friend requests (ImportedIosFriendRequests).
/// </summary>
internal static class DbFriendRequests
{
    public const string Table = "ImportedIosFriendRequests";
    public const string UsrName = "@UsrName";
    public const string Type = "@Type";
    public const string OpCode = "@OpCode";
    public const string CreateTime = "@CreateTime";
    public const string ServerId = "@ServerId";
    public const string IsSender = "@IsSender";
    public const string Status = "@Status";
    public const string Content = "@Content";
    public const string SourceDatabasePath = "@SourceDatabasePath";
    public const string SourceTable = "@SourceTable";
    public const string SourceLocalId = "@SourceLocalId";
    public const string ImportTime = "@ImportTime";
}

internal static class OfflineDatabaseContext
{
    public static string GetConnectionString(string databasePath)
        => new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
}

/// <summary>
/// Reads of the imported iOS bookmark and calendar tables.
/// </summary>
internal static class WeChatDataSchema
{
    public const string IosBookmarkRecordsQuery =
        "SELECT BookmarkId, Title, Url, Hidden, SourceDatabasePath FROM ImportedIosBookmarks ORDER BY BookmarkId";

    public const string IosCalendarEventRecordsQuery =
        "SELECT RowId, Summary, Description, StartTime, EndTime, AllDay, CalendarTitle, LocationTitle, LocationAddress, SourceDatabasePath" +
        " FROM ImportedIosCalendarEvents ORDER BY StartTime DESC";
}

/// <summary>
/// Reads of the voice-memo table and of the recovered-evidence rows of one archive file.
/// </summary>
internal static class SearchCanonicalRecordSql
{
    public const string IosVoiceMemoSnapshotQuery =
        "SELECT RecordingId, Label, RelativePath, DurationSeconds, RecordedTime, EvictedTime, IsDeleted, RecoverySource, SourceDatabasePath" +
        " FROM ImportedIosVoiceMemos ORDER BY RecordedTime DESC";

    public const string ArchiveSourceFileParameterName = "@SourceFile";

    public const string LiveArchiveRowsByFileQuery =
        "SELECT LocalId, ServerId, LocalType, CreateTime, IsSender, SenderName, Content FROM ImportedRecoveredEvidence" +
        " WHERE SourceFile = " + ArchiveSourceFileParameterName + " ORDER BY CreateTime";

    public static string ReadOnlyPooled(string databasePath)
        => new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            Pooling = true,
        }.ToString();
}

/// <summary>
/// The contacts table that SaveContactsAsync upserts into, and its parameter names.
/// </summary>
internal static class DecryptionBackgroundServiceSqlLiteralCatalog
{
    public const string DataSourcePrefix = "Data Source=";
    public const string UsernameParameterName = "@username";
    public const string DisplayNameColumnName = "@displayName";
    public const string NickNameColumnName = "@nickName";
    public const string RemarkColumnName = "@remark";
    public const string AliasColumnName = "@alias";
    public const string TypeColumnName = "@type";
    public const string ContactFlagColumnName = "@contactFlag";
    public const string ContactDeleteFlagColumnName = "@deleteFlag";
    public const string ContactVerifyFlagColumnName = "@verifyFlag";
    public const string IsBusinessAccountColumnName = "@isBusinessAccount";
    public const string SourceKindColumnName = "@sourceKind";
    public const string UpdatedAtColumnName = "@updatedAt";

    public const string ApplyMigrationsSql =
        "CREATE TABLE IF NOT EXISTS contacts (username TEXT PRIMARY KEY, displayName TEXT, nickName TEXT, remark TEXT, alias TEXT," +
        " type INTEGER, contactFlag INTEGER, deleteFlag INTEGER, verifyFlag INTEGER, isBusinessAccount INTEGER, sourceKind INTEGER, updatedAt INTEGER)";

    public const string DropTableSql = "DROP TABLE IF EXISTS contacts";

    public const string UpsertContactSql =
        "INSERT INTO contacts (username, displayName, nickName, remark, alias, type, contactFlag, deleteFlag, verifyFlag, isBusinessAccount, sourceKind, updatedAt)" +
        " VALUES (@username, @displayName, @nickName, @remark, @alias, @type, @contactFlag, @deleteFlag, @verifyFlag, @isBusinessAccount, @sourceKind, @updatedAt)" +
        " ON CONFLICT(username) DO UPDATE SET displayName = excluded.displayName, nickName = excluded.nickName, remark = excluded.remark," +
        " alias = excluded.alias, type = excluded.type, contactFlag = excluded.contactFlag, deleteFlag = excluded.deleteFlag," +
        " verifyFlag = excluded.verifyFlag, isBusinessAccount = excluded.isBusinessAccount, sourceKind = excluded.sourceKind, updatedAt = excluded.updatedAt";
}

/// <summary>
/// Names the evidence source of the live rows kept in the anti-recall archive of one session.
/// </summary>
internal static class AntiRecallArchiveService
{
    public static string ArchiveSourceFile(string sessionUsername) => "wechat://anti-recall/archive/" + sessionUsername;
}

internal static class MessageRecordCarver
{
    /// <summary>
    /// SHA-256 of the UTF-8 text, as 64 lowercase hex characters.
    /// </summary>
    public static string ComputeContentFingerprint(string content)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
}

/// <summary>
/// Media type stored for a residual photo-library entry whose kind is not known.
/// </summary>
internal static class IosPhotoResidualKind
{
    public const string GenericMedia = "media";
}
