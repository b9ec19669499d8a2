using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Records a source row rejected before it could enter the unified index.
/// </summary>
public sealed record CanonicalSearchRejection
{
    /// <summary>
    /// Gets the search domain for the rejected input.
    /// </summary>
    public UnifiedSearchDomain Domain { get; init; }

    /// <summary>
    /// Gets the kind of input that was rejected, such as message or session.
    /// </summary>
    public string InputKind { get; init; } = string.Empty;

    /// <summary>
    /// Gets the rejected input's canonical key, when one could be computed.
    /// </summary>
    public string? CanonicalKey { get; init; }

    /// <summary>
    /// Gets the stable rejection reason.
    /// </summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// Gets how many rejected input rows this record represents.
    /// </summary>
    public int Count { get; init; } = 1;
}

/// <summary>
/// Records two inserted rows that claimed the same stable identity but carried
/// incompatible values after domain mapping and normalization.
/// </summary>
public sealed record CanonicalSearchConflict
{
    /// <summary>
    /// Gets the search domain shared by both conflicting sources.
    /// </summary>
    public UnifiedSearchDomain Domain { get; init; }

    /// <summary>
    /// Gets the identity shared by both conflicting source rows.
    /// </summary>
    public string CanonicalKey { get; init; } = string.Empty;

    /// <summary>
    /// Gets the source identity that was retained by the merge.
    /// </summary>
    public string ExistingSource { get; init; } = string.Empty;

    /// <summary>
    /// Gets the later source identity whose incompatible values were not
    /// silently published as another searchable row.
    /// </summary>
    public string IncomingSource { get; init; } = string.Empty;

    /// <summary>
    /// Gets the stable incompatible field name.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// Captures the exact transformation of one domain before and after the
/// canonical identity is applied.
/// </summary>
public sealed class CanonicalSearchDomainStatistics
{
    /// <summary>
    /// Gets the search domain being measured.
    /// </summary>
    public UnifiedSearchDomain Domain { get; internal set; }

    /// <summary>
    /// Gets the number of raw, package-specific source rows supplied to the
    /// canonical indexing stage for this domain.
    /// </summary>
    public int RawRows { get; internal set; }

    /// <summary>
    /// Gets the number of already-canonical rows supplied independently for
    /// the same domain. They are retained separately from <see cref="RawRows"/>
    /// so a caller cannot hide the two input sources in one count.
    /// </summary>
    public int CanonicalRows { get; internal set; }

    /// <summary>
    /// Gets the number of source rows folded into an earlier document with the
    /// same stable identity.
    /// </summary>
    public int MergedRows { get; internal set; }

    /// <summary>
    /// Gets the number of source rows rejected before document creation.
    /// </summary>
    public int RejectedRows { get; internal set; }

    /// <summary>
    /// Gets the number of documents emitted after deterministic canonical
    /// deduplication.
    /// </summary>
    public int UniqueRows { get; internal set; }

    /// <summary>
    /// Gets the total number of rows proven by <see cref="RawRows"/> and
    /// <see cref="CanonicalRows"/>.
    /// </summary>
    public int InputRows => RawRows + CanonicalRows;

    /// <summary>
    /// Gets whether every input row is accounted for by a merge, rejection, or
    /// emitted document.
    /// </summary>
    public bool IsBalanced => InputRows == MergedRows + RejectedRows + UniqueRows;
}

/// <summary>
/// Exposes the deterministic output and transformation audit of canonical
/// search-document construction.
/// </summary>
public sealed class CanonicalSearchDocumentBuildResult
{
    readonly List<UnifiedSearchDocument> _documents = [];
    readonly List<CanonicalSearchRejection> _rejections = [];
    readonly List<CanonicalSearchConflict> _conflicts = [];
    /// <summary>
    /// With the ordinal comparer, reasons that differ only in case are counted separately.
    /// </summary>
    readonly Dictionary<string, int> _rejectionReasons = new(StringComparer.Ordinal);

    /// <summary>
    /// Every defined domain is seeded here, so ForDomain and the internal counters never meet a
    /// missing key, and a domain with no input reports a balanced audit (0 == 0 + 0 + 0). A value
    /// outside the defined enum members still throws on lookup.
    /// </summary>
    readonly Dictionary<UnifiedSearchDomain, CanonicalSearchDomainStatistics> _domains = Enum
        .GetValues<UnifiedSearchDomain>()
        .ToDictionary(
            static domain => domain,
            static domain => new CanonicalSearchDomainStatistics { Domain = domain });

    readonly List<string> _inputIssues = [];

    /// <summary>
    /// Gets documents after deterministic domain and key ordering.
    /// </summary>
    public IReadOnlyList<UnifiedSearchDocument> Documents => _documents;

    /// <summary>
    /// Gets every source row rejected before document creation.
    /// </summary>
    public IReadOnlyList<CanonicalSearchRejection> Rejections => _rejections;

    /// <summary>
    /// Gets rows whose identity matched but whose values could not be merged
    /// without choosing an undocumented winner.
    /// </summary>
    public IReadOnlyList<CanonicalSearchConflict> Conflicts => _conflicts;

    /// <summary>
    /// Gets stable aggregate rejection counts by reason.
    /// </summary>
    public IReadOnlyDictionary<string, int> RejectionReasons => _rejectionReasons;

    /// <summary>
    /// Gets the source-to-document accounting for every unified domain.
    /// Domains with no input remain present with a balanced zero-row audit.
    /// </summary>
    public IReadOnlyDictionary<UnifiedSearchDomain, CanonicalSearchDomainStatistics> Domains => _domains;

    /// <summary>
    /// Gets distinct source/input issues recorded during construction.
    /// </summary>
    public IReadOnlyList<string> InputIssues => _inputIssues;

    /// <summary>
    /// Gets the total raw, package-specific input rows across every domain.
    /// </summary>
    public int RawRows => _domains.Values.Sum(static value => value.RawRows);

    /// <summary>
    /// Gets the total already-canonical input rows across every domain.
    /// </summary>
    public int CanonicalRows => _domains.Values.Sum(static value => value.CanonicalRows);

    /// <summary>
    /// Gets the total rows examined across raw and already-canonical sources.
    /// </summary>
    public int InputRows => RawRows + CanonicalRows;

    /// <summary>
    /// Gets the rows folded into earlier documents across every domain.
    /// </summary>
    public int MergedRows => _domains.Values.Sum(static value => value.MergedRows);

    /// <summary>
    /// Gets the rows rejected across every domain.
    /// </summary>
    public int RejectedRows => _domains.Values.Sum(static value => value.RejectedRows);

    /// <summary>
    /// Gets the number of documents in <see cref="Documents"/>.
    /// </summary>
    public int UniqueRows => _documents.Count;

    /// <summary>
    /// Gets the number of rows in <see cref="Conflicts"/>.
    /// </summary>
    public int ConflictRows => _conflicts.Count;

    /// <summary>
    /// Gets whether the complete pipeline and every independent domain balance
    /// input rows to emitted, merged, rejected rows.
    /// </summary>
    public bool IsBalanced =>
        InputRows == MergedRows + RejectedRows + UniqueRows
        && _domains.Values.All(static value => value.IsBalanced);

    /// <summary>
    /// Returns a domain's transformation audit. Every defined domain is
    /// present after construction, whether or not it received rows.
    /// </summary>
    public CanonicalSearchDomainStatistics ForDomain(UnifiedSearchDomain domain) =>
        _domains[domain];

    internal void AddRawRows(UnifiedSearchDomain domain, int count)
    {
        // Zero and negative counts are ignored, so input totals can only grow.
        if (count > 0)
        {
            _domains[domain].RawRows += count;
        }
    }

    internal void AddCanonicalRows(UnifiedSearchDomain domain, int count)
    {
        if (count > 0)
        {
            _domains[domain].CanonicalRows += count;
        }
    }

    internal void IncrementMergedRows(UnifiedSearchDomain domain)
    {
        _domains[domain].MergedRows++;
    }

    internal void AddRejection(
        UnifiedSearchDomain domain,
        string inputKind,
        string canonicalKey,
        string reason,
        int count = 1)
    {
        // A zero or negative count records nothing anywhere. This keeps the three rejection views
        // consistent and stops a negative value from lowering RejectedRows.
        if (count <= 0)
        {
            return;
        }

        // The domain tally, the reason total and the rejection list always change together. Reason
        // totals add counts: rejections of counts 1 and 3 for one reason give 4, while Rejections
        // holds two entries.
        _domains[domain].RejectedRows += count;
        _rejectionReasons[reason] = _rejectionReasons.TryGetValue(reason, out var priorCount)
            ? priorCount + count
            : count;
        _rejections.Add(new CanonicalSearchRejection
        {
            Domain = domain,
            InputKind = inputKind,
            CanonicalKey = canonicalKey,
            Reason = reason,
            Count = count
        });
    }

    /// <summary>
    /// Conflicts are kept apart from the domain statistics and never affect IsBalanced.
    /// </summary>
    internal void AddConflict(CanonicalSearchConflict conflict)
    {
        _conflicts.Add(conflict);
    }

    internal void AddInputIssue(string issue)
    {
        // An ordinal linear search keeps issues distinct and in first-seen order. Issues that
        // differ only in case are kept as separate entries.
        if (!_inputIssues.Contains(issue, StringComparer.Ordinal))
        {
            _inputIssues.Add(issue);
        }
    }

    /// <summary>
    /// Sorting by domain, then by key with the ordinal comparer, makes the output independent of
    /// the order the rows arrive in. Each call replaces the previous document list rather than
    /// adding to it.
    /// </summary>
    internal void SetUniqueDocuments(IEnumerable<UnifiedSearchDocument> ordered)
    {
        _documents.Clear();
        _documents.AddRange(ordered
            .OrderBy(static row => row.Domain)
            .ThenBy(static row => row.CanonicalKey, StringComparer.Ordinal));

        // Counts are cleared first because the grouping below only visits domains that have
        // documents. Without this, a domain that had documents in an earlier call and none now
        // would keep a stale UniqueRows and could look balanced or unbalanced wrongly.
        foreach (var stat in _domains.Values)
        {
            stat.UniqueRows = 0;
        }

        foreach (var group in _documents.GroupBy(static row => row.Domain))
        {
            _domains[group.Key].UniqueRows = group.Count();
        }
    }
}
