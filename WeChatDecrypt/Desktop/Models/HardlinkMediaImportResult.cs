/*
 * Tallies hardlink media rows as the importer classifies each one as resolved, unresolved or
 * rejected, counting every row by media kind and by kind plus type. Each of the three Add methods
 * calls AddRow to append the record and raise RawRows, then raises its own counters. IsBalanced
 * and IsComplete compare these counters with one another and with the optional Cache result.
 */
namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Image, file and video hardlink rows with their parse and resolution state.
/// </summary>
public sealed class HardlinkMediaImportResult
{
    /// <summary>
    /// Holds rejected rows too, so its count tracks RawRows rather than ParsedRows.
    /// </summary>
    private readonly List<HardlinkMediaRecord> records = new();
    private readonly Dictionary<string, int> rejectionReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> unresolvedReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> rowsByKindAndType = new(StringComparer.Ordinal);

    public int RawRows { get; private set; }
    public int ParsedRows { get; private set; }
    public int RejectedRows { get; private set; }
    public int ResolvedRows { get; private set; }
    public int UnresolvedRows { get; private set; }
    public int ImageRows { get; private set; }
    public int FileRows { get; private set; }
    public int VideoRows { get; private set; }
    public HardlinkMediaSaveResult? Cache { get; internal set; }
    public string ErrorReason { get; internal set; } = string.Empty;
    public IReadOnlyList<HardlinkMediaRecord> Records => records;
    public IReadOnlyDictionary<string, int> RejectionReasons => rejectionReasons;
    public IReadOnlyDictionary<string, int> UnresolvedReasons => unresolvedReasons;
    public IReadOnlyDictionary<string, int> RowsByKindAndType => rowsByKindAndType;
    /// <summary>
    /// For 5 rows with 3 resolved, 1 unresolved and 1 rejected: Raw 5 equals 4 parsed plus 1
    /// rejected, and Parsed 4 equals 3 plus 1.
    /// </summary>
    public bool IsBalanced => RawRows == ParsedRows + RejectedRows
        && ParsedRows == ResolvedRows + UnresolvedRows
        && records.Count == RawRows;
    /// <summary>
    /// A null Cache skips the cache check instead of failing it.
    /// </summary>
    public bool IsComplete => string.IsNullOrWhiteSpace(ErrorReason)
        && IsBalanced
        && RejectedRows == 0
        && UnresolvedRows == 0
        && (Cache == null || Cache.IsBalanced);

    internal void AddResolvedRecord(HardlinkMediaRecord record)
    {
        AddRow(record);
        ParsedRows++;
        ResolvedRows++;
    }

    internal void AddUnresolvedRecord(HardlinkMediaRecord record, string reason)
    {
        AddRow(record);
        ParsedRows++;
        UnresolvedRows++;
        Increment(unresolvedReasons, reason);
    }

    internal void AddRejectedRecord(HardlinkMediaRecord record, string reason)
    {
        AddRow(record);
        RejectedRows++;
        Increment(rejectionReasons, reason);
    }

    /// <summary>
    /// All counters stay zero so IsBalanced holds; IsComplete fails only when error is non-blank.
    /// </summary>
    public static HardlinkMediaImportResult Unavailable(string error) => new() { ErrorReason = error };

    private void AddRow(HardlinkMediaRecord record)
    {
        this.records.Add(record);
        RawRows++;
        // Kinds match case-sensitively; any other kind is counted only in RawRows and the
        // kind-type key.
        switch (record.MediaKind)
        {
            case "image":
                ImageRows++;
                break;
            case "file":
                FileRows++;
                break;
            case "video":
                VideoRows++;
                break;
        }

        // A Type of 3 on an image row gives "image:3"; invariant culture keeps the digits the same
        // across locales.
        var key = $"{record.MediaKind}:{record.Type.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        Increment(this.rowsByKindAndType, key);
    }

    private static void Increment(IDictionary<string, int> counts, string key)
    {
        counts[key] = counts.TryGetValue(key, out var existing) ? existing + 1 : 1;
    }
}
