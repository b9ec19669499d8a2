/*
 * Recovers deleted messages, calendar events, reminders, bookmarks and note metadata from iOS
 * SQLite databases. Each parser runs on a temporary copy with its sidecar files and turns
 * recoverable errors into an unsuccessful report with a reason code instead of throwing.
 * ScanBackupDirectory finds the databases, first through the backup manifest and otherwise by
 * walking the folder, then tries fixed relative locations for anything still missing.
 * BuildBackupSummary then runs every parser on what was found. Each parser checks which tables and
 * columns exist, builds its SELECT only from the columns that are present, reads rows with
 * tolerant type conversion and turns Cocoa timestamps into Unix seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Carving;
using Microsoft.Data.Sqlite;

using Messages = Resources.Messages;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public static class IosLeappExtendedArtifactsParser
{
    /// <summary>
    /// Seconds added to a Cocoa reference-time value to get Unix seconds.
    /// </summary>
    private const double CocoaEpochOffset = 978307200d;
    /// <summary>
    /// Lower bound, inclusive, in Unix seconds. A converted value below it is treated as invalid
    /// and becomes 0.
    /// </summary>
    private const double MinUnixSeconds = 631152000d;
    /// <summary>
    /// Upper bound, exclusive, in Unix seconds. A converted value at or above it is treated as
    /// invalid and becomes 0.
    /// </summary>
    private const double MaxUnixSeconds = 4102444800d;
    /// <summary>
    /// A raw value whose magnitude reaches this is taken as nanoseconds rather than seconds. For
    /// example, 7e17 is divided by 1e9 to give 7e8 seconds before the epoch offset is added.
    /// </summary>
    private const double NanosecondThreshold = 1e14;
    /// <summary>
    /// The order matters: it sets the order of matched databases in ScanBackupDirectory's file list
    /// and the order in which default locations are tried. Each name is also the key used in
    /// DefaultLocations, in the matches dictionary and in BuildBackupSummary's lookups.
    /// </summary>
    private static readonly string[] ArtifactNames =
        [Messages.aBS(), Messages.aBs(), Messages.aaZ(), Messages.aBT()];
    /// <summary>
    /// Relative location of each artifact under the backup root, written with forward slashes.
    /// ScanBackupDirectory converts these to the platform separator, and ArtifactScore and
    /// PreferManifestArtifact compare candidate paths against them. The keys compare
    /// case-insensitively, so a file name found in different case still looks up its location.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultLocations = new(StringComparer.OrdinalIgnoreCase)
    {
        [Messages.aBS()] = Messages.aBx(),
        [Messages.aBs()] = Messages.aBw(),
        [Messages.aaZ()] = Messages.aBb(),
        [Messages.aBT()] = Messages.aBY()
    };

    /// <summary>
    /// Converts a raw Cocoa timestamp, in seconds or nanoseconds, to whole Unix seconds, returning
    /// 0 for non-finite or out-of-range input. For example, raw 700000000 gives 700000000 +
    /// 978307200 = 1678307200, which is in range and is returned. Raw -400000000 gives 578307200,
    /// which is below the minimum, so it returns 0.
    /// </summary>
    public static long CocoaToUnixSeconds(double raw)
    {
        if (double.IsNaN(raw) || double.IsInfinity(raw))
        {
            return 0;
        }

        // Nanosecond detection uses the absolute value, so large negative values are scaled too.
        var value = Math.Abs(raw) >= NanosecondThreshold ? raw / 1_000_000_000d : raw;
        var unix = value + CocoaEpochOffset;
        // The range is half-open: a result equal to MinUnixSeconds is kept, and one equal to
        // MaxUnixSeconds is rejected.
        if (unix is < MinUnixSeconds or >= MaxUnixSeconds)
        {
            return 0;
        }

        // Truncation drops the fractional seconds. Because an accepted value is always positive,
        // this equals rounding down.
        return (long)Math.Truncate(unix);
    }

    /// <summary>
    /// Keeps "no value" apart from a real time: null input stays null, and any value the main
    /// overload rejects (which it reports as 0) also becomes null. Only the reminders parser uses
    /// this overload, for its columns 5 and 6.
    /// </summary>
    private static long? CocoaToUnixSeconds(double? raw)
    {
        if (raw is null)
        {
            return null;
        }

        var converted = CocoaToUnixSeconds(raw.Value);
        return converted == 0 ? null : converted;
    }

    /// <summary>
    /// Builds one report row per entry in the deleted-message join table, joined to the message
    /// table and, where the schema allows, to handle, chat and attachment data. A missing message
    /// table, a missing join key column, or a query failure gives an unsuccessful report. A missing
    /// join table still succeeds, with zero messages and the snapshot row count. Items come back
    /// newest-deleted first.
    /// </summary>
    public static IosRecentDeletedSmsReport ParseSmsRecentlyDeleted(
        string smsDbPath,
        CancellationToken ct = default)
    {
        // A null or whitespace path throws at once. Every later problem is reported through the
        // returned report instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(smsDbPath, Messages.aBD());
        var diagnostics = new List<string>();
        var source = Path.GetFullPath(smsDbPath);
        // A missing file is reported with the Messages.xz() code, the same code BuildBackupSummary
        // uses when no database was matched at all.
        if (!File.Exists(source))
        {
            return EmptySms(source, Messages.xz(), diagnostics);
        }

        try
        {
            // The connection is opened ReadWrite on the copy, never on the source path. The report
            // still names the source so the caller sees the real location.
            return RecoveryUtilities.WithTemporaryCopy<IosRecentDeletedSmsReport>(source, copy =>
            {
                // Sidecars are copied before the connection opens, so SQLite reads them together
                // with the copied main file. CheckpointAfterSidecarCopy runs only when sidecars
                // were actually copied.
                var sidecarsCopied = RecoveryUtilities.CopySidecarFiles(source, copy);
                using var connection = RecoveryUtilities.OpenConnection(copy, SqliteOpenMode.ReadWrite);
                CheckpointAfterSidecarCopy(connection, sidecarsCopied, diagnostics);
                if (!TableExists(connection, Messages.fP()))
                {
                    diagnostics.Add(Messages.bGp());
                    return EmptySms(source, Messages.YP(), diagnostics);
                }

                // Without the join table, nothing marks a message as deleted. The report still
                // succeeds so the snapshot count can be returned.
                if (!TableExists(connection, Messages.bGQ()))
                {
                    diagnostics.Add(Messages.bGq());
                    return new IosRecentDeletedSmsReport(
                        source,
                        true,
                        null,
                        0,
                        0,
                        0,
                        CountSnapshotRows(connection, diagnostics),
                        [],
                        diagnostics);
                }

                // Column bGR() of the join table is required. Without it the query has nothing to
                // join on, so the parse fails with the YP() code.
                var deletedJoin = new TableReader(connection, Messages.bGQ());
                if (!deletedJoin.HasAllColumns(new[] { Messages.bGR() }))
                {
                    diagnostics.Add(Messages.bGr());
                    return EmptySms(source, Messages.YP(), diagnostics);
                }

                var message = new TableReader(connection, Messages.fP());
                var handle = TableExists(connection, Messages.BxK())
                    ? new TableReader(connection, Messages.BxK())
                    : null;
                var chat = TableExists(connection, Messages.uV())
                    ? new TableReader(connection, Messages.uV())
                    : null;
                var hasAttachments = TableExists(connection, Messages.bGS());
                // The handle join needs both the handle table and the message-side column bGs().
                // The chat join needs both the chat table and the join table's column aBf(). If
                // either side is missing, the join is left out and its output columns read as
                // Messages.yd().
                var hasHandle = handle is not null && message.HasAllColumns(new[] { Messages.bGs() });
                var hasChat = chat is not null && deletedJoin.HasAllColumns(new[] { Messages.aBf() });
                var sql = BuildSmsQuery(
                    deletedJoin,
                    message,
                    handle,
                    chat,
                    hasAttachments,
                    hasHandle,
                    hasChat);
                // A missing attachment table or message column SU() only adds a diagnostic. The
                // query still runs, and the affected output columns are filled with substitute
                // expressions.
                if (!hasAttachments)
                {
                    diagnostics.Add(Messages.bGT());
                }

                if (!message.HasAllColumns(new[] { Messages.SU() }))
                {
                    diagnostics.Add(Messages.bGt());
                }

                var messages = new List<IosRecentDeletedSmsItem>();
                var attachmentMessages = 0;
                var recoveredWithoutBody = 0;
                try
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = sql;
                    using var reader = command.ExecuteReader();
                    // The ordinals 0 to 13 follow the column list in BuildSmsQuery exactly, so
                    // adding or moving a column there means updating these reads. A cancellation
                    // exits through ThrowIfCancellationRequested, and that exception is not
                    // handled by this method's catch clauses.
                    while (reader.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        var deletedRaw = GetNullableDouble(reader, 0);
                        var rowId = GetNullableLong(reader, 1).GetValueOrDefault();
                        var chatId = GetNullableLong(reader, 2).GetValueOrDefault();
                        var joinDetail = GetString(reader, 3);
                        var dateRaw = GetNullableDouble(reader, 4);
                        var text = GetString(reader, 5) ?? string.Empty;
                        // Boolean flags treat any non-zero integer as true. A NULL or unparseable
                        // value reads as false.
                        var isFromMe = GetNullableLong(reader, 6).GetValueOrDefault() != 0;
                        var messageDetail = GetString(reader, 7);
                        var messageId = GetString(reader, 8);
                        var handleId = GetString(reader, 9);
                        var chatIdentifier = GetString(reader, 10) ?? string.Empty;
                        var chatName = GetString(reader, 11);
                        var hasAttachment = GetNullableLong(reader, 12).GetValueOrDefault() != 0;
                        var messageExtra = GetString(reader, 13);
                        if (hasAttachment)
                        {
                            attachmentMessages++;
                        }

                        // An empty body still produces an item. It is counted so the summary can
                        // tell how many recovered rows have no text.
                        if (text.Length == 0)
                        {
                            recoveredWithoutBody++;
                        }

                        messages.Add(new IosRecentDeletedSmsItem(
                            rowId,
                            messageId,
                            CocoaToUnixSeconds(deletedRaw.GetValueOrDefault()),
                            CocoaToUnixSeconds(dateRaw.GetValueOrDefault()),
                            isFromMe,
                            handleId,
                            chatIdentifier,
                            chatName,
                            text,
                            hasAttachment,
                            joinDetail,
                            messageDetail,
                            messageExtra,
                            chatId));
                    }
                }
                catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
                {
                    diagnostics.Add(Messages.bGU() + ex.GetType().Name);
                    return EmptySms(source, Messages.Ya(), diagnostics);
                }

                // Sorts newest deletion first. Items whose deletion time failed conversion carry 0
                // and therefore sink to the end.
                messages.Sort((a, b) => b.DeletedUnixSeconds.CompareTo(a.DeletedUnixSeconds));
                if (recoveredWithoutBody > 0)
                {
                    diagnostics.Add(recoveredWithoutBody.ToString() + Messages.bGu());
                }

                diagnostics.Add(Messages.bGV());
                // The snapshot count is taken after the main query and reported as the
                // orphaned-row figure. A failure there adds a diagnostic and gives 0, but does not
                // fail the report.
                var orphaned = CountSnapshotRows(connection, diagnostics);
                return new IosRecentDeletedSmsReport(
                    source,
                    true,
                    null,
                    messages.Count,
                    attachmentMessages,
                    recoveredWithoutBody,
                    orphaned,
                    messages,
                    diagnostics);
            }, false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            diagnostics.Add(Messages.aBd() + ex.GetType().Name);
            return EmptySms(source, Messages.Ya(), diagnostics);
        }
    }

    /// <summary>
    /// Always produces exactly 14 select expressions in a fixed order. Any column missing from its
    /// table becomes Messages.yd(), so the reader's ordinals stay valid for every schema variant.
    /// The handle and chat joins are appended only under the same flags that decide whether their
    /// columns are selected, so a selected column never refers to an alias that was not joined.
    /// </summary>
    private static string BuildSmsQuery(
        TableReader deletedJoin,
        TableReader message,
        TableReader? handle,
        TableReader? chat,
        bool hasAttachments,
        bool hasHandle,
        bool hasChat)
    {
        // Position 1 is the literal Messages.aBF() rather than a checked column, so the row id
        // does not depend on a column check. Position 12 uses Messages.aBK() when the attachment
        // table exists and Messages.o() when it does not.
        var columns = new List<string>
        {
            Raw(deletedJoin, Messages.aBE(), Messages.aBe()),
            Messages.aBF(),
            Raw(deletedJoin, Messages.aBE(), Messages.aBf()),
            Raw(deletedJoin, Messages.aBE(), Messages.aBG()),
            Raw(message, Messages.aBg(), Messages.yp()),
            Raw(message, Messages.aBg(), Messages.SU()),
            Raw(message, Messages.aBg(), Messages.aBH()),
            Raw(message, Messages.aBg(), Messages.aBh()),
            Raw(message, Messages.aBg(), Messages.aBI()),
            hasHandle && handle != null ? Raw(handle, Messages.aBi(), Messages.St()) : Messages.yd(),
            hasChat && chat != null ? Raw(chat, Messages.aBJ(), Messages.aBj()) : Messages.yd(),
            hasChat && chat != null ? Raw(chat, Messages.aBJ(), Messages.sP()) : Messages.yd(),
            hasAttachments ? Messages.aBK() : Messages.o(),
            Raw(message, Messages.aBg(), Messages.aBk())
        };
        // The pieces are added in a fixed order: select prefix, columns, main FROM and join,
        // optional handle join, optional chat join, then the closing clause from Messages.aBm().
        var sql = new StringBuilder(Messages.SG());
        sql.Append(string.Join(Messages.eU(), columns));
        sql.Append(Messages.aBL());
        if (hasHandle)
        {
            sql.Append(Messages.aBl());
        }

        if (hasChat)
        {
            sql.Append(Messages.aBM());
        }

        sql.Append(Messages.aBm());
        return sql.ToString();
    }

    /// <summary>
    /// Returns the qualified column expression (alias, Messages.yk(), column, Messages.nW()) when
    /// the table has that column, and Messages.yd() otherwise. Every query uses this so that
    /// missing columns never cause a SQL error.
    /// </summary>
    private static string Raw(TableReader table, string alias, string column)
    {
        return table.HasAllColumns(new[] { column })
            ? alias + Messages.yk() + column + Messages.nW()
            : Messages.yd();
    }

    /// <summary>
    /// Returns 0 when the snapshot table is absent or the count query fails, adding a diagnostic
    /// only in the failure case. The scalar goes through Convert.ToInt32 because SQLite returns
    /// counts as 64-bit integers.
    /// </summary>
    private static int CountSnapshotRows(SqliteConnection connection, List<string> diagnostics)
    {
        if (!TableExists(connection, Messages.aBN()))
        {
            return 0;
        }

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = Messages.aBn();
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            diagnostics.Add(Messages.aBO() + ex.GetType().Name);
            return 0;
        }
    }

    /// <summary>
    /// Follows the same copy, checkpoint and check skeleton as the message parser. It requires
    /// table bGv() and optionally joins the calendar table (when the item has column bFH()) and the
    /// store table (when the item has column bGx()). Output columns 0 to 10 are read by fixed
    /// ordinal; 3 and 4 are Cocoa times and 5 is the all-day flag. Any recoverable query error
    /// fails the whole report.
    /// </summary>
    public static IosCalendarReport ParseCalendar(
        string calendarDbPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(calendarDbPath, Messages.xZ());
        var diagnostics = new List<string>();
        var source = Path.GetFullPath(calendarDbPath);
        if (!File.Exists(source))
        {
            return EmptyCalendar(source, Messages.xz(), diagnostics);
        }

        try
        {
            return RecoveryUtilities.WithTemporaryCopy<IosCalendarReport>(source, copy =>
            {
                var sidecarsCopied = RecoveryUtilities.CopySidecarFiles(source, copy);
                using var connection = RecoveryUtilities.OpenConnection(copy, SqliteOpenMode.ReadWrite);
                CheckpointAfterSidecarCopy(connection, sidecarsCopied, diagnostics);
                if (!TableExists(connection, Messages.bGv()))
                {
                    diagnostics.Add(Messages.bGW());
                    return EmptyCalendar(source, Messages.YP(), diagnostics);
                }

                var item = new TableReader(connection, Messages.bGv());
                var calendar = TableExists(connection, Messages.bGw())
                    ? new TableReader(connection, Messages.bGw())
                    : null;
                var store = TableExists(connection, Messages.bGX())
                    ? new TableReader(connection, Messages.bGX())
                    : null;
                // Each join needs both the joined table and the item-side key column. The
                // null-forgiving operators below rely on these flags being true only when the
                // reader exists.
                var hasCalendars = calendar is not null && item.HasAllColumns(new[] { Messages.bFH() });
                var hasStores = store is not null && item.HasAllColumns(new[] { Messages.bGx() });
                // Column 0 is the literal Messages.bGY(), not a checked column. The key columns
                // bFH() and bGx() are also selected themselves, so the raw ids are still reported
                // when their join is skipped.
                var columns = new List<string>
                {
                    Messages.bGY(),
                    Raw(item, Messages.bGy(), Messages.NT()),
                    Raw(item, Messages.bGy(), Messages.BBH()),
                    Raw(item, Messages.bGy(), Messages.bGZ()),
                    Raw(item, Messages.bGy(), Messages.bGz()),
                    Raw(item, Messages.bGy(), Messages.bgA()),
                    Raw(item, Messages.bGy(), Messages.bFH()),
                    hasCalendars ? Raw(calendar!, Messages.bga(), Messages.XE()) : Messages.yd(),
                    Raw(item, Messages.bGy(), Messages.bGx()),
                    hasStores ? Raw(store!, Messages.bgB(), Messages.XE()) : Messages.yd(),
                    hasStores ? Raw(store!, Messages.bgB(), Messages.yP()) : Messages.yd()
                };
                var sql = new StringBuilder(Messages.SG());
                sql.Append(string.Join(Messages.eU(), columns));
                sql.Append(Messages.bgb());
                if (hasCalendars)
                {
                    sql.Append(Messages.bgC());
                }

                if (hasStores)
                {
                    sql.Append(Messages.bgc());
                }

                sql.Append(Messages.bgD());
                var events = new List<IosCalendarEventItem>();
                var allDayEvents = 0;
                try
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = sql.ToString();
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        // The all-day flag comes from ordinal 5 and is counted from the parsed
                        // item, so the count always matches the items.
                        var allDay = GetNullableLong(reader, 5).GetValueOrDefault() != 0;
                        var parsed = new IosCalendarEventItem(
                            GetNullableLong(reader, 0).GetValueOrDefault(),
                            GetString(reader, 1) ?? string.Empty,
                            GetString(reader, 2),
                            CocoaToUnixSeconds(GetNullableDouble(reader, 3).GetValueOrDefault()),
                            CocoaToUnixSeconds(GetNullableDouble(reader, 4).GetValueOrDefault()),
                            allDay,
                            GetNullableLong(reader, 6),
                            GetString(reader, 7),
                            GetNullableLong(reader, 8),
                            GetString(reader, 9),
                            GetString(reader, 10));
                        events.Add(parsed);
                        if (parsed.AllDay)
                        {
                            allDayEvents++;
                        }
                    }
                }
                catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
                {
                    diagnostics.Add(Messages.bFO() + ex.GetType().Name);
                    return EmptyCalendar(source, Messages.Ya(), diagnostics);
                }

                return new IosCalendarReport(
                    source,
                    true,
                    null,
                    events.Count,
                    allDayEvents,
                    events,
                    diagnostics);
            }, false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            diagnostics.Add(Messages.YA() + ex.GetType().Name);
            return EmptyCalendar(source, Messages.Ya(), diagnostics);
        }
    }

    /// <summary>
    /// Parses one reminders store. When table bgd() is missing, the result depends on whether table
    /// bgE() exists: if it does, both the generation and the failure reason are set to
    /// Messages.aBU(); if not, both are set to Messages.YP(). A successful parse reports generation
    /// Messages.aBu() with a null failure reason. ParseReminderStores depends on these exact codes
    /// when it merges stores.
    /// </summary>
    public static IosRemindersReport ParseReminders(
        string remindersDbPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remindersDbPath, Messages.aBo());
        var diagnostics = new List<string>();
        var source = Path.GetFullPath(remindersDbPath);
        if (!File.Exists(source))
        {
            return EmptyReminders(source, Messages.xz(), diagnostics);
        }

        try
        {
            return RecoveryUtilities.WithTemporaryCopy<IosRemindersReport>(source, copy =>
            {
                var sidecarsCopied = RecoveryUtilities.CopySidecarFiles(source, copy);
                using var connection = RecoveryUtilities.OpenConnection(copy, SqliteOpenMode.ReadWrite);
                CheckpointAfterSidecarCopy(connection, sidecarsCopied, diagnostics);
                if (!TableExists(connection, Messages.bgd()))
                {
                    if (TableExists(connection, Messages.bgE()))
                    {
                        diagnostics.Add(Messages.bge());
                        return new IosRemindersReport(
                            [source],
                            Messages.aBU(),
                            false,
                            Messages.aBU(),
                            0,
                            0,
                            0,
                            [],
                            diagnostics);
                    }

                    diagnostics.Add(Messages.bgF());
                    return new IosRemindersReport(
                        [source],
                        Messages.YP(),
                        false,
                        Messages.YP(),
                        0,
                        0,
                        0,
                        [],
                        diagnostics);
                }

                var reminder = new TableReader(connection, Messages.bgd());
                // Uses the expression bgf() when column aaC() exists and falls back to
                // Messages.SH() otherwise. The encrypted-notes parser uses the same choice.
                var idColumn = reminder.HasAllColumns(new[] { Messages.aaC() }) ? Messages.bgf() : Messages.SH();
                var columns = new List<string>
                {
                    idColumn,
                    Raw(reminder, Messages.YQ(), Messages.aap()),
                    Raw(reminder, Messages.YQ(), Messages.bgG()),
                    Raw(reminder, Messages.YQ(), Messages.bgg()),
                    Raw(reminder, Messages.YQ(), Messages.bgH()),
                    Raw(reminder, Messages.YQ(), Messages.bgh()),
                    Raw(reminder, Messages.YQ(), Messages.bgI()),
                    Raw(reminder, Messages.YQ(), Messages.bgi()),
                    Raw(reminder, Messages.YQ(), Messages.bgJ()),
                    Raw(reminder, Messages.YQ(), Messages.aak())
                };
                var reminders = new List<IosReminderItem>();
                var completed = 0;
                var markedForDeletion = 0;
                try
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = Messages.SG() + string.Join(Messages.eU(), columns) + Messages.bgj();
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        // Ordinals 3 and 4 use the non-nullable conversion, while 5 and 6 use the
                        // nullable overload so that absent or invalid times stay null. Ordinals 7
                        // to 9 are flags, where any non-zero value is true.
                        var parsed = new IosReminderItem(
                            GetNullableLong(reader, 0).GetValueOrDefault(),
                            GetString(reader, 1) ?? string.Empty,
                            GetString(reader, 2),
                            CocoaToUnixSeconds(GetNullableDouble(reader, 3).GetValueOrDefault()),
                            CocoaToUnixSeconds(GetNullableDouble(reader, 4).GetValueOrDefault()),
                            CocoaToUnixSeconds(GetNullableDouble(reader, 5)),
                            CocoaToUnixSeconds(GetNullableDouble(reader, 6)),
                            GetNullableLong(reader, 7).GetValueOrDefault() != 0,
                            GetNullableLong(reader, 8).GetValueOrDefault() != 0,
                            GetNullableLong(reader, 9).GetValueOrDefault() != 0);
                        reminders.Add(parsed);
                        // The completed and marked-for-deletion counts are taken from the parsed
                        // item's properties, so they always agree with the reminders returned.
                        if (parsed.Completed)
                        {
                            completed++;
                        }

                        if (parsed.MarkedForDeletion)
                        {
                            markedForDeletion++;
                        }
                    }
                }
                catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
                {
                    diagnostics.Add(Messages.bgK() + ex.GetType().Name);
                    return EmptyReminders(source, Messages.Ya(), diagnostics);
                }

                return new IosRemindersReport(
                    [source],
                    Messages.aBu(),
                    true,
                    null,
                    reminders.Count,
                    completed,
                    markedForDeletion,
                    reminders,
                    diagnostics);
            }, false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            diagnostics.Add(Messages.aBP() + ex.GetType().Name);
            return EmptyReminders(source, Messages.Ya(), diagnostics);
        }
    }

    /// <summary>
    /// Requires table bgk() and its column aRq(), which is the value read at ordinal 2. Every row
    /// read counts toward the total, but rows whose value there is empty or whitespace are only
    /// counted and never become items. For example, 10 rows with 3 blank give a total of 10, a
    /// blank count of 3 and 7 items.
    /// </summary>
    public static IosBookmarksReport ParseSafariBookmarks(
        string bookmarksDbPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bookmarksDbPath, Messages.aBp());
        var diagnostics = new List<string>();
        var source = Path.GetFullPath(bookmarksDbPath);
        if (!File.Exists(source))
        {
            return EmptyBookmarks(source, Messages.xz(), diagnostics);
        }

        try
        {
            return RecoveryUtilities.WithTemporaryCopy<IosBookmarksReport>(source, copy =>
            {
                var sidecarsCopied = RecoveryUtilities.CopySidecarFiles(source, copy);
                using var connection = RecoveryUtilities.OpenConnection(copy, SqliteOpenMode.ReadWrite);
                CheckpointAfterSidecarCopy(connection, sidecarsCopied, diagnostics);
                if (!TableExists(connection, Messages.bgk()))
                {
                    diagnostics.Add(Messages.bgL());
                    return EmptyBookmarks(source, Messages.YP(), diagnostics);
                }

                var item = new TableReader(connection, Messages.bgk());
                if (!item.HasAllColumns(new[] { Messages.aRq() }))
                {
                    diagnostics.Add(Messages.bgl());
                    return EmptyBookmarks(source, Messages.YP(), diagnostics);
                }

                var columns = new List<string>();
                // Column 0 is bFb() when column St() exists and Messages.SH() otherwise. The
                // remaining three go through Raw with alias bgM(), giving four columns in total.
                columns.Add(item.HasAllColumns(new[] { Messages.St() }) ? Messages.bFb() : Messages.SH());
                columns.Add(Raw(item, Messages.bgM(), Messages.XE()));
                columns.Add(Raw(item, Messages.bgM(), Messages.aRq()));
                columns.Add(Raw(item, Messages.bgM(), Messages.bgm()));
                var bookmarks = new List<IosBookmarkItem>();
                var totalRows = 0;
                var bookmarksWithoutUrl = 0;
                try
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = Messages.SG() + string.Join(Messages.eU(), columns) + Messages.bgN();
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        totalRows++;
                        var url = GetString(reader, 2) ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(url))
                        {
                            bookmarksWithoutUrl++;
                            continue;
                        }

                        bookmarks.Add(new IosBookmarkItem(
                            GetNullableLong(reader, 0).GetValueOrDefault(),
                            GetString(reader, 1) ?? string.Empty,
                            url,
                            GetNullableLong(reader, 3).GetValueOrDefault() != 0));
                    }
                }
                catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
                {
                    diagnostics.Add(Messages.bgn() + ex.GetType().Name);
                    return EmptyBookmarks(source, Messages.Ya(), diagnostics);
                }

                // The blank-row diagnostic is added only when at least one row was skipped, with
                // the count placed between the two message fragments.
                if (bookmarksWithoutUrl > 0)
                {
                    diagnostics.Add(Messages.bgO() + bookmarksWithoutUrl.ToString() + Messages.bgo());
                }

                return new IosBookmarksReport(
                    source,
                    true,
                    null,
                    totalRows,
                    bookmarksWithoutUrl,
                    bookmarks,
                    diagnostics);
            }, false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            diagnostics.Add(Messages.aBQ() + ex.GetType().Name);
            return EmptyBookmarks(source, Messages.Ya(), diagnostics);
        }
    }

    /// <summary>
    /// Requires table bGj(). If column bgP() is missing, the report still succeeds with zero notes.
    /// Otherwise it selects four expressions (the id, the JoinedColumn over aap/aai/aaJ, the bgq
    /// column and the JoinedColumn over aaK/bgQ) and reads the fourth as a Cocoa time.
    /// </summary>
    public static IosEncryptedNotesReport ParseEncryptedNotes(
        string noteStoreDbPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(noteStoreDbPath, Messages.aag());
        var diagnostics = new List<string>();
        var source = Path.GetFullPath(noteStoreDbPath);
        if (!File.Exists(source))
        {
            return EmptyNotes(source, Messages.xz(), diagnostics);
        }

        try
        {
            return RecoveryUtilities.WithTemporaryCopy<IosEncryptedNotesReport>(source, copy =>
            {
                var sidecarsCopied = RecoveryUtilities.CopySidecarFiles(source, copy);
                using var connection = RecoveryUtilities.OpenConnection(copy, SqliteOpenMode.ReadWrite);
                CheckpointAfterSidecarCopy(connection, sidecarsCopied, diagnostics);
                if (!TableExists(connection, Messages.bGj()))
                {
                    diagnostics.Add(Messages.bGK());
                    return EmptyNotes(source, Messages.YP(), diagnostics);
                }

                var table = new TableReader(connection, Messages.bGj());
                if (!table.HasAllColumns(new[] { Messages.bgP() }))
                {
                    diagnostics.Add(Messages.bgp());
                    return new IosEncryptedNotesReport(
                        source,
                        true,
                        null,
                        0,
                        [],
                        diagnostics);
                }

                var body = JoinedColumn(table, Messages.YQ(), new[] { Messages.aap(), Messages.aai(), Messages.aaJ() });
                var body2 = JoinedColumn(table, Messages.YQ(), new[] { Messages.aaK(), Messages.bgQ() });
                var snippet = Raw(table, Messages.YQ(), Messages.bgq());
                // The select order fixes the reader ordinals: 0 is the id, 1 the first joined
                // expression, 2 the snippet column and 3 the second joined expression.
                var sql = Messages.SG()
                    + (table.HasAllColumns(new[] { Messages.aaC() }) ? Messages.bgf() : Messages.SH())
                    + Messages.eU() + body + Messages.eU() + snippet + Messages.eU() + body2 + Messages.bgR();
                var notes = new List<IosEncryptedNoteItem>();
                try
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = sql;
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        notes.Add(new IosEncryptedNoteItem(
                            GetNullableLong(reader, 0).GetValueOrDefault(),
                            GetString(reader, 1),
                            GetString(reader, 2),
                            CocoaToUnixSeconds(GetNullableDouble(reader, 3).GetValueOrDefault())));
                    }
                }
                catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
                {
                    diagnostics.Add(Messages.bgr() + ex.GetType().Name);
                    return EmptyNotes(source, Messages.Ya(), diagnostics);
                }

                // On success, two diagnostics are always added: one with the note count and one
                // fixed message, even when the count is zero.
                diagnostics.Add(Messages.yF() + notes.Count.ToString() + Messages.bgS());
                diagnostics.Add(Messages.bgs());
                return new IosEncryptedNotesReport(
                    source,
                    true,
                    null,
                    notes.Count,
                    notes,
                    diagnostics);
            }, false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            diagnostics.Add(Messages.aBq() + ex.GetType().Name);
            return EmptyNotes(source, Messages.Ya(), diagnostics);
        }
    }

    /// <summary>
    /// Combines whichever candidate columns exist into one expression. With none it returns
    /// Messages.yd(), with one it returns that qualified column alone, and with more it wraps them,
    /// separated by Messages.eU(), between Messages.aBR() and Messages.cr(). For example, three
    /// candidates with two present give aBR + first + eU + second + cr.
    /// </summary>
    private static string JoinedColumn(TableReader table, string alias, params string[] columns)
    {
        var available = columns
            .Where(column => table.HasAllColumns(new[] { column }))
            .Select(column => alias + Messages.yk() + column + Messages.nW())
            .ToArray();
        return available.Length switch
        {
            0 => Messages.yd(),
            1 => available[0],
            _ => Messages.aBR() + string.Join(Messages.eU(), available) + Messages.cr()
        };
    }

    /// <summary>
    /// Finds each artifact database under a backup root and then runs all parsers through
    /// BuildBackupSummary. The provider code records how discovery happened. A missing root gives
    /// Messages.aBr(). Manifest discovery sets Messages.aaW(). Directory walking uses
    /// Messages.aaV(), which is also the fallback when the manifest probe throws a recoverable
    /// error.
    /// </summary>
    public static IosLeappArtifactsReport ScanBackupDirectory(
        string iosBackupRoot,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(iosBackupRoot, Messages.aau());
        var diagnostics = new List<string>();
        var root = Path.GetFullPath(iosBackupRoot);
        var matches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var reminderStores = new List<string>();
        var provider = Messages.aaV();
        // With no root folder, BuildBackupSummary gets empty matches and no stores, so every
        // parser section comes back unsuccessful without any file being opened.
        if (!Directory.Exists(root))
        {
            diagnostics.Add(Messages.aax());
            return BuildBackupSummary(root, Messages.aBr(), Array.Empty<string>(), matches, reminderStores, diagnostics, ct);
        }

        // When the manifest probe succeeds but finds its table missing, the provider stays aaW().
        // In that case the directory walk is skipped and only the default locations below can
        // supply files.
        if (File.Exists(Path.Combine(root, Messages.aav())))
        {
            provider = Messages.aaW();
            try
            {
                ProbeManifestDatabase(root, matches, reminderStores, diagnostics, ct);
            }
            catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
            {
                diagnostics.Add(Messages.aaw() + ex.GetType().Name);
                provider = Messages.aaV();
            }
        }
        else
        {
            diagnostics.Add(Messages.aaX());
        }

        // This is a string comparison with the fallback code. It runs the walk both when there is
        // no manifest and when the manifest probe failed.
        if (provider == Messages.aaV())
        {
            ProbeDirectoryTree(root, matches, reminderStores, diagnostics, ct);
        }

        // Default locations are tried only for names still unmatched, so a manifest or walk result
        // always takes precedence over the fixed path.
        foreach (var file in ArtifactNames)
        {
            if (!matches.ContainsKey(file))
            {
                var candidate = Path.Combine(root, DefaultLocations[file].Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(candidate))
                {
                    matches[file] = candidate;
                }
            }
        }

        foreach (var file in ArtifactNames)
        {
            if (!matches.ContainsKey(file))
            {
                diagnostics.Add(file + Messages.aaY());
            }
        }

        // Reminder stores are sorted ordinally so the file list and the merged diagnostics come
        // out in a stable order, whatever order discovery produced.
        reminderStores.Sort(StringComparer.Ordinal);
        // Matched artifacts come first in ArtifactNames order, followed by all reminder stores.
        var artifacts = ArtifactNames.Where(matches.ContainsKey).Select(file => matches[file])
            .Concat(reminderStores)
            .ToArray();
        return BuildBackupSummary(root, provider, artifacts, matches, reminderStores, diagnostics, ct);
    }

    /// <summary>
    /// Runs each parser only when its artifact was matched. An unmatched artifact gets an empty
    /// report with an empty path, the Messages.xz() code and its own new diagnostics list, separate
    /// from the scan diagnostics. Reminders always go through ParseReminderStores, which handles an
    /// empty store list itself. The parsers run one after another with the same token.
    /// </summary>
    private static IosLeappArtifactsReport BuildBackupSummary(
        string root,
        string provider,
        IReadOnlyList<string> sqliteFiles,
        IReadOnlyDictionary<string, string> matches,
        IReadOnlyList<string> reminderStores,
        List<string> diagnostics,
        CancellationToken ct)
    {
        var sms = matches.TryGetValue(Messages.aBS(), out var smsPath)
            ? ParseSmsRecentlyDeleted(smsPath, ct)
            : EmptySms(string.Empty, Messages.xz(), new List<string>());
        var calendar = matches.TryGetValue(Messages.aBs(), out var calendarPath)
            ? ParseCalendar(calendarPath, ct)
            : EmptyCalendar(string.Empty, Messages.xz(), new List<string>());
        var reminders = ParseReminderStores(reminderStores, ct);
        var bookmarks = matches.TryGetValue(Messages.aBT(), out var bookmarksPath)
            ? ParseSafariBookmarks(bookmarksPath, ct)
            : EmptyBookmarks(string.Empty, Messages.xz(), new List<string>());
        var notes = matches.TryGetValue(Messages.aaZ(), out var notesPath)
            ? ParseEncryptedNotes(notesPath, ct)
            : EmptyNotes(string.Empty, Messages.xz(), new List<string>());
        return new IosLeappArtifactsReport(
            root,
            provider,
            sqliteFiles,
            sms,
            calendar,
            reminders,
            bookmarks,
            notes,
            diagnostics);
    }

    /// <summary>
    /// Merges several reminder stores into one report. It succeeds if at least one store parsed,
    /// summing counts and combining reminders only from the stores that succeeded, sorted
    /// newest-modified first. For example, store A succeeds with 5 reminders (2 completed) and
    /// store B fails with YP(): the merged report succeeds with generation aBu(), a null failure, 5
    /// reminders and 2 completed.
    /// </summary>
    private static IosRemindersReport ParseReminderStores(
        IReadOnlyList<string> storePaths,
        CancellationToken ct)
    {
        if (storePaths.Count == 0)
        {
            return EmptyReminders(string.Empty, Messages.xz(), new List<string>());
        }

        var parsedStores = storePaths.Select(path => ParseReminders(path, ct)).ToArray();
        var succeededStores = parsedStores.Where(store => store.Succeeded).ToArray();
        var diagnostics = new List<string>();
        foreach (var store in parsedStores)
        {
            // Each store's diagnostics are prefixed with its file name and Messages.kl() only when
            // there is more than one store. A store with no recorded path is labelled
            // Messages.aBt().
            var source = store.DatabasePaths.Count > 0
                ? FileScanner.GetFileName(store.DatabasePaths[0])
                : Messages.aBt();
            foreach (var diagnostic in store.Diagnostics)
            {
                diagnostics.Add(parsedStores.Length > 1
                    ? source + Messages.kl() + diagnostic
                    : diagnostic);
            }
        }

        var reminders = succeededStores
            .SelectMany(store => store.Reminders)
            .OrderByDescending(reminder => reminder.ModifiedUnixSeconds)
            .ToArray();
        // When no store succeeded, the generation is aBU() if any store reported it and otherwise
        // the first store's value. The failure reason, by contrast, is aBU() only when every store
        // reported it. Since the store list is sorted, "first" means the ordinally smallest path.
        var generation = succeededStores.Length != 0
            ? Messages.aBu()
            : parsedStores.Any(store => store.StoreGeneration == Messages.aBU())
                ? Messages.aBU()
                : parsedStores[0].StoreGeneration;
        string? failure = succeededStores.Length != 0
            ? null
            : parsedStores.All(store => store.FailureReason == Messages.aBU())
                ? Messages.aBU()
                : parsedStores[0].FailureReason;
        return new IosRemindersReport(
            parsedStores.SelectMany(store => store.DatabasePaths).ToArray(),
            generation,
            succeededStores.Length != 0,
            failure,
            succeededStores.Sum(store => store.TotalCount),
            succeededStores.Sum(store => store.CompletedCount),
            succeededStores.Sum(store => store.MarkedForDeletionCount),
            reminders,
            diagnostics);
    }

    /// <summary>
    /// Reads a temporary read-only copy of the manifest database and resolves each row to a file on
    /// disk. Rows that look like reminder stores are collected without duplicates. Each artifact
    /// name keeps its highest-scoring path, with ties going to the ordinally smaller resolved path,
    /// so the result does not depend on row order. Query errors are left to propagate to
    /// ScanBackupDirectory.
    /// </summary>
    private static void ProbeManifestDatabase(
        string root,
        Dictionary<string, string> matches,
        List<string> reminderStores,
        List<string> diagnostics,
        CancellationToken ct)
    {
        RecoveryUtilities.WithTemporaryCopy<bool>(Path.Combine(root, Messages.aav()), manifestPath =>
        {
            using var connection = RecoveryUtilities.OpenConnection(manifestPath, SqliteOpenMode.ReadOnly);
            if (!TableExists(connection, Messages.apO()))
            {
                diagnostics.Add(Messages.bgT());
                return true;
            }

            using var command = connection.CreateCommand();
            command.CommandText = Messages.bgt();
            using var reader = command.ExecuteReader();
            var bestByName = new Dictionary<string, (int Score, string Path)>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                // Ordinal 0 is the file id and ordinal 2 the relative path, and both are required.
                // A NULL domain at ordinal 1 is read as empty, which only affects the notes
                // scoring rule.
                if (reader.IsDBNull(0) || reader.IsDBNull(2))
                {
                    continue;
                }

                var fileId = reader.GetString(0);
                var domain = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                // Backslashes are normalised so name extraction and scoring compare against the
                // forward-slash forms used in DefaultLocations.
                var relative = reader.GetString(2).Replace('\\', '/');
                var fileName = FileScanner.GetFileName(relative);
                var resolved = ResolveBlobPath(root, fileId, relative);
                // Entries with no file on disk, either as a hashed blob or at the relative path,
                // are skipped, so only existing paths can become matches.
                if (resolved is null)
                {
                    continue;
                }

                if (IsReminderStore(relative, fileName))
                {
                    if (!reminderStores.Contains(resolved, StringComparer.Ordinal))
                    {
                        reminderStores.Add(resolved);
                    }
                }
                else if (ArtifactNames.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                {
                    var score = ArtifactScore(fileName, relative, domain);
                    if (!bestByName.TryGetValue(fileName, out var current)
                        || score > current.Score
                        || (score == current.Score && string.CompareOrdinal(resolved, current.Path) < 0))
                    {
                        bestByName[fileName] = (score, resolved);
                    }
                }
            }

            // Matches are written only after the whole result set is read, so an exception partway
            // through leaves matches unchanged. Reminder stores already added stay in their list.
            foreach (var entry in bestByName)
            {
                matches[entry.Key] = entry.Value.Path;
            }

            return true;
        }, true);
    }

    /// <summary>
    /// Walks the backup folder, collecting reminder stores without duplicates and keeping one path
    /// per artifact name as chosen by PreferManifestArtifact. Results overwrite any entries already
    /// in matches.
    /// </summary>
    private static void ProbeDirectoryTree(
        string root,
        Dictionary<string, string> matches,
        List<string> reminderStores,
        List<string> diagnostics,
        CancellationToken ct)
    {
        var candidates = FileScanner.EnumerateFiles(
            root,
            (_, relativePath) =>
            {
                var fileName = FileScanner.GetFileName(relativePath);
                return ArtifactNames.Contains(fileName, StringComparer.OrdinalIgnoreCase)
                    || IsReminderStore(relativePath, fileName);
            },
            ct,
            diagnostics,
            12,
            200000);
        var preferred = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            var fileName = FileScanner.GetFileName(candidate.RelativePath);
            if (IsReminderStore(candidate.RelativePath, fileName))
            {
                if (!reminderStores.Contains(candidate.FullPath, StringComparer.Ordinal))
                {
                    reminderStores.Add(candidate.FullPath);
                }

                continue;
            }

            // Using the canonical spelling from ArtifactNames keeps dictionary keys consistent
            // with DefaultLocations and BuildBackupSummary, whatever case the file has on disk.
            var artifactName = ArtifactNames.FirstOrDefault(
                name => string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase));
            if (artifactName is null)
            {
                continue;
            }

            if (!preferred.TryGetValue(artifactName, out var current) || PreferManifestArtifact(candidate, current, artifactName))
            {
                preferred[artifactName] = candidate;
            }
        }

        foreach (var entry in preferred)
        {
            matches[entry.Key] = entry.Value.FullPath;
        }
    }

    /// <summary>
    /// Decides whether candidate should replace current. First comes an exact match with the
    /// artifact's default location, then the shorter relative path, then the ordinally smaller
    /// path. For example, "x/y/name" and "name" with neither at the default location: the shorter
    /// "name" wins.
    /// </summary>
    private static bool PreferManifestArtifact(FileEntry candidate, FileEntry current, string artifactName)
    {
        DefaultLocations.TryGetValue(artifactName, out var expected);
        var candidatePreferred = expected != null
            && candidate.RelativePath.Equals(expected, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        var currentPreferred = expected != null
            && current.RelativePath.Equals(expected, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        if (candidatePreferred != currentPreferred)
        {
            return candidatePreferred > currentPreferred;
        }

        if (candidate.RelativePath.Length != current.RelativePath.Length)
        {
            return candidate.RelativePath.Length < current.RelativePath.Length;
        }

        return string.CompareOrdinal(candidate.RelativePath, current.RelativePath) < 0;
    }

    /// <summary>
    /// A file counts as a reminder store only if its name ends with Messages.To() and either its
    /// relative path contains Messages.aBV() or its name starts with Messages.aBv(). All
    /// comparisons ignore case.
    /// </summary>
    private static bool IsReminderStore(string relativePath, string fileName)
    {
        if (!fileName.EndsWith(Messages.To(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (relativePath.Contains(Messages.aBV(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return fileName.StartsWith(Messages.aBv(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the hashed-blob layout first: a file id of at least two hex characters maps to root,
    /// its first two characters, then the full id, so "ab12…" resolves to root/ab/ab12…. If that
    /// file is absent, or the id is not hex, it tries the relative path under root. It returns null
    /// when neither exists.
    /// </summary>
    private static string? ResolveBlobPath(string root, string fileId, string relative)
    {
        if (fileId.Length >= 2 && fileId.All(char.IsAsciiHexDigit))
        {
            var blobPath = Path.Combine(root, fileId.Substring(0, 2), fileId);
            if (File.Exists(blobPath))
            {
                return blobPath;
            }
        }

        var relativePath = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(relativePath) ? relativePath : null;
    }

    /// <summary>
    /// Scores a manifest entry for choosing among same-named files. The calendar name scores 3 at
    /// either aBW() or aBw(). The notes name scores 3 when its path equals aaZ() or its domain
    /// contains aBX(). Otherwise a name scores 3 at its default location and 1 when its path ends
    /// with Messages.EN() plus the name. Names without a default location score 0.
    /// </summary>
    private static int ArtifactScore(string fileName, string relative, string domain = "")
    {
        if (fileName.Equals(Messages.aBs(), StringComparison.OrdinalIgnoreCase)
            && (relative.Equals(Messages.aBW(), StringComparison.OrdinalIgnoreCase)
                || relative.Equals(Messages.aBw(), StringComparison.OrdinalIgnoreCase)))
        {
            return 3;
        }

        if (fileName.Equals(Messages.aaZ(), StringComparison.OrdinalIgnoreCase)
            && (relative.Equals(Messages.aaZ(), StringComparison.OrdinalIgnoreCase)
                || domain.Contains(Messages.aBX(), StringComparison.OrdinalIgnoreCase)))
        {
            return 3;
        }

        if (!DefaultLocations.TryGetValue(fileName, out var expectedLocation))
        {
            return 0;
        }

        if (relative.Equals(expectedLocation, StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        return relative.EndsWith(Messages.EN() + fileName, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    /// <summary>
    /// Runs RecoveryUtilities.VerifyDatabase only when sidecar files were copied. A recoverable
    /// failure is recorded as a diagnostic and the parse goes on with whatever the copy holds.
    /// </summary>
    private static void CheckpointAfterSidecarCopy(
        SqliteConnection connection,
        bool sidecarsCopied,
        List<string> diagnostics)
    {
        if (!sidecarsCopied)
        {
            return;
        }

        try
        {
            RecoveryUtilities.VerifyDatabase(connection);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            diagnostics.Add(Messages.yJ() + ex.GetType().Name);
        }
    }

    /// <summary>
    /// The table name is bound as a parameter rather than concatenated into the SQL. Existence
    /// means the query returned a row. A row whose first value is NULL still counts, because
    /// ExecuteScalar returns DBNull.Value, not null, in that case.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, string name)
    {
        using var command = connection.CreateCommand();
        command.CommandText = Messages.yj();
        command.Parameters.AddWithValue(Messages.yK(), name);
        return command.ExecuteScalar() != null;
    }

    /// <summary>
    /// An ordinal past the field count gives null instead of throwing. Blobs become uppercase hex
    /// text, and numbers are formatted with the invariant culture, so 1.5 reads as "1.5" on every
    /// system locale.
    /// </summary>
    private static string? GetString(SqliteDataReader reader, int ordinal)
    {
        if (ordinal < 0 || ordinal >= reader.FieldCount || reader.IsDBNull(ordinal))
        {
            return null;
        }

        return reader.GetValue(ordinal) switch
        {
            string text => text,
            byte[] bytes => Convert.ToHexString(bytes),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            { } value => value.ToString(),
            _ => null
        };
    }

    /// <summary>
    /// Accepts any integer type, doubles within long range (the cast truncates toward zero, so 3.9
    /// gives 3) and text. Text is parsed as an integer first, then as a float, so "12" gives 12 and
    /// "1e3" gives 1000. Anything else, including blobs, gives null.
    /// </summary>
    private static long? GetNullableLong(SqliteDataReader reader, int ordinal)
    {
        if (ordinal < 0 || ordinal >= reader.FieldCount || reader.IsDBNull(ordinal))
        {
            return null;
        }

        return reader.GetValue(ordinal) switch
        {
            long longValue => longValue,
            int intValue => intValue,
            short shortValue => shortValue,
            byte byteValue => byteValue,
            double doubleValue when doubleValue >= long.MinValue && doubleValue <= long.MaxValue => (long)doubleValue,
            string text when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLong) => parsedLong,
            string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDouble)
                && parsedDouble >= long.MinValue
                && parsedDouble <= long.MaxValue => (long)parsedDouble,
            _ => null
        };
    }

    /// <summary>
    /// Integers are widened to double and text is parsed with the invariant culture. Other types,
    /// such as blobs, give null rather than throwing.
    /// </summary>
    private static double? GetNullableDouble(SqliteDataReader reader, int ordinal)
    {
        if (ordinal < 0 || ordinal >= reader.FieldCount || reader.IsDBNull(ordinal))
        {
            return null;
        }

        return reader.GetValue(ordinal) switch
        {
            double doubleValue => doubleValue,
            long longValue => longValue,
            int intValue => intValue,
            string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>
    /// The code passed as provider fills the position that successful reports leave null, and the
    /// success flag is false.
    /// </summary>
    private static IosRecentDeletedSmsReport EmptySms(string path, string provider, List<string> diagnostics)
    {
        return new IosRecentDeletedSmsReport(path, false, provider, 0, 0, 0, 0, [], diagnostics);
    }

    private static IosCalendarReport EmptyCalendar(string path, string provider, List<string> diagnostics)
    {
        return new IosCalendarReport(path, false, provider, 0, 0, [], diagnostics);
    }

    /// <summary>
    /// An empty path gives an empty path list, so merged reports never contain blank entries. The
    /// code is used as both the store generation and the failure reason.
    /// </summary>
    private static IosRemindersReport EmptyReminders(string path, string provider, List<string> diagnostics)
    {
        return new IosRemindersReport(
            string.IsNullOrEmpty(path) ? [] : [path],
            provider,
            false,
            provider,
            0,
            0,
            0,
            [],
            diagnostics);
    }

    private static IosBookmarksReport EmptyBookmarks(string path, string provider, List<string> diagnostics)
    {
        return new IosBookmarksReport(path, false, provider, 0, 0, [], diagnostics);
    }

    private static IosEncryptedNotesReport EmptyNotes(string path, string provider, List<string> diagnostics)
    {
        return new IosEncryptedNotesReport(path, false, provider, 0, [], diagnostics);
    }
}
