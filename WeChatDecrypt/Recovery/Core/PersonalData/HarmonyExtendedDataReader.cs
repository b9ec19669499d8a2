/*
 * Reads notes, calendars, photos, call recordings and deleted voice recordings out of SQLite
 * files, either from a folder that is already extracted or from an encrypted backup that is first
 * unpacked into a temporary folder. A shared scan state holds the sorted list of database files.
 * It ranks candidate paths for each data kind by which known directory names appear in their
 * relative path. Each kind goes to its own reader, and the first candidate that fits is read.
 * Missing results become empty read-only lists, and warnings and messages gathered during the scan
 * go into the report.
 */
using Carving;
using System.Text;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.HuaweiBackup;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public static partial class HarmonyExtendedDataReader
{
    /// <summary>
    /// Directory names in priority order: a candidate whose path contains an earlier name is tried
    /// before one that contains a later name.
    /// </summary>
    private static readonly string[] NoteSchemas = ["notepad", "notepad_100"];
    private static readonly string[] CalendarSchemas = ["schedule_calendar_db", "schedule_calendar_db_100", "schedule_calendar"];
    private static readonly string[] PhotoSchemas = ["gallery", "gallery_100"];
    private static readonly string[] DeletedVoiceSchemas = ["deleted_voice_file_database", "deleted_voice_file"];
    private static readonly string[] CallRecordingSchemas =
    [
        Resources.Messages.zj(), Resources.Messages.zK(), Resources.Messages.zk(), .. DeletedVoiceSchemas
    ];
    /// <summary>
    /// Serves two purposes: it is the module list given to the extractor, and it is the set of
    /// directory names that marks a path as belonging to a known module when candidates are
    /// filtered.
    /// </summary>
    private static readonly string[] AllDatabaseNamesWithoutExtension =
    [
        .. NoteSchemas, .. CalendarSchemas, .. PhotoSchemas, .. CallRecordingSchemas
    ];
    /// <summary>
    /// The first entry is also passed as the file name for the calendar lookup, so its candidates
    /// come before those of the other names.
    /// </summary>
    private static readonly string[] CalendarFileNames =
    [
        "date_cache.db", Resources.Messages.zl(), Resources.Messages.zM(), Resources.Messages.zm()
    ];
    /// <summary>
    /// Matched against the base name, so a companion file whose name ends in one of the stripped
    /// suffixes passes the extraction filter along with its database.
    /// </summary>
    private static readonly string[] AllDatabaseFileNames =
    [
        "note_kernal.db", .. CalendarFileNames, "gallery_100.db", "phone_call_records.db", "deleted_voice_file.db"
    ];

    public static Task<HarmonyExtendedDataReport> ReadFromDirectoryAsync(
        string extractedRoot, CancellationToken cancellationToken = default) =>
        Task.Run(() => ReadFromDirectory(extractedRoot, cancellationToken), cancellationToken);

    /// <summary>
    /// Extracts only the listed modules and files into a fresh temporary folder and reads that
    /// folder. The folder is deleted in the finally block, so it is removed after success, failure
    /// or cancellation. The report holds lists that were already materialized, so nothing reads the
    /// folder after it is gone.
    /// </summary>
    public static Task<HarmonyExtendedDataReport> RecoverFromBackupAsync(
        string backupRoot, string password, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var temp = Directory.CreateTempSubdirectory("wxdump-harmony-extended.").FullName;
            try
            {
                HarmonyNextBackupExtractor.ExtractModules(backupRoot, password, temp,
                    new(AllDatabaseNamesWithoutExtension, static path => AllDatabaseFileNames.Contains(GetBaseFileName(path), StringComparer.OrdinalIgnoreCase)),
                    cancellationToken: cancellationToken);
                return ReadFromDirectory(temp, cancellationToken);
            }
            finally { Directory.Delete(temp, true); }
        }, cancellationToken);

    internal static string GetBaseFileName(string path)
    {
        var name = Path.GetFileName(path);
        // If the name ends with neither suffix it is returned unchanged.
        if (!name.EndsWith(Resources.Messages.Jp(), StringComparison.OrdinalIgnoreCase) && !name.EndsWith(Resources.Messages.JQ(), StringComparison.OrdinalIgnoreCase))
            return name;
        // Drops exactly four characters, so this only strips the whole suffix when that suffix is
        // four characters long.
        return name[..^4];
    }

    private static HarmonyExtendedDataReport ReadFromDirectory(string extractedRoot, CancellationToken cancellationToken)
    {
        var state = new BackupScanState { Token = cancellationToken, RootPath = extractedRoot };
        state.Token.ThrowIfCancellationRequested();
        // A missing root, or a root that is a reparse point, gives an empty file list, and every
        // reader then finds no candidates. The ordinal sort makes ties deterministic, because the
        // later OrderBy is stable and keeps this order among paths of equal rank.
        state.Files = Directory.Exists(state.RootPath) && (File.GetAttributes(state.RootPath) & FileAttributes.ReparsePoint) == 0
            ? Directory.EnumerateFiles(state.RootPath, "*.db", RecoveryUtilities.RecursiveOptions).Order(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
        state.Messages = new List<string>();
        state.Warnings = new List<string>();
        var noteData = state.ReadFromFirstMatch(NoteSchemas, "note_kernal.db", state.ReadNotes);
        // Concatenates the ranked candidates for each calendar file name in list order, so every
        // path for the first name comes before any path for the second.
        var calendarPaths = CalendarFileNames.SelectMany(state.FindMatchingFiles);
        var calendarData = state.ReadFromFirstMatch(calendarPaths, CalendarFileNames[0], state.ReadCalendars, HasCalendarTables);
        var photoData = state.ReadFromFirstMatch(PhotoSchemas, "gallery_100.db", state.ReadPhotos);
        var envelopes = state.ReadFromFirstMatch(CallRecordingSchemas, "phone_call_records.db", state.ReadCallRecordings);
        var deleted = state.ReadFromFirstMatch(DeletedVoiceSchemas, "deleted_voice_file.db", state.ReadDeletedVoiceRecordings);
        // Norm turns a null result into an empty array, so no report list is ever null.
        return new(Norm(noteData.Notes), Norm(noteData.Folders), Norm(calendarData.Calendars), Norm(calendarData.Events), Norm(photoData.Photos), Norm(photoData.Albums), Norm(envelopes), Norm(deleted), state.Warnings.AsReadOnly(), state.Messages.AsReadOnly());
    }

    private static bool HasCalendarTables(SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('schedule_instance','schedule_setting')";
        // The IN list names two distinct tables, so the count is 2 only when both exist.
        return (long)cmd.ExecuteScalar()! == 2;
    }

    private static List<T> ReadFromTable<T>(SqliteConnection db, string table, string idColumn,
        Func<TableRow, T> read, CancellationToken cancellationToken)
    {
        var reader = new TableReader(db, table);
        // When the id column check fails, an empty list is returned and no rows are selected.
        return reader.HasAllColumns(new[] { idColumn }) ? reader.SelectRows(db, read, cancellationToken) : [];
    }

    private static IReadOnlyList<T> Norm<T>(List<T>? list) => list?.AsReadOnly() ?? (IReadOnlyList<T>)Array.Empty<T>();
    /// <summary>
    /// A null value becomes 0, so a row without an id still yields a record.
    /// </summary>
    private static long Id(TableRow x, string c = "_id") => x.GetInt64(c) ?? 0;
    /// <summary>
    /// Both null and 0 read as false, and any other integer reads as true.
    /// </summary>
    private static bool Bool(TableRow x, string c) => x.GetInt64(c) is not (null or 0);

    private sealed partial class BackupScanState
    {
        public CancellationToken Token;
        public List<string> Warnings = null!;
        public string[] Files = null!;
        public string RootPath = null!;
        public List<string> Messages = null!;

        internal (List<HarmonyNote> Notes, List<HarmonyNoteFolder> Folders) ReadNotes(SqliteConnection db)
        {
            var folders = ReadFromTable(db, "f_folder", Resources.Messages.YU(),
                static x => new HarmonyNoteFolder(Id(x, Resources.Messages.YU()), x.GetString(Resources.Messages.HA()), x.GetInt64("f_create_time"), x.GetInt64("f_update_time"), Bool(x, "f_deleted")), Token);
            var notes = new List<HarmonyNote>();
            // Tries the three tables in order. For each one, the first available of three id
            // columns is used. A table that lacks all of them is skipped.
            foreach (var table in new[] { Resources.Messages.bfX(), Resources.Messages.aqe(), Resources.Messages.bfx() })
            {
                var reader = new TableReader(db, table);
                var idColumn = reader.FirstAvailableColumn(new[] { Resources.Messages.YU(), Resources.Messages.St(), Resources.Messages.bfY() });
                if (idColumn != null)
                {
                    // The title and body columns are resolved per table. The first candidate
                    // present is chosen, so tables that name these columns differently still map
                    // to the same fields.
                    notes.AddRange(reader.SelectRows(db, r => new HarmonyNote(r.GetInt64(idColumn) ?? 0, r.GetInt64(Resources.Messages.bGb()),
                        r.GetString(reader.FirstAvailableColumn(new[] { Resources.Messages.XE(), Resources.Messages.HA() })),
                        r.GetString(reader.FirstAvailableColumn(new[] { Resources.Messages.il(), Resources.Messages.SU(), Resources.Messages.Su() })),
                        r.GetInt64("f_create_time"), r.GetInt64("f_update_time"), Bool(r, "f_deleted")), Token));
                    // Stops at the first table that yields rows. A table with an id column but no
                    // rows lets the loop move on to the next table.
                    if (notes.Count > 0) break;
                }
            }
            if (notes.Count == 0) Warnings.Add("note_kernal.db did not expose recognizable notepad rows");
            return (notes, folders);
        }

        internal IEnumerable<string> FindMatchingFiles(string fileName) =>
            OrderedCandidatePaths(CalendarSchemas, fileName, true);

        internal (List<HarmonyCalendar> Calendars, List<HarmonyCalendarEvent> Events) ReadCalendars(SqliteConnection db) =>
        (
            ReadFromTable(db, Resources.Messages.bFg(), Resources.Messages.YU(),
                static x => new HarmonyCalendar(Id(x, Resources.Messages.YU()), x.GetString(Resources.Messages.HA()), x.GetString(Resources.Messages.bFl()), x.GetString(Resources.Messages.bFM())), Token),
            ReadFromTable(db, Resources.Messages.bFf(), Resources.Messages.YU(),
                static x => new HarmonyCalendarEvent(Id(x, Resources.Messages.YU()), x.GetString(Resources.Messages.XE()), x.GetString(Resources.Messages.BBH()), x.GetString(Resources.Messages.bFJ()), x.GetInt64(Resources.Messages.bFj()), x.GetInt64(Resources.Messages.bFK()), Bool(x, Resources.Messages.bFL()), Bool(x, Resources.Messages.BGb())), Token)
        );

        internal (List<HarmonyPhoto> Photos, List<HarmonyPhotoAlbum> Albums) ReadPhotos(SqliteConnection db) =>
        (
            ReadFromTable(db, "gallery_media", "local_media_id",
                static x => new HarmonyPhoto(Id(x, "local_media_id"), x.GetString(Resources.Messages.sP()), x.GetString(Resources.Messages.XE()), x.GetInt64("width"), x.GetInt64("height"), x.GetString("orientation"), x.GetInt64(Resources.Messages.bfr()), x.GetInt64(Resources.Messages.YY()), x.GetInt64(Resources.Messages.Yz()), x.GetInt64(Resources.Messages.bfS()), x.GetInt64(Resources.Messages.Yw()), x.GetString("mime_type")), Token),
            ReadFromTable(db, "gallery_album", "album_id",
                static x => new HarmonyPhotoAlbum(Id(x, "album_id"), x.GetString("bucket_display_name"), x.GetInt64("album_type"), x.GetInt64("lpu_id"), x.GetInt64("media_count")), Token)
        );

        internal List<HarmonyCallRecording> ReadCallRecordings(SqliteConnection db) =>
            ReadFromTable(db, Resources.Messages.bGA(), Resources.Messages.St(),
                static x => new HarmonyCallRecording(Id(x, Resources.Messages.St()), x.GetString("call_number"), x.GetString(Resources.Messages.sP()), x.GetString(Resources.Messages.XE()), x.GetString("telephone_geocoded_location"), x.GetInt64(Resources.Messages.yq()), x.GetInt64(Resources.Messages.bfr()), Bool(x, Resources.Messages.bfu())), Token);

        internal List<HarmonyDeletedVoiceRecording> ReadDeletedVoiceRecordings(SqliteConnection db) =>
            ReadFromTable(db, Resources.Messages.bGa(), Resources.Messages.St(),
                static x => new HarmonyDeletedVoiceRecording(Id(x, Resources.Messages.St()), x.GetString(Resources.Messages.XE()), x.GetString(Resources.Messages.SL()), x.GetInt64(Resources.Messages.bfr()), x.GetInt64("delete_time"), x.GetInt64(Resources.Messages.yq()), x.GetInt64(Resources.Messages.YX()), x.GetString("telephone_geocoded_location")), Token);

        internal T ReadFromFirstMatch<T>(string[] directories, string fileName, Func<SqliteConnection, T> read) =>
            ReadFromFirstMatch(OrderedCandidatePaths(directories, fileName, false), fileName, read, null);

        internal IEnumerable<string> OrderedCandidatePaths(string[] priorityDirectories, string targetFileName, bool preferSpecific = false)
        {
            var ordered = Files
                .Where(path => Path.GetFileName(path).Equals(targetFileName, StringComparison.OrdinalIgnoreCase))
                .Select(ToPathWithRelativeParts)
                .Select(item => (item.Path, item.Parts, Index: Array.FindIndex(priorityDirectories, part => item.Parts.Contains(part, StringComparer.OrdinalIgnoreCase))))
                .Where(static item => item.Index >= 0 || !item.Parts.Any(static part => AllDatabaseNamesWithoutExtension.Contains(part, StringComparer.OrdinalIgnoreCase)))
                .OrderBy(item => item.Index >= 0 ? item.Index : priorityDirectories.Length);
            if (preferSpecific)
            {
                // Within the same rank, false sorts before true. So paths containing the first
                // directory part go last, and paths containing the second go first.
                ordered = ordered
                    .ThenBy(static item => item.Parts.Contains(Resources.Messages.bfv(), StringComparer.OrdinalIgnoreCase))
                    .ThenByDescending(static item => item.Parts.Contains(Resources.Messages.bfW(), StringComparer.OrdinalIgnoreCase));
            }
            return ordered.Select(static item => item.Path);
        }

        internal (string Path, string[] Parts) ToPathWithRelativeParts(string path) =>
            (path, Path.GetDirectoryName(Path.GetRelativePath(RootPath, path))?.Split(Path.DirectorySeparatorChar, StringSplitOptions.None) ?? Array.Empty<string>());
    }
}
