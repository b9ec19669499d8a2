/*
 * Walks every page the journal scanner returned and keeps only plaintext leaf-table pages above
 * page 1. Each complete, non-overflow cell whose column count is in range and that holds clean
 * text becomes two parallel outputs: an audit residual and a RecoveredRow with the raw values.
 * Cells with the same page, offset and payload hash are counted once. A positive limit stops both
 * loops early.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WeChatDecrypt.Recovery.Core.Douyin;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace App.NtfsStreams;

/// <summary>一个残留 SQLite 记录。<see cref="Values"/> 保留 SQLite 值类型，适合直接喂给既有 decoder。</summary>
internal sealed record RecoveredRow
{
    private string key;

    public RecoveredRow(string key, object?[] Values)
    {
        this.key = key;
        this.Values = Values;
    }

    public object?[] Values { get; init; }

    public string GetKey() => key;

    public void SetKey(string value) => key = value;

    /// <summary>
    /// Lets callers write var (key, values) = row, with key read through GetKey.
    /// </summary>
    public void Deconstruct(out string key, out object?[] Values)
    {
        key = GetKey();
        Values = this.Values;
    }
}

internal static class RowExtractor
{
    /// <summary>
    /// A 300-character text becomes its first 240 characters in the preview.
    /// </summary>
    private const int MaxPreviewCharacters = 240;

    /// <summary>全量扫描并把可信 leaf-table 记录包成结构化结果，供后续分发到消息 decoder。</summary>
    internal static (DouyinJournalScan Scan, IReadOnlyList<RecoveredRow> Records) ScanJournal(
        string source,
        string table,
        string journalPath,
        int minColumns,
        int maxColumns,
        int maxRecords,
        CancellationToken cancellationToken)
    {
        RollbackJournalScanReport report = SqliteRollbackJournalScanner.ScanPlaintext(journalPath);
        List<DouyinJournalResidual> residuals = [];
        List<RecoveredRow> decoded = [];
        // Holds page|offset|hash identities, compared ordinally.
        HashSet<string> seen = new(StringComparer.Ordinal);
        int recoveredPages = 0;
        bool limitReached = false;

        foreach (RollbackJournalPageRecord page in report.Records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (page.PlaintextPage is null)
            {
                continue;
            }

            // Every plaintext page is counted, including page 1 and non-table pages, so
            // RecoveredPageCount can exceed the pages that yield rows.
            recoveredPages++;
            // Page numbers above int.MaxValue are dropped here, so the checked casts below cannot
            // throw.
            if (page.PageNumber <= 1 || page.PageNumber > int.MaxValue)
            {
                continue;
            }

            SqlitePageHeader pageHeader = SqlitePageReader.ParsePageHeader(page.PlaintextPage, checked((int)page.PageNumber));
            if (!pageHeader.IsValid || pageHeader.PageType != SqlitePageType.LeafTable)
            {
                continue;
            }

            foreach (SqliteCell cell in SqlitePageReader.ReadCells(page.PlaintextPage, pageHeader))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An overflow cell keeps only part of its payload on this page, so it cannot parse
                // into a whole record.
                if (!cell.IsValid || cell.HasOverflow)
                {
                    continue;
                }

                SqliteRecordParseResult record = SqlitePageReader.ParseRecord(cell.Payload);
                if (!record.IsValid || record.BytesConsumed != cell.Payload.Length)
                {
                    // 不把半条残留消息投给会话层：尾随字节表示这不是一条完整可审计的 leaf-table 记录。
                    continue;
                }

                int columns = record.Values.Length;
                // Both bounds are inclusive.
                if (columns < minColumns || columns > maxColumns)
                {
                    continue;
                }

                // Null means no column held clean text, so the row gives no preview.
                string? text = BestText(record.Values);
                if (text is null)
                {
                    continue;
                }

                string payloadHash = Convert.ToHexString(SHA256.HashData(cell.Payload)).ToLowerInvariant();
                // For example, page 7 and offset 3912 give "7|3912|" followed by the 64-character
                // lowercase hash.
                string identity = page.PageNumber.ToString(CultureInfo.InvariantCulture) + "|" + cell.Offset.ToString(CultureInfo.InvariantCulture) + "|" + payloadHash;
                if (!seen.Add(identity))
                {
                    continue;
                }

                residuals.Add(new DouyinJournalResidual(
                    source,
                    journalPath,
                    report.JournalSha256,
                    checked((int)page.PageNumber),
                    page.PageFileOffset,
                    cell.RowId,
                    columns,
                    text,
                    payloadHash));
                // Each row is keyed by the table name and stays index-aligned with residuals.
                decoded.Add(new RecoveredRow(table, record.Values));
                // A maxRecords of zero or less means no limit. The flag also breaks the outer page
                // loop.
                if (maxRecords > 0 && residuals.Count >= maxRecords)
                {
                    limitReached = true;
                    break;
                }
            }

            if (limitReached)
            {
                break;
            }
        }

        // The summary is built even when the limit cut the scan short. The journal rejection
        // reason is passed through unchanged.
        DouyinJournalScan scan = new(source, journalPath, report.JournalSha256, report.JournalBytes, report.JournalRejectionReason, report.HeaderZeroed, report.PageSize, report.SectorSize, recoveredPages, residuals);
        return (scan, decoded);
    }

    private static string? BestText(object?[] values)
    {
        string best = string.Empty;
        foreach (object? value in values)
        {
            // Picks the longest clean string. A later string of equal length does not replace an
            // earlier one.
            if (value is string text && text.Length > best.Length && IsClean(text))
            {
                best = text;
            }
        }

        if (best.Length == 0)
        {
            return null;
        }

        // Truncation counts UTF-16 chars, so a surrogate pair at position 240 can be split.
        if (best.Length > MaxPreviewCharacters)
        {
            return best[..MaxPreviewCharacters];
        }

        return best;
    }

    private static bool IsClean(string text)
    {
        // U+FFFD marks bytes that had already failed text decoding.
        if (string.IsNullOrWhiteSpace(text) || text.Contains('\uFFFD'))
        {
            return false;
        }

        foreach (char ch in text)
        {
            // Tab, newline and carriage return are allowed. Any other control character rejects
            // the whole string.
            if (char.IsControl(ch) && ch is not '\t' and not '\n' and not '\r')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>按已知 SQLite 类型投影 preview 所需字段。</summary>
    internal static string? FormatValue(object? value) => value switch
    {
        string text => text,
        long number => number.ToString(CultureInfo.InvariantCulture),
        double number => number.ToString(CultureInfo.InvariantCulture),
        byte[] bytes => Decode(bytes),
        _ => null,
    };

    private static string? Decode(byte[] bytes)
    {
        try
        {
            // Strict decoding throws on invalid byte sequences instead of substituting replacement
            // characters. That failure turns into null below.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }
}
