/*
 * Reads contacts and call history out of an iOS backup whose files are already decrypted, opening
 * every database read-only. Parse finds each database through Manifest.db by mapping a domain and
 * relative path to a fileID, then to a file in a two-character shard folder or at the backup root.
 * ParseScopedDatabasesAsync takes the two paths directly and opens them with connection pooling
 * turned off. Each domain gets its own stats object, attached to the shared result first, then
 * goes through an integrity check, table and column checks, and a row loop that adds records or
 * counts rejections by reason. Cancellation is rethrown; other failures become an error reason on
 * the stats or on the whole result.
 */
using System.Data;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>Parses the decrypted iOS HomeDomain contact DB and WirelessDomain call-history DB.</summary>
public static class IosContactsCallsParser
{
    /// <summary>
    /// Reason codes stored in ErrorReason or passed to Reject; several get ": " or ":" plus a
    /// message or exception type appended. ContactsDomain and CallsDomain are the Domain values of
    /// the two stats objects.
    /// </summary>
    public const string BackupRootUnavailable = "backup_root_unavailable";
    public const string ManifestMissing = "manifest_missing";
    public const string ManifestUnreadable = "manifest_unreadable";
    public const string AddressBookMissing = "address_book_missing";
    public const string AddressBookBlobMissing = "address_book_blob_missing";
    public const string CallHistoryMissing = "call_history_missing";
    public const string CallHistoryBlobMissing = "call_history_blob_missing";
    public const string QuickCheckFailed = "quick_check_failed";
    public const string MissingPersonTable = "missing_abperson_table";
    public const string MissingCallRecordTable = "missing_zcallrecord_table";
    public const string MissingTableColumns = "missing_table_columns";
    public const string EmptyContact = "empty_contact";
    public const string EmptyCallAddress = "empty_call_address";
    public const string ContactsDomain = "contacts";
    public const string CallsDomain = "calls";
    /// <summary>
    /// The domain and relative-path pairs are the lookup keys for the manifest's Files table. The
    /// FileId strings are recorded as SourceDatabasePath on stats and records, whatever path was
    /// actually opened.
    /// </summary>
    private const string HomeDomain = "HomeDomain";
    private const string AddressBookDatabaseName = "Library/AddressBook/AddressBook.sqlitedb";
    private const string AddressBookFileId = "HomeDomain-Library/AddressBook/AddressBook.sqlitedb";
    private const string WirelessDomain = "WirelessDomain";
    private const string CallHistoryDatabaseName = "Library/CallHistoryDB/CallHistory.storedata";
    private const string CallHistoryFileId = "WirelessDomain-Library/CallHistoryDB/CallHistory.storedata";
    /// <summary>
    /// Seconds from the Unix epoch to 2001-01-01 UTC. ZDATE counts seconds from 2001, so adding
    /// this gives Unix seconds; a ZDATE of 0 becomes 978307200.
    /// </summary>
    private const long CocoaEpochUnixSeconds = 978307200L;
    /// <summary>
    /// ABMultiValue property codes that are kept; rows with any other property are dropped while
    /// loading.
    /// </summary>
    private const int PhoneValueType = 3;
    private const int EmailValueType = 4;

    /// <summary>Parses both domains without mutating the decrypted DBs.</summary>
    public static Task<IosContactsCallsResult> ParseAsync(
        string? backupRootDirectory,
        CancellationToken cancellationToken = default)
    {
        // If the token is already cancelled, Task.Run returns a cancelled task without running
        // Parse.
        return Task.Run(() => Parse(backupRootDirectory, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Parses only explicitly scoped decrypted databases.
    /// </summary>
    public static Task<IosContactsCallsResult> ParseScopedDatabasesAsync(
        string? addressBookDatabasePath,
        string? callHistoryDatabasePath,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            IosContactsCallsResult result = new();
            // The final true turns off connection pooling for both databases. A null path gives
            // that domain's blob-missing error, while the result itself carries no top-level
            // error.
            ParseAddressBook(addressBookDatabasePath, cancellationToken, result, true);
            ParseCallHistory(callHistoryDatabasePath, cancellationToken, result, true);
            return result;
        }, cancellationToken);
    }

    private static IosContactsCallsResult Parse(
        string? backupRootDirectory,
        CancellationToken cancellationToken)
    {
        // A blank or nonexistent root fails the whole result, and no per-domain stats are
        // produced.
        if (string.IsNullOrWhiteSpace(backupRootDirectory) || !Directory.Exists(backupRootDirectory))
        {
            return IosContactsCallsResult.FromError(BackupRootUnavailable);
        }

        // Normalizing to a full path without a trailing separator keeps the manifest path and the
        // shard paths built later consistent.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(backupRootDirectory));
        string manifestPath = Path.Combine(root, "Manifest.db");
        if (!File.Exists(manifestPath))
        {
            return IosContactsCallsResult.FromError(ManifestMissing);
        }

        try
        {
            using SqliteConnection manifestConnection = OpenReadOnly(manifestPath);
            IosContactsCallsResult result = new();
            // ParseAddressBook has already set result.Contacts to the same stats object, so this
            // assignment changes nothing. It keeps the two domains symmetric.
            result.Contacts = ParseAddressBook(root, manifestConnection, cancellationToken, result);
            result.Calls = ParseCallHistory(root, manifestConnection, cancellationToken, result);
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Errors from opening the manifest or from the fileID lookups, such as a missing Files
            // table, land here and drop any contacts already parsed. Errors inside a domain
            // database are caught by that domain's parser instead.
            return IosContactsCallsResult.FromError(ManifestUnreadable + ": " + ex.Message);
        }
    }

    private static IosContactsCallsDomainStats ParseAddressBook(
        string root,
        SqliteConnection manifest,
        CancellationToken cancellationToken,
        IosContactsCallsResult result)
    {
        string? path = ResolveBackupFileIdPath(root, manifest, HomeDomain, AddressBookDatabaseName);
        return ParseAddressBook(path, cancellationToken, result);
    }

    private static IosContactsCallsDomainStats ParseAddressBook(
        string? path,
        CancellationToken cancellationToken,
        IosContactsCallsResult result,
        bool skipQuickCheck = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IosContactsCallsDomainStats stats = new()
        {
            Domain = ContactsDomain,
            SourceDatabasePath = AddressBookFileId
        };
        // The stats are attached before any check so that early exits still show up on the result
        // with their reason.
        result.Contacts = stats;

        // A null path means no manifest row or an empty fileID, or no path from the caller. A
        // missing file means the path is known but nothing is on disk.
        if (path == null)
        {
            stats.ErrorReason = AddressBookBlobMissing;
            return stats;
        }
        if (!File.Exists(path))
        {
            stats.ErrorReason = AddressBookMissing;
            return stats;
        }

        try
        {
            using SqliteConnection connection = OpenReadOnly(path, pooling: !skipQuickCheck);
            // RunQuickCheck writes ErrorReason itself when it fails.
            if (!RunQuickCheck(connection, stats)) return stats;

            if (!TableExists(connection, "ABPerson"))
            {
                stats.ErrorReason = MissingPersonTable;
                return stats;
            }

            // One missing required column rejects the whole table: every row is counted as raw and
            // rejected under a single reason.
            if (MissingColumns(GetColumns(connection, "ABPerson"), RequiredPersonColumns))
            {
                RejectMissingTable(connection, "ABPerson", stats, MissingTableColumns);
                return stats;
            }

            // Labels and multi-values are fully loaded before the person loop, so each contact
            // gets its phones and emails by one dictionary lookup.
            Dictionary<long, string> labels = LoadValueLabels(connection);
            Dictionary<long, List<(int type, string label, string value)>> values = LoadPersonValues(
                connection,
                labels,
                stats,
                cancellationToken);
            // Deleted-record rows are only counted for reporting; the count is 0 when the table is
            // absent.
            stats.DeletedAuditRows = CountTableIfExists(connection, "ABDeletedRecords");
            using SqliteCommand command = connection.CreateCommand();
            // The column order here must match the ordinals ReadContact reads, from ROWID at 0 to
            // ModificationDate at 10.
            command.CommandText = "SELECT ROWID, FIRST, LAST, MIDDLE, NICKNAME, ORGANIZATION, DEPARTMENT, JOBTITLE, NOTE, CreationDate, ModificationDate FROM ABPerson ORDER BY ROWID ASC";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                stats.RawRows++;
                IosContactRecord record;
                try
                {
                    // A conversion failure, such as text in CreationDate, rejects only this row,
                    // with the exception type name appended to the reason.
                    record = ReadContact(reader, values);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    stats.Reject(EmptyContact + ":" + ex.GetType().Name);
                    continue;
                }

                // A row is kept unless its display name is this placeholder and it has no phones,
                // emails or note.
                if (record.DisplayName == "(未命名联系人)" && record.Phones.Count == 0 && record.Emails.Count == 0 && record.Note.Length == 0)
                {
                    stats.Reject(EmptyContact);
                    continue;
                }
                result.AddContactRecord(record);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            stats.ErrorReason = ex.Message;
        }
        return stats;
    }

    private static IosContactRecord ReadContact(
        SqliteDataReader reader,
        Dictionary<long, List<(int type, string label, string value)>> valuesByPerson)
    {
        // Creation and modification times are stored as read, as integers with no epoch
        // conversion, unlike call times.
        IosContactRecord record = new()
        {
            SourceDatabasePath = AddressBookFileId,
            SourceTable = "ABPerson",
            SourceLocalId = ReadInt64(reader, 0),
            FirstName = ReadString(reader, 1).Trim(),
            LastName = ReadString(reader, 2).Trim(),
            MiddleName = ReadString(reader, 3).Trim(),
            Nickname = ReadString(reader, 4).Trim(),
            Organization = ReadString(reader, 5).Trim(),
            Department = ReadString(reader, 6).Trim(),
            JobTitle = ReadString(reader, 7).Trim(),
            Note = ReadString(reader, 8).Trim(),
            CreationTime = ReadInt64(reader, 9),
            ModificationTime = ReadInt64(reader, 10)
        };

        // A person with no usable ABMultiValue rows keeps empty phone and email lists.
        if (valuesByPerson.TryGetValue(record.SourceLocalId, out List<(int type, string label, string value)>? values))
        {
            foreach ((int type, string label, string value) in values)
            {
                // A non-empty label is joined with a full-width colon; label "mobile" and value
                // "123" give "mobile：123".
                string displayValue = label.Length > 0 ? label + "：" + value : value;
                if (type == PhoneValueType) record.Phones.Add(displayValue);
                else if (type == EmailValueType) record.Emails.Add(displayValue);
            }
        }
        return record;
    }

    private static Dictionary<long, string> LoadValueLabels(SqliteConnection connection)
    {
        Dictionary<long, string> labels = new();
        // Without the label table every value is unlabeled, but phones and emails are still read.
        if (!TableExists(connection, "ABMultiValueLabel"))
        {
            return labels;
        }

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT ROWID, value FROM ABMultiValueLabel";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // If a ROWID repeats, the last row read wins.
            labels[ReadInt64(reader, 0)] = NormalizeLabel(ReadString(reader, 1));
        }
        return labels;
    }

    private static Dictionary<long, List<(int type, string label, string value)>> LoadPersonValues(
        SqliteConnection connection,
        Dictionary<long, string> labels,
        IosContactsCallsDomainStats stats,
        CancellationToken cancellationToken)
    {
        Dictionary<long, List<(int type, string label, string value)>> values = new();
        // A missing table or missing columns yields an empty map. Contacts are still parsed, just
        // without phones or emails, and no rejection is recorded.
        if (!TableExists(connection, "ABMultiValue"))
        {
            return values;
        }

        if (MissingColumns(GetColumns(connection, "ABMultiValue"), RequiredValueColumns))
        {
            return values;
        }

        using SqliteCommand command = connection.CreateCommand();
        // This ordering fixes each person's list order: phones (3) before emails (4), then ROWID
        // order within each.
        command.CommandText = "SELECT record_id, property, label, value FROM ABMultiValue ORDER BY record_id ASC, property ASC, ROWID ASC";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            long recordId = ReadInt64(reader, 0);
            int property = ReadInt32(reader, 1);
            if (property != PhoneValueType && property != EmailValueType)
            {
                continue;
            }

            // A NULL label id reads as 0; an id not in the label map gives a null label, stored as
            // empty.
            long labelId = ReadInt64(reader, 2);
            string? label;
            labels.TryGetValue(labelId, out label);
            string value = ReadString(reader, 3).Trim();
            // Values that are blank after trimming are skipped and never create a map entry.
            if (value.Length == 0)
            {
                continue;
            }
            if (!values.TryGetValue(recordId, out List<(int type, string label, string value)>? list))
            {
                list = new List<(int type, string label, string value)>();
                values[recordId] = list;
            }
            list.Add((property, label ?? string.Empty, value));
        }
        return values;
    }

    private static IosContactsCallsDomainStats ParseCallHistory(
        string root,
        SqliteConnection manifest,
        CancellationToken cancellationToken,
        IosContactsCallsResult result)
    {
        string? path = ResolveBackupFileIdPath(root, manifest, WirelessDomain, CallHistoryDatabaseName);
        return ParseCallHistory(path, cancellationToken, result);
    }

    private static IosContactsCallsDomainStats ParseCallHistory(
        string? path,
        CancellationToken cancellationToken,
        IosContactsCallsResult result,
        bool skipQuickCheck = false)
    {
        // Follows the same sequence as the address-book parser: attach stats, check the path,
        // quick check, then table and column checks.
        cancellationToken.ThrowIfCancellationRequested();
        IosContactsCallsDomainStats stats = new()
        {
            Domain = CallsDomain,
            SourceDatabasePath = CallHistoryFileId
        };
        result.Calls = stats;

        if (path == null)
        {
            stats.ErrorReason = CallHistoryBlobMissing;
            return stats;
        }
        if (!File.Exists(path))
        {
            stats.ErrorReason = CallHistoryMissing;
            return stats;
        }

        try
        {
            using SqliteConnection connection = OpenReadOnly(path, pooling: !skipQuickCheck);
            if (!RunQuickCheck(connection, stats)) return stats;

            if (!TableExists(connection, "ZCALLRECORD"))
            {
                stats.ErrorReason = MissingCallRecordTable;
                return stats;
            }

            if (MissingColumns(GetColumns(connection, "ZCALLRECORD"), RequiredCallRecordColumns))
            {
                RejectMissingTable(connection, "ZCALLRECORD", stats, MissingTableColumns);
                return stats;
            }

            using SqliteCommand command = connection.CreateCommand();
            // Sorting by date and then by primary key makes the output chronological, with calls
            // at the same time in a stable order.
            command.CommandText = "SELECT Z_PK, ZADDRESS, ZDATE, ZDURATION, ZANSWERED, ZORIGINATED FROM ZCALLRECORD ORDER BY ZDATE ASC, Z_PK ASC";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                stats.RawRows++;
                IosCallRecord record;
                try
                {
                    // ZDATE is fractional seconds since 2001; Math.Round uses banker's rounding.
                    // For example, 700000000.4 becomes 700000000 + 978307200 = 1678307200. A NULL
                    // ZDATE reads as 0 and gives 978307200.
                    double secondsSince2001 = ReadDouble(reader, 2);
                    record = new IosCallRecord
                    {
                        SourceDatabasePath = CallHistoryFileId,
                        SourceTable = "ZCALLRECORD",
                        SourceLocalId = ReadInt64(reader, 0),
                        Address = ReadString(reader, 1).Trim(),
                        CallTime = CocoaEpochUnixSeconds + (long)Math.Round(secondsSince2001),
                        DurationSeconds = ReadDouble(reader, 3),
                        IsAnswered = ReadInt64(reader, 4) != 0,
                        IsOutgoing = ReadInt64(reader, 5) != 0
                    };
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Conversion failures are recorded under the empty-address reason with the
                    // exception type name appended.
                    stats.Reject(EmptyCallAddress + ":" + ex.GetType().Name);
                    continue;
                }

                // The address is already trimmed, so a whitespace-only address is rejected here
                // too.
                if (record.Address.Length == 0)
                {
                    stats.Reject(EmptyCallAddress);
                    continue;
                }
                result.AddCallRecord(record);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            stats.ErrorReason = ex.Message;
        }
        return stats;
    }

    private static string? ResolveBackupFileIdPath(
        string root,
        SqliteConnection manifest,
        string domain,
        string relativePath)
    {
        using SqliteCommand command = manifest.CreateCommand();
        // Parameters keep the domain and path out of the SQL text; when several rows match, LIMIT
        // 1 takes whichever SQLite returns first.
        command.CommandText = "SELECT fileID FROM Files WHERE domain = @domain AND relativePath = @relativePath LIMIT 1";
        command.Parameters.AddWithValue("@domain", domain);
        command.Parameters.AddWithValue("@relativePath", relativePath);
        object? value = command.ExecuteScalar();
        // A missing row, NULL or empty fileID all become empty, which the caller reports as a
        // missing blob.
        string fileId = value is null or DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        if (fileId.Length == 0)
        {
            return null;
        }
        // Backups store each file in a folder named by the first two characters of its fileID, for
        // example root/ab/ab12…; Math.Min guards a one-character id.
        string shardedPath = Path.Combine(root, fileId[..Math.Min(2, fileId.Length)], fileId);
        if (File.Exists(shardedPath))
        {
            return shardedPath;
        }
        string flatPath = Path.Combine(root, fileId);
        // When neither file exists, the sharded path is returned so the caller reports a missing
        // file rather than a missing blob.
        return File.Exists(flatPath) ? flatPath : shardedPath;
    }

    private static bool RunQuickCheck(SqliteConnection connection, IosContactsCallsDomainStats stats)
    {
        try
        {
            List<string> rows = new();
            using SqliteCommand command = connection.CreateCommand();
            // quick_check(1) returns at most one error row; a single "ok" row means the check
            // passed.
            command.CommandText = "PRAGMA quick_check(1)";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? string.Empty);
            }
            // A failing check keeps all returned rows joined with "; ", and no rows gives an empty
            // string. QuickCheckPassed on the stats then decides.
            stats.QuickCheckResult = rows.Count == 1 && string.Equals(rows[0], "ok", StringComparison.OrdinalIgnoreCase)
                ? "ok"
                : string.Join("; ", rows);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A "file is not a database" message is treated as a skipped check and parsing
            // continues. Any other query error is recorded as query_failed and then fails the
            // check below.
            if (ex.Message.IndexOf("file is not a database", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                stats.QuickCheckSkipped = true;
                stats.QuickCheckResult = "skipped(read_only_plaintext_snapshot): " + ex.Message;
                return true;
            }
            stats.QuickCheckResult = "query_failed: " + ex.Message;
        }

        // QuickCheckPassed is evaluated on the stats after QuickCheckResult has been set in either
        // branch above.
        if (!stats.QuickCheckPassed)
        {
            stats.ErrorReason = QuickCheckFailed + ": " + stats.QuickCheckResult;
            return false;
        }
        return true;
    }

    private static void RejectMissingTable(
        SqliteConnection connection,
        string tableName,
        IosContactsCallsDomainStats stats,
        string reason)
    {
        // The table name is concatenated into the SQL; here it is only ever one of the constant
        // table names. The whole count is added to RawRows and rejected in a single call.
        long rowCount = ReadScalarLong(connection, "SELECT COUNT(*) FROM " + tableName);
        stats.RawRows += rowCount;
        stats.Reject(reason, rowCount);
    }

    private static bool MissingColumns(List<string> columns, string[] required)
    {
        foreach (string value in required)
        {
            // Matching is case-insensitive, so "first" satisfies "FIRST"; the first missing name
            // returns true.
            if (!columns.Contains(value, StringComparer.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static string NormalizeLabel(string value)
    {
        string normalized = value.Trim();
        if (normalized.StartsWith("_$!<", StringComparison.Ordinal) &&
            normalized.EndsWith(">!$_", StringComparison.Ordinal))
        {
            // Strips the 4-character wrapper on both ends: "_$!<Mobile>!$_" (14 characters)
            // becomes Substring(4, 6) = "Mobile". The two markers cannot overlap, so the length is
            // never negative.
            normalized = normalized.Substring(4, normalized.Length - 8);
        }
        return normalized;
    }

    private static SqliteConnection OpenReadOnly(string path, bool pooling = true)
    {
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = pooling
        };
        // The caller owns the open connection and disposes it; Open throws if the file cannot be
        // opened, and that is caught by the calling parser.
        SqliteConnection connection = new(builder.ToString());
        connection.Open();
        return connection;
    }

    private static bool TableExists(SqliteConnection connection, string tableName)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Only real tables count, not views, and the name is compared exactly through the
        // parameter.
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name";
        command.Parameters.AddWithValue("@name", tableName);
        object? value = command.ExecuteScalar();
        return value != null && value != DBNull.Value && Convert.ToInt64(value, CultureInfo.InvariantCulture) > 0;
    }

    private static List<string> GetColumns(SqliteConnection connection, string tableName)
    {
        List<string> columns = new();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(" + tableName + ")";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(ReadString(reader, 1));
        }
        return columns;
    }

    private static long ReadScalarLong(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        object? value = command.ExecuteScalar();
        // An empty or NULL scalar reads as 0.
        return value is null or DBNull ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    private static long CountTableIfExists(SqliteConnection connection, string tableName)
    {
        return TableExists(connection, tableName) ? ReadScalarLong(connection, "SELECT COUNT(*) FROM " + tableName) : 0;
    }

    private static string ReadString(SqliteDataReader reader, int ordinal)
    {
        // NULL becomes an empty string so callers can Trim and check Length without null checks.
        if (reader.IsDBNull(ordinal))
        {
            return string.Empty;
        }
        object value = reader.GetValue(ordinal);
        string? text = value as string;
        if (text != null)
        {
            return text;
        }
        // BLOB values are decoded as UTF-8. Other types use invariant formatting, so integer 42
        // becomes "42".
        byte[]? bytes = value as byte[];
        if (bytes != null)
        {
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static long ReadInt64(SqliteDataReader reader, int ordinal)
    {
        // NULL reads as 0; a value that cannot convert throws, and the row loops catch that and
        // reject the row.
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    private static int ReadInt32(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    private static double ReadDouble(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each list must include every column its SELECT reads, because the check runs first and turns
    /// a missing column into a rejection instead of a query error.
    /// </summary>
    private static readonly string[] RequiredPersonColumns =
    [
        "ROWID", "FIRST", "LAST", "MIDDLE", "NICKNAME", "ORGANIZATION",
        "DEPARTMENT", "JOBTITLE", "NOTE", "CreationDate", "ModificationDate"
    ];

    private static readonly string[] RequiredValueColumns =
    [
        "record_id", "property", "label", "value"
    ];

    private static readonly string[] RequiredCallRecordColumns = [
        "Z_PK", "ZADDRESS", "ZDATE", "ZDURATION", "ZANSWERED", "ZORIGINATED"
    ];
}
