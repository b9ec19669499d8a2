/*
 * Finds Android artefact databases under a directory tree and turns each one into a report record.
 * ScanDirectory picks files by name and package segment, then BuildReport sorts them into
 * categories and calls ParseCalendar, ParseDownloads, ParseBrowserHistory and ParseGalleryTrash.
 * Every parser follows the same order: copy the source, copy sidecars, open the copy, verify it,
 * check the table, build a column list, then read rows by ordinal through ReadInt64 and
 * ReadString. Timestamps pass through the two converters into Unix seconds. Each call collects its
 * own failures list, hands it to the helpers and returns it inside the report; the scan keeps a
 * separate list for its own lines.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Carving;
using Microsoft.Data.Sqlite;
using Messages = global::Resources.Messages;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// Parsers for Android SQLite artefacts: calendar events, downloads,
/// browser history and gallery trash. Every parser works on a temporary
/// copy of the database and fails soft: a missing file, a missing table
/// or a recoverable SQLite error yields a report with a FailureReason and
/// zero items rather than an exception.
/// </summary>
public static class AndroidLeappExtendedArtifactsParser
{
    /// <summary>
    /// Seconds between 1601-01-01 UTC (WebKit epoch) and 1970-01-01 UTC.
    /// </summary>
    public const long WebKitEpochOffsetSeconds = 11_644_473_600L;

    /// <summary>
    /// Sane-range guard: 1990-01-01 to 2100-01-01 in Unix seconds.
    /// </summary>
    private const long epochFloorSeconds = 631_152_000L;
    private const long epochCeilingSeconds = 4_102_444_800L;

    /// <summary>
    /// Values at or above this magnitude are treated as milliseconds.
    /// </summary>
    private const long millisecondMagnitudeThreshold = 100_000_000_000L;

    /// <summary>Microseconds-to-seconds divisor.</summary>
    private const int microsecondsPerSecond = 1_000_000;

    /// <summary>
    /// Only ParseGalleryTrashGooglePhotos uses these. Their order matters: for each table, the
    /// first candidate column present becomes the trash flag, and the scan stops at the first table
    /// that has any of them.
    /// </summary>
    private static readonly string[] TrashColumnCandidates =
    {
        Messages.yL(), Messages.yl(), Messages.yM(), Messages.ym(), Messages.yN()
    };

    /// <summary>
    /// Converts (microseconds since 1601-01-01 UTC) → Unix-seconds.
    /// Returns 0 when the value is missing/zero or falls outside the
    /// sane range after the conversion.
    /// </summary>
    public static long WebKitMicrosToUnixSeconds(long micros)
    {
        // Zero and negative values are treated as absent. They return the same 0 sentinel as
        // out-of-range results, so callers cannot tell the two apart.
        if (micros <= 0L)
        {
            return 0L;
        }
        // Integer division truncates the sub-second part before the epoch shift. Example:
        // 13_300_000_000_000_000 micros gives 13_300_000_000 s, minus 11_644_473_600 is
        // 1_655_526_400.
        var unixSeconds = micros / microsecondsPerSecond - WebKitEpochOffsetSeconds;
        // The range is half-open: the floor itself is accepted and the ceiling is rejected. A
        // value that is in fact milliseconds lands far above the ceiling and so yields 0.
        if (unixSeconds < epochFloorSeconds || unixSeconds >= epochCeilingSeconds)
        {
            return 0L;
        }
        return unixSeconds;
    }

    /// <summary>
    /// Converts (Unix-millis OR Unix-seconds) → Unix-seconds with the
    /// same sane-range gate. The unit is picked by magnitude.
    /// </summary>
    public static long? UnixMillisToUnixSeconds(long? millis)
    {
        // Null, zero and negative inputs all become null, so a 0 stored in a nullable column never
        // turns into 1970.
        if (!millis.HasValue || millis.Value <= 0L)
        {
            return null;
        }
        var raw = millis.Value;
        // The ternary is typed double, so both branches compare as doubles. Example:
        // 1_655_526_400_000 is at or above 100_000_000_000, so it becomes 1_655_526_400.0 seconds.
        // 1_655_526_400 is below the threshold and is kept as seconds.
        var seconds = raw >= millisecondMagnitudeThreshold ? raw / 1000.0 : raw;
        // Values just under the threshold, such as 99_999_999_999, are taken as seconds and fail
        // here because they exceed the ceiling. Small millisecond counts likewise fall below the
        // floor and are dropped.
        if (seconds < epochFloorSeconds || seconds >= epochCeilingSeconds)
        {
            return null;
        }
        // Drops the fractional part left by the millisecond division. Example: 1_655_526_400_999
        // ms becomes 1_655_526_400.999 and then 1_655_526_400.
        return (long)Math.Truncate(seconds);
    }

    /// <summary>
    /// Maps the 0 sentinel returned by WebKitMicrosToUnixSeconds to null, so a bad or missing visit
    /// time reads as absent in the item.
    /// </summary>
    private static long? NullIfZero(long value)
    {
        return value == 0L ? null : value;
    }

    /// <summary>
    /// Reads every row of the events table into items and counts those whose Deleted property is
    /// true. A missing file, a missing table or a recoverable error at any stage returns a report
    /// with Succeeded false and zero items. Cancellation is checked once per row.
    /// </summary>
    public static AndroidCalendarReport ParseCalendar(string calendarDbPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(calendarDbPath);
        var failures = new List<string>();
        // The full path is used both for the existence check and as the Path recorded in every
        // report this call returns, including the failure ones.
        var path = Path.GetFullPath(calendarDbPath);
        // Returns before any copy is attempted. The reason is Messages.xz, and the failures list
        // stays empty.
        if (!File.Exists(path))
        {
            return EmptyCalendarReport(path, Messages.xz(), failures);
        }

        try
        {
            // All database work happens inside this callback on the copy the utility supplies. The
            // source path is only passed on to CopySidecarFiles and stored in the report.
            return RecoveryUtilities.WithTemporaryCopy<AndroidCalendarReport>(path, copy =>
            {
                // The returned flag decides whether VerifyCopiedDatabase runs. When it is false,
                // the verification step is skipped entirely.
                var wasCopied = RecoveryUtilities.CopySidecarFiles(path, copy);
                // The ReadWrite mode applies to the path handed to the callback, not to the source
                // path.
                using var conn = RecoveryUtilities.OpenConnection(copy, SqliteOpenMode.ReadWrite);
                // A failed verification only adds a line to failures. Parsing continues, and any
                // real read problem surfaces later through the catch blocks.
                VerifyCopiedDatabase(conn, wasCopied, failures);

                // Without the events table there is nothing to read. A missing-table line is
                // added, and the report carries the Messages.YP reason.
                if (!HasTable(conn, Messages.bFf()))
                {
                    failures.Add(Messages.bFG());
                    return EmptyCalendarReport(path, Messages.YP(), failures);
                }

                // TableReader is built once per table, so the HasAllColumns checks below all probe
                // the same table's columns.
                var events = new TableReader(conn, Messages.bFf());
                // The second table is optional. When it is absent, calendars stays null and no
                // join is attempted.
                var calendars = HasTable(conn, Messages.bFg()) ? new TableReader(conn, Messages.bFg()) : null;
                // The join needs both the second table and the linking column in the events table.
                // If either is missing, the last two select slots get placeholders.
                var joinCalendars = calendars != null && events.HasAllColumns(new[] { Messages.bFH() });

                // Each entry fills a fixed ordinal from 0 to 11 that the row mapping below reads
                // by position. ColumnOrNull puts the Messages.yd placeholder where a column is
                // missing, so later ordinals never shift across schema variants.
                var columnsBuilder = new List<string>
                {
                    events.HasAllColumns(new[] { Messages.YU() }) ? Messages.bFI() : Messages.bFh(),
                    ColumnOrNull(events, Messages.bFi(), Messages.XE()),
                    ColumnOrNull(events, Messages.bFi(), Messages.BBH()),
                    ColumnOrNull(events, Messages.bFi(), Messages.bFJ()),
                    ColumnOrNull(events, Messages.bFi(), Messages.bFj()),
                    ColumnOrNull(events, Messages.bFi(), Messages.bFK()),
                    ColumnOrNull(events, Messages.bFi(), Messages.bFk()),
                    ColumnOrNull(events, Messages.bFi(), Messages.bFL()),
                    ColumnOrNull(events, Messages.bFi(), Messages.BGb()),
                    ColumnOrNull(events, Messages.bFi(), Messages.bFH()),
                    joinCalendars ? ColumnOrNull(calendars!, Messages.aBJ(), Messages.bFl()) : Messages.yd(),
                    joinCalendars ? ColumnOrNull(calendars!, Messages.aBJ(), Messages.bFM()) : Messages.yd()
                };

                // Query text is built from fragments: head, the joined column list, a middle part,
                // an optional join clause and a tail. The join clause must go between bFm and bFn.
                var sb = new StringBuilder(Messages.SG());
                sb.Append(string.Join(Messages.eU(), columnsBuilder));
                sb.Append(Messages.bFm());
                if (joinCalendars)
                {
                    sb.Append(Messages.bFN());
                }
                sb.Append(Messages.bFn());

                var items = new List<AndroidCalendarEventItem>();
                var deletedCount = 0;
                try
                {
                    using var command = conn.CreateCommand();
                    command.CommandText = sb.ToString();
                    // The query runs only here, so errors from a malformed statement or unreadable
                    // pages are caught by the inner handler.
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        // Ordinals 4 and 5 go through UnixMillisToUnixSeconds, so either unit is
                        // accepted. Ordinals 7 and 8 become booleans, where any nonzero value is
                        // true and NULL is false. A NULL at ordinal 0 becomes 0 and a NULL at
                        // ordinal 1 becomes an empty string.
                        var item = new AndroidCalendarEventItem(
                            ReadInt64(reader, 0) ?? 0L,
                            ReadString(reader, 1) ?? string.Empty,
                            ReadString(reader, 2),
                            ReadString(reader, 3),
                            UnixMillisToUnixSeconds(ReadInt64(reader, 4)),
                            UnixMillisToUnixSeconds(ReadInt64(reader, 5)),
                            ReadString(reader, 6),
                            (ReadInt64(reader, 7) ?? 0L) != 0L,
                            (ReadInt64(reader, 8) ?? 0L) != 0L,
                            ReadInt64(reader, 9),
                            ReadString(reader, 10),
                            ReadString(reader, 11)
                        );
                        items.Add(item);
                        // deletedCount covers only rows already read. If an error interrupts the
                        // loop, the partial list and the count are discarded by the catch below.
                        if (item.Deleted)
                        {
                            deletedCount++;
                        }
                    }
                }
                catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
                {
                    // Only the exception type name is recorded, not its message. Items read before
                    // the error are dropped from the returned report.
                    failures.Add(Messages.bFO() + ex.GetType().Name);
                    return EmptyCalendarReport(path, Messages.Ya(), failures);
                }

                // An informational line carrying the count, added to failures even though the
                // report still succeeds. Example: 3 deleted rows produce bFo + "3" + bFP.
                if (deletedCount > 0)
                {
                    failures.Add(Messages.bFo() + deletedCount.ToString() + Messages.bFP());
                }

                // Succeeded is true with a null reason, even when failures holds verification or
                // count lines.
                return new AndroidCalendarReport(path, true, null, items.Count, deletedCount, items, failures);
            }, false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            // Catches recoverable errors raised outside the row loop, such as during copying,
            // opening or the table check. These are tagged with a different prefix than read
            // errors.
            failures.Add(Messages.YA() + ex.GetType().Name);
            return EmptyCalendarReport(path, Messages.Ya(), failures);
        }
    }

    /// <summary>
    /// Follows the same copy, verify, check and read sequence as ParseCalendar, with a single
    /// table, no join and no deletion count.
    /// </summary>
    public static AndroidDownloadsReport ParseDownloads(string downloadsDbPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadsDbPath);
        var failures = new List<string>();
        var path = Path.GetFullPath(downloadsDbPath);
        if (!File.Exists(path))
        {
            // The file is missing, so no copy is made and the report carries the Messages.xz
            // reason.
            return EmptyDownloadsReport(path, Messages.xz(), failures);
        }

        try
        {
            return RecoveryUtilities.WithTemporaryCopy<AndroidDownloadsReport>(path, copy =>
            {
                var wasCopied = RecoveryUtilities.CopySidecarFiles(path, copy);
                using var conn = RecoveryUtilities.OpenConnection(copy, SqliteOpenMode.ReadWrite);
                VerifyCopiedDatabase(conn, wasCopied, failures);

                // A missing downloads table yields the Messages.YP reason and an extra failure
                // line.
                if (!HasTable(conn, Messages.bev()))
                {
                    failures.Add(Messages.beW());
                    return EmptyDownloadsReport(path, Messages.YP(), failures);
                }

                var downloads = new TableReader(conn, Messages.bev());
                // Ordinals 0 to 8 are fixed by this list, and missing columns become placeholders.
                // Ordinal 0 switches between two expressions depending on whether the column named
                // by Messages.YU exists.
                var columnsBuilder = new List<string>
                {
                    downloads.HasAllColumns(new[] { Messages.YU() }) ? Messages.bew() : Messages.SH(),
                    ColumnOrNull(downloads, Messages.BBZ(), Messages.beX()),
                    ColumnOrNull(downloads, Messages.BBZ(), Messages.SL()),
                    ColumnOrNull(downloads, Messages.BBZ(), Messages.XE()),
                    ColumnOrNull(downloads, Messages.BBZ(), Messages.BBH()),
                    ColumnOrNull(downloads, Messages.BBZ(), Messages.bex()),
                    ColumnOrNull(downloads, Messages.BBZ(), Messages.beY()),
                    ColumnOrNull(downloads, Messages.BBZ(), Messages.bey()),
                    ColumnOrNull(downloads, Messages.BBZ(), Messages.Bhq())
                };

                var items = new List<AndroidDownloadItem>();
                try
                {
                    using var command = conn.CreateCommand();
                    // Unlike the calendar query, there is no optional clause, so the text is head,
                    // column list and tail.
                    command.CommandText = Messages.SG() + string.Join(Messages.eU(), columnsBuilder) + Messages.beZ();
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        // Only ordinal 7 is converted to Unix seconds. Ordinals 6 and 8 are kept
                        // as raw nullable integers, and a NULL at ordinal 0 becomes 0.
                        items.Add(new AndroidDownloadItem(
                            ReadInt64(reader, 0) ?? 0L,
                            ReadString(reader, 1),
                            ReadString(reader, 2),
                            ReadString(reader, 3),
                            ReadString(reader, 4),
                            ReadString(reader, 5),
                            ReadInt64(reader, 6),
                            UnixMillisToUnixSeconds(ReadInt64(reader, 7)),
                            ReadInt64(reader, 8)
                        ));
                    }
                }
                catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
                {
                    failures.Add(Messages.bez() + ex.GetType().Name);
                    return EmptyDownloadsReport(path, Messages.Ya(), failures);
                }

                // This line is added on every successful read, whatever the row count, so a
                // successful downloads report always has at least one failures entry.
                failures.Add(Messages.bFA());
                return new AndroidDownloadsReport(path, true, null, items.Count, items, failures);
            }, false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            // Covers errors raised before or outside the row loop, tagged with the Messages.Yb
            // prefix.
            failures.Add(Messages.Yb() + ex.GetType().Name);
            return EmptyDownloadsReport(path, Messages.Ya(), failures);
        }
    }

    /// <summary>
    /// Identity values that are passed in are kept, and only a missing one is derived from the
    /// path. The returned items are sorted by last visit, newest first.
    /// </summary>
    public static AndroidBrowserHistoryReport ParseBrowserHistory(
        string historyPath,
        string? browserName = null,
        string? packageName = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(historyPath);
        var failures = new List<string>();
        var path = Path.GetFullPath(historyPath);

        // Derive (browser, package) from the path when nothing was supplied.
        if (browserName is null || packageName is null)
        {
            // Backslashes are turned into forward slashes first, because DeriveBrowserIdentity
            // splits on '/' only. This runs before the existence check, so even a missing-file
            // report carries the derived names.
            var (derivedName, derivedPackage) = DeriveBrowserIdentity(path.Replace('\\', '/'));
            // The ??= operator keeps any caller-supplied value, so one name can be supplied and
            // the other derived.
            browserName ??= derivedName;
            packageName ??= derivedPackage;
        }

        if (!File.Exists(path))
        {
            // The missing-file report still carries the browser and package names.
            return EmptyBrowserHistoryReport(path, browserName, packageName, Messages.xz(), failures);
        }

        try
        {
            return RecoveryUtilities.WithTemporaryCopy<AndroidBrowserHistoryReport>(path, copy =>
            {
                var wasCopied = RecoveryUtilities.CopySidecarFiles(path, copy);
                using var conn = RecoveryUtilities.OpenConnection(copy, SqliteOpenMode.ReadWrite);
                VerifyCopiedDatabase(conn, wasCopied, failures);

                // Both the table and the Messages.aRq column are required. Either being absent
                // returns the Messages.YP reason, each with its own failure line.
                if (!HasTable(conn, Messages.BeX()))
                {
                    failures.Add(Messages.bFa());
                    return EmptyBrowserHistoryReport(path, browserName, packageName, Messages.YP(), failures);
                }
                var history = new TableReader(conn, Messages.BeX());
                if (!history.HasAllColumns(new[] { Messages.aRq() }))
                {
                    failures.Add(Messages.bFB());
                    return EmptyBrowserHistoryReport(path, browserName, packageName, Messages.YP(), failures);
                }

                // The second entry is inserted without a column check, unlike the others.
                // Ordinals: 0 from one of two expressions, 1 read as the URL, 2 a string, 3 an
                // integer, 4 the WebKit timestamp.
                var columnsBuilder = new List<string>
                {
                    history.HasAllColumns(new[] { Messages.St() }) ? Messages.bFb() : Messages.SH(),
                    Messages.bFC(),
                    ColumnOrNull(history, Messages.bFc(), Messages.XE()),
                    ColumnOrNull(history, Messages.bFc(), Messages.bFD()),
                    ColumnOrNull(history, Messages.bFc(), Messages.bFd())
                };

                var items = new List<AndroidBrowserHistoryItem>();
                try
                {
                    using var command = conn.CreateCommand();
                    command.CommandText = Messages.SG() + string.Join(Messages.eU(), columnsBuilder) + Messages.bFE();
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        // A NULL URL becomes an empty string and is skipped by the check below.
                        var url = ReadString(reader, 1) ?? string.Empty;
                        // Rows without a URL carry nothing to act on.
                        if (string.IsNullOrWhiteSpace(url))
                        {
                            continue;
                        }
                        // A NULL value stays null. A zero or out-of-range value goes through the 0
                        // sentinel and NullIfZero to null. Example: 13_300_000_000_000_000 becomes
                        // 1_655_526_400.
                        var lastVisit = ReadInt64(reader, 4);
                        var lastVisitUnixSeconds = lastVisit.HasValue
                            ? NullIfZero(WebKitMicrosToUnixSeconds(lastVisit.Value))
                            : null;
                        // Ordinal 3 defaults to 0 when NULL, so a missing count reads as zero, not
                        // absent.
                        items.Add(new AndroidBrowserHistoryItem(
                            ReadInt64(reader, 0) ?? 0L,
                            url,
                            ReadString(reader, 2),
                            ReadInt64(reader, 3) ?? 0L,
                            lastVisitUnixSeconds
                        ));
                    }
                }
                catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
                {
                    failures.Add(Messages.bFe() + ex.GetType().Name);
                    return EmptyBrowserHistoryReport(path, browserName, packageName, Messages.Ya(), failures);
                }

                // Most recent visit first.
                items.Sort(static (a, b) => (b.LastVisitUnixSeconds ?? long.MinValue).CompareTo(a.LastVisitUnixSeconds ?? long.MinValue));

                // The item count is taken after the blank-URL rows were skipped, so it can be
                // lower than the table's row count.
                return new AndroidBrowserHistoryReport(path, browserName, packageName, true, null, items.Count, items, failures);
            }, false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            failures.Add(Messages.Yc() + ex.GetType().Name);
            return EmptyBrowserHistoryReport(path, browserName, packageName, Messages.Ya(), failures);
        }
    }

    /// <summary>
    /// Walks a path looking for one of the well-known browser segments;
    /// otherwise falls back to the innermost package-like segment.
    /// </summary>
    private static (string? BrowserName, string? BrowserPackage) DeriveBrowserIdentity(string normalisedParent)
    {
        // StringSplitOptions.None keeps empty segments, such as those from a leading or doubled
        // slash. The prior-segment check below therefore tests for length.
        var segments = normalisedParent.Split('/', StringSplitOptions.None);
        var mapped = new[] { Messages.YD(), Messages.Yd(), Messages.YE(), Messages.Ye() };
        for (var i = 0; i < segments.Length; i++)
        {
            // Whole-segment comparison that ignores case. The first match from the left wins, so
            // an outer segment is preferred over an inner one.
            var hit = Array.Find(mapped, candidate => string.Equals(candidate, segments[i], StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
            if (hit.Length > 0)
            {
                // The segment just before the match becomes the package. It is null when the match
                // is the first segment or follows an empty one.
                var prior = i > 0 && segments[i - 1].Length > 0 ? segments[i - 1] : null;
                var lowered = hit.ToLowerInvariant();
                string name;
                if (lowered == Messages.YD())
                {
                    name = Messages.YF();
                }
                else if (lowered == Messages.Yd())
                {
                    name = Messages.Yf();
                }
                else if (lowered == Messages.YE())
                {
                    name = Messages.YG();
                }
                else if (lowered == Messages.Ye())
                {
                    name = Messages.Cb();
                }
                else
                {
                    // Reached only when the lowered hit equals none of the four values. The name
                    // then falls back to the prior segment, or to Messages.Yg.
                    name = prior ?? Messages.Yg();
                }
                return (name, prior);
            }
        }

        // Secondary fallback — the innermost segment that looks like a
        // package id.
        var lastSeg = segments.LastOrDefault(static seg =>
            seg.Length > 3
            && seg.Contains('.', StringComparison.Ordinal)
            && seg.All(static c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '.' || c == '_'));
        // When no segment qualifies, lower is empty. None of the substring checks can then match,
        // and the method returns Messages.Yg with a null package.
        var lower = lastSeg?.ToLowerInvariant() ?? string.Empty;
        // The substring checks run in this order, and the first hit decides the name, so a segment
        // containing several markers gets the earliest one's name.
        if (lower.Contains(Messages.YH(), StringComparison.Ordinal))
        {
            return (Messages.YG(), lastSeg);
        }
        if (lower.Contains(Messages.Yh(), StringComparison.Ordinal))
        {
            return (Messages.YI(), lastSeg);
        }
        if (lower.Contains(Messages.Yi(), StringComparison.Ordinal))
        {
            return (Messages.YF(), lastSeg);
        }
        // The package is always the qualifying segment. The name is that same segment unless a
        // substring rule renamed it.
        return (lastSeg ?? Messages.Yg(), lastSeg);
    }

    /// <summary>
    /// Picks a vendor label from the path, then sends the database to the Samsung or Google Photos
    /// routine, or returns an empty success for the Messages.Yl vendor when its table is absent.
    /// </summary>
    public static AndroidGalleryTrashReport ParseGalleryTrash(string databasePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var failures = new List<string>();
        var path = Path.GetFullPath(databasePath);
        // Despite its name, the text is only slash-normalised, not lower-cased. The Contains calls
        // ignore case instead.
        var lower = path.Replace('\\', '/');
        // Order matters: a path containing both markers is labelled Messages.Yl, and a path with
        // neither gets Messages.Yk.
        var vendor =
            lower.Contains(Messages.Yj(), StringComparison.OrdinalIgnoreCase)
                ? Messages.Yl()
            : lower.Contains(Messages.YK(), StringComparison.OrdinalIgnoreCase)
                ? Messages.YL()
            : Messages.Yk();

        if (!File.Exists(path))
        {
            // The table name is empty and there is no flag column, because no database was opened.
            return EmptyGalleryTrashReport(path, vendor, string.Empty, null, Messages.xz(), failures);
        }

        try
        {
            return RecoveryUtilities.WithTemporaryCopy<AndroidGalleryTrashReport>(path, copy =>
            {
                var wasCopied = RecoveryUtilities.CopySidecarFiles(path, copy);
                using var conn = RecoveryUtilities.OpenConnection(copy, SqliteOpenMode.ReadWrite);
                VerifyCopiedDatabase(conn, wasCopied, failures);

                // Any vendor except Messages.YL takes the first route when the Messages.Ym table
                // exists, including the Messages.Yk default label.
                if (vendor != Messages.YL() && HasTable(conn, Messages.Ym()))
                {
                    return ParseGalleryTrashSamsung(conn, path, failures, ct);
                }
                // The Messages.Yl vendor without its table counts as a success with zero items
                // plus one failure line, not as a failure.
                if (vendor == Messages.Yl())
                {
                    failures.Add(Messages.bFF());
                    return new AndroidGalleryTrashReport(
                        path, Messages.Yl(), Messages.Ym(), null, true, null, 0,
                        Array.Empty<AndroidGalleryTrashItem>(), failures);
                }
                // Reached for the Messages.YL vendor, and for the Messages.Yk label when the
                // Messages.Ym table is absent.
                return ParseGalleryTrashGooglePhotos(conn, path, failures, ct);
            }, false);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            failures.Add(Messages.YM() + ex.GetType().Name);
            return EmptyGalleryTrashReport(path, vendor, string.Empty, null, Messages.Ya(), failures);
        }
    }

    /// <summary>
    /// Reads the Messages.Ym table with a fixed column list and decodes the last column as JSON for
    /// each row. The caller has already checked that the table exists.
    /// </summary>
    private static AndroidGalleryTrashReport ParseGalleryTrashSamsung(
        SqliteConnection conn,
        string path,
        List<string> failures,
        CancellationToken ct)
    {
        var files = new TableReader(conn, Messages.Ym());
        // At least one of the three columns must be present. Otherwise the query would hold only
        // placeholders for them.
        if (!files.HasAllColumns(new[] { Messages.YN() })
            && !files.HasAllColumns(new[] { Messages.Yn() })
            && !files.HasAllColumns(new[] { Messages.YO() }))
        {
            failures.Add(Messages.Yo());
            return EmptyGalleryTrashReport(path, Messages.Yl(), Messages.Ym(), null, Messages.YP(), failures);
        }

        // Ordinal 0 is inserted without a check. Ordinals 1 to 6 follow the ColumnOrNull order,
        // and the row mapping below reads them by these positions.
        var columns = new List<string>
        {
            Messages.Yp(),
            ColumnOrNull(files, Messages.YQ(), Messages.YN()),
            ColumnOrNull(files, Messages.YQ(), Messages.Yn()),
            ColumnOrNull(files, Messages.YQ(), Messages.YO()),
            ColumnOrNull(files, Messages.YQ(), Messages.Yq()),
            ColumnOrNull(files, Messages.YQ(), Messages.YR()),
            ColumnOrNull(files, Messages.YQ(), Messages.Yr())
        };

        var items = new List<AndroidGalleryTrashItem>();
        try
        {
            using var command = conn.CreateCommand();
            command.CommandText = Messages.SG() + string.Join(Messages.eU(), columns) + Messages.YS();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                // Ordinal 6 is decoded as JSON. A missing column yields NULL here, which gives
                // (null, false).
                var (deletedUnixSeconds, deletedStale) = ProbeEndDateTrashEpoch(ReadString(reader, 6));
                // Ordinal 1 is passed through the millisecond converter and becomes the sixth
                // argument. Ordinals 2 to 5 are passed as strings, and the JSON flag becomes the
                // last argument.
                items.Add(new AndroidGalleryTrashItem(
                    ReadInt64(reader, 0) ?? 0L,
                    ReadString(reader, 2),
                    ReadString(reader, 3),
                    ReadString(reader, 4),
                    ReadString(reader, 5),
                    UnixMillisToUnixSeconds(ReadInt64(reader, 1)),
                    deletedUnixSeconds,
                    deletedStale
                ));
            }
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            failures.Add(Messages.Ys() + ex.GetType().Name);
            // The vendor and table stay fixed in the failure report, so a caller can still see
            // which schema was tried.
            return EmptyGalleryTrashReport(path, Messages.Yl(), Messages.Ym(), null, Messages.Ya(), failures);
        }

        // An extra diagnostic line is added only when the JSON column exists, after all rows were
        // read.
        if (files.HasAllColumns(new[] { Messages.Yr() }))
        {
            failures.Add(Messages.YT());
        }

        return new AndroidGalleryTrashReport(
            path, Messages.Yl(), Messages.Ym(), null, true, null, items.Count, items, failures);
    }

    /// <summary>
    /// Searches the whole database for a table carrying a known trash-flag column, then reads that
    /// table with whichever columns exist from each candidate list.
    /// </summary>
    private static AndroidGalleryTrashReport ParseGalleryTrashGooglePhotos(
        SqliteConnection conn,
        string path,
        List<string> failures,
        CancellationToken ct)
    {
        // Pick the first table (in ordinal name order) that carries one of
        // the known trash-flag columns.
        (string Table, string Column)? match = null;
        // OrderBy reads every name before yielding the first one, so the EnumerateTableNames
        // reader is finished before any TableReader runs its own queries.
        foreach (var table in EnumerateTableNames(conn).OrderBy(static name => name, StringComparer.Ordinal))
        {
            // The table name is later placed directly into the query text, so names containing
            // quote, backtick, bracket or semicolon characters are skipped.
            if (table.AsSpan().IndexOfAny("\"'`];") >= 0)
            {
                continue;
            }
            var candidateReader = new TableReader(conn, table);
            var column = TrashColumnCandidates.FirstOrDefault(candidate => candidateReader.HasAllColumns(new[] { candidate }));
            if (column != null)
            {
                match = (table, column);
                break;
            }
        }

        // When no table matches, the report uses the Messages.YL vendor with an empty table name
        // and the Messages.YP reason.
        if (match is not { } found)
        {
            failures.Add(Messages.Yt());
            return EmptyGalleryTrashReport(path, Messages.YL(), string.Empty, null, Messages.YP(), failures);
        }

        var media = new TableReader(conn, found.Table);
        // Each FirstAvailableColumn call takes the first name in its list that the table has, or
        // null. The list order therefore sets the priority between schema variants.
        var idColumn = media.FirstAvailableColumn(new[] { Messages.YU() });
        var nameColumn = media.FirstAvailableColumn(new[] { Messages.XE(), Messages.Yu(), Messages.sP(), Messages.HA(), Messages.YV() });
        var pathColumn = media.FirstAvailableColumn(new[] { Messages.SL(), Messages.Yv(), Messages.FZ(), Messages.YW() });
        var addedColumn = media.FirstAvailableColumn(new[] { Messages.Yw(), Messages.YX(), Messages.Yx(), Messages.YY(), Messages.Yy() });
        var deletedColumn = media.FirstAvailableColumn(new[] { Messages.YZ(), Messages.Yz() });

        // Ordinals: 0 the id column or the Messages.SH expression, 1 name, 2 path, 3 added, 4
        // deleted, 5 the flag column. Found names are wrapped in Messages.nW on both sides.
        var columns = new List<string>
        {
            idColumn != null ? Messages.nW() + idColumn + Messages.nW() : Messages.SH(),
            QuoteOrNull(nameColumn),
            QuoteOrNull(pathColumn),
            QuoteOrNull(addedColumn),
            QuoteOrNull(deletedColumn),
            Messages.nW() + found.Column + Messages.nW()
        };

        var items = new List<AndroidGalleryTrashItem>();
        try
        {
            using var command = conn.CreateCommand();
            // Both the table and the flag column appear in the query text. The flag column comes
            // from TrashColumnCandidates, and the table passed the character filter above.
            command.CommandText = Messages.SG() + string.Join(Messages.eU(), columns)
                + Messages.yA() + found.Table + Messages.ya() + found.Column + Messages.yB();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                // The third and fourth strings are always null, and the last flag is always false
                // on this route. Both timestamps go through the millisecond-or-second converter.
                items.Add(new AndroidGalleryTrashItem(
                    ReadInt64(reader, 0) ?? 0L,
                    ReadString(reader, 1),
                    ReadString(reader, 2),
                    null,
                    null,
                    UnixMillisToUnixSeconds(ReadInt64(reader, 3)),
                    UnixMillisToUnixSeconds(ReadInt64(reader, 4)),
                    false
                ));
            }
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            failures.Add(Messages.yb() + ex.GetType().Name);
            return EmptyGalleryTrashReport(path, Messages.YL(), found.Table, found.Column, Messages.Ya(), failures);
        }

        // The success report records which table and flag column were chosen, both in failures and
        // in the report fields.
        failures.Add(Messages.yC() + found.Table + Messages.yc() + found.Column + Messages.yD());
        return new AndroidGalleryTrashReport(
            path, Messages.YL(), found.Table, found.Column, true, null, items.Count, items, failures);
    }

    /// <summary>
    /// Returns the Messages.yd placeholder for a missing column, so the select list keeps its fixed
    /// ordinal positions.
    /// </summary>
    private static string QuoteOrNull(string? column)
    {
        if (column == null)
        {
            return Messages.yd();
        }
        return Messages.nW() + column + Messages.nW();
    }

    /// <summary>
    /// Reads the trash end date from a JSON column value. The flag is true
    /// when the value is a JSON object, whether or not the date property
    /// is present.
    /// </summary>
    private static (long? DeletedUnixSeconds, bool IsJsonObject) ProbeEndDateTrashEpoch(string? json)
    {
        // Blank input and strings longer than 1_000_000 characters are rejected before parsing.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 1_000_000)
        {
            return (null, false);
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // Arrays, strings and numbers at the root give (null, false), the same result as
            // unparseable text.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (null, false);
            }
            // An object without the property still returns true, so the flag reports the JSON
            // shape and not whether a date was found.
            if (!document.RootElement.TryGetProperty(Messages.yE(), out var value))
            {
                return (null, true);
            }

            long? raw = null;
            // Accepts the date either as an integer string or as a JSON number. A fractional or
            // oversized number fails TryGetInt64 and leaves raw null.
            if (value.ValueKind == JsonValueKind.String)
            {
                if (long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                {
                    raw = parsed;
                }
            }
            else if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
            {
                raw = number;
            }
            // The millisecond-or-second rule still applies here. Example: "1655526400000" gives
            // 1_655_526_400, and a value outside the range gives (null, true).
            return (UnixMillisToUnixSeconds(raw), true);
        }
        catch (JsonException)
        {
            return (null, false);
        }
    }

    /// <summary>
    /// Scans <paramref name="root"/> for the known Android artefact
    /// databases and parses each of them.
    /// </summary>
    public static AndroidLeappArtifactsReport ScanDirectory(string root, CancellationToken ct = default)
    {
        // Paths are made absolute so that the report root and every parser path are full paths.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var failures = new List<string>();
        var candidate = Path.GetFullPath(root);
        // A missing directory still yields a full report through BuildReport. It has no files, and
        // the per-category missing lines are added there.
        if (!Directory.Exists(candidate))
        {
            failures.Add(Messages.ye());
            return BuildReport(candidate, Array.Empty<FileEntry>(), failures, ct);
        }

        var files = FileScanner.EnumerateFiles(
            candidate,
            static (_, path) =>
            {
                var fileName = FileScanner.GetFileName(path);
                // A file matches either by expected file name plus package segment in its path, or
                // by the Messages.Du file name alone.
                return IsArtifact(path, fileName, Messages.beS(), Messages.zm())
                    || IsArtifact(path, fileName, Messages.bes(), Messages.beT())
                    || IsArtifact(path, fileName, Messages.bet(), Messages.beU())
                    || IsArtifact(path, fileName, Messages.beu(), Messages.beV())
                    || fileName.Equals(Messages.Du(), StringComparison.OrdinalIgnoreCase);
            },
            ct,
            failures,
            12,
            200_000);
        // Ordinal sorting by relative path makes the choice of the first calendar and downloads
        // file repeatable from run to run.
        files.Sort(static (a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));
        return BuildReport(candidate, files, failures, ct);
    }

    /// <summary>
    /// Classifies the found files, parses them and gathers the results. Each parser returns its own
    /// failures list, while lines about the scan itself go into the list passed in.
    /// </summary>
    private static AndroidLeappArtifactsReport BuildReport(
        string root,
        IReadOnlyList<FileEntry> files,
        List<string> failures,
        CancellationToken ct)
    {
        // Reapplies the same IsArtifact tests as the scan filter, so each file is assigned to a
        // category by the rule that let it through.
        var calendarFiles = files
            .Where(static f => IsArtifact(f.RelativePath, FileScanner.GetFileName(f.RelativePath), Messages.beS(), Messages.zm()))
            .ToArray();
        var downloadFiles = files
            .Where(static f => IsArtifact(f.RelativePath, FileScanner.GetFileName(f.RelativePath), Messages.bes(), Messages.beT()))
            .ToArray();
        var galleryFiles = files
            .Where(static f => IsArtifact(f.RelativePath, FileScanner.GetFileName(f.RelativePath), Messages.bet(), Messages.beU())
                || IsArtifact(f.RelativePath, FileScanner.GetFileName(f.RelativePath), Messages.beu(), Messages.beV()))
            .ToArray();
        var browserFiles = files
            .Where(static f => FileScanner.GetFileName(f.RelativePath).Equals(Messages.Du(), StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // With several candidates, only the first in sorted order is parsed. This line records how
        // many there were and which one was used.
        if (calendarFiles.Length > 1)
        {
            failures.Add(Messages.yF() + calendarFiles.Length.ToString() + Messages.yf() + calendarFiles[0].RelativePath);
        }
        if (downloadFiles.Length > 1)
        {
            failures.Add(Messages.yF() + downloadFiles.Length.ToString() + Messages.yG() + downloadFiles[0].RelativePath);
        }

        // With no candidate, the placeholder report has an empty path, the Messages.xz reason and
        // its own empty failures list.
        var calendar = calendarFiles.Length != 0
            ? ParseCalendar(calendarFiles[0].FullPath, ct)
            : EmptyCalendarReport(string.Empty, Messages.xz(), new List<string>());
        var downloads = downloadFiles.Length != 0
            ? ParseDownloads(downloadFiles[0].FullPath, ct)
            : EmptyDownloadsReport(string.Empty, Messages.xz(), new List<string>());

        var browserReports = new List<AndroidBrowserHistoryReport>();
        // Every history file is parsed. Its identity comes from its relative path, and the
        // explicit names stop ParseBrowserHistory from deriving them again.
        foreach (var file in browserFiles)
        {
            var (browserName, packageName) = DeriveBrowserIdentity(file.RelativePath);
            var report = ParseBrowserHistory(file.FullPath, browserName, packageName, ct);
            // Failed browser reports are left out of the result, and only one line with their
            // reason, or Messages.jv when there is none, is kept in the scan failures.
            if (report.Succeeded)
            {
                browserReports.Add(report);
            }
            else
            {
                failures.Add(Messages.yg() + file.RelativePath + Messages.cq() + (report.FailureReason ?? Messages.jv()));
            }
        }

        // All gallery reports are kept, failed ones included, unlike the browser reports.
        var galleryReports = galleryFiles.Select(file => ParseGalleryTrash(file.FullPath, ct)).ToList();

        // Missing-category lines are added after parsing, so they follow the duplicate and browser
        // lines in failures. No such line exists for browser history.
        if (calendarFiles.Length == 0)
        {
            failures.Add(Messages.yH());
        }
        if (downloadFiles.Length == 0)
        {
            failures.Add(Messages.yh());
        }
        if (galleryFiles.Length == 0)
        {
            failures.Add(Messages.yI());
        }

        // Lists every matched file, including ones whose parse failed or was skipped as a
        // duplicate.
        var paths = files.Select(static f => f.FullPath).ToArray();
        return new AndroidLeappArtifactsReport(root, paths, calendar, downloads, browserReports, galleryReports, failures);
    }

    private static bool IsArtifact(string relativePath, string fileName, string packageSegment, string expectedFileName)
    {
        if (!fileName.Equals(expectedFileName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Both tests ignore case. The segment must appear with Messages.EN before it and
        // Messages.yi after it, not just anywhere in the path.
        return relativePath.Contains(Messages.EN() + packageSegment + Messages.yi(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When the SQL runs on a copy, checks that the copy is a readable
    /// database and records a diagnostic line if it is not.
    /// </summary>
    private static void VerifyCopiedDatabase(SqliteConnection conn, bool wasCopied, List<string> sink)
    {
        // Verification runs only when CopySidecarFiles reported copying.
        if (!wasCopied)
        {
            return;
        }
        try
        {
            RecoveryUtilities.VerifyDatabase(conn);
        }
        catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
        {
            // Only the exception type name is recorded, and the exception is not rethrown, so the
            // caller goes on to its table check.
            sink.Add(Messages.yJ() + ex.GetType().Name);
        }
    }

    private static bool HasTable(SqliteConnection conn, string tableName)
    {
        using var command = conn.CreateCommand();
        command.CommandText = Messages.yj();
        // The table name is passed as a parameter, not spliced into the query text.
        command.Parameters.AddWithValue(Messages.yK(), tableName);
        // ExecuteScalar returns null only when there is no row, so any returned row counts as
        // present.
        return command.ExecuteScalar() != null;
    }

    /// <summary>
    /// An iterator: the query runs on the first MoveNext, and the command and reader are disposed
    /// when enumeration ends or the enumerator is disposed.
    /// </summary>
    private static IEnumerable<string> EnumerateTableNames(SqliteConnection conn)
    {
        using var command = conn.CreateCommand();
        command.CommandText = Messages.bFp();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // NULL names are skipped, so callers only ever get strings.
            if (reader.IsDBNull(0))
            {
                continue;
            }
            yield return reader.GetString(0);
        }
    }

    /// <summary>
    /// The placeholder keeps the column's ordinal slot when the column is missing. Otherwise the
    /// column is qualified with the alias and wrapped using Messages.yk and Messages.nW.
    /// </summary>
    private static string ColumnOrNull(TableReader table, string alias, string column)
    {
        if (!table.HasAllColumns(new[] { column }))
        {
            return Messages.yd();
        }
        return alias + Messages.yk() + column + Messages.nW();
    }

    private static string? ReadString(SqliteDataReader reader, int ordinal)
    {
        // An ordinal outside the result and a NULL value both give null, so a missing slot never
        // throws.
        if (ordinal < 0 || ordinal >= reader.FieldCount || reader.IsDBNull(ordinal))
        {
            return null;
        }
        // Blobs become uppercase hex without separators. Numbers are formatted with the invariant
        // culture, so 1.5 gives "1.5" on any locale.
        return reader.GetValue(ordinal) switch
        {
            string text => text,
            byte[] bytes => Convert.ToHexString(bytes),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            { } other => other.ToString(),
            _ => null
        };
    }

    private static long? ReadInt64(SqliteDataReader reader, int ordinal)
    {
        if (ordinal < 0 || ordinal >= reader.FieldCount || reader.IsDBNull(ordinal))
        {
            return null;
        }
        // Integer types are widened. Doubles within the bound are truncated toward zero, so
        // 1655526400.9 gives 1655526400. Strings are tried as integers first and then as floats,
        // so "1.6e12" gives 1_600_000_000_000.
        return reader.GetValue(ordinal) switch
        {
            long longValue => longValue,
            int intValue => intValue,
            short shortValue => shortValue,
            byte byteValue => byteValue,
            double doubleValue when doubleValue >= -9.223372036854776e18 && doubleValue <= 9.223372036854776e18 => (long)doubleValue,
            string text when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                && number >= -9.223372036854776e18 && number <= 9.223372036854776e18 => (long)number,
            _ => null
        };
    }

    /// <summary>
    /// These four builders return Succeeded false with the given reason, zero counts and an empty
    /// item array. They reuse the caller's failures list, so lines added earlier stay in the
    /// report.
    /// </summary>
    private static AndroidCalendarReport EmptyCalendarReport(string path, string reason, List<string> failures)
    {
        return new AndroidCalendarReport(path, false, reason, 0, 0, Array.Empty<AndroidCalendarEventItem>(), failures);
    }

    private static AndroidDownloadsReport EmptyDownloadsReport(string path, string reason, List<string> failures)
    {
        return new AndroidDownloadsReport(path, false, reason, 0, Array.Empty<AndroidDownloadItem>(), failures);
    }

    private static AndroidBrowserHistoryReport EmptyBrowserHistoryReport(
        string path,
        string? browserName,
        string? packageName,
        string reason,
        List<string> failures)
    {
        return new AndroidBrowserHistoryReport(
            path, browserName, packageName, false, reason, 0, Array.Empty<AndroidBrowserHistoryItem>(), failures);
    }

    private static AndroidGalleryTrashReport EmptyGalleryTrashReport(
        string path,
        string vendor,
        string tableName,
        string? flagColumn,
        string reason,
        List<string> failures)
    {
        return new AndroidGalleryTrashReport(
            path, vendor, tableName, flagColumn, false, reason, 0, Array.Empty<AndroidGalleryTrashItem>(), failures);
    }
}
