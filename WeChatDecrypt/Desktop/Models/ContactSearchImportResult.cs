/*
 * Accumulates counters and reason tallies for one contact search import, then judges whether raw
 * input rows, produced documents, name references and pinyin side tables reconcile. Documents,
 * rejections and warnings arrive through the internal Add methods, while raw, name-reference,
 * chatroom-aux and pinyin counts are set directly by the importer through internal setters.
 * IsBalanced checks only the accounting equations. IsComplete also demands no error and zero
 * rejected, unresolved or missing items. Unavailable builds a failed result whose error is copied
 * into both pinyin reconciliations.
 */
namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// The equations in IsBalanced require each source row to be either matched or missing, and each
/// pinyin row to be either matched or orphan.
/// </summary>
public sealed class ContactSearchPinyinReconciliation
{
    public int SourceRows { get; internal set; }

    public int PinyinRows { get; internal set; }

    public int MatchedRows { get; internal set; }

    public int MissingRows { get; internal set; }

    public int OrphanRows { get; internal set; }

    /// <summary>
    /// 出现不可恢复的完整性错误时设置。正常业务拒绝（如空联系人）不是错误——
    /// 那由 <see cref="ContactSearchImportResult.RejectedRows"/> 计数。
    /// </summary>
    public string ErrorReason { get; internal set; } = string.Empty;

    /// <summary>
    /// Example: SourceRows 10, MatchedRows 8, MissingRows 2, PinyinRows 9, OrphanRows 1 balances;
    /// with OrphanRows 0 the second clause fails.
    /// </summary>
    public bool IsBalanced =>
        this.SourceRows == this.MatchedRows + this.MissingRows
        && this.PinyinRows == this.MatchedRows + this.OrphanRows;

    /// <summary>
    /// Balance alone is not enough: any missing or orphan row, or a non-blank ErrorReason, makes
    /// the reconciliation incomplete even when the equations hold.
    /// </summary>
    public bool IsComplete =>
        string.IsNullOrWhiteSpace(this.ErrorReason)
        && this.IsBalanced
        && this.MissingRows == 0
        && this.OrphanRows == 0;
}

public sealed class ContactSearchImportResult
{
    private readonly List<UnifiedSearchDocument> m_documents = [];
    private readonly List<string> m_mainContactIndexGaps = [];
    /// <summary>
    /// Reason tallies compare keys ordinally, so reasons differing only in case stay separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, int> m_rejectionReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> m_unresolvedReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> m_warningReasons = new(StringComparer.Ordinal);
    private readonly ContactSearchPinyinReconciliation m_contactPinyin = new();
    private readonly ContactSearchPinyinReconciliation m_waContactPinyin = new();

    public int RawContactRows { get; internal set; }

    public int RawChatroomMemberRows { get; internal set; }

    public int RawWaContactRows { get; internal set; }

    /// <summary>
    /// Total input rows over the three sources; IsBalanced requires it to equal resolved plus
    /// unresolved plus rejected.
    /// </summary>
    public int RawRows => this.RawContactRows + this.RawChatroomMemberRows + this.RawWaContactRows;

    public int ResolvedRows { get; private set; }

    public int UnresolvedRows { get; private set; }

    public int RejectedRows { get; private set; }

    /// <summary>
    /// Only rows that became documents count here; rejected rows produce no document and are
    /// excluded.
    /// </summary>
    public int ParsedRows => this.ResolvedRows + this.UnresolvedRows;

    public int ContactDocumentRows { get; private set; }

    public int ChatroomMemberDocumentRows { get; private set; }

    public int WaContactDocumentRows { get; private set; }

    public int NameMapRows { get; internal set; }

    public int NameReferenceRows { get; internal set; }

    public int ResolvedNameReferences { get; internal set; }

    /// <summary>
    /// 恢复重建时的全局补引用缺失数。它跨越会话/数据库白名单边界，
    /// 与单会话的 <see cref="MessageHistoryLoadResult"/> 诊断严格区分。
    /// </summary>
    public int MissingNameReferences { get; internal set; }

    public int ChatroomAuxRows { get; internal set; }

    public int ChatroomAuxMatchedRows { get; internal set; }

    public int ChatroomAuxMissingRows { get; internal set; }

    public int ChatroomAuxMismatchedRows { get; internal set; }

    public int ChatroomAuxOrphanRows { get; internal set; }

    public int ControlCharacterNormalizedRows { get; internal set; }

    public int MainContactRows { get; internal set; }

    public int MainContactIndexedRows { get; internal set; }

    /// <summary>
    /// Taken from the list last passed to SetMainContactIndexGaps, so duplicate usernames would be
    /// counted twice.
    /// </summary>
    public int MainContactIndexGapRows => this.m_mainContactIndexGaps.Count;

    public ContactSearchPinyinReconciliation ContactPinyin => this.m_contactPinyin;

    public ContactSearchPinyinReconciliation WaContactPinyin => this.m_waContactPinyin;

    /// <summary>
    /// 本次恢复导入自身的完整性错误（候选探测、对账、序列化/落盘、加载等）。
    /// 正常业务拒绝不属于此；它被纳入 <see cref="IsComplete"/> 的完整性判定。
    /// </summary>
    public string ErrorReason { get; internal set; } = string.Empty;

    public IReadOnlyList<UnifiedSearchDocument> Documents => this.m_documents;

    public IReadOnlyList<string> MainContactIndexGapUsernames => this.m_mainContactIndexGaps;

    public IReadOnlyDictionary<string, int> RejectionReasons => this.m_rejectionReasons;

    public IReadOnlyDictionary<string, int> UnresolvedReasons => this.m_unresolvedReasons;

    public IReadOnlyDictionary<string, int> WarningReasons => this.m_warningReasons;

    /// <summary>
    /// Example: RawRows 100 with 95 resolved, 3 unresolved and 2 rejected satisfies the first
    /// clause.
    /// </summary>
    public bool IsBalanced =>
        this.RawRows == this.ResolvedRows + this.UnresolvedRows + this.RejectedRows
        && this.NameReferenceRows == this.ResolvedNameReferences + this.MissingNameReferences
        && this.ContactPinyin.IsBalanced
        && this.WaContactPinyin.IsBalanced;

    /// <summary>
    /// A balanced run can still be incomplete, since any rejection, unresolved row, missing name
    /// reference or chatroom-aux missing, mismatched or orphan row fails this check.
    /// </summary>
    public bool IsComplete =>
        string.IsNullOrWhiteSpace(this.ErrorReason)
        && this.IsBalanced
        && this.RejectedRows == 0
        && this.UnresolvedRows == 0
        && this.MissingNameReferences == 0
        && this.ChatroomAuxMissingRows == 0
        && this.ChatroomAuxMismatchedRows == 0
        && this.ChatroomAuxOrphanRows == 0
        && this.ContactPinyin.IsComplete
        && this.WaContactPinyin.IsComplete;

    /// <summary>
    /// Every document raises exactly one of ResolvedRows or UnresolvedRows; a domain outside the
    /// three listed is stored but added to no per-domain total.
    /// </summary>
    internal void AddDocument(UnifiedSearchDocument document, string unresolvedReason)
    {
        this.m_documents.Add(document);
        switch (document.Domain)
        {
            case UnifiedSearchDomain.Contact: this.ContactDocumentRows++; break;
            case UnifiedSearchDomain.ChatroomMember: this.ChatroomMemberDocumentRows++; break;
            case UnifiedSearchDomain.WaContact: this.WaContactDocumentRows++; break;
        }

        // A null or blank reason means the document is resolved, and no reason tally is touched.
        if (string.IsNullOrWhiteSpace(unresolvedReason))
        {
            this.ResolvedRows++;
            return;
        }

        this.UnresolvedRows++;
        // The reason string may pack several reasons separated by '|'. Each trimmed, non-empty
        // piece is tallied once while UnresolvedRows rises by only one. For example, "a | b|" adds
        // 1 to both "a" and "b".
        foreach (string reason in unresolvedReason.Split(
                     '|',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            IncrementReason(this.m_unresolvedReasons, reason, 1);
        }
    }

    internal void AddRejection(string reason, int count)
    {
        // Zero or negative counts are ignored, so they can neither lower RejectedRows nor create a
        // zero-valued reason entry.
        if (count <= 0)
        {
            return;
        }

        this.RejectedRows += count;
        IncrementReason(this.m_rejectionReasons, reason, count);
    }

    /// <summary>
    /// Warnings only fill WarningReasons and enter neither IsBalanced nor IsComplete.
    /// </summary>
    internal void AddWarning(string reason, int count = 1)
    {
        if (count <= 0)
        {
            return;
        }

        IncrementReason(this.m_warningReasons, reason, count);
    }

    internal void SetMainContactIndexGaps(IEnumerable<string> usernames)
    {
        // Replaces the previous list rather than appending, so the last call wins.
        this.m_mainContactIndexGaps.Clear();
        this.m_mainContactIndexGaps.AddRange(usernames);
    }

    public static ContactSearchImportResult Unavailable(string error)
    {
        // All counts stay zero, so IsBalanced can still be true while the non-blank ErrorReason
        // makes IsComplete false.
        var result = new ContactSearchImportResult { ErrorReason = error };
        result.ContactPinyin.ErrorReason = error;
        result.WaContactPinyin.ErrorReason = error;
        return result;
    }

    private static void IncrementReason(
        IDictionary<string, int> reasons,
        string reason,
        int count)
    {
        // Adds to an existing tally or starts a new one at count.
        reasons[reason] = reasons.TryGetValue(reason, out int current)
            ? current + count
            : count;
    }
}
