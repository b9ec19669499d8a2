/*
 * Turns a batch of registry operations into an immutable, index-aligned snapshot and gathers the
 * per-source digests the batch carries. Create rebuilds each operation as a fresh instance with
 * copied entries and no digests. It then freezes each operation's own digest map, attaches it to
 * the operation types that hold one, and merges all maps into a batch-wide map, rejecting
 * conflicting values. GetDigests later maps a normalized operation back to its frozen map. A
 * mutable set of source id and cache path pairs can still be filled after creation through
 * AddSourcePair.
 */
using System.Collections.ObjectModel;
using WeChatDecrypt.Desktop.Services;

namespace Records;

internal sealed class RegistryOperationIndex
{
    /// <summary>
    /// Parallel to _operations by index; an entry stays null when that operation supplied no
    /// SourceDigests.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string>[] _frozenDigests;
    private readonly IReadOnlyList<RegistryOperation> _operations;
    private readonly IReadOnlyDictionary<string, string>? _digestBySourceId;
    /// <summary>
    /// The only state that changes after Create; HashSet collapses duplicate pairs, and tuple
    /// equality compares the strings ordinally.
    /// </summary>
    private readonly HashSet<(string SourceId, string CachePath)> _movedCachePaths = new();

    private RegistryOperationIndex(
        IReadOnlyList<RegistryOperation> operations,
        IReadOnlyDictionary<string, string>[] frozenDigests,
        IReadOnlyDictionary<string, string>? digestBySourceId)
    {
        _operations = operations;
        _frozenDigests = frozenDigests;
        _digestBySourceId = digestBySourceId;
    }

    internal IReadOnlyList<RegistryOperation> GetOperations() => _operations;
    /// <summary>
    /// Returns the live set, so pairs added later through AddSourcePair show up here.
    /// </summary>
    internal IReadOnlySet<(string SourceId, string CachePath)> SourcePairs => _movedCachePaths;
    internal IReadOnlyDictionary<string, string>? Digests => _digestBySourceId;

    internal void AddSourcePair(string sourceId, string cachePath)
        => _movedCachePaths.Add((sourceId, cachePath));

    /// <summary>
    /// Matches by reference, so only instances taken from GetOperations work; the caller's original
    /// objects were replaced in Create and always throw here. Returns null for an operation with no
    /// source digests.
    /// </summary>
    internal IReadOnlyDictionary<string, string>? GetDigests(RegistryOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        for (var index = 0; index < GetOperations().Count; index++)
        {
            if (ReferenceEquals(GetOperations()[index], operation))
                return _frozenDigests[index];
        }

        throw new InvalidOperationException(
            $"Batch-local operation '{operation.GetType().Name}' was not found.");
    }

    internal static RegistryOperationIndex Create(
        IReadOnlyList<RegistryOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);

        // Snapshotting the input keeps indices fixed even if the caller's list changes during
        // normalization.
        var sourceOperations = operations.ToArray();
        var normalized = new RegistryOperation[sourceOperations.Length];

        for (var index = 0; index < sourceOperations.Length; index++)
        {
            var operation = sourceOperations[index];
            if (operation is null)
            {
                throw new ArgumentException(
                    $"Operation {index} must not be null.", nameof(operations));
            }

            normalized[index] = CanonicalInput(operation);
        }

        var frozenDigests = new IReadOnlyDictionary<string, string>[normalized.Length];
        var digestBySourceId = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index < normalized.Length; index++)
        {
            // Digests are read from the source operation because CanonicalInput rebuilt the
            // normalized one with its digests set to null.
            var sourceDigests = sourceOperations[index].SourceDigests;
            if (sourceDigests != null)
            {
                var ownedDigests = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var digestEntry in sourceDigests)
                {
                    // Null keys are dropped, but blank keys and values still enter the
                    // per-operation map; they are kept out of only the batch-wide map.
                    if (digestEntry.Key != null)
                        ownedDigests[digestEntry.Key] = digestEntry.Value;

                    if (string.IsNullOrWhiteSpace(digestEntry.Key)
                        || string.IsNullOrWhiteSpace(digestEntry.Value))
                    {
                        continue;
                    }

                    // Values are compared ignoring case, so {"a":"ABC"} then {"a":"abc"} passes,
                    // while {"a":"x"} then {"a":"y"} throws.
                    if (digestBySourceId.TryGetValue(digestEntry.Key, out var existingDigest)
                        && !string.Equals(
                            existingDigest,
                            digestEntry.Value,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException(
                            $"The batch carries conflicting digests for source id '{digestEntry.Key}': {existingDigest} versus {digestEntry.Value}.",
                            nameof(operations));
                    }

                    // The later entry wins, so in the passing example the batch map ends with "a"
                    // → "abc".
                    digestBySourceId[digestEntry.Key] = digestEntry.Value;
                }

                var frozenSourceDigests = new ReadOnlyDictionary<string, string>(
                    ownedDigests);
                frozenDigests[index] = frozenSourceDigests;
                // Only four operation types receive the frozen map; WithFrozenDigests returns any
                // other operation unchanged.
                normalized[index] = WithFrozenDigests(
                    normalized[index],
                    frozenSourceDigests);
            }
        }

        return new RegistryOperationIndex(
            Array.AsReadOnly(normalized),
            frozenDigests,
            digestBySourceId.Count == 0
                ? null
                : new ReadOnlyDictionary<string, string>(digestBySourceId));
    }

    /// <summary>
    /// Each known type is rebuilt as a new instance, with digest slots set to null. Any other type
    /// throws, and Create rejects the whole batch.
    /// </summary>
    private static RegistryOperation CanonicalInput(RegistryOperation operation) => operation switch
    {
        RecordDecisionOperation operationValue => new RecordDecisionOperation(
            operationValue.Decision is null ? null : operationValue.Decision with { },
            null),
        RevokeHardVetoOperation operationValue => new RevokeHardVetoOperation(
            operationValue.SourceIdA,
            operationValue.SourceIdB,
            operationValue.Basis),
        RecordPendingPairOperation operationValue => new RecordPendingPairOperation(
            Freeze(operationValue.Entry)!),
        RemovePendingPairOperation operationValue => new RemovePendingPairOperation(
            operationValue.PairA,
            operationValue.PairB,
            operationValue.DigestA,
            operationValue.DigestB),
        PutLogicalAccountOperation operationValue => new PutLogicalAccountOperation(
            Freeze(operationValue.Account)!,
            null),
        RemoveLogicalAccountOperation operationValue => new RemoveLogicalAccountOperation(
            operationValue.LogicalId),
        RefreshDecisionIdentityOperation operationValue => new RefreshDecisionIdentityOperation(
            operationValue.SourceA,
            operationValue.SourceB,
            null),
        RecordLiveHardVetoOperation operationValue => new RecordLiveHardVetoOperation(
            operationValue.SourceA,
            operationValue.SourceB,
            operationValue.DecidedAt,
            null),
        _ => throw new ArgumentException(
            $"Batch operation '{operation.GetType().FullName}' is not recognized.",
            nameof(operation)),
    };

    /// <summary>
    /// Makes a shallow copy of each member record, keeping null members as null. A null Members
    /// list stays null.
    /// </summary>
    private static LogicalAccountEntry? Freeze(LogicalAccountEntry? entry)
    {
        if (entry is null) return null;
        var members = entry.Members == null
            ? null
            : Array.AsReadOnly(entry.Members.Select(static member => member is null ? null : member with { }).ToArray());
        return entry with { Members = members! };
    }

    /// <summary>
    /// Copies BlockedBy into a read-only array so that later changes to the caller's collection
    /// cannot reach the batch.
    /// </summary>
    private static PendingPairEntry? Freeze(PendingPairEntry? entry)
    {
        if (entry is null) return null;
        var blockedBy = entry.BlockedBy == null
            ? null
            : Array.AsReadOnly(entry.BlockedBy.ToArray());
        return entry with { BlockedBy = blockedBy! };
    }

    /// <summary>
    /// The with expression copies the operation instead of changing the instance already stored in
    /// normalized.
    /// </summary>
    private static RegistryOperation WithFrozenDigests(
        RegistryOperation operation,
        IReadOnlyDictionary<string, string> digests) => operation switch
    {
        RecordDecisionOperation operationValue => operationValue with
        {
            DigestBySourceId = digests,
        },
        PutLogicalAccountOperation operationValue => operationValue with
        {
            DigestBySourceId = digests,
        },
        RefreshDecisionIdentityOperation operationValue => operationValue with
        {
            DigestBySourceId = digests,
        },
        RecordLiveHardVetoOperation operationValue => operationValue with
        {
            DigestBySourceId = digests,
        },
        _ => operation,
    };
}
