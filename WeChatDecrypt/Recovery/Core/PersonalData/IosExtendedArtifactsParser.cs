/*
 * Turns four SQLite databases from an iPhone backup into report records: one public parser per
 * database, plus a directory scan that locates the files and calls all four. Each parser resolves
 * the full path and works on a temporary copy with its sidecar files. It checks that the expected
 * tables and columns exist, reads live rows through TableReader, then runs
 * SqliteDeletedRecordScanner on the copy and appends carved rows whose key was not already seen.
 * Missing files and recoverable errors come back as reports with Succeeded false and a reason
 * rather than as exceptions. Note bodies are unpacked from gzip-compressed protobuf by the small
 * varint readers at the end of the class.
 */
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Text;
using Carving;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.GenericSqlite;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public static class IosExtendedArtifactsParser
{
    /// <summary>
    /// Added to a count of seconds from the Apple reference epoch to give Unix seconds. It is
    /// public so other code can convert with the same offset.
    /// </summary>
    public const long AppleEpochOffsetSeconds = 978307200L;
    private const double MinimumUnixSeconds = 631152000d; // 1990-01-01
    private const double MaximumUnixSeconds = 4102444800d; // 2100-01-01
    /// <summary>
    /// Cap on the decompressed size of one note body. Gzip output that would pass 8 MiB makes
    /// decoding fail; the body is not truncated.
    /// </summary>
    private const int MaximumNoteDecodeBytes = 8 * 1024 * 1024;
    private const int MaximumProtobufDepth = 240;

    /// <summary>
    /// Fixed order in which databases are resolved, listed in the found paths and reported as
    /// unresolved. Each name is also a key in KnownManifestDatabasePaths, which supplies its
    /// expected location and its manifest score.
    /// </summary>
    private static readonly string[] KnownManifestDatabaseNames =
    [
        WeChatIosBackupCodec.PhotosDatabaseFileName,
        WeChatIosBackupCodec.NotesDatabaseFileName,
        WeChatIosBackupCodec.VoiceMemosDatabaseFileName,
        WeChatIosBackupCodec.SafariHistoryDatabaseFileName,
    ];

    /// <summary>
    /// Maps each database file name to its backup-relative path with '/' separators. Lookups ignore
    /// case, so a manifest entry with different casing still finds its expected path.
    /// </summary>
    private static readonly Dictionary<string, string> KnownManifestDatabasePaths = new(StringComparer.OrdinalIgnoreCase)
    {
        [WeChatIosBackupCodec.PhotosDatabaseFileName] = WeChatIosBackupCodec.PhotosDatabaseManifestPath,
        [WeChatIosBackupCodec.NotesDatabaseFileName] = WeChatIosBackupCodec.NotesDatabaseManifestPath,
        [WeChatIosBackupCodec.VoiceMemosDatabaseFileName] = WeChatIosBackupCodec.VoiceMemosDatabaseManifestPath,
        [WeChatIosBackupCodec.SafariHistoryDatabaseFileName] = WeChatIosBackupCodec.SafariHistoryDatabaseManifestPath,
    };

    /// <summary>
    /// Returns 0 instead of throwing for any value that cannot be a plausible date, so callers
    /// treat 0 as unknown. Example: 700000000.9 becomes 1678307200.9, which truncates to
    /// 1678307200. -500000000 gives 478307200, which is below the lower bound, so the result is 0.
    /// </summary>
    public static long AppleEpochToUnixSeconds(double appleSeconds)
    {
        if (double.IsNaN(appleSeconds) || double.IsInfinity(appleSeconds))
        {
            return 0L;
        }

        var unixSeconds = appleSeconds + AppleEpochOffsetSeconds;
        if (unixSeconds < MinimumUnixSeconds || unixSeconds >= MaximumUnixSeconds)
        {
            return 0L;
        }

        // The range check above guarantees a positive value here, so truncating toward zero simply
        // drops the fraction and the result always fits in a long.
        return (long)Math.Truncate(unixSeconds);
    }

    /// <summary>
    /// A missing value and an out-of-range date both end up null, because AppleEpochToUnixSeconds
    /// reports an out-of-range date as 0 and NormalizePositiveId turns 0 into null.
    /// </summary>
    private static long? NormalizeTimestamp(double? appleSeconds) =>
        appleSeconds.HasValue ? NormalizePositiveId(AppleEpochToUnixSeconds(appleSeconds.Value)) : null;

    /// <summary>
    /// Treats 0 as absent. Here it only receives the 0 sentinel from the timestamp conversion.
    /// </summary>
    private static long? NormalizePositiveId(long value) => value != 0 ? value : null;

    /// <summary>
    /// A null, empty or whitespace path throws. A missing file or a recoverable read error returns
    /// a report with Succeeded false, zero counts and the reason in FailureReason.
    /// </summary>
    public static IosPhotosReport ParsePhotosSqlite(
        string photosDbPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(photosDbPath);

        var diagnostics = new List<string>();
        // The full path is computed once. It is used for the existence check and as DatabasePath
        // in every report, including failure reports.
        var databasePath = Path.GetFullPath(photosDbPath);
        if (!File.Exists(databasePath))
        {
            return EmptyPhotosReport(databasePath,
                null,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNotFound);
        }

        try
        {
            // The parser only ever touches the temporary copy. databasePath is passed along so the
            // report names the original file.
            return RecoveryUtilities.WithTemporaryCopy(databasePath,
                copiedPath => ParsePhotosConnection(databasePath, copiedPath, diagnostics, ct),
                false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            // The exception type name becomes the failure reason. Diagnostics gathered before the
            // error stay in the report.
            return EmptyPhotosReport(databasePath,
                null,
                ex.GetType().Name,
                diagnostics);
        }
    }

    /// <summary>
    /// Parses and counts the live rows first, then adds carved rows from deleted pages. A carved
    /// row is added only when its PhotoKey is new, so a carved copy of a live asset is dropped.
    /// </summary>
    private static IosPhotosReport ParsePhotosConnection(string originalPath, string copiedPath, List<string> diagnostics, CancellationToken ct)
    {
        // The returned flag decides whether the integrity check further down runs. Verification
        // happens only when sidecar files were copied next to the copy.
        var copiedSidecars = RecoveryUtilities.CopySidecarFiles(originalPath, copiedPath);

        using var connection = RecoveryUtilities.OpenConnection(copiedPath, SqliteOpenMode.ReadWrite);
        // Tries the primary asset table name first, then the alternate. Null means that neither
        // table exists.
        var assetTable = FindFirstTable(connection,
            WeChatIosBackupCodec.PhotosAssetTable,
            WeChatIosBackupCodec.PhotosAdditionalAssetTable);
        if (assetTable is null)
        {
            diagnostics.Add(WeChatIosBackupCodec.PhotosDatabaseFileName +
                " does not contain a recognized Photos asset table.");
            return EmptyPhotosReport(
                originalPath,
                null,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNoRecords,
                diagnostics);
        }

        var assets = new TableReader(connection, assetTable);
        // At least one of the id or filename columns must exist, because PhotoKey falls back from
        // the asset id to the path.
        if (!assets.HasAllColumns(WeChatIosBackupCodec.PhotosAssetIdColumn)
            && !assets.HasAllColumns(WeChatIosBackupCodec.PhotosFilenameColumn))
        {
            diagnostics.Add(assetTable +
                " lacks native or ZGENERIC asset/path columns.");
            return EmptyPhotosReport(
                originalPath,
                assetTable,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNoRecords,
                diagnostics);
        }

        List<TableRow> liveAssets;
        try
        {
            // The identity projection returns each TableRow unchanged. Every live row is materialised
            // before parsing, so liveAssets.Count is the live record count reported below.
            liveAssets = assets.SelectRows(connection, static row => row, ct);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            diagnostics.Add(assetTable + " read failed: " + ex.GetType().Name);
            return EmptyPhotosReport(
                originalPath,
                assetTable,
                "ReadFailed",
                diagnostics);
        }

        if (copiedSidecars)
        {
            try
            {
                // A failed verification only adds a diagnostic. Rows already read are still
                // reported and the report still succeeds.
                RecoveryUtilities.VerifyDatabase(connection);
            }
            catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
            {
                diagnostics.Add("Database verification failed: " + ex.GetType().Name);
            }
        }

        var totalAssets = new List<IosPhotoAssetItem>();
        var seenPhotoKeys = new HashSet<string>(StringComparer.Ordinal);
        var active = 0;
        var trashed = 0;
        var hidden = 0;
        foreach (var row in liveAssets)
        {
            ct.ThrowIfCancellationRequested();
            var item = ParsePhotoAsset(row, isDeleted: false, source: null);
            totalAssets.Add(item);
            seenPhotoKeys.Add(PhotoKey(item));
            // An asset that is both trashed and hidden counts in both totals and not as active, so
            // the three counts need not add up to the row count.
            if (item.IsTrashed) trashed++;
            if (item.IsHidden) hidden++;
            if (!item.IsTrashed && !item.IsHidden) active++;
        }

        // A failed scan only adds a prefixed diagnostic. The report still succeeds with the live
        // rows alone.
        var deletedScan = SqliteDeletedRecordScanner.Scan(copiedPath, null);
        if (!deletedScan.Succeeded)
        {
            diagnostics.Add(
                WeChatDecrypt.WeChatSqliteRecovery.SqliteDeletedRecordDiagnosticPrefix
                + deletedScan.FailureReason);
        }
        else
        {
            foreach (var row in assets.EnumerateDeletedRecords(copiedPath, deletedScan, ct))
            {
                ct.ThrowIfCancellationRequested();
                // Carved rows go through the same column lookups as live rows. They are marked
                // deleted and tagged with the carving source.
                var item = ParsePhotoAsset(row, isDeleted: true,
                    source: "sqlite-deleted-record");
                // HashSet.Add returns false for a key it already holds, so a carved row that
                // repeats a live asset or an earlier carved one is skipped.
                if (seenPhotoKeys.Add(PhotoKey(item)))
                {
                    totalAssets.Add(item);
                }
            }
        }

        return new IosPhotosReport(
            DatabasePath: originalPath,
            TableName: assetTable,
            Succeeded: true,
            FailureReason: null,
            TotalCount: liveAssets.Count,
            ActiveCount: active,
            RecentlyDeletedCount: trashed,
            HiddenCount: hidden,
            Assets: totalAssets,
            Diagnostics: diagnostics);
    }

    private static IosPhotoAssetItem ParsePhotoAsset(TableRow row, bool isDeleted, string? source)
    {
        var id = row.GetInt64(WeChatIosBackupCodec.PhotosAssetIdColumn) ?? 0L;
        var filename = row.GetString(WeChatIosBackupCodec.PhotosFilenameColumn);
        // Trimming the slashes keeps the join below from doubling them. Example: "/DCIM/100APPLE/"
        // and "IMG_0001.JPG" give "DCIM/100APPLE/IMG_0001.JPG". An empty directory yields just the
        // filename, and an empty filename yields just the directory.
        var directory = row.GetString(WeChatIosBackupCodec.PhotosDirectoryColumn).Trim('/');
        var relativePath = directory.Length == 0 ? filename
            : filename.Length == 0 ? directory : directory + "/" + filename;
        var added = AppleEpochToUnixSeconds(ReadDouble(row, WeChatIosBackupCodec.PhotosDateAddedColumn) ?? 0);
        var trashedAt = NormalizeTimestamp(ReadDouble(row, WeChatIosBackupCodec.PhotosTrashedDateColumn));
        // The asset counts as trashed when the trash state is nonzero or when a trash date
        // converts to an in-range timestamp.
        var trashed = (row.GetInt64(WeChatIosBackupCodec.PhotosTrashedStateColumn) ?? 0L) != 0
                      || trashedAt.HasValue;
        var hidden = (row.GetInt64(WeChatIosBackupCodec.PhotosHiddenColumn) ?? 0L) != 0;
        // The source is kept only for carved rows. Live rows get null even if a source is passed.
        return new IosPhotoAssetItem(id,
            filename,
            directory,
            relativePath,
            added,
            trashedAt,
            trashed,
            hidden,
            isDeleted,
            isDeleted ? source : null);
    }

    /// <summary>
    /// Ids above zero key by id, for example 42 gives "asset:42". Otherwise the key is the relative
    /// path, so two rows without ids that share a path count as one asset.
    /// </summary>
    private static string PhotoKey(IosPhotoAssetItem item) =>
        item.AssetId > 0 ? "asset:" + item.AssetId.ToString(CultureInfo.InvariantCulture) : "path:" + item.RelativePath;

    /// <summary>
    /// Builds a failure report. A null table becomes an empty string, all counts are zero and the
    /// asset list is empty.
    /// </summary>
    private static IosPhotosReport EmptyPhotosReport(
        string databasePath,
        string? table,
        string? failure,
        IReadOnlyList<string>? diagnostics = null) =>
        new(databasePath,
            table ?? string.Empty,
            false,
            failure,
            0,
            0,
            0,
            0,
            Array.Empty<IosPhotoAssetItem>(),
            diagnostics ?? Array.Empty<string>());

    /// <summary>
    /// Follows the same contract as the photos entry point. A blank path throws; a missing file or
    /// a recoverable error gives a failed report carrying the reason.
    /// </summary>
    public static IosNotesReport ParseNoteStore(string noteStoreDbPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(noteStoreDbPath);

        var diagnostics = new List<string>();
        var databasePath = Path.GetFullPath(noteStoreDbPath);
        if (!File.Exists(databasePath))
        {
            return EmptyNotesReport(databasePath,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNotFound,
                diagnostics);
        }

        try
        {
            return RecoveryUtilities.WithTemporaryCopy(databasePath,
                copiedPath => ParseNotesConnection(databasePath, copiedPath, diagnostics, ct),
                false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            return EmptyNotesReport(databasePath,
                ex.GetType().Name,
                diagnostics);
        }
    }

    /// <summary>
    /// Loads the auxiliary blob lookup before the note rows, because ParseNote resolves each live
    /// note's body through it. Carved rows are added afterwards, deduplicated by NoteKey, and never
    /// carry a body.
    /// </summary>
    private static IosNotesReport ParseNotesConnection(string originalPath, string copiedPath, List<string> diagnostics, CancellationToken ct)
    {
        var copiedSidecars = RecoveryUtilities.CopySidecarFiles(originalPath, copiedPath);

        using var connection = RecoveryUtilities.OpenConnection(copiedPath, SqliteOpenMode.ReadWrite);
        if (!TableExists(connection, WeChatIosBackupCodec.NotesNoteTable))
        {
            diagnostics.Add(WeChatIosBackupCodec.NotesDatabaseFileName +
                " does not contain ZICNOTEDATA.");
            return EmptyNotesReport(originalPath,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNoRecords,
                diagnostics);
        }

        var notes = new TableReader(connection, WeChatIosBackupCodec.NotesNoteTable);
        // && binds tighter than ||. The table is rejected when the id column is missing, or when
        // the title, alternate title and snippet columns are all missing. The id plus any one of
        // those text columns is enough.
        if (!notes.HasAllColumns(WeChatIosBackupCodec.NotesNoteIdColumn)
            || !notes.HasAllColumns(WeChatIosBackupCodec.NotesTitleColumn)
            && !notes.HasAllColumns(WeChatIosBackupCodec.NotesZNoteTitleColumn)
            && !notes.HasAllColumns(WeChatIosBackupCodec.NotesSnippetColumn))
        {
            diagnostics.Add(
                WeChatIosBackupCodec.NotesNoteTable +
                " lacks the native or ZGENERIC note identity, title, snippet or payload columns required for parsing.");
            return EmptyNotesReport(originalPath,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNoRecords,
                diagnostics);
        }

        // A missing auxiliary table or a failed read gives an empty or partial lookup. Notes then
        // simply lack decoded bodies.
        var blobs = ReadAuxiliaryBlobs(connection, diagnostics, ct);
        var liveRows = notes.SelectRows(connection, static row => row, ct);

        if (copiedSidecars)
        {
            try
            {
                RecoveryUtilities.VerifyDatabase(connection);
            }
            catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
            {
                diagnostics.Add("Database verification failed: " + ex.GetType().Name);
            }
        }

        var totalNotes = new List<IosNoteItem>();
        var seenNoteKeys = new HashSet<string>(StringComparer.Ordinal);
        var markedForDeletion = 0;
        // Counts only live notes whose body decoded. Carved notes are never given a payload, so
        // they never add to this count.
        var decoded = 0;
        foreach (var row in liveRows)
        {
            ct.ThrowIfCancellationRequested();
            var note = ParseNote(row, blobs, false, source: null);
            totalNotes.Add(note);
            seenNoteKeys.Add(NoteKey(note));
            if (note.MarkedForDeletion) markedForDeletion++;
            if (note.BodyDecoded) decoded++;
        }

        var deletedScan = SqliteDeletedRecordScanner.Scan(copiedPath, null);
        if (!deletedScan.Succeeded)
        {
            diagnostics.Add(
                WeChatDecrypt.WeChatSqliteRecovery.SqliteDeletedRecordDiagnosticPrefix
                + deletedScan.FailureReason);
        }
        else
        {
            foreach (var row in notes.EnumerateDeletedRecords(copiedPath, deletedScan, ct))
            {
                ct.ThrowIfCancellationRequested();
                // Passing isDeleted true makes ParseNote skip the body lookup, so carved notes
                // keep only their title, snippet, date and flag.
                var note = ParseNote(row, blobs, true, source: "sqlite-deleted-record");
                if (seenNoteKeys.Add(NoteKey(note)))
                {
                    totalNotes.Add(note);
                }
            }
        }

        return new IosNotesReport(DatabasePath: originalPath,
            Succeeded: true,
            FailureReason: null,
            TotalCount: liveRows.Count,
            MarkedForDeletionCount: markedForDeletion,
            BodyDecodedCount: decoded,
            Notes: totalNotes,
            Diagnostics: diagnostics);
    }

    /// <summary>
    /// Builds a map from row id to payload bytes out of the first two columns of the auxiliary
    /// table. Null cells and values that are neither a blob nor text are skipped. Text is stored as
    /// its UTF-8 bytes, and a later row with the same id overwrites an earlier one. After a
    /// recoverable error, the rows read so far are kept.
    /// </summary>
    private static Dictionary<long, byte[]> ReadAuxiliaryBlobs(SqliteConnection connection,
        List<string> diagnostics,
        CancellationToken ct)
    {
        var blobs = new Dictionary<long, byte[]>();
        if (!TableExists(connection, WeChatIosBackupCodec.NotesAuxiliaryTable))
        {
            return blobs;
        }

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = WeChatIosBackupCodec.BuildSelectAllSqlStatement(WeChatIosBackupCodec.NotesAuxiliaryTable);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                if (reader.IsDBNull(0) || reader.IsDBNull(1))
                {
                    continue;
                }

                var rowId = reader.GetInt64(0);
                var value = reader.GetValue(1);
                var bytes = value switch
                {
                    byte[] data => data,
                    string text => Encoding.UTF8.GetBytes(text),
                    _ => null,
                };
                if (bytes is not null)
                {
                    blobs[rowId] = bytes;
                }
            }
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            diagnostics.Add(WeChatIosBackupCodec.NotesAuxiliaryTable + " read failed: " + ex.GetType().Name);
        }

        return blobs;
    }

    /// <summary>
    /// The body comes from the auxiliary blob whose row id equals the value in the data column.
    /// Failing that, it comes from an inline legacy column holding raw bytes. A live row with the
    /// deletion flag set is also reported as a deleted record, with the flag source.
    /// </summary>
    private static IosNoteItem ParseNote(TableRow row,
        IReadOnlyDictionary<long, byte[]> auxiliaryBlobs,
        bool isDeleted,
        string? source)
    {
        var id = row.GetInt64(WeChatIosBackupCodec.NotesNoteIdColumn) ?? 0L;
        // Takes the first non-blank of the two title columns, or an empty string when both are
        // blank.
        var title = FirstNonEmpty(
            row.GetString(WeChatIosBackupCodec.NotesTitleColumn),
            row.GetString(WeChatIosBackupCodec.NotesZNoteTitleColumn));
        var snippet = NormalizeOptional(row.GetString(WeChatIosBackupCodec.NotesSnippetColumn));
        var modified = AppleEpochToUnixSeconds(
            ReadDouble(row, WeChatIosBackupCodec.NotesModifiedColumn) ?? 0);
        var marked = (row.GetInt64(WeChatIosBackupCodec.NotesMarkedForDeletionColumn) ?? 0L) != 0;
        byte[]? gzip = null;
        if (!isDeleted)
        {
            var auxId = row.GetInt64(WeChatIosBackupCodec.NotesDataColumn);
            if (auxId is not null && auxiliaryBlobs.TryGetValue(auxId.Value, out var bytes))
            {
                gzip = bytes;
            }
            else if (row.GetColumnIndexes().TryGetValue(WeChatIosBackupCodec.NotesZData, out var legacyIndex)
                     && row.Values[legacyIndex] is byte[] legacyBytes)
            {
                gzip = legacyBytes;
            }
        }

        // A null payload, as for carved rows or notes without a blob, makes decoding return false
        // and leaves the body text null.
        var decoded = TryDecodeNoteBody(gzip, out var body);
        return new IosNoteItem(NoteId: id,
            Title: title,
            Summary: snippet,
            ModifiedUnixSeconds: modified,
            MarkedForDeletion: marked,
            BodyDecoded: decoded,
            BodyText: decoded ? body : null,
            BodySource: decoded ? WeChatIosBackupCodec.InferredBodyLocator : null,
            IsDeleted: isDeleted || marked,
            RecoverySource: isDeleted ? source : marked ? WeChatIosBackupCodec.CoreDataFlagSource : null);
    }

    /// <summary>
    /// A positive id keys as "asset:" plus the id. Otherwise the key is the title and modified time
    /// joined by a newline, for example "note:Groceries\n1678307200", so untitled id-less notes
    /// with the same time collapse into one.
    /// </summary>
    private static string NoteKey(IosNoteItem note) =>
        note.NoteId > 0
            ? "asset:" + note.NoteId.ToString(CultureInfo.InvariantCulture)
            : "note:" + note.Title + "\n" + note.ModifiedUnixSeconds.ToString();

    /// <summary>
    /// Accepts only data that starts with the gzip magic bytes 0x1F 0x8B. It decompresses in 16 KiB
    /// chunks, tries the fixed field path through the payload first and falls back to the generic
    /// string scan. On failure it returns false with a null body.
    /// </summary>
    private static bool TryDecodeNoteBody(byte[]? data, out string? body)
    {
        body = null;
        if (data is null || data.Length < 2 || data[0] != 0x1F || data[1] != 0x8B)
        {
            return false;
        }

        byte[] decompressed;
        try
        {
            using var input = new MemoryStream(data, writable: false);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int count;
            while ((count = gzip.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The check runs before each write, so the output never exceeds the cap. A body of
                // exactly 8 MiB passes; one more byte fails.
                if (output.Length + count > MaximumNoteDecodeBytes)
                {
                    return false;
                }

                output.Write(buffer, 0, count);
            }

            decompressed = output.ToArray();
        }
        catch (InvalidDataException)
        {
            // Corrupt or truncated gzip streams raise these exceptions. The body is reported as
            // undecodable and nothing propagates.
            return false;
        }
        catch (IOException)
        {
            return false;
        }

        if (TryDecodeAppleNotesNoteStoreProto(decompressed, out var extracted))
        {
            body = extracted;
            return true;
        }

        // Fall back to a bounded protobuf scan: extract the longest plausible UTF-8 string
        // from the length-delimited fields rather than parsing a full schema.
        var fallbackFieldBudget = 4096;
        // The budget of 4096 is passed by reference and shared across every nesting level, so it
        // caps the total number of fields examined in the whole payload.
        if (TryExtractProtobufStrings(decompressed, 0, ref fallbackFieldBudget, out var extractedFallback))
        {
            body = extractedFallback;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the note text stored at the nested length-delimited fields 2, 3 and 2 of the decompressed payload.
    /// </summary>
    private static bool TryDecodeAppleNotesNoteStoreProto(byte[] data, out string text)
    {
        // Returns false when any of the three fields is missing or when the innermost bytes are
        // not readable UTF-8 text.
        text = string.Empty;
        if (!TryReadLengthDelimitedField(data, 2, out var noteStoreProto))
        {
            return false;
        }

        if (!TryReadLengthDelimitedField(noteStoreProto, 3, out var noteStoreDocument))
        {
            return false;
        }

        if (!TryReadLengthDelimitedField(noteStoreDocument, 2, out var noteTextBytes))
        {
            return false;
        }

        var candidate = DecodeProtobufString(noteTextBytes);
        if (candidate.Length == 0)
        {
            return false;
        }

        text = candidate;
        return true;
    }

    /// <summary>
    /// Walks the fields of one message and keeps the longest readable string, looking at each
    /// length-delimited field directly and recursively. Recursion stops below depth 6. A malformed
    /// tag, an unsupported wire type or an out-of-bounds length ends the walk at that level but
    /// keeps the best string found so far.
    /// </summary>
    private static bool TryExtractProtobufStrings(byte[] data, int depth, ref int remainingFields, out string text)
    {
        text = string.Empty;
        if (depth > 6 || remainingFields <= 0)
        {
            return false;
        }

        var best = false;
        var bestLength = -1;
        var bestText = string.Empty;
        var position = 0;
        // The post-decrement tests the old value. With a budget of 1, one field is read and the
        // budget drops to 0, which also stops the enclosing levels.
        while (position < data.Length && remainingFields-- > 0)
        {
            if (!TryReadVarUInt(data, ref position, out var tag) || tag == 0)
            {
                break;
            }

            // The low three bits of the tag are the wire type. Example: 0x12 is field 2, wire type
            // 2, which is length-delimited.
            var wireType = (int)(tag & 7);
            if (wireType == 0)
            {
                // A varint value is read only to step past it.
                if (TryReadVarUInt(data, ref position, out _))
                {
                    continue;
                }
                break;
            }

            if (wireType == 1)
            {
                // Fixed 64-bit values are skipped. Fixed 32-bit values are handled in the next
                // branch.
                position += 8;
                continue;
            }

            if (wireType == 5)
            {
                position += 4;
                continue;
            }

            // Any remaining wire type, including the group types 3 and 4, stops the walk. The
            // declared length must also fit inside the data.
            if (wireType != 2 || !TryReadVarint32(data, ref position, out var length) || length > data.Length - position)
            {
                break;
            }

            var nested = data.AsSpan(position, length);
            // Each length-delimited payload is tried both as a string and as a nested message,
            // because the bytes do not say which one they are. The strict > keeps the earlier
            // candidate when lengths are equal.
            var candidate = DecodeProtobufString(nested);
            if (candidate.Length > bestLength)
            {
                bestLength = candidate.Length;
                bestText = candidate;
                best = true;
            }

            if (TryExtractProtobufStrings(nested.ToArray(), depth + 1, ref remainingFields, out var nestedText)
                && nestedText.Length > bestLength)
            {
                bestLength = nestedText.Length;
                bestText = nestedText;
                best = true;
            }

            position += length;
            if (position < 0 || position > data.Length)
            {
                break;
            }
        }

        // bestLength must be above zero, so a walk that found only empty strings returns false.
        if (best && bestLength > 0)
        {
            text = bestText;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The decoder throws on invalid bytes, so binary payloads become an empty string instead of
    /// text with replacement characters. Decoded text must also pass the readability check. An
    /// empty result means the bytes are not text.
    /// </summary>
    private static string DecodeProtobufString(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return string.Empty;
        }

        try
        {
            var value = new UTF8Encoding(false, true).GetString(data);
            if (!RecoveryUtilities.IsReadableText(value))
            {
                return string.Empty;
            }

            return value;
        }
        catch (DecoderFallbackException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the first value that is neither null nor whitespace, or an empty string when there
    /// is none.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    private static IosNotesReport EmptyNotesReport(string databasePath,
        string? failure,
        List<string> diagnostics) =>
        new(databasePath, false, failure, 0, 0, 0, Array.Empty<IosNoteItem>(), diagnostics);

    /// <summary>
    /// Follows the same contract as the other entry points. A blank path throws; a missing file or
    /// a recoverable error gives a failed report carrying the reason.
    /// </summary>
    public static IosVoiceMemosReport ParseVoiceMemos(string cloudRecordingsDbPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudRecordingsDbPath);

        var diagnostics = new List<string>();
        var databasePath = Path.GetFullPath(cloudRecordingsDbPath);
        if (!File.Exists(databasePath))
        {
            return EmptyVoiceMemosReport(databasePath,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNotFound,
                diagnostics);
        }

        try
        {
            return RecoveryUtilities.WithTemporaryCopy(databasePath,
                copiedPath => ParseVoiceMemosConnection(databasePath, copiedPath, diagnostics, ct),
                false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            return EmptyVoiceMemosReport(databasePath,
                ex.GetType().Name,
                diagnostics);
        }
    }

    private static IosVoiceMemosReport ParseVoiceMemosConnection(string originalPath, string copiedPath, List<string> diagnostics, CancellationToken ct)
    {
        var copiedSidecars = RecoveryUtilities.CopySidecarFiles(originalPath, copiedPath);

        using var connection = RecoveryUtilities.OpenConnection(copiedPath, SqliteOpenMode.ReadWrite);
        if (!TableExists(connection, WeChatIosBackupCodec.VoiceMemosRecordTable))
        {
            diagnostics.Add(WeChatIosBackupCodec.VoiceMemosDatabaseFileName +
                " does not contain ZCLOUDRECORDING.");
            return EmptyVoiceMemosReport(originalPath,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNoRecords,
                diagnostics);
        }

        var recordings = new TableReader(connection, WeChatIosBackupCodec.VoiceMemosRecordTable);
        // The table is accepted when any one of the id, custom label or path columns exists. All
        // three are used by ParseVoiceMemo or VoiceMemoKey.
        if (!recordings.HasAllColumns(WeChatIosBackupCodec.VoiceMemosRecordingIdColumn)
            && !recordings.HasAllColumns(WeChatIosBackupCodec.VoiceMemosCustomLabelColumn)
            && !recordings.HasAllColumns(WeChatIosBackupCodec.VoiceMemosPathColumn))
        {
            diagnostics.Add(
                WeChatIosBackupCodec.VoiceMemosRecordTable +
                " lacks the native or ZGENERIC recording identity, label, path or duration columns required for parsing.");
            return EmptyVoiceMemosReport(originalPath,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNoRecords,
                diagnostics);
        }

        var liveRows = recordings.SelectRows(connection, static row => row, ct);

        if (copiedSidecars)
        {
            try
            {
                RecoveryUtilities.VerifyDatabase(connection);
            }
            catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
            {
                diagnostics.Add("Database verification failed: " + ex.GetType().Name);
            }
        }

        // Recordings get no per-category counts. The report only lists them, live rows first and
        // then carved rows with new keys.
        var totalRecordings = new List<IosVoiceMemoItem>();
        var seenRecordingKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in liveRows)
        {
            ct.ThrowIfCancellationRequested();
            var item = ParseVoiceMemo(row, false, source: null);
            totalRecordings.Add(item);
            seenRecordingKeys.Add(VoiceMemoKey(item));
        }

        var deletedScan = SqliteDeletedRecordScanner.Scan(copiedPath, null);
        if (!deletedScan.Succeeded)
        {
            diagnostics.Add(
                WeChatDecrypt.WeChatSqliteRecovery.SqliteDeletedRecordDiagnosticPrefix
                + deletedScan.FailureReason);
        }
        else
        {
            foreach (var row in recordings.EnumerateDeletedRecords(copiedPath, deletedScan, ct))
            {
                ct.ThrowIfCancellationRequested();
                var item = ParseVoiceMemo(row, true, "sqlite-deleted-record");
                if (seenRecordingKeys.Add(VoiceMemoKey(item)))
                {
                    totalRecordings.Add(item);
                }
            }
        }

        return new IosVoiceMemosReport(DatabasePath: originalPath,
            Succeeded: true,
            FailureReason: null,
            Recordings: totalRecordings,
            Diagnostics: diagnostics);
    }

    /// <summary>
    /// The label is the first non-blank of the custom, enclosing, user and fallback title columns.
    /// A blank path becomes null and a missing duration becomes 0. The unlink date is null when it
    /// is missing or out of range.
    /// </summary>
    private static IosVoiceMemoItem ParseVoiceMemo(TableRow row, bool isDeleted, string? source)
    {
        var id = row.GetInt64(WeChatIosBackupCodec.VoiceMemosRecordingIdColumn) ?? 0L;
        var label = FirstNonEmpty(
            row.GetString(WeChatIosBackupCodec.VoiceMemosCustomLabelColumn),
            row.GetString(WeChatIosBackupCodec.VoiceMemosEnclosingLabelColumn),
            row.GetString(WeChatIosBackupCodec.VoiceMemosUserLabelColumn),
            row.GetString(WeChatIosBackupCodec.VoiceMemosFallbackTitleColumn));
        var path = NormalizeOptional(row.GetString(WeChatIosBackupCodec.VoiceMemosPathColumn));
        var duration = ReadDouble(row, WeChatIosBackupCodec.VoiceMemosDurationColumn) ?? 0d;
        var date = AppleEpochToUnixSeconds(ReadDouble(row, WeChatIosBackupCodec.VoiceMemosDateColumn) ?? 0);
        var disk = NormalizeTimestamp(ReadDouble(row, WeChatIosBackupCodec.VoiceMemosUnlinkDateColumn));
        return new IosVoiceMemoItem(RecordingId: id,
            Label: label,
            Path: path,
            DurationSeconds: duration,
            RecordedUnixSeconds: date,
            EvictedUnixSeconds: disk,
            IsDeleted: isDeleted,
            RecoverySource: isDeleted ? source : null);
    }

    /// <summary>
    /// A positive id keys as "asset:" plus the id. Otherwise the key is "path:" plus the path, or
    /// the label when the path is null. Example: no id, no path and label "Memo" give "path:Memo".
    /// </summary>
    private static string VoiceMemoKey(IosVoiceMemoItem recording) =>
        recording.RecordingId > 0 ? "asset:" + recording.RecordingId.ToString(CultureInfo.InvariantCulture) : "path:" + (recording.Path ?? recording.Label);

    private static IosVoiceMemosReport EmptyVoiceMemosReport(string databasePath,
        string? failure,
        List<string> diagnostics) =>
        new(databasePath,
            false,
            failure,
            Array.Empty<IosVoiceMemoItem>(),
            diagnostics);

    /// <summary>
    /// Follows the same contract as the other entry points. A blank path throws; a missing file or
    /// a recoverable error gives a failed report carrying the reason.
    /// </summary>
    public static IosSafariHistoryReport ParseSafariHistory(string historyDbPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(historyDbPath);

        var diagnostics = new List<string>();
        var databasePath = Path.GetFullPath(historyDbPath);
        if (!File.Exists(databasePath))
        {
            return EmptySafariReport(databasePath,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNotFound,
                diagnostics);
        }

        try
        {
            return RecoveryUtilities.WithTemporaryCopy(databasePath,
                copiedPath => ParseSafariConnection(databasePath, copiedPath, diagnostics, ct),
                false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            return EmptySafariReport(databasePath,
                ex.GetType().Name,
                diagnostics);
        }
    }

    /// <summary>
    /// Requires both history tables and their columns. It builds a URL and visit-count lookup from
    /// the live items and turns each live visit into a record that carries its item's data. It then
    /// adds carved items as URL-only entries and carved visits, and sorts the result newest first.
    /// </summary>
    private static IosSafariHistoryReport ParseSafariConnection(string originalPath, string copiedPath, List<string> diagnostics, CancellationToken ct)
    {
        var copiedSidecars = RecoveryUtilities.CopySidecarFiles(originalPath, copiedPath);

        using var connection = RecoveryUtilities.OpenConnection(copiedPath, SqliteOpenMode.ReadWrite);
        if (!TableExists(connection, WeChatIosBackupCodec.SafariItemTable) ||
            !TableExists(connection, WeChatIosBackupCodec.SafariVisitTable))
        {
            diagnostics.Add(
                WeChatIosBackupCodec.SafariHistoryDatabaseFileName +
                " does not contain both history_items and history_visits.");
            return EmptySafariReport(originalPath,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNoRecords,
                diagnostics);
        }

        var items = new TableReader(connection, WeChatIosBackupCodec.SafariItemTable);
        var visits = new TableReader(connection, WeChatIosBackupCodec.SafariVisitTable);
        if (!items.HasAllColumns(WeChatIosBackupCodec.SafariItemIdColumn, WeChatIosBackupCodec.SafariUrlColumn))
        {
            diagnostics.Add(
                WeChatIosBackupCodec.SafariHistoryDatabaseFileName +
                " lacks the native history item identity or URL columns required for parsing.");
            return EmptySafariReport(originalPath,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNoRecords,
                diagnostics);
        }

        // The visit identity is read from the same id column name that the items table uses.
        if (!visits.HasAllColumns(WeChatIosBackupCodec.SafariItemIdColumn,
                WeChatIosBackupCodec.SafariVisitItemIdColumn,
                WeChatIosBackupCodec.SafariVisitTimeColumn))
        {
            diagnostics.Add(
                WeChatIosBackupCodec.SafariHistoryDatabaseFileName +
                " lacks the native history visit identity, item or time columns required for parsing.");
            return EmptySafariReport(originalPath,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNoRecords,
                diagnostics);
        }

        // Items with a missing or non-positive id are skipped. A later row with the same id
        // overwrites an earlier one.
        var itemLookup = new Dictionary<long, (string Url, long VisitCount)>();
        foreach (var item in items.SelectRows(connection, static row => row, ct))
        {
            ct.ThrowIfCancellationRequested();
            var itemId = item.GetInt64(WeChatIosBackupCodec.SafariItemIdColumn) ?? 0L;
            if (itemId <= 0)
            {
                continue;
            }

            itemLookup[itemId] = (item.GetString(WeChatIosBackupCodec.SafariUrlColumn),
                item.GetInt64(WeChatIosBackupCodec.SafariItemVisitCountColumn) ?? 0L);
        }

        var totalVisits = new List<IosSafariVisitItem>();
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var visit in visits.SelectRows(connection, static row => row, ct))
        {
            ct.ThrowIfCancellationRequested();
            var item = ParseSafariVisit(visit, itemLookup, false, source: null);
            totalVisits.Add(item);
            seenKeys.Add(SafariVisitKey(item));
        }

        if (copiedSidecars)
        {
            try
            {
                RecoveryUtilities.VerifyDatabase(connection);
            }
            catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
            {
                diagnostics.Add("Database verification failed: " + ex.GetType().Name);
            }
        }

        // One scan of the copy serves both tables. Carved items are enumerated first, then carved
        // visits.
        var deletedScan = SqliteDeletedRecordScanner.Scan(copiedPath, null);
        if (!deletedScan.Succeeded)
        {
            diagnostics.Add(
                WeChatDecrypt.WeChatSqliteRecovery.SqliteDeletedRecordDiagnosticPrefix
                + deletedScan.FailureReason);
        }
        else
        {
            foreach (var deletedItem in items.EnumerateDeletedRecords(copiedPath, deletedScan, ct))
            {
                ct.ThrowIfCancellationRequested();
                var itemId = deletedItem.GetInt64(WeChatIosBackupCodec.SafariItemIdColumn) ?? 0L;
                var url = deletedItem.GetString(WeChatIosBackupCodec.SafariUrlColumn);
                // A carved item keys as "item:" plus its id. That never matches "visit:" keys or
                // the "item:id\nurl" fallback form. An item with no positive id but with a URL
                // keys as "item:0" or its negative id, so only the first such item is kept.
                var key = "item:" + itemId.ToString(CultureInfo.InvariantCulture);
                if (itemId <= 0 && url.Length == 0)
                {
                    continue;
                }

                if (seenKeys.Add(key))
                {
                    // VisitId 0 and time 0 mark an item that has no visit. The final sort places
                    // these after dated visits.
                    totalVisits.Add(new IosSafariVisitItem(VisitId: 0L,
                        ItemId: itemId,
                        Url: url,
                        Title: null,
                        VisitCount: deletedItem.GetInt64(WeChatIosBackupCodec.SafariItemVisitCountColumn) ?? 0L,
                        VisitUnixSeconds: 0L,
                        IsDeleted: true,
                        RecoverySource: "sqlite-deleted-record"));
                }
            }

            foreach (var visit in visits.EnumerateDeletedRecords(copiedPath, deletedScan, ct))
            {
                ct.ThrowIfCancellationRequested();
                // Carved visits resolve their URL through live items only. A carved visit whose
                // item is also gone gets an empty URL and a count of 0.
                var item = ParseSafariVisit(visit, itemLookup, true, source: "sqlite-deleted-record");
                if (seenKeys.Add(SafariVisitKey(item)))
                {
                    totalVisits.Add(item);
                }
            }
        }

        // Comparing right to left sorts by visit time in descending order. Entries with time 0 end
        // up last.
        totalVisits.Sort(static (left, right) => right.VisitUnixSeconds.CompareTo(left.VisitUnixSeconds));

        return new IosSafariHistoryReport(DatabasePath: originalPath,
            Succeeded: true,
            FailureReason: null,
            Visits: totalVisits,
            Diagnostics: diagnostics);
    }

    /// <summary>
    /// When the parent item is missing, TryGetValue leaves the default tuple, so the URL becomes an
    /// empty string and the visit count 0.
    /// </summary>
    private static IosSafariVisitItem ParseSafariVisit(TableRow visit,
        IReadOnlyDictionary<long, (string Url, long VisitCount)> items,
        bool isDeleted,
        string? source)
    {
        var visitId = visit.GetInt64(WeChatIosBackupCodec.SafariItemIdColumn) ?? 0L;
        var itemId = visit.GetInt64(WeChatIosBackupCodec.SafariVisitItemIdColumn) ?? 0L;
        items.TryGetValue(itemId, out var parent);
        return new IosSafariVisitItem(VisitId: visitId,
            ItemId: itemId,
            Url: parent.Url ?? string.Empty,
            Title: NormalizeOptional(visit.GetString(WeChatIosBackupCodec.SafariVisitTitleColumn)),
            VisitCount: parent.VisitCount,
            VisitUnixSeconds: AppleEpochToUnixSeconds(ReadDouble(visit, WeChatIosBackupCodec.SafariVisitTimeColumn) ?? 0),
            IsDeleted: isDeleted,
            RecoverySource: isDeleted ? source : null);
    }

    /// <summary>
    /// A positive visit id keys by that id. Otherwise the key is the item id and URL joined by a
    /// newline, so id-less duplicates of the same page collapse into one.
    /// </summary>
    private static string SafariVisitKey(IosSafariVisitItem visit) =>
        visit.VisitId > 0
            ? "visit:" + visit.VisitId.ToString(CultureInfo.InvariantCulture)
            : "item:" + visit.ItemId.ToString(CultureInfo.InvariantCulture) + "\n" + visit.Url;

    private static IosSafariHistoryReport EmptySafariReport(string databasePath,
        string? failure,
        List<string> diagnostics) =>
        new(databasePath,
            false,
            failure,
            Array.Empty<IosSafariVisitItem>(),
            diagnostics);

    /// <summary>
    /// Each database is resolved by the manifest entries first, then by its fixed expected path
    /// under root, then by a bounded folder search, which runs only when there is no manifest file.
    /// Every resolved database is parsed. An unresolved one gets a failed report with an empty path
    /// and the not-found status. A missing root does not throw; a blank argument does.
    /// </summary>
    public static IosExtendedArtifactsReport ScanBackupDirectory(string iosBackupRoot,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(iosBackupRoot);

        var diagnostics = new List<string>();
        var root = Path.GetFullPath(iosBackupRoot);
        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The source stays "directory-search" whenever the manifest file is absent, including when
        // root itself is missing. In that case the search returns null at once.
        var source = "directory-search";
        if (Directory.Exists(root) && File.Exists(Path.Combine(root,
                WeChatIosBackupCodec.BackupManifestPlistFileName)))
        {
            source = WeChatDecrypt.WeChatSqliteRecovery.ManifestSource;
            try
            {
                // Errors from the manifest are caught here, so the expected-path fallback below
                // still runs for every database.
                ReadExtendedBackupManifest(root, resolved, diagnostics, ct);
            }
            catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
            {
                diagnostics.Add(
                    WeChatIosBackupCodec.BackupManifestPlistFileName
                    + " could not be read: "
                    + ex.GetType().Name);
            }
        }
        else if (Directory.Exists(root))
        {
            diagnostics.Add(
                WeChatIosBackupCodec.BackupManifestPlistFileName
                + " was not present; falling back to a strict, carefully bounded manifest-id search.");
        }
        else
        {
            diagnostics.Add("The extended iOS backup root does not exist.");
        }

        foreach (var databaseName in KnownManifestDatabaseNames)
        {
            ct.ThrowIfCancellationRequested();
            if (resolved.ContainsKey(databaseName))
            {
                continue;
            }

            if (KnownManifestDatabasePaths.TryGetValue(databaseName,
                    out var manifestPath))
            {
                // Replacing '/' makes the manifest-style path valid with the platform's directory
                // separator.
                var path = Path.Combine(root, manifestPath.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(path))
                {
                    resolved[databaseName] = path;
                    continue;
                }
            }

            // The folder search runs only without a manifest. With a manifest, a database that
            // both the manifest and the expected path miss stays unresolved.
            if (source == "directory-search")
            {
                var fallback = SearchBackupDatabase(root, databaseName, ct);
                if (fallback is not null)
                {
                    resolved[databaseName] = fallback;
                }
            }
        }

        // The order comes from KnownManifestDatabaseNames, not from dictionary enumeration, so
        // found paths are always listed in the same sequence.
        var foundPaths = OrderedResolvedFiles(resolved).Select(static pair => pair.Value).ToArray();
        foreach (var databaseName in KnownManifestDatabaseNames)
        {
            if (!resolved.ContainsKey(databaseName))
            {
                diagnostics.Add(databaseName +
                    " was not resolved; that artifact family will remain unavailable.");
            }
        }

        // Each parser catches its own recoverable errors, so one broken database does not stop the
        // others from being parsed.
        var photos = resolved.TryGetValue(WeChatIosBackupCodec.PhotosDatabaseFileName,
            out var photosPath) ? ParsePhotosSqlite(photosPath, ct)
            : EmptyPhotosReport(string.Empty,
                null,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNotFound);
        var notes = resolved.TryGetValue(WeChatIosBackupCodec.NotesDatabaseFileName,
            out var notesPath) ? ParseNoteStore(notesPath, ct)
            : EmptyNotesReport(string.Empty,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNotFound,
                new List<string>());
        var voice = resolved.TryGetValue(WeChatIosBackupCodec.VoiceMemosDatabaseFileName, out var voicePath)
            ? ParseVoiceMemos(voicePath, ct)
            : EmptyVoiceMemosReport(string.Empty,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNotFound,
                new List<string>());
        var safari = resolved.TryGetValue(WeChatIosBackupCodec.SafariHistoryDatabaseFileName,
            out var safariPath) ? ParseSafariHistory(safariPath, ct)
            : EmptySafariReport(string.Empty,
                WeChatDecrypt.WeChatSqliteRecovery.StatusNotFound,
                new List<string>());

        return new IosExtendedArtifactsReport(root,
            source,
            foundPaths,
            photos,
            notes,
            voice,
            safari,
            diagnostics);
    }

    /// <summary>
    /// Filters the fixed name list by what was resolved, which gives stable name and path pairs.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> OrderedResolvedFiles(
        Dictionary<string, string> resolved) => KnownManifestDatabaseNames
        .Where(resolved.ContainsKey)
        .Select(name => new KeyValuePair<string, string>(name, resolved[name]))
        .ToArray();

    private static void ReadExtendedBackupManifest(string root,
        Dictionary<string, string> resolved,
        List<string> diagnostics,
        CancellationToken ct)
    {
        var manifestPath = Path.Combine(root, WeChatIosBackupCodec.BackupManifestPlistFileName);
        // The manifest is read from a temporary copy. The callback's return value carries no
        // information and is discarded.
        _ = RecoveryUtilities.WithTemporaryCopy(manifestPath,
            copiedPath => ReadManifestFiles(root, copiedPath, resolved, ct),
            true);
        // resolved is empty on entry, because this call comes before any fallback, so a count of 0
        // means the manifest identified nothing.
        if (resolved.Count == 0)
        {
            diagnostics.Add("Manifest.plist did not identify any supported extended iOS artifact.");
        }
    }

    /// <summary>
    /// Opens the copy read-only and reads every fileID and relativePath pair from the Files table.
    /// For each known database name it keeps the existing file with the highest score, breaking
    /// ties toward the ordinally smaller path. The winners are then written into resolved. It
    /// always returns true.
    /// </summary>
    private static bool ReadManifestFiles(string root,
        string manifestCopyPath,
        Dictionary<string, string> resolved,
        CancellationToken ct)
    {
        using var connection = RecoveryUtilities.OpenConnection(manifestCopyPath, SqliteOpenMode.ReadOnly);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT fileID, relativePath FROM Files";
        using var reader = command.ExecuteReader();
        var best = new Dictionary<string, (int Score, string Path)>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            if (reader.IsDBNull(0) || reader.IsDBNull(1))
            {
                continue;
            }

            var fileId = reader.GetString(0);
            // Backslashes are normalised to '/' so that file name extraction and the score
            // comparison work with one separator.
            var relativePath = reader.GetString(1).Replace('\\', '/');
            var databaseName = Path.GetFileName(relativePath);
            if (!KnownManifestDatabaseNames.Contains(databaseName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var path = ResolveManifestFile(root, fileId, relativePath);
            if (path is null)
            {
                continue;
            }

            // Example: an entry at the exact expected path scores 3 and beats another that only
            // ends with "/" plus the name, which scores 1.
            var score = RelativePathMatchScore(databaseName, relativePath);
            if (!best.TryGetValue(databaseName, out var current)
                || score > current.Score
                || (score == current.Score && string.CompareOrdinal(path, current.Path) < 0))
            {
                best[databaseName] = (score, path);
            }
        }

        foreach (var pair in best)
        {
            resolved[pair.Key] = pair.Value.Path;
        }

        return true;
    }

    /// <summary>
    /// Tries the hashed layout first: root, then the first two characters of fileId, then fileId
    /// itself. A fileId starting with "3f" is looked up as root/3f/&lt;fileId&gt;. Short or non-hex
    /// ids skip that step. Next it tries the literal relative path under root, and returns null
    /// when neither file exists.
    /// </summary>
    private static string? ResolveManifestFile(string root,
        string fileId,
        string relativePath)
    {
        if (fileId.Length >= 2 && fileId.All(char.IsAsciiHexDigit))
        {
            var hashedPath = Path.Combine(root, fileId[..2], fileId);
            if (File.Exists(hashedPath))
            {
                return hashedPath;
            }
        }

        var directPath = Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(directPath) ? directPath : null;
    }

    /// <summary>
    /// Returns 3 for a case-insensitive match of the expected path and 1 for any other path ending
    /// in "/" plus the name. Everything else scores 0, including a bare file name with no folder.
    /// </summary>
    private static int RelativePathMatchScore(string databaseName, string normalizedRelativePath)
    {
        if (!KnownManifestDatabasePaths.TryGetValue(databaseName, out var expected))
        {
            return 0;
        }

        if (normalizedRelativePath.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (normalizedRelativePath.EndsWith("/" + databaseName, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Walks depth-first with an explicit stack, no deeper than 8 levels below root, where root is
    /// depth 0. A directory that throws an IO or access error is skipped together with its
    /// subfolders, since listing files and subfolders share one try. The shortest full path wins,
    /// with ordinal order breaking ties. Returns null when nothing matches.
    /// </summary>
    private static string? SearchBackupDatabase(string root,
        string databaseName,
        CancellationToken ct)
    {
        if (!Directory.Exists(root))
        {
            return null;
        }

        string? best = null;
        var stack = new Stack<(string Path, int Depth)>();
        stack.Push((root, 0));
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (directory, depth) = stack.Pop();
            // The visited set ignores case, so a directory path reached twice is scanned only
            // once.
            if (depth > 8 || !visited.Add(directory))
            {
                continue;
            }

            try
            {
                foreach (var file in Directory.GetFiles(directory))
                {
                    if (!Path.GetFileName(file).Equals(databaseName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (best is null || file.Length < best.Length
                                     || (file.Length == best.Length &&
                                         string.CompareOrdinal(file, best) < 0))
                    {
                        best = file;
                    }
                }

                // Children of a depth-8 directory are never pushed, so the depth > 8 test above
                // only acts as a backstop.
                if (depth < 8)
                {
                    foreach (var child in Directory.GetDirectories(directory))
                    {
                        stack.Push((child, depth + 1));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return best;
    }

    /// <summary>
    /// The table name is bound as a parameter. The result is true unless ExecuteScalar returns
    /// null, which happens when the statement yields no row.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = WeChatIosBackupCodec.BuildTableExistsSqlStatement();
        command.Parameters.AddWithValue(WeChatIosBackupCodec.SqlTableNameParameterName, tableName);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Checks the names in argument order, one query each, and stops at the first table that
    /// exists.
    /// </summary>
    private static string? FindFirstTable(SqliteConnection connection,
        params string[] names) =>
        names.FirstOrDefault(name => TableExists(connection, name));

    /// <summary>
    /// Accepts a real, an integer or invariant-culture numeric text, so "700000000.5" gives
    /// 700000000.5. A missing column, an index past the values, a null or a blob gives null.
    /// </summary>
    private static double? ReadDouble(TableRow row, string column)
    {
        if (!row.GetColumnIndexes().TryGetValue(column, out var index) || index >= row.Values.Length)
        {
            return null;
        }

        return row.Values[index] switch
        {
            double number => number,
            long number => number,
            string raw when double.TryParse(raw,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed) => parsed,
            _ => null,
        };
    }

    /// <summary>
    /// Scans the top-level fields of one message for the first length-delimited field with the
    /// given number and returns a copy of its bytes. Varint and fixed-width fields are skipped. A
    /// zero or unreadable tag, or wire types 3, 4, 6 and 7, end the search with false. Example: tag
    /// byte 0x1A is field 3, wire type 2.
    /// </summary>
    private static bool TryReadLengthDelimitedField(byte[] data, int fieldNumber, out byte[] field)
    {
        field = Array.Empty<byte>();
        var position = 0;
        while (position < data.Length)
        {
            if (!TryReadVarUInt(data, ref position, out var tag) || tag == 0)
            {
                return false;
            }

            var number = (int)(tag >> 3);
            var wireType = (int)(tag & 7);
            switch (wireType)
            {
                case 0:
                    if (!TryReadVarUInt(data, ref position, out _))
                    {
                        return false;
                    }
                    break;
                case 1:
                    // A fixed-width skip can move past the end. The loop then exits and the method
                    // returns false.
                    position += 8;
                    break;
                case 5:
                    position += 4;
                    break;
                case 2:
                {
                    if (!TryReadVarint32(data, ref position, out var length)
                        || length > data.Length - position)
                    {
                        return false;
                    }

                    // Only the first matching occurrence is returned. Repeated fields with the
                    // same number further on are ignored.
                    if (number == fieldNumber)
                    {
                        field = data.AsSpan(position, length).ToArray();
                        return true;
                    }

                    position += length;
                    break;
                }
                default:
                    return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Decodes a base-128 varint, seven bits per byte, where a set high bit means more bytes
    /// follow. Example: 0xAC 0x02 gives 44 + (2 &lt;&lt; 7) = 300. At most 10 bytes are read. It
    /// returns false when the data ends first, and position has already moved past the consumed
    /// bytes.
    /// </summary>
    private static bool TryReadVarUInt(ReadOnlySpan<byte> buffer, ref int position, out ulong value)
    {
        value = 0;
        for (var shift = 0; position < buffer.Length && shift < 64; shift += 7)
        {
            var b = buffer[position++];
            value |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lengths above int.MaxValue are rejected, so the cast never yields a negative length. A
    /// varint equal to 2^31 fails.
    /// </summary>
    private static bool TryReadVarint32(byte[] buffer, ref int position, out int value)
    {
        value = 0;
        if (!TryReadVarUInt(buffer, ref position, out var raw) || raw > int.MaxValue)
        {
            return false;
        }

        value = (int)raw;
        return true;
    }
}
