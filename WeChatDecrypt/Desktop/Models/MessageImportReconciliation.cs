/*
 * Gathers per-database statistics from one message import into totals and two verdicts. Each
 * MessageDatabaseImportStats counts its own rows along with its rejection and warning reasons. The
 * ledger sums those counts, and IsBalanced checks every database, the totals and the cache save
 * result. IsPartial flags any database error, rejection, warning, failed supporting database or
 * incomplete media statistics. Supporting databases and media statistics affect only IsPartial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeChatDecrypt.Recovery.Core.Crypto;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>一次消息导入的全局账本；数据集是各 MSG 数据库统计的分区。</summary>
public sealed class MessageImportReconciliation
{
    public IList<MessageDatabaseImportStats> Databases { get; }
        = new List<MessageDatabaseImportStats>();
    public IList<SupportingDatabaseImportStatus> SupportingDatabases { get; }
        = new List<SupportingDatabaseImportStatus>();
    public MessageSaveResult Cache { get; set; } = MessageSaveResult.Empty;
    /// <summary>
    /// When this is false, the cache input count is not compared with QueuedRows, so an import that
    /// saves nothing to the cache can still balance.
    /// </summary>
    public bool CacheAccountingEnabled { get; set; }
    public MessageMediaImportStats ImageResources { get; set; } = new("image");
    public MessageMediaImportStats VoiceResources { get; set; } = new("voice");

    /// <summary>
    /// Totals are recomputed on each read by walking Databases, and an empty list gives zero.
    /// </summary>
    public long RawRows => Databases.Sum(static database => database.RawRows);
    public long ParsedRows => Databases.Sum(static database => database.ParsedRows);
    public long RejectedRows => Databases.Sum(static database => database.RejectedRows);
    public long TrueDuplicateRows => Databases.Sum(static database => database.TrueDuplicateRows);
    /// <summary>
    /// Conflict rows appear in no balance equation and are summed only for reporting.
    /// </summary>
    public long ConflictRows => Databases.Sum(static database => database.ConflictRows);
    public long QueuedRows => Databases.Sum(static database => database.QueuedRows);

    /// <summary>
    /// For example, raw 100 balances as parsed 95 plus rejected 5, and parsed 95 as queued 90 plus
    /// duplicates 5. With accounting enabled, Cache.InputCount must also be 90.
    /// </summary>
    public bool IsBalanced =>
        Databases.All(static database => database.IsBalanced)
        && RawRows == ParsedRows + RejectedRows
        && ParsedRows == QueuedRows + TrueDuplicateRows
        && Cache.IsBalanced
        && (!CacheAccountingEnabled || Cache.InputCount == QueuedRows);

    /// <summary>
    /// Partial is independent of balanced, so a fully reconciled import that rejected even one row
    /// is still partial.
    /// </summary>
    public bool IsPartial =>
        Databases.Any(static database => !string.IsNullOrEmpty(database.ErrorReason))
        || SupportingDatabases.Any(static status => !status.IsComplete)
        || RejectedRows > 0
        || Databases.Any(static database => database.WarningRows > 0)
        || !ImageResources.IsComplete
        || !VoiceResources.IsComplete;
}

public sealed class SupportingDatabaseImportStatus
{
    public string DatabaseRole { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public long ImportedRows { get; init; }
    public string? ErrorReason { get; init; }
    public string? ErrorDetail { get; init; }
    /// <summary>
    /// Completeness depends only on the absence of an error reason, and ImportedRows is not
    /// consulted.
    /// </summary>
    public bool IsComplete => string.IsNullOrEmpty(ErrorReason);
}

public sealed class MessageDatabaseImportStats
{
    private readonly Dictionary<string, long> _rejectionReasons
        = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _warningReasons
        = new(StringComparer.Ordinal);

    public string DatabaseRole { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public int TableCount { get; set; }
    public long RawRows { get; set; }
    public long ParsedRows { get; set; }
    public long RejectedRows { get; set; }
    public long WarningRows { get; private set; }
    public long TrueDuplicateRows { get; set; }
    public long ConflictRows { get; set; }
    public long QueuedRows { get; set; }
    public string? ErrorReason { get; set; }
    public SqlCipherWalReplayReport? StorageSnapshot { get; set; }
    public IReadOnlyDictionary<string, long> RejectionReasons => _rejectionReasons;
    public IReadOnlyDictionary<string, long> WarningReasons => _warningReasons;
    /// <summary>
    /// Every parsed row must end up either queued or counted as a true duplicate. Conflict rows are
    /// not part of this split.
    /// </summary>
    public bool IsBalanced =>
        RawRows == ParsedRows + RejectedRows
        && ParsedRows == QueuedRows + TrueDuplicateRows;

    /// <summary>
    /// A non-positive count is ignored. A rejected row must not also be counted in ParsedRows, or
    /// the first equation of IsBalanced fails.
    /// </summary>
    public void Reject(string reason, long count = 1)
    {
        if (count <= 0) return;
        RejectedRows += count;
        _rejectionReasons[reason] = _rejectionReasons.TryGetValue(reason, out var current)
            ? current + count
            : count;
    }

    /// <summary>
    /// Warned rows stay in the parsed and queued counts, and they mark the import partial without
    /// unbalancing it.
    /// </summary>
    public void Warn(string reason, long count = 1)
    {
        if (count <= 0) return;
        WarningRows += count;
        _warningReasons[reason] = _warningReasons.TryGetValue(reason, out var current)
            ? current + count
            : count;
    }
}
