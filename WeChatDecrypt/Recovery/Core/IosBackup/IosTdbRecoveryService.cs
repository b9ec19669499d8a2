/*
 * Finds the message database in a backup directory and recovers message rows from it without
 * touching the source. Scan hashes the source and copies it, plus any -wal file, into a private
 * temporary directory. It rejects copies whose header is not plaintext SQLite and reads the page
 * size. It reads each hashed chat table through RecoverLive over a read-only, unpooled connection,
 * closes that connection, and then hands the same copy to SqliteDeletedRecordScanner, mapping
 * candidates with MapCarved onto the column lists captured live. Id and hash sets shared by both
 * phases decide what counts as known or duplicate, and a second source hash sets SourceUnchanged.
 */
using System.Buffers.Binary;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.GenericSqlite;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Recovery.Core.IosBackup;

/// <summary>
/// Locates and recovers Message rows from an iOS MM.sqlite.tdb file:
///
///   * Live recovery: only chat_&lt;32 hex&gt; tables, deterministic ordering,
///     known local ids excluded, a copied -wal sidecar reported.
///   * Carving: deleted-record candidates from the SQLite deleted-record
///     scanner are restricted to the chat tables found live, decoded into the
///     same shape live rows use, and dropped when their local id already
///     survived alive. Carved rows are evidence, never live inventory.
/// </summary>
public static class IosTdbRecoveryService {
    public const string TdbFileName = "MM.sqlite.tdb";
    public const string LiveSourceKind = "ios_tdb_live";
    public const string CarvedSourceKind = "ios_tdb_carved";
    private const int SqliteHeaderLength = 100;

    /// <summary>
    /// Looks for MM.sqlite.tdb directly in the directory and in its regular
    /// files subdirectory. Returns all distinct candidates, sorted; empty when
    /// none exist.
    /// </summary>
    public static IReadOnlyList<string> Locate(string directory) {
        // Null or blank input throws; the full path makes both candidates absolute whatever the
        // current directory is.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var root = Path.GetFullPath(directory);
        var candidates = new List<string>();
        // Case-insensitive set, so a path produced twice is listed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in new[] {
                     Path.Combine(root, TdbFileName),
                     Path.Combine(root, IosBackupLayout.RegularFilesDirectory, TdbFileName)
                 }) {
            if (File.Exists(candidate) && seen.Add(candidate)) {
                candidates.Add(candidate);
            }
        }

        // Ordinal sort gives callers a deterministic order; the list is empty when neither
        // location holds the file.
        candidates.Sort(StringComparer.Ordinal);
        return candidates.AsReadOnly();
    }

    /// <summary>
    /// Scans the iOS MM.sqlite.tdb for Message rows: live rows from reachable
    /// chat_* tables plus carved copies, optionally excluding local ids already
    /// known alive/recovered elsewhere. The source file is never modified; the
    /// scan runs on a private working copy.
    /// </summary>
    public static IosTdbRecoveryReport Scan(
        string tdbPath,
        IEnumerable<(string TableName, long LocalId)>? knownMessages = null,
        SqliteDeletedRecordOptions? carveOptions = null) {
        ArgumentException.ThrowIfNullOrWhiteSpace(tdbPath);
        var sourcePath = Path.GetFullPath(tdbPath);
        if (!File.Exists(sourcePath)) {
            return Failure(sourcePath, "MM.sqlite.tdb does not exist.");
        }

        // The hash taken before any work is compared with the one taken at the end; a null hash
        // here forces SourceUnchanged to false.
        var preSha = Sha256(sourcePath);
        // Each scan gets its own temporary directory, deleted in the finally block, so SQLite and
        // the carver only ever open the copy.
        var tempDir = Directory.CreateTempSubdirectory("wechat-decrypt.tdb").FullName;
        var notes = new List<string>();
        try {
            var workingPath = Path.Combine(tempDir, TdbFileName);
            File.Copy(sourcePath, workingPath);
            // The sidecar is copied under the name matching the working copy so SQLite pairs them;
            // an absent or unreadable sidecar just yields false.
            var copiedWal = CopySidecar(sourcePath + "-wal", workingPath + "-wal");
            if (copiedWal) {
                notes.Add("Evidence files: -wal present; WAL was included in the evidence SHA256 (no sidecar is materialized for a WAL-sensitive copy of an already-closed backup file).");
            }

            // This check must come before ReadHeader, whose ReadExactly would throw on a file
            // shorter than 100 bytes; a non-SQLite header ends the scan with the observation as
            // FailureReason.
            var ciphertext = CiphertextObservation(workingPath);
            if (ciphertext is not null) {
                return Failure(sourcePath, ciphertext, notes);
            }

            // Page size and page count only feed the report; an invalid page size yields (0, 0)
            // without stopping the scan.
            var (pageSize, totalPages) = ReadHeader(workingPath);
            var messages = new List<IosTdbMessageRecord>();
            var chatTables = new List<string>();
            var tableColumns = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            // knownIds starts as the caller's known (table, localId) pairs and is passed to
            // RecoverLive as its known set, and seenIds as its seenIds set, so every
            // emitted live id lands in seenIds and carved candidates are later rejected when
            // found in either set.
            var knownIds = new HashSet<(string, long)>(knownMessages ?? Array.Empty<(string, long)>());
            var seenIds = new HashSet<(string, long)>();
            // Used only for carved records that have no local id.
            var seenHashes = new HashSet<string>(StringComparer.Ordinal);
            var liveCount = 0;
            var carvedCount = 0;
            var skippedKnown = 0;
            var duplicates = 0;

            // Read-only keeps SQLite from writing to the copy; with pooling off, disposing the
            // connection really releases the file before the carver reads it and the directory is
            // deleted.
            var connectionString = new SqliteConnectionStringBuilder {
                DataSource = workingPath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString();
            using (var connection = new SqliteConnection(connectionString)) {
                connection.Open();
                if (copiedWal) {
                    // Runs only when a sidecar was copied, and only ever against the working copy.
                    OpenWal(connection, notes);
                }

                foreach (var tableName in ListChatTables(connection)) {
                    var columns = ListTableColumns(connection, tableName);
                    // A table with no reported columns is left out of both chatTables and
                    // tableColumns, so its carved candidates are discarded too.
                    if (columns.Count == 0) {
                        continue;
                    }

                    chatTables.Add(tableName);
                    // Carved candidates carry values by position, so they are mapped with this
                    // same column list.
                    tableColumns[tableName] = columns;
                    var tableSkipped = 0;
                    var tableDuplicates = 0;
                    // Per-table counts come back through out parameters, which an iterator cannot
                    // have, so RecoverLive returns a filled list and the totals are final once it
                    // returns.
                    foreach (var record in RecoverLive(connection, tableName, sourcePath, columns, knownIds, seenIds, out tableSkipped, out tableDuplicates)) {
                        messages.Add(record);
                        liveCount++;
                    }

                    skippedKnown += tableSkipped;
                    duplicates += tableDuplicates;
                }

                connection.Close();
            }

            // Carving runs after the connection is closed, on the same working copy; a failed
            // carve adds a note but the live rows are still reported.
            var carve = SqliteDeletedRecordScanner.Scan(workingPath, carveOptions);
            if (!carve.Succeeded) {
                notes.Add(Resources.Messages.aXw() + carve.FailureReason);
            }

            var unattributed = 0;
            foreach (var candidate in carve.Candidates) {
                // Candidates whose table name equals this resource value are counted as
                // unattributed and never mapped.
                if (candidate.TableName == Resources.Messages.SI()) {
                    unattributed++;
                    continue;
                }

                // Candidates from tables that were not read live are dropped without being counted
                // anywhere.
                if (!tableColumns.TryGetValue(candidate.TableName, out var columns)) {
                    continue;
                }

                // Null when the candidate's value count differs from the table's column count.
                var record = MapCarved(candidate, columns, sourcePath);
                if (record is null) {
                    continue;
                }

                // Example: a live row in chat_X with localId 42 put (chat_X, 42) into seenIds,
                // so a carved copy of 42 counts as a duplicate; an id in the caller's known set
                // also counts as a duplicate here, not as skipped-known.
                if (record.LocalId is { } localId) {
                    if (knownIds.Contains((record.TableName, localId)) || seenIds.Contains((record.TableName, localId))) {
                        duplicates++;
                        continue;
                    }

                    // Recording the id makes any later carved copy of the same row a duplicate.
                    seenIds.Add((record.TableName, localId));
                    if (!knownIds.Add((record.TableName, localId))) {
                        duplicates++;
                        continue;
                    }
                }
                else if (!seenHashes.Add(record.TableName + Resources.Messages.Y() + record.RecordSha256)) {
                    duplicates++;
                    continue;
                }

                messages.Add(record);
                carvedCount++;
            }

            if (unattributed > 0) {
                notes.Add(Resources.Messages.aXX() + unattributed.ToString() + Resources.Messages.aXx());
            }

            notes.Add(Resources.Messages.aXY());
            notes.Add(Resources.Messages.aXy());
            // SourceSha256 reports this later hash; SourceUnchanged needs both hashes present and
            // equal.
            var postSha = Sha256(sourcePath);
            return new IosTdbRecoveryReport {
                SourcePath = sourcePath,
                SourceSha256 = postSha,
                SourceUnchanged = preSha is not null && string.Equals(preSha, postSha, StringComparison.Ordinal),
                PageSize = pageSize,
                TotalPages = totalPages,
                ChatTables = chatTables.AsReadOnly(),
                Messages = messages.AsReadOnly(),
                LiveCount = liveCount,
                CarvedCount = carvedCount,
                SkippedKnownCount = skippedKnown,
                DuplicateCount = duplicates,
                UnattributedCandidates = unattributed,
                FailureReason = null,
                Notes = notes.AsReadOnly()
            };
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or InvalidDataException) {
            // Only these exception types become a failure report, which keeps the notes gathered
            // so far; any other exception propagates after cleanup. The report has a null hash and
            // SourceUnchanged false even though the source was hashed.
            return Failure(sourcePath, "MM.sqlite.tdb could not be opened: " + ex.GetType().Name, notes);
        }
        finally {
            // Cleanup errors are swallowed so they never replace the returned report or a
            // propagating exception.
            try {
                Directory.Delete(tempDir, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }
        }
    }

    /// <summary>
    /// Reads every row of one table and skips or counts rows by local id; rows whose local id is
    /// absent or not convertible bypass both checks and are always emitted.
    /// </summary>
    private static IEnumerable<IosTdbMessageRecord> RecoverLive(
        SqliteConnection connection,
        string tableName,
        string sourcePath,
        IReadOnlyList<string> columns,
        HashSet<(string, long)> known,
        HashSet<(string, long)> seenIds,
        out int skippedKnown,
        out int duplicates) {
        skippedKnown = 0;
        duplicates = 0;
        var output = new List<IosTdbMessageRecord>();
        using var command = connection.CreateCommand();
        // SELECT * returns columns in declared order, matching the cid order ListTableColumns
        // used, so indexes into columns are valid reader ordinals; doubling embedded quotes keeps
        // the name a single quoted identifier.
        command.CommandText = $"SELECT * FROM \"{tableName.Replace("\"", "\"\"")}\"";
        using var reader = command.ExecuteReader();
        // Each lookup is -1 when the column is missing, and the matching field is then null.
        var localIdOrdinal = ColumnOrdinal(columns, "localId");
        var serverIdOrdinal = ColumnOrdinal(columns, "MsgSvrID");
        var createTimeOrdinal = ColumnOrdinal(columns, "CreateTime");
        var contentOrdinal = ColumnOrdinal(columns, "Content");
        var typeOrdinal = ColumnOrdinal(columns, "Type");
        var desOrdinal = ColumnOrdinal(columns, "Des");
        while (reader.Read()) {
            var localId = ReadInteger(reader, localIdOrdinal);
            if (localId is { } id) {
                // Ids in the known set are counted as skipped, not as duplicates.
                if (known.Contains((tableName, id))) {
                    skippedKnown++;
                    continue;
                }
                // The set passed here is the caller's seenIds, so a surviving id blocks a
                // repeated live row and later marks carved copies as duplicates.
                if (!seenIds.Add((tableName, id))) {
                    duplicates++;
                    continue;
                }
            }
            output.Add(new IosTdbMessageRecord {
                SourceKind = LiveSourceKind,
                SourcePath = sourcePath,
                TableName = tableName,
                LocalId = localId,
                ServerId = ReadInteger(reader, serverIdOrdinal),
                CreateTime = ReadInteger(reader, createTimeOrdinal),
                Content = ReadText(reader, contentOrdinal),
                MessageType = ReadType(reader, typeOrdinal),
                Des = ReadDes(reader, desOrdinal)
            });
        }
        return output;
    }

    /// <summary>
    /// Turns a carved candidate into the same record shape live rows use, adding the page number,
    /// in-page offset and record hash as provenance.
    /// </summary>
    private static IosTdbMessageRecord? MapCarved(
        SqliteDeletedRecordCandidate candidate,
        IReadOnlyList<string> columns,
        string sourcePath) {
        // Rejecting a candidate whose value count differs from the live schema also keeps every
        // ordinal below in range.
        if (candidate.Values.Count != columns.Count) {
            return null;
        }
        var localIdOrdinal = ColumnOrdinal(columns, "localId");
        var serverIdOrdinal = ColumnOrdinal(columns, "MsgSvrID");
        var createTimeOrdinal = ColumnOrdinal(columns, "CreateTime");
        var contentOrdinal = ColumnOrdinal(columns, "Content");
        var typeOrdinal = ColumnOrdinal(columns, "Type");
        var desOrdinal = ColumnOrdinal(columns, "Des");
        // Example: with no localId column the row id is used; with the column present but holding
        // no integer value, the row id is used as well.
        var localId = localIdOrdinal < 0 ? candidate.RowId : candidate.Values[localIdOrdinal].Integer ?? candidate.RowId;
        return new IosTdbMessageRecord {
            SourceKind = CarvedSourceKind,
            SourcePath = sourcePath,
            TableName = candidate.TableName,
            LocalId = localId,
            ServerId = ReadCandidateInteger(candidate, serverIdOrdinal),
            CreateTime = ReadCandidateInteger(candidate, createTimeOrdinal),
            Content = ReadCandidateText(candidate, contentOrdinal),
            MessageType = ReadCandidateInteger(candidate, typeOrdinal) is { } type ? (int)type : null,
            Des = ReadCandidateDes(candidate, desOrdinal),
            CarveSource = candidate.Source,
            PageNumber = candidate.PageNumber,
            OffsetInPage = candidate.OffsetInPage,
            RecordSha256 = candidate.RecordSha256
        };
    }

    /// <summary>
    /// Lists the chat_&lt;32 hex&gt; conversation tables in ordinal order. Only
    /// those tables count as recovered chat storage.
    /// </summary>
    private static IEnumerable<string> ListChatTables(SqliteConnection connection) {
        var tables = new List<string>();
        using (var command = connection.CreateCommand()) {
            command.CommandText =
                "SELECT name FROM sqlite_master WHERE type='table' AND name LIKE 'chat_%' ORDER BY name";
            using var reader = command.ExecuteReader();
            while (reader.Read()) {
                if (reader.IsDBNull(0)) {
                    continue;
                }
                var name = reader.GetString(0);
                // Only names passing IsHashedTableName are kept, whatever the SQL filter let
                // through.
                if (IsHashedTableName(name)) {
                    tables.Add(name);
                }
            }
        }

        // Sorting in C# makes the order independent of SQLite collation.
        tables.Sort(StringComparer.Ordinal);
        return tables;
    }

    /// <summary>
    /// Example: "chat_" plus 32 hex digits is 37 characters and passes; the prefix may be any case,
    /// and any other length or a non-hex character fails.
    /// </summary>
    internal static bool IsHashedTableName(string name) =>
        name.Length == "chat_".Length + 32
        && name.StartsWith("chat_", StringComparison.OrdinalIgnoreCase)
        && name.Skip("chat_".Length).All(char.IsAsciiHexDigit);

    private static IReadOnlyList<string> ListTableColumns(SqliteConnection connection, string tableName) {
        var columns = new List<string>();
        using (var command = connection.CreateCommand()) {
            command.CommandText = "SELECT name FROM pragma_table_info(@name) ORDER BY cid";
            command.Parameters.AddWithValue("@name", tableName);
            using var reader = command.ExecuteReader();
            while (reader.Read()) {
                if (!reader.IsDBNull(0)) {
                    columns.Add(reader.GetString(0));
                }
            }
        }

        return columns;
    }

    /// <summary>
    /// Returns the first case-insensitive match, or -1 when the name is absent.
    /// </summary>
    private static int ColumnOrdinal(IReadOnlyList<string> columns, string name) {
        for (var index = 0; index < columns.Count; index++) {
            if (string.Equals(columns[index], name, StringComparison.OrdinalIgnoreCase)) {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Also null when ToLong cannot convert the value, for example a blob.
    /// </summary>
    private static long? ReadInteger(SqliteDataReader reader, int ordinal) =>
        ordinal < 0 || reader.IsDBNull(ordinal) ? null : ToLong(reader.GetValue(ordinal));

    private static int? ReadType(SqliteDataReader reader, int ordinal) {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) {
            return null;
        }

        var value = ToLong(reader.GetValue(ordinal));
        // Same conversion as ReadInteger, then narrowed to int.
        return value is null ? null : (int)value.Value;
    }

    /// <summary>
    /// Text is returned as is and blobs only when they are valid UTF-8; numeric values yield null.
    /// </summary>
    private static string? ReadText(SqliteDataReader reader, int ordinal) {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) {
            return null;
        }

        var raw = reader.GetValue(ordinal);
        return raw switch {
            string text => text,
            byte[] bytes => TryUtf8(bytes),
            _ => null
        };
    }

    private static string? ReadDes(SqliteDataReader reader, int ordinal) {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) {
            return null;
        }

        // Numbers use the invariant culture, so 1.5 becomes "1.5" on any locale.
        return reader.GetValue(ordinal) switch {
            string text => text,
            long integer => integer.ToString(CultureInfo.InvariantCulture),
            double real => real.ToString(CultureInfo.InvariantCulture),
            byte[] bytes => TryUtf8(bytes),
            _ => null
        };
    }

    private static long? ReadCandidateInteger(SqliteDeletedRecordCandidate candidate, int ordinal) =>
        ordinal < 0 || ordinal >= candidate.Values.Count ? null : candidate.Values[ordinal].Integer;

    private static string? ReadCandidateText(SqliteDeletedRecordCandidate candidate, int ordinal) {
        if (ordinal < 0 || ordinal >= candidate.Values.Count) {
            return null;
        }

        var value = candidate.Values[ordinal];
        // Text with a non-whitespace control character is discarded, so binary bytes carved as
        // text do not become Content.
        return value.Text is not null && IsMeaningfulText(value.Text) ? value.Text : null;
    }

    private static string? ReadCandidateDes(SqliteDeletedRecordCandidate candidate, int ordinal) {
        if (ordinal < 0 || ordinal >= candidate.Values.Count) {
            return null;
        }

        var value = candidate.Values[ordinal];
        // An integer value wins over text.
        if (value.Integer is { } integer) {
            return integer.ToString(CultureInfo.InvariantCulture);
        }

        return value.Text;
    }

    /// <summary>
    /// Doubles truncate toward zero, e.g. 12.9 becomes 12; strings parse with the invariant
    /// culture, so "42" gives 42 but "4.2" gives null.
    /// </summary>
    private static long? ToLong(object value) => value switch {
        long integer => integer,
        int integer => integer,
        short integer => integer,
        byte integer => integer,
        double real => (long)real,
        string text when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => null
    };

    private static string? TryUtf8(byte[] bytes) {
        if (bytes.Length == 0) {
            // An empty blob decodes to an empty string rather than null.
            return string.Empty;
        }

        try {
            // A strict decoder throws on invalid sequences, which become null instead of
            // replacement characters.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException) {
            return null;
        }
        catch (ArgumentException) {
            return null;
        }
    }

    /// <summary>
    /// Example: "a\nb" passes because newline is whitespace, "a\0b" fails, and an empty string
    /// passes.
    /// </summary>
    private static bool IsMeaningfulText(string value) =>
        value.All(character => char.IsWhiteSpace(character) || !char.IsControl(character));

    private static readonly byte[] sqliteMagic = Encoding.ASCII.GetBytes("SQLite format 3\0");

    /// <summary>
    /// Returns null when Path points at a plaintext SQLite file, or a short
    /// observation used as the failure reason when the bytes are ciphertext
    /// (e.g. MBDEV1/MBDECD) this scanner cannot read.
    /// </summary>
    private static string? CiphertextObservation(string path) {
        var header = new byte[100];
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
            // A short file or short read becomes an observation instead of an exception.
            if (stream.Length < 100 || stream.Read(header, 0, header.Length) < 100) {
                return "Ciphertext TDB observation: file too small for a SQLite header.";
            }
        }

        // Only the first 16 bytes, the standard SQLite header string with its trailing NUL, are
        // compared.
        if (!header.AsSpan(0, sqliteMagic.Length).SequenceEqual(sqliteMagic)) {
            return "Ciphertext TDB observation: magic is not SQLite3 — consistent with encrypted MM.sqlite.tdb (e.g. MBDEV/MBDECD); scanner reported, file treated as ciphertext this run.";
        }

        return null;
    }

    private static (int PageSize, int TotalPages) ReadHeader(string path) {
        var header = new byte[100];
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
            stream.ReadExactly(header, 0, header.Length);
        }

        // The SQLite header stores page size big-endian at offset 16; the value 1 stands for
        // 65536, which 16 bits cannot hold.
        int pageSize = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(16, 2));
        if (pageSize == 1) {
            pageSize = 65536;
        }

        // Example: 4096 is in range and 4096 & 4095 is 0, so it is valid; 3000 fails the
        // power-of-two test.
        if (pageSize < 512 || pageSize > 65536 || (pageSize & (pageSize - 1)) != 0) {
            return (0, 0);
        }

        var fileSize = new FileInfo(path).Length;
        // Whole pages only, e.g. 409,600 bytes at 4096 gives 100; a trailing partial page is not
        // counted.
        return (pageSize, (int)(fileSize / pageSize));
    }

    private static bool CopySidecar(string source, string destination) {
        if (!File.Exists(source)) {
            return false;
        }

        try {
            // Copy does not overwrite, which the fresh temporary directory allows.
            File.Copy(source, destination);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    /// <summary>
    /// Checkpoint failures become notes and never fail the scan.
    /// </summary>
    private static void OpenWal(SqliteConnection connection, List<string> notes) {
        try {
            using var pragma = connection.CreateCommand();
            pragma.CommandText = "PRAGMA wal_checkpoint(PASSIVE);";
            pragma.ExecuteNonQuery();
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) {
            notes.Add("WAL checkpoint note (reporting only): " + ex.GetType().Name + ".");
        }
    }

    private static string? Sha256(string path) {
        try {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Lowercase hex of the whole file; null when the file cannot be read.
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>
    /// All counts are zero and all lists are empty; notes are kept when given.
    /// </summary>
    private static IosTdbRecoveryReport Failure(string path, string reason, IReadOnlyList<string>? notes = null) =>
        new() {
            SourcePath = path,
            SourceSha256 = null,
            SourceUnchanged = false,
            PageSize = 0,
            TotalPages = 0,
            ChatTables = Array.Empty<string>(),
            Messages = Array.Empty<IosTdbMessageRecord>(),
            LiveCount = 0,
            CarvedCount = 0,
            SkippedKnownCount = 0,
            DuplicateCount = 0,
            UnattributedCandidates = 0,
            FailureReason = reason,
            Notes = notes ?? Array.Empty<string>()
        };
}
