/*
 * Tracks the outcome of reading avatar rows from a media database. Each accepted row becomes an
 * AvatarMediaRecord added through AddRecord, and each refused row is counted by reason through
 * RecordRejection. A separate save result reports how the records changed a cache. The balance and
 * completeness checks compare these tallies so callers can tell whether every raw row was
 * accounted for.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Structured avatar evidence decoded from a media database row.
/// </summary>
public sealed class AvatarMediaRecord
{
    /// <summary>Avatar owner account.</summary>
    public string Username { get; init; } = string.Empty;

    /// <summary>Original avatar MD5 from the source row.</summary>
    public string SourceMd5 { get; init; } = string.Empty;

    /// <summary>SHA-256 of the resolved image file.</summary>
    public string ContentSha256 { get; init; } = string.Empty;

    public long UpdateTime { get; init; }

    /// <summary>Path to the resolved image file.</summary>
    public string FilePath { get; init; } = string.Empty;

    public string SourceDatabaseRole { get; init; } = string.Empty;
    public string SourceDatabasePath { get; init; } = string.Empty;
    public string SourceTable { get; init; } = string.Empty;
    public long SourceRowId { get; init; }
}

/// <summary>
/// Complete accounting for one avatar import.
/// </summary>
public sealed class AvatarMediaImportResult
{
    private readonly Dictionary<string, int> _rejectionReasons = new(StringComparer.Ordinal);
    private readonly List<AvatarMediaRecord> _records = new();

    public int RawRows { get; internal set; }
    public int ParsedRows { get; internal set; }
    public int RejectedRows { get; internal set; }
    public int ResolvedFiles => _records.Count;
    public AvatarSaveResult? Cache { get; internal set; }
    public string? ErrorReason { get; internal set; }

    public IReadOnlyDictionary<string, int> RejectionReasons => _rejectionReasons;
    public IReadOnlyList<AvatarMediaRecord> Records => _records;

    /// <summary>
    /// For example, RawRows 10 with 7 parsed and 3 rejected balances. RawRows is set by the
    /// importer, not by AddRecord or RecordRejection.
    /// </summary>
    public bool IsBalanced => RawRows == ParsedRows + RejectedRows;

    /// <summary>
    /// Also requires every parsed row to have a record. A missing Cache counts as fine, while a
    /// present one must balance; an error made only of whitespace does not count as an error.
    /// </summary>
    public bool IsComplete =>
        string.IsNullOrWhiteSpace(ErrorReason) &&
        IsBalanced &&
        ParsedRows == ResolvedFiles &&
        (Cache == null || Cache.IsBalanced);

    internal void AddRecord(AvatarMediaRecord record)
    {
        _records.Add(record);
        ParsedRows++;
    }

    internal void RecordRejection(string reason)
    {
        RejectedRows++;
        // GetValueOrDefault yields 0 for a reason not yet seen, so the first rejection stores 1.
        // Reasons are ordinal keys, so reasons that differ only in case make separate entries.
        _rejectionReasons[reason] = _rejectionReasons.GetValueOrDefault(reason) + 1;
    }

    /// <summary>
    /// All counts stay 0, so IsBalanced is true, but the error text makes IsComplete false.
    /// </summary>
    public static AvatarMediaImportResult Unavailable(string error) => new()
    {
        ErrorReason = error
    };
}

public sealed class AvatarSaveResult
{
    public int InputCount { get; init; }
    public int AddedCount { get; init; }
    public int UpdatedCount { get; init; }
    public int UnchangedCount { get; init; }
    public int RemovedCount { get; init; }
    public int CacheUniqueCount { get; init; }

    /// <summary>
    /// RemovedCount and CacheUniqueCount are not part of the check. For example, 5 inputs split as
    /// 2 added, 1 updated and 2 unchanged balance.
    /// </summary>
    public bool IsBalanced =>
        InputCount == AddedCount + UpdatedCount + UnchangedCount;
}
