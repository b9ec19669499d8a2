/*
 * Records and an accumulator that tally how an import of favorite search rows turned out. Each raw
 * row goes in through one of three internal Add methods, which append the row, raise RawRows and
 * exactly one outcome counter, and count its reason or type. Only resolved rows also add a search
 * document. IsBalanced checks that the lists and counters still agree, and IsComplete also
 * requires no error reason and no unresolved or rejected rows. Unavailable builds an empty result
 * that carries only an error reason and a canonical count.
 */
namespace WeChatDecrypt.Desktop.Models;

public sealed record FavoriteResourceReference
{
    public long FavoriteLocalId { get; init; }

    public int PartOrdinal { get; init; }

    public string ResourceKind { get; init; } = string.Empty;

    public long DeclaredSize { get; init; }

    public string DeclaredMd5 { get; init; } = string.Empty;
}

public sealed record FavoriteResourceFileRecord
{
    public string ResourceKind { get; init; } = string.Empty;

    public string RelativePath { get; init; } = string.Empty;

    public string PhysicalPath { get; init; } = string.Empty;

    public long PhysicalSize { get; init; }

    public long WrapperPayloadLength { get; init; }

    public string Classification { get; init; } = string.Empty;

    public string IdentityStatus { get; init; } = RuntimeSchema.Unknown;

    public IReadOnlyList<FavoriteResourceReference> CandidateReferences { get; init; } =
        Array.Empty<FavoriteResourceReference>();
}

public sealed record FavoriteSearchRow
{
    public long SourceRowId { get; init; }

    public string SupplementalText { get; init; } = string.Empty;

    public long? FavoriteLocalId { get; init; }

    public long? UpdateTime { get; init; }

    public int? FavoriteType { get; init; }

    /// <summary>
    /// Defaults to Indexed. AddUnresolved and AddRejected replace it on the stored copy, while
    /// AddResolved stores the row with whatever status it already has.
    /// </summary>
    public string Status { get; init; } = RuntimeSchema.Indexed;

    public string? FailureReason { get; init; }
}

public sealed class FavoriteSearchImportResult
{
    private readonly List<FavoriteSearchRow> rows = [];
    private readonly List<UnifiedSearchDocument> documents = [];
    private readonly Dictionary<string, int> unresolvedReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> rejectionReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<int, int> resolvedByType = [];
    private readonly List<string> missingShadowColumns = [];

    /// <summary>
    /// Only callers or Unavailable set this; the Add methods never touch it, so it is independent
    /// of the row counters.
    /// </summary>
    public int CanonicalFavoriteRows { get; internal set; }

    public int RawRows { get; internal set; }

    public int ResolvedRows { get; internal set; }

    public int UnresolvedRows { get; internal set; }

    public int RejectedRows { get; internal set; }

    public int OriginalIndexedFavoriteRows
    {
        get
        {
            return ResolvedRows + UnresolvedRows;
        }
    }

    public int UnindexedCanonicalFavoriteRows
    {
        get
        {
            // Clamped at zero: canonical 10 with 12 resolved gives 0 rather than -2.
            return Math.Max(0, CanonicalFavoriteRows - ResolvedRows);
        }
    }

    public string? ErrorReason { get; internal set; }

    public IReadOnlyList<FavoriteSearchRow> Rows
    {
        get
        {
            return rows;
        }
    }

    public IReadOnlyList<UnifiedSearchDocument> Documents
    {
        get
        {
            return documents;
        }
    }

    public IReadOnlyDictionary<string, int> UnresolvedReasons
    {
        get
        {
            return unresolvedReasons;
        }
    }

    public IReadOnlyDictionary<string, int> RejectionReasons
    {
        get
        {
            return rejectionReasons;
        }
    }

    public IReadOnlyDictionary<int, int> ResolvedByType
    {
        get
        {
            return resolvedByType;
        }
    }

    public IReadOnlyList<string> MissingShadowColumns
    {
        get
        {
            return missingShadowColumns;
        }
    }

    public bool IsBalanced
    {
        get
        {
            // Each Add method appends one row and raises RawRows together with one outcome
            // counter, and documents grow only with resolved rows. These equalities therefore hold
            // unless the internal setters are assigned directly.
            return RawRows == ResolvedRows + UnresolvedRows + RejectedRows
                && Rows.Count == RawRows
                && Documents.Count == ResolvedRows;
        }
    }

    public bool IsComplete
    {
        get
        {
            // A whitespace-only ErrorReason counts as no error here.
            return string.IsNullOrWhiteSpace(ErrorReason)
                && IsBalanced
                && UnresolvedRows == 0
                && RejectedRows == 0;
        }
    }

    internal void AddResolved(FavoriteSearchRow row, UnifiedSearchDocument document)
    {
        rows.Add(row);
        documents.Add(document);
        RawRows++;
        ResolvedRows++;

        // Resolved rows without a FavoriteType still count in ResolvedRows but not in
        // ResolvedByType, so that map's total can fall below ResolvedRows.
        if (row.FavoriteType.HasValue)
        {
            Increment(resolvedByType, row.FavoriteType.Value);
        }
    }

    internal void AddUnresolved(FavoriteSearchRow row, string reason)
    {
        // The with expression stores a modified copy, so the caller's record keeps its original
        // Status and FailureReason.
        rows.Add(row with
        {
            Status = RuntimeSchema.Unresolved,
            FailureReason = reason
        });
        RawRows++;
        UnresolvedRows++;
        Increment(unresolvedReasons, reason);
    }

    internal void AddRejected(FavoriteSearchRow row, string reason)
    {
        rows.Add(row with
        {
            Status = FavoriteSearchRowStatuses.Rejected,
            FailureReason = reason
        });
        RawRows++;
        RejectedRows++;
        Increment(rejectionReasons, reason);
    }

    internal void SetMissingShadowColumns(IEnumerable<string> columns)
    {
        // Clears first, so repeated calls keep only the latest set of column names rather than
        // accumulating.
        missingShadowColumns.Clear();
        missingShadowColumns.AddRange(columns);
    }

    private static void Increment<TKey>(IDictionary<TKey, int> values, TKey key)
        where TKey : notnull
    {
        // A missing key starts at 1; counting reason "x" twice leaves 2.
        values[key] = values.TryGetValue(key, out var current) ? current + 1 : 1;
    }

    public static FavoriteSearchImportResult Unavailable(string reason, int canonicalFavoriteRows = 0)
    {
        // Every counter stays zero and the lists stay empty, so IsBalanced is true. With a
        // non-blank reason, IsComplete is false.
        return new FavoriteSearchImportResult
        {
            ErrorReason = reason,
            CanonicalFavoriteRows = canonicalFavoriteRows
        };
    }
}
