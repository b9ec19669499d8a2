/*
 * Exports iOS phone records (contacts, calls, SMS, notes, voice memos, calendar events, reminders
 * and bookmarks) as CSV files. Each public export method builds one string array per item, in a
 * fixed column order, and passes those arrays with a localized header line from UiStrings to
 * WriteCsvAsync. It then returns the number of data rows. Timestamps go through FormatTime, and
 * every cell is quoted by Escape. WriteCsvAsync writes to a uniquely named temp file next to the
 * target and replaces the target only after all rows are flushed.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Localization;
using WeChatDecrypt.Desktop.Models;
namespace WeChatDecrypt.Desktop.Services;
public static class IosPhoneDataCsvExport
{
    public static async Task<long> ExportContactsAsync(
        string outputPath,
        IReadOnlyList<IosContactRecord> records,
        CancellationToken cancellationToken = default)
    {
        // Cell order must match the columns in the "CsvHeaderContact" string, because the header
        // is written verbatim and never checked against the rows. Phones and emails each go into
        // one cell joined by ";", so two numbers become "a;b".
        var rows = new List<string[]>(records.Count);
        foreach (var record in records)
        {
            rows.Add(new[]
            {
                record.DisplayName,
                record.LastName,
                record.FirstName,
                record.MiddleName,
                record.Nickname,
                record.Organization,
                record.Department,
                record.JobTitle,
                string.Join(";", record.Phones),
                string.Join(";", record.Emails),
                record.Note,
                FormatTime(record.CreationTime),
                FormatTime(record.ModificationTime)
            });
        }

        await WriteCsvAsync(outputPath, UiStrings.Get("CsvHeaderContact"), rows, cancellationToken);
        // The count excludes the header line. An empty list still produces a file with only the
        // header and returns 0.
        return rows.Count;
    }

    public static async Task<long> ExportCallsAsync(
        string outputPath,
        IReadOnlyList<IosCallRecord> records,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<string[]>(records.Count);
        foreach (var record in records)
        {
            // Duration is formatted with the invariant culture, so the number never picks up
            // locale-specific characters.
            rows.Add(new[]
            {
                record.Address,
                record.DirectionLabel,
                FormatTime(record.CallTime),
                record.DurationSeconds.ToString(CultureInfo.InvariantCulture)
            });
        }

        await WriteCsvAsync(outputPath, UiStrings.Get("CsvHeaderCall"), rows, cancellationToken);
        return rows.Count;
    }

    public static async Task<long> ExportSmsAsync(
        string outputPath,
        IReadOnlyList<IosSmsConversation> conversations,
        Func<long, CancellationToken, Task<IReadOnlyList<IosSmsRecord>>> loadMessages,
        CancellationToken cancellationToken = default)
    {
        // Only the loader is validated here, before any file work starts, because it is invoked
        // once per conversation.
        ArgumentNullException.ThrowIfNull(loadMessages);

        // The list is not pre-sized because the total message count is only known after every
        // conversation has been loaded. All rows are held in memory before anything is written.
        var rows = new List<string[]>();
        foreach (var conversation in conversations)
        {
            // Conversations are loaded one at a time, each awaited in turn. Rows are therefore
            // grouped by conversation, in the order the loader returns the messages.
            var messages = await loadMessages(conversation.ChatRowId, cancellationToken);
            foreach (var message in messages)
            {
                // A message without an attachment gets an empty attachment cell, not the localized
                // false word that the other exporters use for flags.
                rows.Add(new[]
                {
                    conversation.PeerNumber,
                    message.HandleNumber,
                    FormatTime(message.TimestampUtc),
                    message.IsFromMe ? UiStrings.Get("IosPhoneDataDirectionSent") : UiStrings.Get("IosPhoneDataDirectionReceived"),
                    message.Service,
                    message.Body,
                    message.HasAttachment ? UiStrings.Get("CsvBoolTrue") : string.Empty
                });
            }
        }

        await WriteCsvAsync(outputPath, UiStrings.Get("CsvHeaderSms"), rows, cancellationToken);
        return rows.Count;
    }

    public static async Task<long> ExportNotesAsync(
        string outputPath,
        IReadOnlyList<IosNoteRecord> records,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<string[]>(records.Count);
        foreach (var record in records)
        {
            rows.Add(new[]
            {
                record.Title,
                record.Summary,
                record.BodyText,
                record.BodyDecoded ? UiStrings.Get("CsvBoolTrue") : UiStrings.Get("CsvBoolFalse"),
                FormatTime(record.ModifiedTime),
                record.MarkedForDeletion ? UiStrings.Get("CsvBoolTrue") : UiStrings.Get("CsvBoolFalse"),
                record.RecoverySource
            });
        }

        await WriteCsvAsync(outputPath, UiStrings.Get("CsvHeaderNote"), rows, cancellationToken);
        return rows.Count;
    }

    public static async Task<long> ExportVoiceMemosAsync(
        string outputPath,
        IReadOnlyList<IosVoiceMemoRecord> records,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<string[]>(records.Count);
        foreach (var record in records)
        {
            rows.Add(new[]
            {
                record.Label,
                record.DurationSeconds.ToString(CultureInfo.InvariantCulture),
                FormatTime(record.RecordedTime),
                record.RelativePath,
                record.RecoverySource
            });
        }

        await WriteCsvAsync(outputPath, UiStrings.Get("CsvHeaderVoiceMemo"), rows, cancellationToken);
        return rows.Count;
    }

    public static async Task<long> ExportCalendarEventsAsync(
        string outputPath,
        IReadOnlyList<IosCalendarEventRecord> records,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<string[]>(records.Count);
        foreach (var record in records)
        {
            // Title and address are combined only when both are non-empty. For example, title
            // "Office" with an empty address gives "Office", both present give title, separator,
            // address, and both empty give an empty cell.
            var location = record.LocationTitle.Length == 0
                ? record.LocationAddress
                : record.LocationAddress.Length == 0
                    ? record.LocationTitle
                    : record.LocationTitle + UiStrings.Get("IosPhoneDataLocationSeparator") + record.LocationAddress;

            rows.Add(new[]
            {
                record.Summary,
                FormatTime(record.StartTime),
                FormatTime(record.EndTime),
                record.AllDay ? UiStrings.Get("CsvBoolTrue") : UiStrings.Get("CsvBoolFalse"),
                record.CalendarTitle,
                location,
                record.Description
            });
        }

        await WriteCsvAsync(outputPath, UiStrings.Get("CsvHeaderCalendarEvent"), rows, cancellationToken);
        return rows.Count;
    }

    public static async Task<long> ExportRemindersAsync(
        string outputPath,
        IReadOnlyList<IosReminderRecord> records,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<string[]>(records.Count);
        foreach (var record in records)
        {
            // A missing due or completion time becomes 0, which FormatTime turns into an empty
            // cell.
            rows.Add(new[]
            {
                record.Title,
                record.Completed ? UiStrings.Get("CsvBoolTrue") : UiStrings.Get("CsvBoolFalse"),
                record.Flagged ? UiStrings.Get("CsvBoolTrue") : UiStrings.Get("CsvBoolFalse"),
                FormatTime(record.DueTime ?? 0),
                FormatTime(record.CompletedTime ?? 0),
                record.Notes,
                record.MarkedForDeletion ? UiStrings.Get("CsvBoolTrue") : UiStrings.Get("CsvBoolFalse")
            });
        }

        await WriteCsvAsync(outputPath, UiStrings.Get("CsvHeaderReminder"), rows, cancellationToken);
        return rows.Count;
    }

    public static async Task<long> ExportBookmarksAsync(
        string outputPath,
        IReadOnlyList<IosBookmarkRecord> records,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<string[]>(records.Count);
        foreach (var record in records)
        {
            rows.Add(new[]
            {
                record.Title,
                record.Url,
                record.Hidden ? UiStrings.Get("CsvBoolTrue") : UiStrings.Get("CsvBoolFalse")
            });
        }

        await WriteCsvAsync(outputPath, UiStrings.Get("CsvHeaderBookmark"), rows, cancellationToken);
        return rows.Count;
    }

    private static string FormatTime(long unixSeconds)
    {
        // Zero and negative values are both treated as "no time", so any timestamp at or before
        // the Unix epoch also exports as blank.
        if (unixSeconds <= 0)
        {
            return string.Empty;
        }

        // The result is in the machine's local time zone, not UTC. In a custom format string, ':'
        // is taken from the current culture's time separator.
        return DateTimeOffset.FromUnixTimeSeconds(unixSeconds)
            .ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm:ss");
    }

    // UTF-8 with BOM; written to a temp file and then moved into place.
    internal static async Task WriteCsvAsync(
        string outputPath,
        string header,
        IEnumerable<string[]> rows,
        CancellationToken cancellationToken)
    {
        // A bare file name has an empty directory part, so no directory is created and the path
        // resolves against the current directory.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temp file sits in the same directory as the target, which lets the final move stay
        // on the same volume. The GUID's 32 hex digits keep concurrent exports from colliding.
        // FileMode.CreateNew throws rather than reusing an existing file.
        var tempPath = outputPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            const int bufferSize = 64 * 1024;
            await using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize, useAsync: true))
            await using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), bufferSize, leaveOpen: true))
            {
                await writer.WriteLineAsync(header);
                foreach (var row in rows)
                {
                    // Cancellation is checked before each row, not before the header. Rows from a
                    // lazy sequence are produced as they are enumerated.
                    cancellationToken.ThrowIfCancellationRequested();
                    await writer.WriteLineAsync(string.Join(",", row.Select(Escape)));
                }

                // Both flushes happen inside the using blocks. The writer and stream are then
                // disposed before File.Move, because the file is opened with FileShare.None and
                // must be closed before it can be moved.
                await writer.FlushAsync(cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            // An existing file at outputPath is replaced. A cancelled or failed export leaves any
            // previous file untouched.
            File.Move(tempPath, outputPath, overwrite: true);
        }
        catch
        {
            // A failure while deleting the temp file is swallowed, so the bare throw below
            // rethrows the original exception with its stack trace intact.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception)
            {
            }

            throw;
        }
    }

    private static string Escape(string value)
    {
        // Every cell is quoted and inner quotes are doubled, so commas and line breaks stay inside
        // one field. For example, he said "hi" becomes "he said ""hi""".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
