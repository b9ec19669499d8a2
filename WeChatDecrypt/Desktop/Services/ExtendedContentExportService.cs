/*
 * Exports every extended-content record of one domain from an account store into a single JSON or
 * CSV file. ExportAsync validates its arguments and loads and checks all records through
 * LoadRecordsAsync. It then hands them to WriteJsonAsync or WriteCsvAsync, which write into a
 * fresh temporary file beside the target. Only after writing finishes without error or
 * cancellation is that file moved over the target path, so a failed run leaves any earlier export
 * untouched. Both formats receive records in the same deterministic order.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;
using UiStrings = Localization.UiStrings;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>Overwrites one complete current extended-content snapshot from one account store.</summary>
public sealed class ExtendedContentExportService
{
    private const int min = 1000;

    /// <summary>
    /// Returns the record count and the resolved full path. It throws before touching the disk for
    /// a null store, undefined enum values or a blank path. The output directory is created when
    /// missing, even if loading fails afterwards.
    /// </summary>
    public async Task<ExtendedContentExportResult> ExportAsync(IExtendedContentDataStore accountStore, ExtendedContentDomain domain, ExtendedContentExportFormat format, string outputPath, CancellationToken cancellationToken = default)
    {
        if (accountStore == null) throw new ArgumentNullException(UiStrings.BIr());
        if (!Enum.IsDefined(domain)) throw new ArgumentOutOfRangeException(UiStrings.BIS());
        if (!Enum.IsDefined(format)) throw new ArgumentOutOfRangeException(UiStrings.aGC());
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException(UiStrings.BIs(), UiStrings.BIT());
        // Relative paths are resolved against the process's current directory, and a path with no
        // parent directory, such as a drive root, is rejected.
        string full = Path.GetFullPath(outputPath);
        string text = Path.GetDirectoryName(full);
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException(UiStrings.BIt(), UiStrings.BIT());
        Directory.CreateDirectory(text);
        // All records are loaded and validated before any file is opened, so an inconsistent store
        // throws without leaving a temporary file.
        IReadOnlyList<ExtendedContentRecord> list = await LoadRecordsAsync(accountStore, domain, cancellationToken);
        // The temporary file lives in the target's own directory, and its name embeds the target
        // file name and a new GUID, so concurrent exports to the same target do not collide and
        // the final move stays within one directory.
        string text2 = Path.Combine(text, UiStrings.DT() + Path.GetFileName(full) + UiStrings.DT() + Guid.NewGuid().ToString(UiStrings.Dp()) + UiStrings.iR());
        try
        {
            switch (format)
            {
                case ExtendedContentExportFormat.Json:
                    await WriteJsonAsync(text2, domain, list, cancellationToken);
                    break;
                case ExtendedContentExportFormat.Csv:
                    await WriteCsvAsync(text2, list, cancellationToken);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(UiStrings.aGC());
            }
            // A cancellation that arrives after writing has finished still aborts here, before the
            // target is replaced.
            cancellationToken.ThrowIfCancellationRequested();
            // overwrite: true replaces an existing export. Once the move succeeds the temporary
            // path no longer exists, so the cleanup below does nothing.
            File.Move(text2, full, overwrite: true);
            return new ExtendedContentExportResult
            {
                Domain = domain,
                Format = format,
                RecordCount = list.Count,
                OutputPath = full
            };
        }
        finally
        {
            // Runs after any exception or cancellation to remove the partial temporary file.
            // Delete errors are swallowed so they do not hide the exception that is already
            // propagating.
            if (File.Exists(text2))
            {
                try
                {
                    File.Delete(text2);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Reads the domain in pages of 1000 by offset and returns the records sorted with the newest
    /// SortTime first, with ties broken by ordinal CanonicalKey. For a count of 2500 it requests
    /// 1000 at offset 0, 1000 at 1000 and 500 at 2000. A count of zero skips the loop and yields an
    /// empty array.
    /// </summary>
    private static async Task<IReadOnlyList<ExtendedContentRecord>> LoadRecordsAsync(IExtendedContentDataStore store, ExtendedContentDomain domain, CancellationToken token)
    {
        long num = await store.GetExtendedContentCountAsync(domain, token);
        // The count must fit in an int because it sizes the list and each offset is passed as an
        // int.
        if (num > 2147483647L) throw new InvalidDataException(UiStrings.BIU());
        List<ExtendedContentRecord> values = new List<ExtendedContentRecord>((int)num);
        HashSet<string> values2 = new HashSet<string>(StringComparer.Ordinal);
        for (long num2 = 0L; num2 < num; num2 += 1000L)
        {
            token.ThrowIfCancellationRequested();
            int count = (int)Math.Min(1000L, num - num2);
            IReadOnlyList<ExtendedContentRecord> readOnlyList = await store.GetExtendedContentAsync(domain, count, (int)num2, token);
            // An empty page ends reading early, and the count check after the loop then reports
            // the shortfall.
            if (readOnlyList.Count == 0)
            {
                break;
            }
            foreach (ExtendedContentRecord item in readOnlyList)
            {
                // A record from another domain, or a CanonicalKey already seen under ordinal
                // comparison, makes the whole export fail rather than being skipped.
                if (item.Domain != domain)
                {
                    throw new InvalidDataException(UiStrings.BIu() + item.Domain + UiStrings.BIV() + UiStrings.BIv() + domain + UiStrings.DT());
                }
                if (!values2.Add(item.CanonicalKey))
                {
                    throw new InvalidDataException(UiStrings.BIW() + item.CanonicalKey + UiStrings.DT());
                }
                values.Add(item);
            }
        }
        // Rejects the result whenever the pages together returned fewer or more rows than the
        // count the store reported.
        if (values.Count != num)
        {
            throw new InvalidDataException(UiStrings.BIw() + UiStrings.BIX() + num + UiStrings.BIx() + values.Count + UiStrings.DT());
        }
        return values
            .OrderByDescending(r => r.SortTime)
            .ThenBy(r => r.CanonicalKey, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Writes one object holding a format number of 1, the domain, the record count and an array
    /// with one object per record in the given order. CreateNew makes opening fail if the path
    /// already exists.
    /// </summary>
    private static async Task WriteJsonAsync(string outputPath, ExtendedContentDomain domain, IReadOnlyList<ExtendedContentRecord> records, CancellationToken token)
    {
        await using FileStream stream = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true);
        await using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true
        }))
        {
            writer.WriteStartObject();
            writer.WriteNumber(UiStrings.agT(), 1);
            writer.WriteString(UiStrings.BIS(), domain.ToString());
            writer.WriteNumber(UiStrings.BIy(), records.Count);
            writer.WriteStartArray(UiStrings.BIZ());
            foreach (ExtendedContentRecord record in records)
            {
                token.ThrowIfCancellationRequested();
                writer.WriteStartObject();
                writer.WriteString(UiStrings.BIS(), record.Domain.ToString());
                writer.WriteString(UiStrings.BIz(), record.CanonicalKey);
                writer.WriteString(UiStrings.BiA(), record.SourceDatabaseRole);
                writer.WriteString(UiStrings.Bia(), record.SourceDatabasePath);
                writer.WriteString(UiStrings.BiB(), record.SourceTable);
                writer.WriteNumber(UiStrings.Bib(), record.SourceRowId);
                writer.WriteString(UiStrings.Oy(), record.Title);
                writer.WriteString(UiStrings.Cs(), record.Summary);
                writer.WriteString(UiStrings.BiC(), record.SearchText);
                writer.WriteNumber(UiStrings.Bic(), record.SortTime);
                writer.WritePropertyName(UiStrings.BiD());
                // PayloadJson is parsed and embedded as nested JSON rather than as a string. A
                // malformed payload throws JsonException, which aborts the export and triggers the
                // temporary-file cleanup.
                using (JsonDocument jsonDocument = JsonDocument.Parse(record.PayloadJson))
                {
                    jsonDocument.RootElement.WriteTo(writer);
                }
                writer.WriteString(UiStrings.Bid(), record.ParseStatus);
                // A null FailureReason is written as JSON null, not as an empty string.
                if (record.FailureReason == null)
                {
                    writer.WriteNull(UiStrings.BiE());
                }
                else
                {
                    writer.WriteString(UiStrings.BiE(), record.FailureReason);
                }
                writer.WriteString(UiStrings.Bie(), record.ContentHash);
                writer.WriteNumber(UiStrings.BiF(), record.ImportTime);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            // Pushes the writer's buffer into the stream and then the stream to the file before
            // both are disposed.
            await writer.FlushAsync(token);
            await stream.FlushAsync(token);
        }
    }

    /// <summary>
    /// Writes a header line followed by one line of 15 fields per record, always in the same column
    /// order, encoded as UTF-8 with a byte-order mark.
    /// </summary>
    private static async Task WriteCsvAsync(string outputPath, IReadOnlyList<ExtendedContentRecord> records, CancellationToken token)
    {
        await using FileStream stream = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true);
        // leaveOpen keeps the stream open when the writer is disposed, and the outer using
        // disposes the stream afterwards.
        await using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), 65536, leaveOpen: true))
        {
            await writer.WriteLineAsync(UiStrings.BIY());
            foreach (ExtendedContentRecord record in records)
            {
                token.ThrowIfCancellationRequested();
                string[] values = new string[15];
                values[0] = record.Domain.ToString();
                values[1] = record.CanonicalKey;
                values[2] = record.SourceDatabaseRole;
                values[3] = record.SourceDatabasePath;
                values[4] = record.SourceTable;
                // Numeric columns use the invariant culture so the output does not change with the
                // machine's locale.
                values[5] = record.SourceRowId.ToString(CultureInfo.InvariantCulture);
                values[6] = record.Title;
                values[7] = record.Summary;
                values[8] = record.SearchText;
                values[9] = record.SortTime.ToString(CultureInfo.InvariantCulture);
                // The payload goes out as its raw JSON text and is quoted like any other field.
                values[10] = record.PayloadJson;
                values[11] = record.ParseStatus;
                // A null FailureReason becomes an empty field, so unlike the JSON output the CSV
                // cannot tell null from empty.
                values[12] = record.FailureReason ?? string.Empty;
                values[13] = record.ContentHash;
                values[14] = record.ImportTime.ToString(CultureInfo.InvariantCulture);
                // Each field is quoted first and the quoted fields are then joined with the
                // separator from UiStrings.qB.
                await writer.WriteLineAsync(string.Join(UiStrings.qB(), values.Select(QuoteCsvField)));
            }
            await writer.FlushAsync(token);
            await stream.FlushAsync(token);
        }
    }

    /// <summary>
    /// Wraps the value in the string from UiStrings.kG and replaces each occurrence of that string
    /// inside the value with UiStrings.kg, so every field is enclosed the same way whatever its
    /// content.
    /// </summary>
    private static string QuoteCsvField(string value)
    {
        return UiStrings.kG() + value.Replace(UiStrings.kG(), UiStrings.kg()) + UiStrings.kG();
    }
}
