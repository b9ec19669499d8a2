/*
 * Scans a backup folder for QQ-family databases and works on each one in turn. It hashes the
 * source, copies it with its WAL and SHM sidecars into a temporary workspace, reads message-like
 * tables from that copy, then carves deleted records from the copy's free space. Live rows are
 * fingerprinted per database and table, so carved candidates that repeat a live row are counted
 * rather than reported again. Each database ends with exactly one status holding its before and
 * after checksums and any diagnostics. The report adds per-platform counts and notes, and the
 * workspace is deleted whatever happens, including on cancellation.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.GenericSqlite;

namespace WeChatDecrypt.Recovery.Core.Qq;

/// <summary>
/// Recovers live and deleted message rows from mobile QQ backup databases.
/// </summary>
public static class MobileQqBackupRecoveryService
{
    /// <summary>
    /// Upper bound on the length of a live message's TextSummary before it is cut and given a
    /// trailing "...".
    /// </summary>
    private const int MaxSampleCharacters = 240;
    private const long MinUnixSeconds = 631152000L; // 1990-01-01
    private const long MaxUnixSeconds = 4102444800L; // 2100-01-01
    /// <summary>
    /// The millisecond bounds are the same two instants multiplied by 1000, so the seconds range
    /// and the milliseconds range never overlap and FindTimestamp can test them one after the
    /// other.
    /// </summary>
    private const long MinUnixMilliseconds = 631152000000L;
    private const long MaxUnixMilliseconds = 4102444800000L;

    /// <summary>
    /// Table names matched whole and case-insensitively by IsMessageTableName.
    /// </summary>
    private static readonly string[] ExactMessageTableNames = { "ChatMsgTable", "mqqmessage" };
    /// <summary>
    /// Case-insensitive prefixes, so a table such as "GroupMsg_123" also counts as a message table.
    /// </summary>
    private static readonly string[] MessageTablePrefixes = { "Chat", "Group", "ChatMsg", "Contact" };

    /// <summary>
    /// Runs the whole scan and always returns a report, even when nothing is found; only argument
    /// errors, cancellation and exceptions outside the caught types escape.
    /// </summary>
    public static MobileQqRecoveryReport Recover(
        string backupRoot,
        CancellationToken cancellationToken = default,
        MobileQqRecoveryOptions? options = null)
    {
        // Rejects null or empty input; a whitespace-only root still reaches GetFullPath.
        ArgumentException.ThrowIfNullOrEmpty(backupRoot);
        var effective = options ?? new MobileQqRecoveryOptions();
        var fullRoot = Path.GetFullPath(backupRoot);
        var notes = new List<string>
        {
            "Read-only: no original QQ / Tencent Friends backups are modified.",
            "Databases are copied to a temporary workspace before scanning.",
            "Deleted-record candidates are reported separately from live rows.",
        };

        // Layout detection decides which files are scanned and which platform and account each
        // belongs to; every later step iterates its Databases list.
        var layout = MobileQqBackupLayoutDetector.Detect(fullRoot, 100000, 16);
        cancellationToken.ThrowIfCancellationRequested();

        // Returns before any workspace is created, so there is nothing to clean up on this path.
        if (layout.Databases.Count == 0)
        {
            notes.Add("No QQ / Wechat iOS / Tencent Friends databases were found in this backup.");
            return new MobileQqRecoveryReport
            {
                BackupRoot = fullRoot,
                Layout = layout,
                Databases = Array.Empty<MobileQqDatabaseStatus>(),
                LiveMessages = Array.Empty<MobileQqLiveMessage>(),
                CarvedRecords = Array.Empty<MobileQqCarvedRecord>(),
                DuplicateLiveCount = 0,
                PlatformStatistics = Array.Empty<MobileQqPlatformStatistics>(),
                AllSourcesUnchanged = true,
                Notes = notes,
            };
        }

        if (!layout.IsMobileQqBackup)
        {
            notes.Add("Validated QQ message schema was not proven. Preserving recoverable candidates separately.");
        }

        // A fresh GUID per call keeps concurrent or repeated runs from sharing or overwriting each
        // other's copies.
        var workspace = Path.Combine(
            Path.GetTempPath(),
            "wechat-decrypt-mobile-qq-" + Guid.NewGuid().ToString("N"));
        var databaseStatuses = new List<MobileQqDatabaseStatus>();
        var liveMessages = new List<MobileQqLiveMessage>();
        var carvedRecords = new List<MobileQqCarvedRecord>();
        // Keyed by "source path#table name", so equal table names in different databases never
        // share a set. ReadLiveTable fills it and the carve loop below only reads it.
        var seenLiveFingerprints = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var duplicateLiveCount = 0;
        var truncatedByBudget = false;
        var encryptedOrOpaque = 0;

        try
        {
            Directory.CreateDirectory(workspace);
            var databaseIndex = 0;
            foreach (var descriptor in layout.Databases)
            {
                cancellationToken.ThrowIfCancellationRequested();
                databaseIndex++;
                // Hashing happens before any copy or scan, so the after-hash at the end of the
                // loop covers the whole time this tool touched the file.
                var beforeHash = TryHashFile(descriptor.Path);
                var messageTables = new List<string>();

                // A source that cannot even be read for hashing is recorded as Unreadable with no
                // checksums and is neither copied nor scanned.
                if (beforeHash == null)
                {
                    databaseStatuses.Add(new MobileQqDatabaseStatus
                    {
                        Path = descriptor.Path,
                        Platform = descriptor.Platform,
                        Kind = descriptor.Kind,
                        AccountId = descriptor.AccountId,
                        IsCloneDomain = descriptor.IsCloneDomain,
                        Status = DatabaseReadStatus.Unreadable,
                        Diagnostic = "Could not read the source database to compute its checksum.",
                        MessageTables = Array.Empty<string>(),
                        LiveRecordCount = 0,
                        CarvedRecordCount = 0,
                        SourceSha256Before = null,
                        SourceSha256After = null,
                    });
                    continue;
                }

                // Only attempt to read databases with valid SQLite headers
                if (!WeChatDecrypt.Recovery.Core.Services.SqliteShardPreparer.IsPlaintextSqlite(descriptor.Path))
                {
                    // Opaque files are still hashed twice, so their SourceUnchanged check takes
                    // part in the final all-unchanged verdict like any other database.
                    encryptedOrOpaque++;
                    var opaqueAfterHash = TryHashFile(descriptor.Path);
                    databaseStatuses.Add(new MobileQqDatabaseStatus
                    {
                        Path = descriptor.Path,
                        Platform = descriptor.Platform,
                        Kind = descriptor.Kind,
                        AccountId = descriptor.AccountId,
                        IsCloneDomain = descriptor.IsCloneDomain,
                        Status = DatabaseReadStatus.EncryptedOrOpaque,
                        Diagnostic = "File lacks valid SQLite header — likely encrypted or proprietary format. Sources not counted.",
                        MessageTables = Array.Empty<string>(),
                        LiveRecordCount = 0,
                        CarvedRecordCount = 0,
                        SourceSha256Before = beforeHash,
                        SourceSha256After = opaqueAfterHash,
                    });
                    continue;
                }

                // The running index keeps sources with the same file name apart in the workspace,
                // e.g. two "msg.db" files become "1_msg.db" and "2_msg.db".
                var cleanCopy = Path.Combine(workspace, databaseIndex.ToString() + "_" + Path.GetFileName(descriptor.Path));
                string? failure = null;
                var readStatus = DatabaseReadStatus.PlaintextReadable;
                try
                {
                    // Only copy failures of these two types are turned into an Unreadable status;
                    // any other exception leaves the loop and skips straight to workspace
                    // deletion.
                    CopyDatabaseWithSidecars(descriptor.Path, cleanCopy);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    var copyAfterHash = TryHashFile(descriptor.Path);
                    databaseStatuses.Add(new MobileQqDatabaseStatus
                    {
                        Path = descriptor.Path,
                        Platform = descriptor.Platform,
                        Kind = descriptor.Kind,
                        AccountId = descriptor.AccountId,
                        IsCloneDomain = descriptor.IsCloneDomain,
                        Status = DatabaseReadStatus.Unreadable,
                        Diagnostic = "Could not create a read-only copy: " + error.GetType().Name,
                        MessageTables = Array.Empty<string>(),
                        LiveRecordCount = 0,
                        CarvedRecordCount = 0,
                        SourceSha256Before = beforeHash,
                        SourceSha256After = copyAfterHash,
                    });
                    continue;
                }

                var databaseLiveCount = 0;
                var databaseCarvedCount = 0;
                try
                {
                    // Disposing the connection before carving releases the copy's file handle;
                    // with pooling off no pooled connection keeps it open for the scanner or for
                    // workspace deletion.
                    using (var connection = OpenReadOnly(cleanCopy))
                    {
                        // Tables come back sorted by name from sqlite_master, so live rows are
                        // appended in a stable per-database order.
                        messageTables.AddRange(FindMessageTables(connection));
                        foreach (var table in messageTables)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            databaseLiveCount += ReadLiveTable(
                                connection,
                                table,
                                descriptor,
                                effective,
                                liveMessages,
                                seenLiveFingerprints,
                                cancellationToken);
                        }

                        // Runs only if every table was read without an exception, since a failure
                        // jumps straight to the catch.
                        TryCheckpoint(connection);
                    }
                }
                catch (Exception error) when (error is SqliteException or IOException or UnauthorizedAccessException)
                {
                    // A live-scan failure marks the database Unreadable, but carving below still
                    // runs on the same copy, so deleted records may be reported for a database
                    // whose live rows are partial.
                    readStatus = DatabaseReadStatus.Unreadable;
                    // For SQLite errors only the first line of the message, capped at 160
                    // characters, goes into the diagnostic; other errors give just their type
                    // name.
                    failure = "Live table scan was incomplete: " + error.GetType().Name +
                              (error is SqliteException sql
                                  ? ": " + SanitizeSingleLine(sql.Message) + "."
                                  : string.Empty);
                }

                // Carving runs after the live scan on purpose: the duplicate check needs this
                // database's live fingerprints to be already recorded.
                try
                {
                    var carveOptions = new SqliteDeletedRecordOptions
                    {
                        MaxPages = effective.MaxPagesPerDatabase,
                        MaxRecords = effective.MaxCarvedRecordsPerDatabase,
                        MinColumns = effective.MinColumns,
                        MaxColumns = effective.MaxColumns,
                    };
                    var carve = SqliteDeletedRecordScanner.Scan(cleanCopy, carveOptions);
                    // Once any database reaches its page or record budget, the flag stays true for
                    // the whole report.
                    truncatedByBudget |= carve.TruncatedByBudget;
                    if (!carve.Succeeded)
                    {
                        // Carve problems only add to the diagnostic; they never change readStatus,
                        // so a database with a failed carve can still be PlaintextReadable.
                        failure = AppendFailure(failure, "Freeblock carve incomplete: " + carve.FailureReason);
                    }

                    foreach (var candidate in carve.Candidates)
                    {
                        var fingerprint = FingerprintValues(candidate);
                        // A candidate whose value fingerprint equals a live row of the same
                        // database and table is counted as a duplicate and left out of
                        // CarvedRecords.
                        if (seenLiveFingerprints.TryGetValue(descriptor.Path + "#" + candidate.TableName, out var seen)
                            && seen.Contains(fingerprint))
                        {
                            duplicateLiveCount++;
                            continue;
                        }

                        carvedRecords.Add(new MobileQqCarvedRecord
                        {
                            SourceDatabasePath = descriptor.Path,
                            Platform = descriptor.Platform,
                            TableName = candidate.TableName,
                            PageNumber = candidate.PageNumber,
                            OffsetInPage = candidate.OffsetInPage,
                            RowId = candidate.RowId,
                            ColumnCount = candidate.ColumnCount,
                            Preview = candidate.Preview,
                            RecordSha256 = candidate.RecordSha256,
                            Values = candidate.Values,
                        });
                        databaseCarvedCount++;
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    failure = AppendFailure(failure, "Freeblock carve was incomplete: " + error.GetType().Name);
                }

                // Hashed again only after both the copy and the scan are done; SourceUnchanged on
                // the status compares this with beforeHash.
                var afterHash = TryHashFile(descriptor.Path);
                databaseStatuses.Add(new MobileQqDatabaseStatus
                {
                    Path = descriptor.Path,
                    Platform = descriptor.Platform,
                    Kind = descriptor.Kind,
                    AccountId = descriptor.AccountId,
                    IsCloneDomain = descriptor.IsCloneDomain,
                    Status = readStatus,
                    Diagnostic = failure,
                    MessageTables = messageTables,
                    LiveRecordCount = databaseLiveCount,
                    CarvedRecordCount = databaseCarvedCount,
                    SourceSha256Before = beforeHash,
                    SourceSha256After = afterHash,
                });
            }
        }
        finally
        {
            // Runs on success, on cancellation and on any uncaught exception, so temporary copies
            // never outlive the call.
            DeleteWorkspace(workspace);
        }

        if (encryptedOrOpaque > 0)
        {
            notes.Add(encryptedOrOpaque.ToString(CultureInfo.InvariantCulture) +
                      " files had invalid SQLite headers (encrypted or proprietary format). Sources are not counted.");
        }

        // Unreadable covers hash, copy and live-scan failures; EncryptedOrOpaque files are
        // reported by the note above instead.
        if (databaseStatuses.Any(static database => database.Status == DatabaseReadStatus.Unreadable))
        {
            notes.Add("One or more message databases could not be fully scanned.");
        }
        if (truncatedByBudget)
        {
            notes.Add("Freeblock carving reached the configured page or record budget.");
        }
        if (duplicateLiveCount > 0)
        {
            notes.Add(duplicateLiveCount.ToString(CultureInfo.InvariantCulture) +
                      " recovered rows matched the live QQ schema and were counted once.");
        }
        if (liveMessages.Count == 0 && carvedRecords.Count == 0)
        {
            notes.Add("No live QQ rows or recoverable freeblock candidates were found in scanned databases.");
        }
        // Only the first branch of the loop leaves SourceSha256Before null, so this picks out
        // sources that failed the initial hash.
        if (databaseStatuses.Any(static database => database.SourceSha256Before == null && database.Status == DatabaseReadStatus.Unreadable))
        {
            notes.Add("At least one source database could not be read to compute its checksum.");
        }
        var allUnchanged = databaseStatuses.All(static database => database.SourceUnchanged);
        if (!allUnchanged)
        {
            notes.Add("At least one message database changed during checksum verification.");
        }

        return new MobileQqRecoveryReport
        {
            BackupRoot = fullRoot,
            Layout = layout,
            Databases = databaseStatuses,
            LiveMessages = liveMessages,
            CarvedRecords = carvedRecords,
            DuplicateLiveCount = duplicateLiveCount,
            PlatformStatistics = BuildPlatformStatistics(layout, databaseStatuses, liveMessages, carvedRecords),
            AllSourcesUnchanged = allUnchanged,
            Notes = notes,
        };
    }

    /// <summary>
    /// Used by FindMessageTables on every table in sqlite_master; an exact-name match is tried
    /// first, then the prefixes.
    /// </summary>
    internal static bool IsMessageTableName(string tableName)
    {
        if (ExactMessageTableNames.Any(value => tableName.Equals(value, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return MessageTablePrefixes.Any(value => tableName.StartsWith(value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Opens the workspace copy in read-write mode, which lets TryCheckpoint rewrite the copy's WAL
    /// state; in this class it is only given the copy, never the source. DefaultTimeout is the
    /// command timeout in seconds.
    /// </summary>
    private static SqliteConnection OpenReadOnly(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
            DefaultTimeout = 5,
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
        }
        catch
        {
            // Disposes the connection before rethrowing so a failed open does not hold a handle on
            // the copy.
            connection.Dispose();
            throw;
        }

        return connection;
    }

    /// <summary>
    /// Only objects of type 'table' are listed, so views and indexes whose names match the prefixes
    /// are ignored.
    /// </summary>
    private static IReadOnlyList<string> FindMessageTables(SqliteConnection connection)
    {
        var tables = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var tableName = reader.GetString(0);
                if (IsMessageTableName(tableName))
                {
                    tables.Add(tableName);
                }
            }
        }

        return tables;
    }

    /// <summary>
    /// Appends this table's rows to liveMessages and records each row's fingerprint under
    /// "path#table" for the later carve check, returning how many rows were added. Identical live
    /// rows are all kept; the set only collapses them for lookup.
    /// </summary>
    private static int ReadLiveTable(
        SqliteConnection connection,
        string tableName,
        MobileQqDatabaseDescriptor descriptor,
        MobileQqRecoveryOptions options,
        List<MobileQqLiveMessage> liveMessages,
        Dictionary<string, HashSet<string>> seenLiveFingerprints,
        CancellationToken cancellationToken)
    {
        // Doubles embedded quotes so any name can be used as an SQLite identifier, e.g. my"t
        // becomes "my""t".
        var quoted = "\"" + tableName.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        // A positive MaxLiveMessagesPerTable of 500 gives " LIMIT 500"; zero or a negative value
        // reads the whole table.
        var limitClause = options.MaxLiveMessagesPerTable > 0
            ? " LIMIT " + options.MaxLiveMessagesPerTable.ToString(CultureInfo.InvariantCulture)
            : string.Empty;

        // The rowid query fails on tables that have no rowid, such as SQLite WITHOUT ROWID tables,
        // so a plain SELECT * is tried next. If both fail, the table adds no rows and is not
        // registered for duplicate checks.
        var withRowId = TryReadRows(
            connection,
            "SELECT rowid, * FROM " + quoted + limitClause,
            out var rows);
        if (!withRowId
            && !TryReadRows(
                connection,
                "SELECT * FROM " + quoted + limitClause,
                out rows))
        {
            return 0;
        }

        var table = descriptor.Path + "#" + tableName;
        if (!seenLiveFingerprints.TryGetValue(table, out var fingerprints))
        {
            fingerprints = new HashSet<string>(StringComparer.Ordinal);
            seenLiveFingerprints[table] = fingerprints;
        }

        var count = 0;
        foreach (var row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fingerprint = RowFingerprint(row);
            // RecordSha256 is the lowercase hex SHA-256 of the UTF-8 fingerprint text, so equal
            // fingerprints always give equal hashes.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint))).ToLowerInvariant();
            fingerprints.Add(withRowId
                ? RowFingerprint(new ResultRow(row.ColumnNames[1..], row.Values[1..]))
                : fingerprint);
            liveMessages.Add(BuildLiveMessage(descriptor.Path, descriptor.Platform, tableName, row, hash));
            count++;
        }

        return count;
    }

    /// <summary>
    /// Buffers the whole result into memory and returns false with an empty list on any
    /// SqliteException. Every row of one query shares the same column-name array.
    /// </summary>
    private static bool TryReadRows(
        SqliteConnection connection,
        string commandText,
        out List<ResultRow> rows)
    {
        rows = new List<ResultRow>();
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = commandText;
            using var reader = command.ExecuteReader();
            var names = new string[reader.FieldCount];
            for (var index = 0; index < names.Length; index++)
            {
                names[index] = reader.GetName(index);
            }

            while (reader.Read())
            {
                var values = new object?[reader.FieldCount];
                for (var index = 0; index < values.Length; index++)
                {
                    values[index] = reader.IsDBNull(index) ? null : reader.GetValue(index);
                }

                rows.Add(new ResultRow(names, values));
            }

            return true;
        }
        catch (SqliteException)
        {
            rows = new List<ResultRow>();
            return false;
        }
    }

    private static MobileQqLiveMessage BuildLiveMessage(
        string sourcePath,
        MobileQqPlatform platform,
        string tableName,
        ResultRow row,
        string recordSha256)
    {
        // Finds the column literally named rowid, case-insensitively; the first query exposes it
        // that way, while the fallback query only has one if the table itself defines such a
        // column.
        var rowIdIndex = -1;
        for (var index = 0; index < row.ColumnNames.Length; index++)
        {
            if (string.Equals(row.ColumnNames[index], "rowid", StringComparison.OrdinalIgnoreCase))
            {
                rowIdIndex = index;
                break;
            }
        }

        long? rowId = null;
        // Only an integer value is taken as the row id; any other type leaves RowId null.
        if (rowIdIndex >= 0 && row.Values[rowIdIndex] is long rawRowId)
        {
            rowId = rawRowId;
        }

        // Each identifier comes from the first column, in table order, whose name matches and
        // whose value is not blank; one column may match both selectors.
        var conversationId = FindText(row, IsConversationColumnName);

        var senderId = FindText(row, IsSenderColumnName);

        var (timestamp, normalizedMilliseconds) = FindTimestamp(row);
        var textSummary = BuildTextSummary(row);

        return new MobileQqLiveMessage
        {
            SourceDatabasePath = sourcePath,
            Platform = platform,
            TableName = tableName,
            RowId = rowId,
            ConversationId = conversationId,
            SenderId = senderId,
            Timestamp = timestamp,
            TimestampNormalizedFromMilliseconds = normalizedMilliseconds,
            TextSummary = textSummary,
            RecordSha256 = recordSha256,
        };
    }

    /// <summary>
    /// ZDISPLAY-prefixed columns are skipped here just as in RowFingerprint. Numbers are turned
    /// into invariant-culture text and blobs into a short hash.
    /// </summary>
    private static string? FindText(
        ResultRow row,
        Func<string, bool> selector)
    {
        for (var index = 0; index < row.ColumnNames.Length; index++)
        {
            var column = row.ColumnNames[index];
            if (column.StartsWith("ZDISPLAY", StringComparison.OrdinalIgnoreCase) || !selector(column))
            {
                continue;
            }

            var value = FormatDisplayValue(row.Values[index]);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Plain substring tests on the lower-cased name, so "ZCHATUIN" or "groupcode" both qualify.
    /// </summary>
    private static bool IsConversationColumnName(string name)
    {
        var lower = name.ToLowerInvariant();
        return lower.Contains("chat", StringComparison.Ordinal) ||
               lower.Contains("conversation", StringComparison.Ordinal) ||
               lower.Contains("channel", StringComparison.Ordinal) ||
               lower.Contains("group", StringComparison.Ordinal) ||
               lower.Contains("peer", StringComparison.Ordinal) ||
               lower.Contains("target", StringComparison.Ordinal) ||
               lower.Contains("session", StringComparison.Ordinal) ||
               lower.Contains("room", StringComparison.Ordinal) ||
               lower.Contains("thread", StringComparison.Ordinal) ||
               lower.Contains("dialog", StringComparison.Ordinal);
    }

    /// <summary>
    /// "talker" must match whole, while "uin" must end the name, e.g. "senderuin" or "frienduin".
    /// </summary>
    private static bool IsSenderColumnName(string name)
    {
        var lower = name.ToLowerInvariant();
        return lower.Contains("sender", StringComparison.Ordinal) ||
               lower.Contains("from", StringComparison.Ordinal) ||
               lower.Equals("talker", StringComparison.Ordinal) ||
               lower.EndsWith("uin", StringComparison.Ordinal) ||
               lower.Contains("user", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only integer columns whose name contains "time" are tried first. For example, 1700000000
    /// lies in the seconds range and is returned as is, while 1700000000000 misses it but lies in
    /// the milliseconds range, so it returns 1700000000 with the normalised flag set.
    /// </summary>
    private static (long? Timestamp, bool NormalizedFromMilliseconds) FindTimestamp(ResultRow row)
    {
        for (var index = 0; index < row.ColumnNames.Length; index++)
        {
            if (!row.ColumnNames[index].Contains("time", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Text and real timestamps, zero and negative values are skipped; values between the
            // two ranges fall through to the next column.
            if (row.Values[index] is not long value || value <= 0)
            {
                continue;
            }

            if (value is >= MinUnixSeconds and <= MaxUnixSeconds)
            {
                return (value, false);
            }

            if (value is >= MinUnixMilliseconds and <= MaxUnixMilliseconds)
            {
                return (value / 1000, true);
            }
        }

        // Fallback over every column, whatever its name, that accepts only the seconds range, so a
        // millisecond value in a column without "time" in its name is never used.
        foreach (var value in row.Values)
        {
            if (value is long integer && integer is >= MinUnixSeconds and <= MaxUnixSeconds)
            {
                return (integer, false);
            }
        }

        return (null, false);
    }

    /// <summary>
    /// Prefers text from columns that do not look like conversation or sender identifiers and only
    /// falls back to them when nothing else qualifies.
    /// </summary>
    private static string? BuildTextSummary(ResultRow row)
    {
        var selected = FindBestTextValue(row, excludeIdentifierColumns: true)
                       ?? FindBestTextValue(row, excludeIdentifierColumns: false);
        if (selected == null)
        {
            return null;
        }

        var normalized = selected.Trim();
        // A 300-character value becomes its first 240 characters plus "...", 243 in all.
        return normalized.Length <= MaxSampleCharacters
            ? normalized
            : normalized.Substring(0, MaxSampleCharacters) + "...";
    }

    /// <summary>
    /// Only string values are considered; the longest displayable one wins, and on equal lengths
    /// the earlier column is kept.
    /// </summary>
    private static string? FindBestTextValue(ResultRow row, bool excludeIdentifierColumns)
    {
        string? best = null;
        for (var index = 0; index < row.ColumnNames.Length; index++)
        {
            var column = row.ColumnNames[index];
            if (excludeIdentifierColumns
                && (IsConversationColumnName(column) || IsSenderColumnName(column)))
            {
                continue;
            }

            var text = row.Values[index] as string;
            if (string.IsNullOrWhiteSpace(text) || !IsDisplayableText(text))
            {
                continue;
            }

            if (best == null || text.Length > best.Length)
            {
                best = text;
            }
        }

        return best;
    }

    /// <summary>
    /// A single control character other than CR, LF or tab, such as a NUL, rejects the whole
    /// string.
    /// </summary>
    private static bool IsDisplayableText(string value)
    {
        return value.All(static ch => ch is '\r' or '\n' or '\t' || !char.IsControl(ch));
    }

    /// <summary>
    /// Values are joined in column order with the unit separator U+001F after each one, so the same
    /// values in a different column order give a different fingerprint.
    /// </summary>
    private static string RowFingerprint(ResultRow row)
    {
        var builder = new StringBuilder();
        for (var index = 0; index < row.ColumnNames.Length; index++)
        {
            if (row.ColumnNames[index].StartsWith("ZDISPLAY", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            builder.Append(FormatValue(row.Values[index])).Append('\u001f');
        }

        return builder.ToString();
    }

    private static string? FormatDisplayValue(object? value)
    {
        // A non-empty blob is shown as the first 16 hex characters of its SHA-256; an empty blob
        // gives null so FindText moves on to the next column.
        return value switch
        {
            null => null,
            string text => text,
            long integer => integer.ToString(CultureInfo.InvariantCulture),
            double real => real.ToString("R", CultureInfo.InvariantCulture),
            byte[] bytes => bytes.Length == 0
                ? null
                : Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant().Substring(0, 16),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };
    }

    private static string FormatValue(object? value)
    {
        // Type prefixes keep values apart that would print alike, e.g. integer 5 gives "i:5" and
        // text "5" gives "s:5", and a text "null" gives "s:null", unlike a real null. A blob gives
        // its byte length, as a carved candidate holds no more of it.
        return value switch
        {
            null => "null",
            long integer => "i:" + integer.ToString(CultureInfo.InvariantCulture),
            double real => "r:" + real.ToString("R", CultureInfo.InvariantCulture),
            string text => "s:" + text,
            byte[] bytes => "b:" + bytes.Length.ToString(CultureInfo.InvariantCulture),
            _ => "o:" + (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty),
        };
    }

    /// <summary>
    /// Builds a carved candidate's fingerprint in the same prefix-and-separator layout as
    /// RowFingerprint, so a carved record can be looked up in the live sets. A missing integer or
    /// real value is written as "i:null" or "r:null".
    /// </summary>
    private static string FingerprintValues(SqliteDeletedRecordCandidate candidate)
    {
        var builder = new StringBuilder();
        foreach (var column in candidate.Values)
        {
            builder.Append(column.Kind switch
            {
                "null" => "null",
                "integer" => "i:" + (column.Integer?.ToString(CultureInfo.InvariantCulture) ?? "null"),
                "real" => "r:" + (column.Real?.ToString("R", CultureInfo.InvariantCulture) ?? "null"),
                "text" => "s:" + (column.Text ?? string.Empty),
                "blob" => "b:" + column.ByteLength.ToString(CultureInfo.InvariantCulture),
                _ => "o:" + column.Kind,
            });
            builder.Append('\u001f');
        }

        return builder.ToString();
    }

    /// <summary>
    /// TRUNCATE folds the copy's WAL into its main file and empties the WAL before the carver reads
    /// the file.
    /// </summary>
    private static void TryCheckpoint(SqliteConnection connection)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
            command.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            // Checkpoint is best-effort.
        }
    }

    /// <summary>
    /// Copying the -wal and -shm files lets the copy see changes that were committed to the WAL but
    /// not yet checkpointed; sidecars that do not exist are skipped. Overwrite handles a workspace
    /// file of the same name.
    /// </summary>
    private static void CopyDatabaseWithSidecars(string sourcePath, string destinationPath)
    {
        File.Copy(sourcePath, destinationPath, overwrite: true);
        foreach (var sidecar in new[] { "-wal", "-shm" })
        {
            var source = sourcePath + sidecar;
            if (File.Exists(source))
            {
                File.Copy(source, destinationPath + sidecar, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Platforms come from the layout, each listed once and sorted, so a platform whose databases
    /// all failed still appears with zero message counts.
    /// </summary>
    private static IReadOnlyList<MobileQqPlatformStatistics> BuildPlatformStatistics(
        MobileQqBackupLayout layout,
        IReadOnlyList<MobileQqDatabaseStatus> databases,
        IReadOnlyList<MobileQqLiveMessage> liveMessages,
        IReadOnlyList<MobileQqCarvedRecord> carvedRecords)
    {
        var statistics = new List<MobileQqPlatformStatistics>();
        foreach (var platform in layout.Databases.Select(static database => database.Platform).Distinct().OrderBy(static value => value))
        {
            statistics.Add(new MobileQqPlatformStatistics
            {
                Platform = platform,
                DatabaseCount = databases.Count(database => database.Platform == platform),
                LiveMessageCount = liveMessages.Count(message => message.Platform == platform),
                CarvedRecordCount = carvedRecords.Count(record => record.Platform == platform),
            });
        }

        return statistics;
    }

    private static string? TryHashFile(string path)
    {
        try
        {
            // Sharing read and write access lets the hash open a file that another process still
            // has open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps only the first line and caps it, e.g. "no such table\ndetail" becomes "no such table",
    /// and a 200-character line becomes 160 characters plus "...".
    /// </summary>
    private static string SanitizeSingleLine(string value)
    {
        var lineStop = value.IndexOfAny(new[] { '\r', '\n' });
        var normalized = lineStop < 0 ? value : value.Substring(0, lineStop);
        return normalized.Length <= 160
            ? normalized
            : normalized.Substring(0, 160) + "...";
    }

    /// <summary>
    /// Joins successive failure texts with "; " so one diagnostic can carry both live-scan and
    /// carve problems.
    /// </summary>
    private static string AppendFailure(string? left, string addition)
    {
        return left == null ? addition : left + "; " + addition;
    }

    /// <summary>
    /// Swallows IO and access errors so a cleanup failure cannot hide the report or an exception
    /// already being thrown.
    /// </summary>
    private static void DeleteWorkspace(string workspace)
    {
        try
        {
            if (Directory.Exists(workspace))
            {
                Directory.Delete(workspace, recursive: true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Values line up with ColumnNames by position, and a database NULL is held as a C# null.
    /// </summary>
    private sealed record ResultRow(string[] ColumnNames, object?[] Values);
}
