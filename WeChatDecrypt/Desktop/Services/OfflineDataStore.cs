/*
 * Keeps an offline SQLite database that holds imported chat messages, recovered evidence rows,
 * media records and iOS backup data, and brings that database's schema up to date whenever an
 * instance is built. The constructor picks the file path and creates its folder. It may then copy
 * a seed file into place, and finally calls InitializeDatabase on one short-lived connection.
 * InitializeDatabase runs its table, command and column steps in a fixed order and ends with
 * MigrateSchema, which reads a stored version number and applies the missing upgrade steps inside
 * one transaction. The string constants hold CREATE and INSERT statements and comma-separated
 * column lists; the \r\n\t\t runs inside them are only whitespace to SQLite.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;
using UiStrings = Localization.UiStrings;
using DataPaths = Records.DataPaths;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// SQLite 数据存储服务
/// 复用现有 SQLite 缓存数据库，新增离线消息数据表
/// 支持从现有缓存导入数据 + 新增数据的读写
/// </summary>
public partial class OfflineDataStore : IAssociatedMessageDataStore,
                                IOfflineDataStore,
                                IAvatarDataStore,
                                IHardlinkMediaDataStore,
                                ISearchCanonicalDataStore,
                                IExtendedContentDataStore,
                                IChatroomMemberDataStore
{
    private const int MaxBatchSize = 200;
    /// <summary>
    /// Target version for MigrateSchema. A database reporting a lower number gets the missing steps
    /// and is then stamped with 3, while a database at 3 or above is left alone.
    /// </summary>
    private const int CurrentSchemaVersion = 3;

    /// <summary>
    /// Fifteen column names to splice into a statement. The order of the names fixes each column's
    /// ordinal in a result, so any reader that reads by index must follow this order.
    /// </summary>
    private const string ChatMessageColumns =
        "\r\n\t\tId, Username, Content, MessageType, IsSender, SenderName," +
        "\r\n\t\tCreateTime, ResourceId, FilePath, ThumbnailPath, ServerId," +
        "\r\n\t\tSourceDatabaseRole, SourceDatabasePath, SourceTable, SourceLocalId";

    /// <summary>
    /// Internal, so other types in this assembly can share it. It selects 22 columns from
    /// ImportedHardlinkMedia with no WHERE or ORDER BY, so on its own it returns every row in no
    /// set order.
    /// </summary>
    internal const string HardlinkMediaSelectSql =
        "\r\n\t\tSELECT SourceTable, SourceRowId, MediaKind, Md5Hash, Md5," +
        "\r\n\t\t       MediaType, FileName, LogicalFileSize, ModifyTime," +
        "\r\n\t\t       Dir1Id, Dir2Id, Dir1Name, Dir2Name, ProtobufField1," +
        "\r\n\t\t       WrappedPhysicalSize, ProtobufField3, PhysicalPath," +
        "\r\n\t\t       PhysicalFileSize, ParseStatus, FailureReason," +
        "\r\n\t\t       SourceDatabaseRole, SourceDatabasePath" +
        "\r\n\t\tFROM ImportedHardlinkMedia";

    /// <summary>
    /// Full path of the SQLite file, fixed once in the constructor; CacheDirectory and the
    /// connection string in InitializeDatabase both derive from it.
    /// </summary>
    private readonly string databasePath;

    /// <summary>
    /// 1048576 bytes is 1 MiB (1024 × 1024).
    /// </summary>
    private const int MaxFileReadBytes = 1048576;
    private const int MaxQueryRows = 1000;

    /// <summary>
    /// Fifteen column names; the position of each name sets its ordinal in any result built from
    /// this list.
    /// </summary>
    private const string SearchCanonicalColumns =
        "\r\n\t\tDomain, CanonicalKey, SourceDatabaseRole, SourceDatabasePath," +
        "\r\n\t\tSourceTable, SourceRowId, Title, Summary, SearchText, SortTime," +
        "\r\n\t\tPayloadJson, ParseStatus, FailureReason, ContentHash, ImportTime";

    /// <summary>
    /// Only an index. SQLite rejects CREATE INDEX on a table that does not exist, so
    /// ImportedIosPendingMessages must exist before this runs. Because the index is UNIQUE on the
    /// three source columns, a second row with the same path, table and local id cannot be stored.
    /// </summary>
    private const string CreatePendingMessagesIndexSql =
        "\r\n\t\tCREATE UNIQUE INDEX IF NOT EXISTS UX_IosPendingMessages_Source" +
        "\r\n\t\t\tON ImportedIosPendingMessages(" +
        "\r\n\t\t\t\tSourceDatabasePath, SourceTable, SourceLocalId);";

    /// <summary>
    /// Same rule as the pending-messages index, applied to ImportedIosFriendRequests.
    /// </summary>
    private const string CreateFriendRequestsIndexSql =
        "\r\n\t\tCREATE UNIQUE INDEX IF NOT EXISTS UX_IosFriendRequests_Source" +
        "\r\n\t\t\tON ImportedIosFriendRequests(" +
        "\r\n\t\t\t\tSourceDatabasePath, SourceTable, SourceLocalId);";

    /// <summary>
    /// One multi-statement script for contacts and calls. IF NOT EXISTS lets it run again on a
    /// built database. Text columns default to '' rather than NULL, but Address, SourceDatabasePath
    /// and SourceTable have no default and must be supplied on insert. DurationSeconds is REAL, so
    /// fractional seconds are kept. The calls index on CallTime DESC serves newest-first scans.
    /// </summary>
    private const string CreateIosContactsCallsSql =
        "\r\n\t\tCREATE TABLE IF NOT EXISTS ImportedIosContacts (" +
        "\r\n\t\t\tId INTEGER PRIMARY KEY AUTOINCREMENT," +
        "\r\n\t\t\tDisplayName TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tFirstName TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tLastName TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tMiddleName TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tNickname TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tOrganization TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tDepartment TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tJobTitle TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tNote TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tPhones TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tEmails TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tCreationTime INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tModificationTime INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tSourceDatabasePath TEXT NOT NULL," +
        "\r\n\t\t\tSourceTable TEXT NOT NULL," +
        "\r\n\t\t\tSourceLocalId INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tImportTime INTEGER NOT NULL" +
        "\r\n\t\t);" +
        "\r\n\t\tCREATE UNIQUE INDEX IF NOT EXISTS UX_IosContacts_Source" +
        "\r\n\t\t\tON ImportedIosContacts(" +
        "\r\n\t\t\t\tSourceDatabasePath, SourceTable, SourceLocalId);" +
        "\r\n\t\tCREATE TABLE IF NOT EXISTS ImportedIosCalls (" +
        "\r\n\t\t\tId INTEGER PRIMARY KEY AUTOINCREMENT," +
        "\r\n\t\t\tAddress TEXT NOT NULL," +
        "\r\n\t\t\tCallTime INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tDurationSeconds REAL NOT NULL DEFAULT 0," +
        "\r\n\t\t\tIsOutgoing INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tIsAnswered INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tSourceDatabasePath TEXT NOT NULL," +
        "\r\n\t\t\tSourceTable TEXT NOT NULL," +
        "\r\n\t\t\tSourceLocalId INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tImportTime INTEGER NOT NULL" +
        "\r\n\t\t);" +
        "\r\n\t\tCREATE UNIQUE INDEX IF NOT EXISTS UX_IosCalls_Source" +
        "\r\n\t\t\tON ImportedIosCalls(" +
        "\r\n\t\t\t\tSourceDatabasePath, SourceTable, SourceLocalId);" +
        "\r\n\t\tCREATE INDEX IF NOT EXISTS idx_ios_calls_time" +
        "\r\n\t\t\tON ImportedIosCalls(CallTime DESC);";

    /// <summary>
    /// The unique keys here differ per table. Notes and voice memos include IsDeleted, so for
    /// example NoteId 5 from one source can be stored twice: once with IsDeleted 0 and once with 1.
    /// Calendar events, reminders and bookmarks are keyed on the source path plus their own id.
    /// EvictedTime, DueTime and CompletedTime are nullable, so a missing value stays NULL rather
    /// than becoming 0.
    /// </summary>
    private const string CreateIosNotesMemosEventsSql =
        "\r\n\t\tCREATE TABLE IF NOT EXISTS ImportedIosNotes (" +
        "\r\n\t\t\tId INTEGER PRIMARY KEY AUTOINCREMENT," +
        "\r\n\t\t\tNoteId INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tTitle TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tSummary TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tBodyText TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tBodyDecoded INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tBodySource TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tModifiedTime INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tMarkedForDeletion INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tIsDeleted INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tRecoverySource TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tSourceDatabasePath TEXT NOT NULL," +
        "\r\n\t\t\tImportTime INTEGER NOT NULL" +
        "\r\n\t\t);" +
        "\r\n\t\tCREATE UNIQUE INDEX IF NOT EXISTS UX_IosNotes_Source" +
        "\r\n\t\t\tON ImportedIosNotes(SourceDatabasePath, NoteId, IsDeleted);" +
        "\r\n\t\tCREATE TABLE IF NOT EXISTS ImportedIosVoiceMemos (" +
        "\r\n\t\t\tId INTEGER PRIMARY KEY AUTOINCREMENT," +
        "\r\n\t\t\tRecordingId INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tLabel TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tRelativePath TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tDurationSeconds REAL NOT NULL DEFAULT 0," +
        "\r\n\t\t\tRecordedTime INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tEvictedTime INTEGER NULL," +
        "\r\n\t\t\tIsDeleted INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tRecoverySource TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tSourceDatabasePath TEXT NOT NULL," +
        "\r\n\t\t\tImportTime INTEGER NOT NULL" +
        "\r\n\t\t);" +
        "\r\n\t\tCREATE UNIQUE INDEX IF NOT EXISTS UX_IosVoiceMemos_Source" +
        "\r\n\t\t\tON ImportedIosVoiceMemos(SourceDatabasePath, RecordingId, IsDeleted);" +
        "\r\n\t\tCREATE TABLE IF NOT EXISTS ImportedIosCalendarEvents (" +
        "\r\n\t\t\tId INTEGER PRIMARY KEY AUTOINCREMENT," +
        "\r\n\t\t\tRowId INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tSummary TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tDescription TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tStartTime INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tEndTime INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tAllDay INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tCalendarTitle TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tLocationTitle TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tLocationAddress TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tSourceDatabasePath TEXT NOT NULL," +
        "\r\n\t\t\tImportTime INTEGER NOT NULL" +
        "\r\n\t\t);" +
        "\r\n\t\tCREATE UNIQUE INDEX IF NOT EXISTS UX_IosCalendarEvents_Source" +
        "\r\n\t\t\tON ImportedIosCalendarEvents(SourceDatabasePath, RowId);" +
        "\r\n\t\tCREATE TABLE IF NOT EXISTS ImportedIosReminders (" +
        "\r\n\t\t\tId INTEGER PRIMARY KEY AUTOINCREMENT," +
        "\r\n\t\t\tReminderId INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tTitle TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tNotes TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tCreatedTime INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tModifiedTime INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tDueTime INTEGER NULL," +
        "\r\n\t\t\tCompletedTime INTEGER NULL," +
        "\r\n\t\t\tCompleted INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tFlagged INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tMarkedForDeletion INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tSourceDatabasePath TEXT NOT NULL," +
        "\r\n\t\t\tImportTime INTEGER NOT NULL" +
        "\r\n\t\t);" +
        "\r\n\t\tCREATE UNIQUE INDEX IF NOT EXISTS UX_IosReminders_Source" +
        "\r\n\t\t\tON ImportedIosReminders(SourceDatabasePath, ReminderId);" +
        "\r\n\t\tCREATE TABLE IF NOT EXISTS ImportedIosBookmarks (" +
        "\r\n\t\t\tId INTEGER PRIMARY KEY AUTOINCREMENT," +
        "\r\n\t\t\tBookmarkId INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tTitle TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tUrl TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tHidden INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tSourceDatabasePath TEXT NOT NULL," +
        "\r\n\t\t\tImportTime INTEGER NOT NULL" +
        "\r\n\t\t);" +
        "\r\n\t\tCREATE UNIQUE INDEX IF NOT EXISTS UX_IosBookmarks_Source" +
        "\r\n\t\t\tON ImportedIosBookmarks(SourceDatabasePath, BookmarkId);";

    /// <summary>
    /// Twenty-five column names; readers that read results by position must follow this order.
    /// </summary>
    private const string IosMediaAssetColumns =
        "\r\n\t\tFileId, FileName, AssetDirectory, RelativePath, MediaType, AssetId," +
        "\r\n\t\tAssetSubtype, DateCreatedTime, TrashedTime, Width, Height," +
        "\r\n\t\tDurationSeconds, IsFavorite, IsHidden, IsDeleted, IsFilePresent," +
        "\r\n\t\tIsCloudPlaceholder, IsOrphanedFile, IsLivePhotoComplement, FileSize," +
        "\r\n\t\tSha256, UniformTypeIdentifier, SourceBackupPath, IsPhotoDataResidual, ResidualKind";

    /// <summary>
    /// BodyStatus is NOT NULL with no default, so every insert must supply it. The (ChatRowId,
    /// TimestampUtc) index serves lookups of one chat ordered by time, on top of the unique source
    /// key.
    /// </summary>
    private const string CreateIosSmsSql =
        "\r\n\t\tCREATE TABLE IF NOT EXISTS ImportedIosSms (" +
        "\r\n\t\t\tId INTEGER PRIMARY KEY AUTOINCREMENT," +
        "\r\n\t\t\tChatRowId INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tChatGuid TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tChatIdentifier TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tConversationDisplayName TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tHandleNumber TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tBody TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tBodyStatus TEXT NOT NULL," +
        "\r\n\t\t\tTimestampUtc INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tIsFromMe INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tService TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tHasAttachment INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tMessageGuid TEXT NOT NULL DEFAULT ''," +
        "\r\n\t\t\tSourceDatabasePath TEXT NOT NULL," +
        "\r\n\t\t\tSourceTable TEXT NOT NULL," +
        "\r\n\t\t\tSourceLocalId INTEGER NOT NULL DEFAULT 0," +
        "\r\n\t\t\tImportTime INTEGER NOT NULL" +
        "\r\n\t\t);" +
        "\r\n\t\tCREATE UNIQUE INDEX IF NOT EXISTS UX_IosSms_Source" +
        "\r\n\t\t\tON ImportedIosSms(" +
        "\r\n\t\t\t\tSourceDatabasePath, SourceTable, SourceLocalId);" +
        "\r\n\t\tCREATE INDEX IF NOT EXISTS idx_ios_sms_chat_time" +
        "\r\n\t\t\tON ImportedIosSms(ChatRowId, TimestampUtc);";

    /// <summary>
    /// With OR IGNORE, a row that breaks a constraint on the table, such as a unique key, is
    /// skipped without an error and reports zero rows changed. Its columns and parameters match
    /// InsertRecoveredEvidenceSql exactly.
    /// </summary>
    private const string InsertEvidenceIgnoreSql =
        "\r\n\t\tINSERT OR IGNORE INTO ImportedRecoveredEvidence" +
        "\r\n\t\t\t(EvidenceKey, SourceFile, SourceFileSha256, WalSlotNumber," +
        "\r\n\t\t\t WalSlotScope, PageNumber, OffsetInPage, FileByteOffset," +
        "\r\n\t\t\t RecoveryMethod, LocalId, ServerId, LocalType, CreateTime," +
        "\r\n\t\t\t IsSender, SenderName, Content, ContentFingerprint," +
        "\r\n\t\t\t Classification, RejectReason, DecodeStatus, ConfidenceLevel," +
        "\r\n\t\t\t ImportTime)" +
        "\r\n\t\tVALUES" +
        "\r\n\t\t\t(@EvidenceKey, @SourceFile, @SourceFileSha256, @WalSlotNumber," +
        "\r\n\t\t\t @WalSlotScope, @PageNumber, @OffsetInPage, @FileByteOffset," +
        "\r\n\t\t\t @RecoveryMethod, @LocalId, @ServerId, @LocalType, @CreateTime," +
        "\r\n\t\t\t @IsSender, @SenderName, @Content, @ContentFingerprint," +
        "\r\n\t\t\t @Classification, @RejectReason, @DecodeStatus, @ConfidenceLevel," +
        "\r\n\t\t\t @ImportTime)";

    private const string ImportFormatTag = "pc-chat-v1";
    private const string WatermarksTableName = "PcMessageImportWatermarks";

    /// <summary>
    /// This list includes LinkDetail, which neither insert statement sets, and leaves out
    /// ImportTime, which both inserts write.
    /// </summary>
    private const string RecoveredEvidenceColumns =
        "\r\n\t\tEvidenceKey, SourceFile, SourceFileSha256, WalSlotNumber, WalSlotScope," +
        "\r\n\t\tPageNumber, OffsetInPage, FileByteOffset, RecoveryMethod," +
        "\r\n\t\tLocalId, ServerId, LocalType, CreateTime, IsSender, SenderName," +
        "\r\n\t\tContent, ContentFingerprint," +
        "\r\n\t\tClassification, RejectReason, DecodeStatus, ConfidenceLevel, LinkDetail";

    /// <summary>
    /// A plain INSERT, so unlike InsertEvidenceIgnoreSql a constraint violation raises a
    /// SqliteException to the caller instead of being skipped.
    /// </summary>
    private const string InsertRecoveredEvidenceSql =
        "\r\n\t\tINSERT INTO ImportedRecoveredEvidence" +
        "\r\n\t\t\t(EvidenceKey, SourceFile, SourceFileSha256, WalSlotNumber," +
        "\r\n\t\t\t WalSlotScope, PageNumber, OffsetInPage, FileByteOffset," +
        "\r\n\t\t\t RecoveryMethod, LocalId, ServerId, LocalType, CreateTime," +
        "\r\n\t\t\t IsSender, SenderName, Content, ContentFingerprint," +
        "\r\n\t\t\t Classification, RejectReason, DecodeStatus, ConfidenceLevel," +
        "\r\n\t\t\t ImportTime)" +
        "\r\n\t\tVALUES" +
        "\r\n\t\t\t(@EvidenceKey, @SourceFile, @SourceFileSha256, @WalSlotNumber," +
        "\r\n\t\t\t @WalSlotScope, @PageNumber, @OffsetInPage, @FileByteOffset," +
        "\r\n\t\t\t @RecoveryMethod, @LocalId, @ServerId, @LocalType, @CreateTime," +
        "\r\n\t\t\t @IsSender, @SenderName, @Content, @ContentFingerprint," +
        "\r\n\t\t\t @Classification, @RejectReason, @DecodeStatus, @ConfidenceLevel," +
        "\r\n\t\t\t @ImportTime)";

    /// <summary>
    /// 缓存目录
    /// </summary>
    public string CacheDirectory => Path.GetDirectoryName(databasePath) ?? DataPaths.GetDataDirectory();
    /// <summary>
    /// 杆造函数
    /// </summary>
    public OfflineDataStore(string? databasePath = null)
    {
        // Null selects the default path from DataPaths; a path that is passed in is used as given.
        this.databasePath = databasePath ?? DataPaths.GetOfflineDatabasePath();
        // CreateDirectory does nothing when the folder already exists. The fallback covers a path
        // whose directory part is null, such as a root path.
        Directory.CreateDirectory(Path.GetDirectoryName(this.databasePath) ?? DataPaths.GetDataDirectory());
        if (databasePath == null)
        {
            // Seeding runs only for the default path, and before InitializeDatabase, so a copied
            // file then goes through the same schema steps. An explicit path never receives the
            // seed.
            CopySeedDatabaseIfMissing();
        }
        InitializeDatabase();
    }
    /// <summary>
    /// 执行 CopySeedDatabaseIfMissing 相关处理。
    /// </summary>
    private void CopySeedDatabaseIfMissing()
    {
        // An existing database file is kept as it is; the seed only fills in a missing one.
        if (File.Exists(databasePath)) return;
        // The seed source is UiStrings.Gm() joined onto the app-data path. If that file is also
        // absent, nothing is copied and the connection below opens a new file.
        var old = Path.Combine(DataPaths.GetAppDataFilePath(), UiStrings.Gm());
        if (File.Exists(old))
            File.Copy(old, databasePath);
    }
    /// <summary>
    /// 执行 InitializeDatabase 相关处理。
    /// </summary>
    private void InitializeDatabase()
    {
        // The connection string is UiStrings.Gr() followed by databasePath. The connection is
        // disposed when the method returns, so the file is held open only during these steps.
        using var conn = new SqliteConnection($"{UiStrings.Gr()}{databasePath}");
        conn.Open();
        // Each step up to MigrateSchema runs as its own autocommitted statement. A failure midway
        // therefore leaves the earlier steps applied, and only the migration is transactional.
        CreateBaseTables(conn);
        CreateTables(conn);
        using (var tableCommand = conn.CreateCommand())
        {
            tableCommand.CommandText = UiStrings.BMf();
            tableCommand.ExecuteNonQuery();
        }

        CreateIndexes(conn);
        using (var indexCommand = conn.CreateCommand())
        {
            indexCommand.CommandText = UiStrings.BMG();
            indexCommand.ExecuteNonQuery();
        }

        // Six TryEnsureColumn calls, all with UiStrings.BMg() as their first argument. They come
        // after the creation steps above, so whatever those steps make already exists when these
        // run.
        TryEnsureColumn(conn, UiStrings.BMg(), UiStrings.Xk(), UiStrings.BMH());
        TryEnsureColumn(conn, UiStrings.BMg(), UiStrings.BMh(), UiStrings.BMI());
        TryEnsureColumn(conn, UiStrings.BMg(), UiStrings.BMi(), UiStrings.BMH());
        TryEnsureColumn(conn, UiStrings.BMg(), UiStrings.pF(), UiStrings.BMH());
        TryEnsureColumn(conn, UiStrings.BMg(), UiStrings.pE(), UiStrings.BMH());
        TryEnsureColumn(conn, UiStrings.BMg(), UiStrings.pe(), UiStrings.BMI());
        using (var cmd = conn.CreateCommand())
        {
            // This and the next three commands each sit in their own using block, so each command
            // is disposed before the next one is built.
            cmd.CommandText = UiStrings.BMJ();
            cmd.ExecuteNonQuery();
        }

        using (var secondCommand = conn.CreateCommand())
        {
            secondCommand.CommandText = UiStrings.BMj();
            secondCommand.ExecuteNonQuery();
        }

        using (var thirdCommand = conn.CreateCommand())
        {
            thirdCommand.CommandText = UiStrings.BMK();
            thirdCommand.ExecuteNonQuery();
        }

        using (var idx = conn.CreateCommand())
        {
            idx.CommandText = UiStrings.BMk();
            idx.ExecuteNonQuery();
        }

        // Declared with using var, so this command lives until the method ends. It is disposed
        // before conn, because C# disposes locals in reverse order of declaration.
        using var imageIndexCommand = conn.CreateCommand();
        imageIndexCommand.CommandText = UiStrings.BML();
        imageIndexCommand.ExecuteNonQuery();

        // CreateSchema runs before MigrateSchema, so the version read sees whatever CreateSchema
        // has made.
        CreateSchema(conn);
        // If migration throws, the exception leaves the constructor and no instance is returned,
        // though the autocommitted steps above stay in the file.
        MigrateSchema(conn);
    }

    /// <summary>
    /// A single command from UiStrings.BMl(), run before CreateTables and every other step in
    /// InitializeDatabase.
    /// </summary>
    private static void CreateBaseTables(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = UiStrings.BMl();
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates no index itself. It runs eight TryEnsureColumn calls, all with UiStrings.BMM() as
    /// the first argument and BMH() or BMI() as the third.
    /// </summary>
    private void CreateIndexes(SqliteConnection conn)
    {
        TryEnsureColumn(conn, UiStrings.BMM(), UiStrings.BMm(), UiStrings.BMH());
        TryEnsureColumn(conn, UiStrings.BMM(), UiStrings.BMN(), UiStrings.BMH());
        TryEnsureColumn(conn, UiStrings.BMM(), UiStrings.BMn(), UiStrings.BMI());
        TryEnsureColumn(conn, UiStrings.BMM(), UiStrings.BMO(), UiStrings.BMI());
        TryEnsureColumn(conn, UiStrings.BMM(), UiStrings.BMo(), UiStrings.BMI());
        TryEnsureColumn(conn, UiStrings.BMM(), UiStrings.BMP(), UiStrings.BMI());
        TryEnsureColumn(conn, UiStrings.BMM(), UiStrings.BMp(), UiStrings.BMI());
        TryEnsureColumn(conn, UiStrings.BMM(), UiStrings.BMQ(), UiStrings.BMI());
    }

    private static void MigrateSchema(SqliteConnection conn)
    {
        // Fast path: a database at version 3 or above returns before any transaction is opened.
        if (ReadSchemaVersion(conn) >= CurrentSchemaVersion)
            return;

        // One transaction covers every step and the version write. Either all of them commit
        // together, or Rollback undoes them all.
        using var transaction = conn.BeginTransaction();
        try
        {
            // The version is read again inside the transaction, and the steps are chosen from this
            // reading rather than the one outside.
            int currentVersion = ReadSchemaVersion(conn, transaction);
            if (currentVersion < CurrentSchemaVersion)
            {
                // Trace: version 0, which also covers a missing value, runs RebuildSchema and
                // DropLegacyObjects, then both later checks. Version 1 runs UpgradeSchema under
                // the <2 and <3 checks. Version 2 runs it only under <3.
                if (currentVersion < 1)
                {
                    RebuildSchema(conn, transaction);
                    DropLegacyObjects(conn, transaction);
                }

                if (currentVersion < 2)
                    UpgradeSchema(conn, transaction);

                if (currentVersion < 3)
                    UpgradeSchema(conn, transaction);

                // The stamp is written only after every needed step has succeeded, inside the same
                // transaction, so it commits with them.
                WriteSchemaVersion(conn, transaction, CurrentSchemaVersion);
            }

            transaction.Commit();
        }
        catch
        {
            // A bare throw after Rollback rethrows the original exception with its stack trace.
            transaction.Rollback();
            throw;
        }
    }

    private static int ReadSchemaVersion(
        SqliteConnection conn,
        SqliteTransaction? transaction = null)
    {
        using var cmd = conn.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command whose Transaction does not match the
        // connection's pending transaction. The caller therefore passes null outside a transaction
        // and the open transaction inside one.
        cmd.Transaction = transaction;
        cmd.CommandText = UiStrings.BMq();
        object? value = cmd.ExecuteScalar();
        // Both no row (null) and a NULL value count as version 0, which sends MigrateSchema down
        // the full rebuild path. Convert.ToInt32 accepts the Int64 that SQLite returns for
        // integers.
        return value == null || value == DBNull.Value
            ? 0
            : Convert.ToInt32(value);
    }

    private static void WriteSchemaVersion(
        SqliteConnection conn,
        SqliteTransaction transaction,
        int version)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        // The version is appended to UiStrings.BMR() as plain digits; for example, 3 gives the
        // BMR() text followed by 3. An int needs no quoting.
        cmd.CommandText = $"{UiStrings.BMR()}{version}";
        cmd.ExecuteNonQuery();
    }
}
