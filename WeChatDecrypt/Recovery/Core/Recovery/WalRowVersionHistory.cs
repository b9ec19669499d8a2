/*
 * Groups WAL-carved message candidates by row localId, sorts each group into frame order, merges
 * adjacent frames with identical content and type into runs, and labels every run against the live
 * row. Build drives the flow: it filters and buckets candidates, walks localIds in ascending
 * order, and calls CollapseByContentUnion and then BuildOne for each id. BuildOne uses
 * RowIdentityRegressed and ContentMatches to pick each version's view state. Versions flagged as
 * pre-modification or absent from the final view are also copied into report-wide lists. Sorting
 * must happen before collapsing, because runs only join adjacent candidates.
 */
namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// Splits one WAL-derived value into its per-<c>localId</c> row timelines.
///
/// A <c>localId</c> is a row identity, not a message identity, so its WAL frames form
/// an ordered history. Walking that history reconstructs how the row changed over time.
/// </summary>
public static class WalRowVersionHistory
{
    /// <summary>
    /// Upper bound for a plausible <c>localId</c>. Values at or above it are skipped.
    /// </summary>
    private const long MinPlausibleLocalId = 0x4000000000000000L; // 2^62

    /// <summary>
    /// Returns an empty report for a null input. A null live map means every localId is treated as
    /// having no committed row, so the newest version of each timeline becomes AbsentInFinalView.
    /// </summary>
    public static WalRowVersionHistoryReport Build(
        IEnumerable<CarvedMessageCandidate> walCandidates,
        IReadOnlyDictionary<long, LiveMessageSnapshot>? liveByLocalId = null)
    {
        var report = new WalRowVersionHistoryReport();
        if (walCandidates == null)
        {
            return report;
        }

        // ---- 1. Group value-carrying candidates by localId -----------------
        var groups = new Dictionary<long, List<CarvedMessageCandidate>>();
        foreach (var candidate in walCandidates)
        {
            if (candidate == null)
            {
                continue;
            }

            // Candidates with no localId, with a non-positive one, or with one at or above the
            // 2^62 bound are dropped before counting, so TotalCandidatesConsumed reflects only
            // kept frames.
            if (candidate.LocalId is not { } localId ||
                localId <= 0 ||
                localId >= MinPlausibleLocalId)        // no MSG_LID row carries this id
            {
                continue;
            }

            // Only candidates sourced from WAL frames form row histories; other sources are
            // skipped and not counted.
            if (candidate.Source != MessageCarveSource.WalFrame)
            {
                continue;
            }

            report.TotalCandidatesConsumed++;
            if (!groups.TryGetValue(localId, out var bucket))
            {
                bucket = new List<CarvedMessageCandidate>();
                groups[localId] = bucket;
            }

            bucket.Add(candidate);
        }

        var byLocalId = new List<WalRowTimeline>(groups.Count);
        var allPre = new List<WalRowVersion>();
        var allDel = new List<WalRowVersion>();

        // Walk in localId order — deterministic regardless of frame iteration order.
        foreach (var localId in OrderedLocalIds(groups))
        {
            var bucket = groups[localId];
            // Orders by WAL slot, with slotless candidates last via int.MaxValue, then by offset
            // in page, then by ordinal source file, where a null file sorts first. Example: slots
            // 5, null, 2 sort to 2, 5, null. This order fixes the version indices and decides
            // which frames count as adjacent.
            bucket.Sort(static (a, b) =>
            {
                var sa = a.WalSlotNumber ?? int.MaxValue;
                var sb = b.WalSlotNumber ?? int.MaxValue;
                var cmp = sa.CompareTo(sb);
                if (cmp != 0) return cmp;
                cmp = a.OffsetInPage.CompareTo(b.OffsetInPage);
                if (cmp != 0) return cmp;
                return string.CompareOrdinal(a.Provenance?.SourceFile, b.Provenance?.SourceFile);
            });

            var collapsed = CollapseByContentUnion(bucket);
            LiveMessageSnapshot? live = null;
            // When the live map is null or lacks this localId, live stays null and BuildOne takes
            // its no-final-view branch.
            liveByLocalId?.TryGetValue(localId, out live);
            var timeline = BuildOne(localId, collapsed, live);
            byLocalId.Add(timeline);

            foreach (var version in timeline.Versions)
            {
                if (version.IsPreModificationOrRecall)
                {
                    allPre.Add(version);
                }

                if (version.ViewState == WalRowViewState.AbsentInFinalView)
                {
                    allDel.Add(version);
                }
            }
        }

        report.Timelines = byLocalId;
        report.PreModificationOrRecallVersions = allPre;
        report.DeletedFinalVersions = allDel;
        // Counts the grouped ids, so it always equals the number of timelines.
        report.DistinctLocalIds = groups.Count;
        return report;
    }

    /// <summary>
    /// The sorted localId set. Iteration is over a sorted list, not over the
    /// dictionary's enumeration order.
    /// </summary>
    private static List<long> OrderedLocalIds(Dictionary<long, List<CarvedMessageCandidate>> groups)
    {
        var ids = new List<long>(groups.Keys);
        ids.Sort();
        return ids;
    }

    /// <summary>
    /// Merge consecutive frames that carry the same row content at the same identity.
    /// </summary>
    /// <remarks>
    /// Frames are merged only when they are consecutive and carry the same content and
    /// the same <c>localType</c>. The collapsed row is reported once, and its slot span
    /// covers every merged frame that has a slot number.
    /// </remarks>
    private static List<ContentRun> CollapseByContentUnion(List<CarvedMessageCandidate> ordered)
    {
        var unions = new List<ContentRun>();
        // Starts null so that the first candidate always opens a new run.
        ContentRun current = null!;

        foreach (var candidate in ordered)
        {
            // A missing hash becomes an empty string, so two hashless candidates with equal
            // localType merge into one run.
            var content = candidate.ContentSha256 ?? string.Empty;
            // Only the immediately preceding run is compared. Content A, B, A at slots 1, 2, 3
            // yields three runs, while A, A, A at slots 1, 2, 3 yields one run spanning slots 1 to
            // 3.
            if (current != null &&
                string.Equals(current.ContentSha256, content, StringComparison.Ordinal) &&
                Nullable.Equals(current.Candidate.LocalTypeRaw, candidate.LocalTypeRaw))
            {
                // A matching candidate without a slot is still absorbed into the run but leaves
                // its span unchanged.
                if (candidate.WalSlotNumber is not { } slot)
                {
                    continue;
                }

                // Keeps the span as the minimum and maximum slot seen, so it does not depend on
                // the input order.
                if (current.GetFirstSlot() is not { } first || slot < first)
                {
                    current.SetFirstSlot(slot);
                }

                if (current.GetLastSlot() is not { } last || slot > last)
                {
                    current.SetLastSlot(slot);
                }

                continue;
            }

            current = new ContentRun { Candidate = candidate, ContentSha256 = content };
            current.SetFirstSlot(candidate.WalSlotNumber);
            current.SetLastSlot(candidate.WalSlotNumber);
            unions.Add(current);
        }

        return unions;
    }

    /// <summary>
    /// Applies the timeline hard-constraint rules to an already-ordered, collapsed
    /// version list.
    /// </summary>
    private static WalRowTimeline BuildOne(
        long localId,
        List<ContentRun> unions,
        LiveMessageSnapshot? live)
    {
        // Rule 1: row id reuse — an irreconcilable violation of row-identity integrity.
        // A later frame that changes serverId or moves create_time backwards means this
        // localId was written by two unrelated messages.
        // The newest identity survives; every older version is marked RowIdReused.
        var resetToIndex = 0;
        var rowIdReused = false;
        // Only adjacent runs are compared, and the last regression wins. Example: serverIds 10,
        // 10, 20, 30 regress at 2 and at 3, so resetToIndex is 3 and runs 0 to 2 become
        // RowIdReused.
        for (var i = 1; i < unions.Count; i++)
        {
            if (RowIdentityRegressed(unions[i - 1], unions[i]))
            {
                rowIdReused = true;
                resetToIndex = i;
            }
        }

        var versions = new List<WalRowVersion>(unions.Count);
        for (var i = 0; i < unions.Count; i++)
        {
            var u = unions[i];
            var c = u.Candidate;
            WalRowViewState state;
            var sentinelWarning = false;

            if (i < resetToIndex)
            {
                state = WalRowViewState.RowIdReused;
            }
            else if (live == null)
            {
                // No committed view to compare against. Every surviving version is a
                // genuine row-change event; mark the newest as AbsentInFinalView because
                // the final view holds no row for this localId.
                state = i == unions.Count - 1 ? WalRowViewState.AbsentInFinalView : WalRowViewState.ValueChangedLater;
                sentinelWarning = state == WalRowViewState.ValueChangedLater;
            }
            else if (i == unions.Count - 1)
            {
                // When a live row exists, every version from resetToIndex onward, newest or
                // earlier, is labelled by comparing its fingerprint and type with the live
                // snapshot. A mismatch also sets the sentinel warning.
                state = ContentMatches(u, live)
                    ? WalRowViewState.UnchangedAtFinalView
                    : WalRowViewState.ValueChangedLater;
                sentinelWarning = state == WalRowViewState.ValueChangedLater;
            }
            else
            {
                // Earlier version. Decide whether this version is the one final view
                // preserved or a different, replaced body.
                state = ContentMatches(u, live)
                    ? WalRowViewState.UnchangedAtFinalView
                    : WalRowViewState.ValueChangedLater;
                sentinelWarning = state == WalRowViewState.ValueChangedLater;
            }

            // versionIndex is the position among all runs, RowIdReused ones included. The fields
            // come from the run's first candidate, while the slots come from the merged span.
            versions.Add(new WalRowVersion(
                localId,
                i,
                u.GetFirstSlot(),
                u.GetLastSlot(),
                c.CreateTime,
                c.ServerId,
                c.LocalTypeRaw,
                c.ContentText ?? string.Empty,
                u.ContentSha256,
                state,
                sentinelWarning,
                c.Provenance));
        }

        // These flags are derived from the finished versions, so they always agree with the labels
        // assigned above.
        var anyPre = false;
        var anyDel = false;
        foreach (var v in versions)
        {
            anyPre |= v.IsPreModificationOrRecall;
            anyDel |= v.ViewState == WalRowViewState.AbsentInFinalView;
        }

        return new WalRowTimeline(
            localId,
            versions,
            anyPre,
            anyDel,
            rowIdReused);
    }

    private static bool RowIdentityRegressed(ContentRun previous, ContentRun next)
    {
        var p = previous.Candidate;
        var n = next.Candidate;
        // A serverId change counts only when both sides have a value; a null on either side never
        // signals reuse on its own.
        if (p.ServerId.HasValue && n.ServerId.HasValue && p.ServerId.Value != n.ServerId.Value)
        {
            return true;
        }

        // Equal create times are not a regression; only a strictly earlier create time in the next
        // run is.
        return p.CreateTime.HasValue && n.CreateTime.HasValue &&
               n.CreateTime.Value < p.CreateTime.Value;
    }

    private static bool ContentMatches(ContentRun union, LiveMessageSnapshot live)
    {
        // The run's hash is never null, so a null live fingerprint never matches.
        if (!string.Equals(union.ContentSha256, live.ContentFingerprint, StringComparison.Ordinal))
        {
            return false;
        }

        // We only require content_sha256 == live.sha256. localType must also match if both are known.
        if (union.Candidate.LocalTypeRaw is { } candidateType &&
            live.LocalType is { } liveType &&
            candidateType != liveType)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A run of consecutive frames that restate one row.
    /// </summary>
    private sealed class ContentRun
    {
        /// <summary>
        /// Both bounds stay null when no merged candidate had a slot number.
        /// </summary>
        private int? firstSlot;
        private int? lastSlot;

        /// <summary>The first frame of the run; its fields are the run's.</summary>
        public required CarvedMessageCandidate Candidate { get; init; }
        /// <summary><c>content_sha256</c>. The run only ever joins frames sharing this.</summary>
        public required string ContentSha256 { get; init; }

        /// <summary>The run's first frame slot — the run's lowest.</summary>
        public int? GetFirstSlot() => firstSlot;

        /// <summary>
        /// Overwrites the value unconditionally; CollapseByContentUnion does the min and max checks
        /// before calling it.
        /// </summary>
        public void SetFirstSlot(int? slot) => firstSlot = slot;

        /// <summary>The run's last frame slot — the run's highest.</summary>
        public int? GetLastSlot() => lastSlot;

        public void SetLastSlot(int? slot) => lastSlot = slot;
    }
}
