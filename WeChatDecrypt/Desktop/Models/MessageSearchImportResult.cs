/*
 * Ledger of a unified search scan, filled through internal methods. Each raw row is counted per
 * shard and then marked resolved, unresolved or rejected. Resolved and unresolved records also
 * yield a unified search document, while rejected ones are kept only as records. Reasons, warnings
 * and source or target issues are tallied beside the counts. EnsureReconciled throws when the
 * counts don't add up, and IsComplete further requires an available source, no rejected or
 * unresolved rows and no source issues.
 */
namespace WeChatDecrypt.Desktop.Models;

/// <summary>统一搜索扫描结果，只能由扫描器写入。</summary>
public sealed class MessageSearchImportResult
{
    /// <summary>
    /// Starts as true; within this class only MarkSourceUnavailable sets it to false.
    /// </summary>
    public bool SourceAvailable { get; internal set; } = true;

    public string? SourceError { get; internal set; }

    public int RawRows { get; internal set; }

    public int ResolvedRows { get; internal set; }

    public int UnresolvedRows { get; internal set; }

    public int RejectedRows { get; internal set; }

    public int WarningRows { get; internal set; }

    /// <summary>
    /// Sums the per-reason counts, so it can exceed WarningRows: one row with two distinct reasons
    /// adds 1 there and 2 here.
    /// </summary>
    public int WarningCount => _warningReasons.Values.Sum();

    public int OrphanAuxRows { get; internal set; }

    public int OrdinaryMessageRows { get; internal set; }

    public int BusinessMessageRows { get; internal set; }

    /// <summary>
    /// Rejected rows are left out, because they never produce a search document.
    /// </summary>
    public int ParsedRows => ResolvedRows + UnresolvedRows;

    public bool IsReconciled => RawRows == ResolvedRows + UnresolvedRows + RejectedRows;

    /// <summary>
    /// Warnings and TargetDatabaseIssues are not checked here, so a scan with them can still be
    /// complete.
    /// </summary>
    public bool IsComplete =>
        SourceAvailable &&
        IsReconciled &&
        RejectedRows == 0 &&
        UnresolvedRows == 0 &&
        _sourceIssues.Count == 0;

    public IReadOnlyList<MessageSearchRecord> Records => _records;

    public IReadOnlyList<UnifiedSearchDocument> Documents => _documents;

    public IReadOnlyDictionary<string, int> RejectionReasons => _rejectionReasons;

    public IReadOnlyDictionary<string, int> UnresolvedReasons => _unresolvedReasons;

    public IReadOnlyDictionary<string, int> WarningReasons => _warningReasons;

    public IReadOnlyDictionary<int, int> RawRowsByShard => _rawRowsByShard;

    public IReadOnlyList<string> SourceIssues => _sourceIssues;

    public IReadOnlyList<string> TargetDatabaseIssues => _targetDatabaseIssues;

    /// <summary>
    /// Within this class, RawRows moves only here and always together with its shard tally, so the
    /// shard counts add up to RawRows.
    /// </summary>
    internal void CountRawRow(int shardIndex)
    {
        RawRows++;
        Increment(_rawRowsByShard, shardIndex);
    }

    /// <summary>
    /// The role comparison is ordinal, and any other role, including null, counts as ordinary; each
    /// resolved row raises exactly one of the two role counters.
    /// </summary>
    internal void MarkResolved(MessageSearchRecord record)
    {
        record.Status = MessageSearchResolutionStatus.Resolved;
        ResolvedRows++;
        AddUnifiedDocument(record);
        if (string.Equals(
                record.SourceDatabaseRole,
                WeChatMessageDatabaseRoles.Business,
                StringComparison.Ordinal))
        {
            BusinessMessageRows++;
        }
        else
        {
            OrdinaryMessageRows++;
        }
    }

    /// <summary>
    /// Unresolved rows still become searchable documents, which keeps them visible alongside their
    /// FailureReason.
    /// </summary>
    internal void MarkUnresolved(MessageSearchRecord record, string reason)
    {
        record.Status = MessageSearchResolutionStatus.Unresolved;
        record.FailureReason = reason;
        UnresolvedRows++;
        Increment(_unresolvedReasons, reason);
        AddUnifiedDocument(record);
    }

    /// <summary>
    /// The record is kept for the ledger, but no search document is created.
    /// </summary>
    internal void MarkRejected(MessageSearchRecord record, string reason)
    {
        record.Status = MessageSearchResolutionStatus.Rejected;
        record.FailureReason = reason;
        RejectedRows++;
        Increment(_rejectionReasons, reason);
        _records.Add(record);
    }

    /// <summary>
    /// Bulk rejections add to counts only, so Records can hold fewer rejected entries than
    /// RejectedRows.
    /// </summary>
    internal void AddRejectedCount(int count, string reason)
    {
        if (count <= 0)
        {
            return;
        }

        RejectedRows += count;
        Increment(_rejectionReasons, reason, count);
    }

    /// <summary>
    /// An empty list leaves the record untouched. The record receives its own array copy, and
    /// duplicate reasons within one row count once per reason.
    /// </summary>
    internal void AddWarnings(MessageSearchRecord record, IReadOnlyList<string> reasons)
    {
        if (reasons.Count == 0)
        {
            return;
        }

        record.Warnings = reasons.ToArray();
        WarningRows++;
        foreach (var reason in reasons.Distinct(StringComparer.Ordinal))
        {
            Increment(_warningReasons, reason);
        }
    }

    /// <summary>
    /// The ordinal duplicate check keeps each message once, in the order it first appeared.
    /// </summary>
    internal void AddSourceIssue(string message)
    {
        if (!_sourceIssues.Contains(message, StringComparer.Ordinal))
        {
            _sourceIssues.Add(message);
        }
    }

    internal void AddTargetDatabaseIssue(string message)
    {
        if (!_targetDatabaseIssues.Contains(message, StringComparer.Ordinal))
        {
            _targetDatabaseIssues.Add(message);
        }
    }

    /// <summary>
    /// Counts already collected are kept; IsComplete turns false through SourceAvailable.
    /// </summary>
    internal void MarkSourceUnavailable(string message)
    {
        SourceAvailable = false;
        SourceError = message;
    }

    /// <summary>
    /// Example: 10 raw, 7 resolved, 1 unresolved and 1 rejected leaves one row unaccounted for, so
    /// this throws with all four numbers in the message.
    /// </summary>
    internal void EnsureReconciled()
    {
        if (!IsReconciled)
        {
            throw new InvalidOperationException(
                $"Search import reconciliation failed: raw={RawRows}, resolved={ResolvedRows}, " +
                $"unresolved={UnresolvedRows}, rejected={RejectedRows}.");
        }
    }

    private void AddUnifiedDocument(MessageSearchRecord record)
    {
        _records.Add(record);
        _documents.Add(record.ToUnifiedSearchDocument());
    }

    /// <summary>
    /// TryGetValue leaves current at 0 for a new key, and checked arithmetic throws
    /// OverflowException instead of wrapping past int.MaxValue.
    /// </summary>
    private static void Increment<T>(IDictionary<T, int> values, T key, int amount = 1)
    {
        values.TryGetValue(key, out var current);
        values[key] = checked(current + amount);
    }

    private readonly List<MessageSearchRecord> _records = [];
    private readonly List<UnifiedSearchDocument> _documents = [];
    private readonly Dictionary<string, int> _rejectionReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _unresolvedReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _warningReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<int, int> _rawRowsByShard = [];
    private readonly List<string> _sourceIssues = [];
    private readonly List<string> _targetDatabaseIssues = [];
}
