/*
 * Collects the outcome of parsing an iOS SMS database: the accepted records and conversations,
 * tallies of rejected and warned rows by reason, and row counts that the parser sets directly.
 * AddRecord counts each accepted record under the place its body came from. RejectMessage and
 * WarnMessage add to totals and per-reason counts. IsBalanced checks that these tallies add up to
 * RawMessageRows. FromError builds a result whose ParseSucceeded is false when it is given a
 * non-empty reason.
 */
using System;
using System.Collections.Generic;
using WeChatDecrypt.Recovery.Core.Ios.Sms;

namespace WeChatDecrypt.Desktop.Models;

public sealed class IosSmsParseResult
{
    /// <summary>
    /// All counters stay zero and the collections stay empty, so IsBalanced also holds for an error
    /// result.
    /// </summary>
    internal static IosSmsParseResult FromError(string reason)
        => new()
        {
            ErrorReason = reason,
        };

    /// <summary>
    /// Each record raises ParsedMessageRows and exactly one body-source counter, which keeps the
    /// second IsBalanced equation true. Any status other than plain text or attributed body counts
    /// toward AttachmentOrEmptyRows.
    /// </summary>
    internal void AddRecord(IosSmsRecord record)
    {
        _records.Add(record);
        ParsedMessageRows++;
        switch (record.BodyStatus)
        {
            case IosSmsMessageContentExtractor.StatusText:
                BodyFromTextRows++;
                break;
            case IosSmsMessageContentExtractor.StatusAttributedBody:
                BodyFromAttributedBodyRows++;
                break;
            default:
                AttachmentOrEmptyRows++;
                break;
        }
    }

    internal void AddConversation(IosSmsConversation conversation)
        => _conversations.Add(conversation);

    internal void RejectMessage(string reason, long count = 1)
    {
        // A zero or negative count is ignored, so it neither lowers the total nor creates a reason
        // entry. For example, RejectMessage("x", 3) followed by RejectMessage("x") gives
        // RejectedMessageRows 4 and RejectionReasons["x"] 4.
        if (count <= 0) return;
        RejectedMessageRows += count;
        _rejectionReasons[reason] = _rejectionReasons.TryGetValue(reason, out var current)
            ? current + count
            : count;
    }

    internal void WarnMessage(string reason, long count = 1)
    {
        // Warnings are counted apart from rejections and do not enter IsBalanced.
        if (count <= 0) return;
        WarningRows += count;
        _warningReasons[reason] = _warningReasons.TryGetValue(reason, out var current)
            ? current + count
            : count;
    }

    /// <summary>
    /// Reason keys are compared ordinally, so reasons that differ only in case are tallied
    /// separately.
    /// </summary>
    private readonly Dictionary<string, long> _rejectionReasons
        = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _warningReasons
        = new(StringComparer.Ordinal);
    private readonly List<IosSmsRecord> _records = [];
    private readonly List<IosSmsConversation> _conversations = [];
    public string? ErrorReason { get; internal set; }
    public string QuickCheckResult { get; internal set; } = string.Empty;
    public long RawMessageRows { get; internal set; }
    public long ParsedMessageRows { get; internal set; }
    public long RejectedMessageRows { get; internal set; }
    public long BodyFromTextRows { get; internal set; }
    public long BodyFromAttributedBodyRows { get; internal set; }
    public long AttachmentOrEmptyRows { get; internal set; }
    public long HandleRows { get; internal set; }
    public long ChatRows { get; internal set; }
    public long AttachmentRows { get; internal set; }
    public long DeletedMessageTombstones { get; internal set; }
    public long RecoverableMessageRows { get; internal set; }
    /// <summary>
    /// Only WarnMessage changes this, which keeps it equal to the sum of WarningReasons.
    /// </summary>
    public long WarningRows { get; private set; }
    public MessageSaveResult Cache { get; internal set; } = MessageSaveResult.Empty;
    public IReadOnlyList<IosSmsRecord> Records => _records;
    public IReadOnlyList<IosSmsConversation> Conversations => _conversations;
    public IReadOnlyDictionary<string, long> RejectionReasons => _rejectionReasons;
    public IReadOnlyDictionary<string, long> WarningReasons => _warningReasons;
    public bool ParseSucceeded => string.IsNullOrEmpty(ErrorReason);
    /// <summary>
    /// This passes only when the text is "ok" in any letter case, so the default empty result
    /// fails.
    /// </summary>
    public bool QuickCheckPassed =>
        string.Equals(
            QuickCheckResult,
            "ok",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, raw 10 balances as parsed 8 plus rejected 2, with parsed 8 made of 5 text, 2
    /// attributed body and 1 attachment or empty, and Records.Count 8. RawMessageRows is set from
    /// outside, so it must be assigned before this check is meaningful.
    /// </summary>
    public bool IsBalanced =>
        RawMessageRows == ParsedMessageRows + RejectedMessageRows
        && ParsedMessageRows ==
            BodyFromTextRows + BodyFromAttributedBodyRows + AttachmentOrEmptyRows
        && Records.Count == ParsedMessageRows;
}
