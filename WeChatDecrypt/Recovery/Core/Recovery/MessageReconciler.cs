/*
 * Sorts carved message candidates against the identity rows the live message tables still hold.
 * Reconcile first indexes the current identities by LocalId and by ServerId. It then walks each
 * candidate once. A ServerId hit that agrees on content hash and create time is a true duplicate,
 * and a ServerId hit without that agreement is a conflict. Failing both, LocalId hits are tried
 * for the same agreement, and anything left counts as a new deleted candidate. Rejection totals
 * come from the carve report, so the balance check covers every examined item.
 */
namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// One identity row extracted from WeChat's normal message tables. The recovery layer does not care
/// which table it came from; every table exposes the same Identity logical model.
/// </summary>
public readonly struct MessageIdentity
{
    public MessageIdentity(long? localId, long? serverId, long? createTime, string? contentSha256)
    {
        LocalId = localId;
        ServerId = serverId;
        CreateTime = createTime;
        ContentSha256 = contentSha256;
    }

    public long? LocalId { get; }
    public long? ServerId { get; }
    public long? CreateTime { get; }
    public string? ContentSha256 { get; }
}

/// <summary>
/// Reconciles carved candidates with the rows WeChat itself still serves.
/// </summary>
public sealed record ReconciledMessage
{
    public required CarvedMessageCandidate Candidate { get; init; }
    public ReconcileClass Class { get; init; }
    /// <summary>
    /// Null for new deleted candidates; for conflicts it holds the first ServerId match, which need
    /// not be the row that Detail describes.
    /// </summary>
    public MessageIdentity? MatchedIdentity { get; init; }
    /// <summary>
    /// Set only for conflicts, naming which half of the content-and-time agreement failed.
    /// </summary>
    public string? Detail { get; init; }
}

public sealed class MessageReconcileReport
{
    public IReadOnlyList<ReconciledMessage> Items { get; internal set; }
        = Array.Empty<ReconciledMessage>();

    /// <summary>
    /// Counts only the candidates passed to Reconcile; rejections tallied by the carver stay in
    /// RejectedCount.
    /// </summary>
    public int CandidateCount { get; internal set; }
    public int TrueDuplicateCount { get; internal set; }
    public int ConflictCount { get; internal set; }

    /// <summary>
    /// Candidates that match no current row. This is the "后续被删的新增量", distinct from
    /// candidates that merely duplicate the current normal message index.
    /// </summary>
    public int NewDeletedCandidateCount { get; internal set; }

    public int RejectedCount { get; internal set; }

    public IReadOnlyDictionary<string, int> RejectedByReason { get; internal set; }
        = new Dictionary<string, int>();

    public int TotalExamined => CandidateCount + RejectedCount;
    /// <summary>
    /// Holds when every candidate lands in exactly one class, e.g. 10 candidates split 4
    /// duplicates, 1 conflict, 5 new deleted, plus 3 rejections, gives 13 on both sides.
    /// </summary>
    public bool IsBalanced =>
        CandidateCount == TrueDuplicateCount + ConflictCount + NewDeletedCandidateCount &&
        TotalExamined == TrueDuplicateCount + ConflictCount + NewDeletedCandidateCount + RejectedCount;
}

public static class RecoveredMessageReconciler
{
    /// <summary>
    /// Identity matching is deliberately conservative: ServerId/LocalId alone is a hint, while
    /// content plus timestamp is what makes a candidate a true duplicate. A reused id with a
    /// different content hash or timestamp cannot be silently hidden as the wrong historical row.
    /// </summary>
    public static MessageReconcileReport Reconcile(
        IReadOnlyList<CarvedMessageCandidate> candidates,
        IReadOnlyCollection<MessageIdentity> currentIdentities,
        MessageCarveReport? carveReport = null)
    {
        // Lists per id because several current rows may share a LocalId or ServerId; Add appends
        // rather than overwrites, so none is lost.
        var localIndex = new Dictionary<long, List<MessageIdentity>>();
        var serverIndex = new Dictionary<long, List<MessageIdentity>>();

        // A row with both ids lands in both indexes; a row with neither can never match any
        // candidate.
        foreach (var identity in currentIdentities)
        {
            if (identity.LocalId is { } localId)
                Add(localIndex, localId, identity);
            if (identity.ServerId is { } serverId)
                Add(serverIndex, serverId, identity);
        }

        var items = new List<ReconciledMessage>(candidates.Count);
        var report = new MessageReconcileReport
        {
            CandidateCount = candidates.Count,
            RejectedCount = carveReport?.TotalRejections ?? 0,
            RejectedByReason = carveReport?.RejectedByReason ?? new Dictionary<string, int>()
        };

        foreach (var candidate in candidates)
        {
            // A candidate with no ServerId, or one not indexed, gets an empty list and falls
            // through to the LocalId path.
            var serverMatches = Matches(candidate, serverIndex);
            var contentMatch = FindContentAndTimeMatch(candidate, serverMatches);
            if (contentMatch is not null)
            {
                report.TrueDuplicateCount++;
                items.Add(Duplicate(candidate, contentMatch.Value));
                continue;
            }

            // A ServerId hit that failed content-and-time agreement becomes a conflict and skips
            // the LocalId fallback, so a reused server id is never absorbed as a LocalId
            // duplicate.
            if (serverMatches.Count > 0)
            {
                report.ConflictCount++;
                items.Add(new ReconciledMessage
                {
                    Candidate = candidate,
                    Class = ReconcileClass.Conflict,
                    MatchedIdentity = serverMatches[0],
                    Detail = ClassifyConflict(candidate, serverMatches)
                });
                continue;
            }

            var localMatches = LocalMatches(candidate, localIndex);
            // Reached only when ServerId found no row at all; here a LocalId hit that disagrees on
            // content or time is not a conflict but falls through to new deleted.
            var fallback = FindContentAndTimeMatch(candidate, localMatches);
            if (fallback is not null)
            {
                report.TrueDuplicateCount++;
                items.Add(Duplicate(candidate, fallback.Value));
                continue;
            }

            // E.g. a candidate with ServerId 7 and no such row, whose LocalId 3 row has a
            // different CreateTime, ends here.
            report.NewDeletedCandidateCount++;
            items.Add(new ReconciledMessage
            {
                Candidate = candidate,
                Class = ReconcileClass.NewDeletedCandidate
            });
        }

        report.Items = items;
        return report;
    }

    /// <summary>
    /// The with-copies mark the stored candidate's provenance as a duplicate while the caller's
    /// candidate instance keeps its old provenance.
    /// </summary>
    private static ReconciledMessage Duplicate(CarvedMessageCandidate candidate, MessageIdentity identity) =>
        new()
        {
            Candidate = candidate with
            {
                Provenance = candidate.Provenance with { IsDuplicateOfNormal = true }
            },
            Class = ReconcileClass.TrueDuplicate,
            MatchedIdentity = identity
        };

    /// <summary>
    /// Returns the first identity in list order that agrees on both hash and time; later agreeing
    /// rows are ignored.
    /// </summary>
    private static MessageIdentity? FindContentAndTimeMatch(
        CarvedMessageCandidate candidate,
        List<MessageIdentity> identities)
    {
        foreach (var identity in identities)
        {
            if (ContentMatches(candidate, identity) && TimeMatches(candidate, identity))
                return identity;
        }

        return null;
    }

    private static void Add(Dictionary<long, List<MessageIdentity>> index, long id, MessageIdentity identity)
    {
        if (!index.TryGetValue(id, out var matches))
        {
            matches = new List<MessageIdentity>();
            index[id] = matches;
        }
        matches.Add(identity);
    }

    private static List<MessageIdentity> Matches(
        CarvedMessageCandidate candidate,
        Dictionary<long, List<MessageIdentity>> index) =>
        candidate.ServerId is { } serverId && index.TryGetValue(serverId, out var serverMatches)
            ? serverMatches
            : new List<MessageIdentity>();

    private static List<MessageIdentity> LocalMatches(
        CarvedMessageCandidate candidate,
        Dictionary<long, List<MessageIdentity>> index) =>
        candidate.LocalId is { } localId && index.TryGetValue(localId, out var localMatches)
            ? localMatches
            : new List<MessageIdentity>();

    private static bool ContentMatches(CarvedMessageCandidate candidate, MessageIdentity identity)
    {
        // Two null hashes count as equal, so a hashless candidate and a hashless row match on time
        // alone; a null against a value never matches.
        if (candidate.ContentSha256 is null || identity.ContentSha256 is null)
            return candidate.ContentSha256 == identity.ContentSha256;

        return string.Equals(candidate.ContentSha256, identity.ContentSha256, StringComparison.Ordinal);
    }

    /// <summary>
    /// Plain equality on nullable longs: both null matches, and any difference, even of one, does
    /// not.
    /// </summary>
    private static bool TimeMatches(CarvedMessageCandidate candidate, MessageIdentity identity) =>
        candidate.CreateTime == identity.CreateTime;

    private static string ClassifyConflict(
        CarvedMessageCandidate candidate,
        List<MessageIdentity> serverMatches)
    {
        // Only reached after no row agreed on both hash and time, so each message below names the
        // half that failed.
        if (candidate.ContentSha256 is null)
            return "candidate content was not recoverable; server+localId matching cannot prove identity";

        foreach (var match in serverMatches)
        {
            // This row agreed on content but was not a duplicate, so its create time must be what
            // differed.
            if (ContentMatches(candidate, match))
                return "server_id and content matched but create_time differed";
        }

        return "server_id matched a current row, but content did not match";
    }
}
