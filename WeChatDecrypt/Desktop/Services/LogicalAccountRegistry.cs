/*
 * Stores a JSON registry of logical accounts (named groups of source IDs), pairwise merge
 * decisions and pending pairs, with a named lock held per file path. Reads load and check the file
 * under that lock; when the file cannot be parsed or fails a check, it is moved aside under a
 * ".corrupt-" name and an empty snapshot that records the archive path is returned. Writes go
 * through ApplyCore, which replays the operations on cloned snapshots and checks the result with
 * ValidateTransition. It then swaps in a temp file holding the new payload, unless the file
 * already holds the same text. The internal snapshot transforms touch no files and return new
 * snapshots. They treat two pairs as the same when the ordinal-ordered source IDs are equal or
 * when both identity digests match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AdbBackup;
using Localization;
using Records;

namespace WeChatDecrypt.Desktop.Services;

public static partial class LogicalAccountRegistry
{
    /// <summary>
    /// Wait limit passed to NamedLock.Acquire by both Read and ApplyCore, so readers and writers of
    /// one path wait on the same lock for up to 30 seconds.
    /// </summary>
    private const int LockTimeoutMilliseconds = 30000;
    private const int LockChangedOnlyFileSystemVerificationDelayMilliseconds = 1;
    /// <summary>
    /// Goes between the registry file name and a UTC timestamp when a corrupt file is archived.
    /// FindCorruptBackup searches for this same prefix, so changing it would hide existing archives
    /// from that search and from the ApplyIfUnchanged gate.
    /// </summary>
    private const string CorruptSuffixPrefix = ".corrupt-";

    /// <summary>
    /// Shared by the file writer, the file reader and AreEquivalent, so any change here alters both
    /// the on-disk format and snapshot equality. Enums are written as names and integer enum values
    /// are refused, so a number in an enum field makes deserialization throw JsonException, which
    /// LoadSnapshot treats as corruption.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(namingPolicy: null, allowIntegerValues: false) }
    };

    /// <summary>
    /// Registry file inside the application's data directory.
    /// </summary>
    public static string DefaultRegistryFilePath => Path.Combine(
        DataPaths.GetDataDirectory(),
        "logical_account_registry.json");

    /// <summary>
    /// Takes the lock even for a read because LoadSnapshot may move a corrupt file aside, and a
    /// concurrent writer must not swap the file while it is being read.
    /// </summary>
    public static RegistrySnapshot Read(string registryFilePath)
    {
        // The discard keeps the lock handle alive until the method returns, so the lock is
        // released only after the clone is made.
        using var _ = NamedLock.Acquire(registryFilePath, LockTimeoutMilliseconds);
        // Clones so the caller gets read-only arrays rather than the List instances produced by
        // deserialization.
        return CloneSnapshot(LoadSnapshot(registryFilePath));
    }

    public static RegistrySnapshot Apply(string registryFilePath, params RegistryOperation[] operations)
    {
        // Fails early on a null array; ApplyCore repeats the same check for the list overload.
        ArgumentNullException.ThrowIfNull(operations);
        return Apply(registryFilePath, (IReadOnlyList<RegistryOperation>)operations);
    }

    public static RegistrySnapshot Apply(
        string registryFilePath,
        IReadOnlyList<RegistryOperation> operations)
    {
        // A null expected snapshot turns off the unchanged-state gate in ApplyCore, so the
        // operations are applied to whatever is currently stored.
        return ApplyCore(registryFilePath, operations, expected: null);
    }

    /// <summary>
    /// Applies the operations only when the persisted snapshot still equals <paramref name="expected"/>
    /// and no corruption recovery has taken place; otherwise throws InvalidOperationException.
    /// </summary>
    public static RegistrySnapshot ApplyIfUnchanged(
        string registryFilePath,
        RegistrySnapshot expected,
        params RegistryOperation[] operations)
    {
        // CloneSnapshot throws ArgumentNullException on a null expected snapshot, so a missing
        // argument cannot silently skip the gate. The clone also guards against the caller's lists
        // changing while this method runs.
        return ApplyCore(registryFilePath, operations, CloneSnapshot(expected));
    }

    /// <summary>
    /// Equality is decided by the serialized text under the shared options. Lists holding the same
    /// items in a different order therefore compare as different, and two null snapshots compare as
    /// equal.
    /// </summary>
    internal static bool AreEquivalent(RegistrySnapshot? left, RegistrySnapshot? right)
    {
        var leftJson = JsonSerializer.Serialize(left, JsonOptions);
        var rightJson = JsonSerializer.Serialize(right, JsonOptions);
        return leftJson == rightJson;
    }

    /// <summary>
    /// Ordinal-smallest ".corrupt-" backup of the registry file, or null when none exists.
    /// </summary>
    internal static string? FindCorruptBackup(string registryFilePath)
    {
        // Resolving to a full path lets a relative registry path still yield a directory to scan.
        var fullPath = Path.GetFullPath(registryFilePath);
        var directory = Path.GetDirectoryName(fullPath);
        // With no directory, no archive can exist.
        if (!Directory.Exists(directory))
        {
            return null;
        }

        // With the default file this prefix is "logical_account_registry.json.corrupt-". The
        // timestamp that follows is fixed-width and starts with the year, so the ordinal-smallest
        // match is the oldest archive. A collision copy with the ".1-" suffix sorts after the
        // plain name of the same tick.
        var prefix = Path.GetFileName(fullPath) + CorruptSuffixPrefix;
        return Directory.EnumerateFiles(directory)
            .OrderBy(path => path, StringComparer.Ordinal)
            .FirstOrDefault(candidate => Path.GetFileName(candidate)
                .StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Shared body of Apply and ApplyIfUnchanged. It builds the operation index, locks, loads,
    /// optionally checks the gate, replays, validates and then persists. Nothing is written when
    /// any step throws.
    /// </summary>
    private static RegistrySnapshot ApplyCore(
        string registryFilePath,
        IReadOnlyList<RegistryOperation> operations,
        RegistrySnapshot? expected)
    {
        ArgumentNullException.ThrowIfNull(operations);
        // The index is built before the lock is taken, so a bad operation list fails without
        // touching the file. Its Digests and SourcePairs feed ValidateTransition below.
        var transaction = RegistryOperationIndex.Create(operations);
        var replayOperations = transaction.GetOperations();
        // The lock is held from load through commit, so the whole read-modify-write is one step
        // for anyone using the same named lock.
        using var _ = NamedLock.Acquire(registryFilePath, LockTimeoutMilliseconds);
        var current = CloneSnapshot(LoadSnapshot(registryFilePath));
        // The gate fails in three cases: this load just archived a corrupt file, an archive sits
        // next to the registry from an earlier recovery, or the stored content no longer
        // serializes the same as the expected snapshot. An existing archive keeps ApplyIfUnchanged
        // failing until that file is gone; plain Apply ignores it.
        if (expected is not null
            && (current.CorruptionRecoveredFrom is not null
                || FindCorruptBackup(registryFilePath) is not null
                || !AreEquivalent(expected, current)))
        {
            throw new InvalidOperationException(UiStrings.RegistryStampChanged());
        }

        // A separate copy leaves current untouched, because it is still needed as the before state
        // for validation and as the return value for an empty operation list.
        var next = CloneSnapshot(current);
        foreach (var operation in replayOperations)
        {
            // Each operation receives the snapshot built by the ones before it, plus the
            // transaction index. Its result is cloned so later steps cannot share list instances
            // with it. A null result aborts the whole transaction with the operation's type name.
            next = CloneSnapshot(operation.Apply(next, transaction)
                ?? throw new InvalidOperationException(
                    UiStrings.OperationReturnedNullPrefix()
                    + operation.GetType().Name
                    + UiStrings.OperationReturnedNullSuffix()));
        }

        var committed = next;
        // Runs before the empty-list shortcut, so even a call with no operations throws if the
        // stored registry breaks a rule that LoadSnapshot does not check, such as a source ID
        // listed in two logical accounts.
        ValidateTransition(
            current,
            committed,
            transaction.Digests,
            transaction.SourcePairs);
        // With nothing to replay, the loaded snapshot is returned and the file is not rewritten,
        // including after a corruption recovery.
        if (replayOperations.Count == 0)
        {
            return current;
        }

        // The written schema version is 1, the only value LoadSnapshot accepts, so every committed
        // file loads back. ValidateRegistrySnapshot and VerifyPairOrdering have already applied
        // the same content and order checks that the loader runs.
        var payload = JsonSerializer.Serialize(
            new RegistryFile
            {
                SchemaVersion = 1,
                LogicalAccounts = committed.LogicalAccounts.ToList(),
                Decisions = committed.Decisions.ToList(),
                PendingPairs = committed.PendingPairs.ToList()
            },
            JsonOptions);
        // Skips the replace when the file already holds exactly this text, which avoids touching
        // the file and its backup for an update that changes nothing.
        if (!ContentExistsLocked(registryFilePath, payload))
        {
            CommitPayloadLocked(registryFilePath, payload);
        }

        // Sets the recovery path back to what this load reported, whatever the operations did with
        // that property, so the caller learns a recovery happened in this call.
        var result = committed with { CorruptionRecoveredFrom = current.CorruptionRecoveredFrom };
        return result;
    }

    /// <summary>
    /// Checks run in this order so that each check after the first can rely on non-null lists and
    /// entries, which ValidateRegistrySnapshot guarantees. revokedPairs lists the auto separations
    /// that the transaction is allowed to remove.
    /// </summary>
    internal static void ValidateTransition(
        RegistrySnapshot before,
        RegistrySnapshot after,
        IReadOnlyDictionary<string, string> digestBySourceId,
        IReadOnlySet<(string A, string B)>? revokedPairs = null)
    {
        // Must come first: the checks after it iterate members and decisions without null guards.
        ValidateRegistrySnapshot(after);
        VerifyPairOrdering(after);
        VerifyUniqueLogicalMembers(after);
        // Rejects a result where two members of one logical account form a pair that has a
        // Separated decision, whether the pair matches by ID or by digest.
        VerifyNoSeparatedConnectedMembers(after, digestBySourceId);
        VerifyNoUserRejectOverridden(before, after);
        // Without this check, any operation could remove an automatic separation. With it, only
        // pairs named in revokedPairs may disappear.
        VerifyNoLockedAutoSeparationCleared(before, after, revokedPairs);
    }

    /// <summary>
    /// Produces new read-only arrays for the top-level lists, for each account's Members and for
    /// each pending entry's BlockedBy. Logical account and pending entries become new records
    /// through with. Decisions and members are reused as is. Null entries and null lists stay null,
    /// so structural validation can still report them.
    /// </summary>
    internal static RegistrySnapshot CloneSnapshot(RegistrySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return snapshot with
        {
            LogicalAccounts = CloneReadOnlyList(
                snapshot.LogicalAccounts,
                item => item is null
                    ? item!
                    : item with
                    {
                        Members = CloneReadOnlyList(item.Members, member => member)
                    }),
            Decisions = CloneReadOnlyList(snapshot.Decisions, decision => decision),
            PendingPairs = CloneReadOnlyList(
                snapshot.PendingPairs,
                pending => pending is null
                    ? pending!
                    : pending with { BlockedBy = CloneReadOnlyList(pending.BlockedBy, blocked => blocked) })
        };
    }

    /// <summary>
    /// Null in gives null out rather than an empty list, which keeps an absent array detectable for
    /// ValidateRegistrySnapshot.
    /// </summary>
    private static IReadOnlyList<T>? CloneReadOnlyList<T>(
        IReadOnlyList<T>? source,
        Func<T, T> cloneItem)
    {
        if (source is null)
        {
            return null;
        }

        var clone = new T[source.Count];
        for (var index = 0; index < source.Count; index++)
        {
            clone[index] = cloneItem(source[index]);
        }

        // The read-only wrapper refuses changes made through IList, so code holding a snapshot
        // cannot edit it in place and affect other holders.
        return Array.AsReadOnly(clone);
    }

    /// <summary>
    /// Contract boundary validation for every committed registry payload.
    /// </summary>
    private static void ValidateRegistrySnapshot(RegistrySnapshot snapshot)
    {
        // Absent arrays are reported as registry corruption through CreateRegistryError, unlike
        // content problems, which get the contract-violation wording below.
        if (snapshot.LogicalAccounts is null)
        {
            throw CreateRegistryError(UiStrings.UpsertLogicalArrayAbsent());
        }

        if (snapshot.Decisions is null)
        {
            throw CreateRegistryError(UiStrings.UpsertDecisionArrayAbsent());
        }

        if (snapshot.PendingPairs is null)
        {
            throw CreateRegistryError(UiStrings.UpsertPendingArrayAbsent());
        }

        // Applies the same content rules that LoadSnapshot applies to a file, so an in-memory
        // snapshot that would be refused on load is refused before it is written.
        var validationError = ValidateDeserializedContent(
            snapshot.LogicalAccounts,
            snapshot.Decisions,
            snapshot.PendingPairs);
        if (validationError is not null)
        {
            throw new InvalidOperationException(UiStrings.UpsertContractViolationPrefix() + validationError + UiStrings.UpsertContractViolationSuffix());
        }
    }

    /// <summary>
    /// Returns null when every entry is present and well-typed, otherwise the reason it is not.
    /// Unknown Origin, Channel, Verdict and DecidedBy values are rejected here.
    /// </summary>
    private static string? ValidateDeserializedContent(
        IReadOnlyList<LogicalAccountEntry> logicalAccounts,
        IReadOnlyList<MergeDecision> decisions,
        IReadOnlyList<PendingPairEntry> pendingPairs)
    {
        // Reports only the first problem found. Logical accounts are scanned first, then
        // decisions, then pending pairs, each in list order.
        for (var index = 0; index < logicalAccounts.Count; index++)
        {
            var logical = logicalAccounts[index];
            if (logical is null)
            {
                return UiStrings.UpsertLogicalIndexPrefix() + index + UiStrings.UpsertEntryNullSuffix();
            }

            // Whitespace-only IDs count as blank, so " " is refused just like an empty string.
            if (string.IsNullOrWhiteSpace(logical.LogicalId))
            {
                return UiStrings.UpsertLogicalIndexPrefix() + index + UiStrings.UpsertIdBlankSuffix();
            }

            // Catches enum values with no named member, for example an integer cast into
            // LogicalAccountOrigin by an operation. The file reader already refuses numeric enum
            // text, so this mainly guards snapshots built in memory.
            if (!Enum.IsDefined(typeof(LogicalAccountOrigin), logical.Origin))
            {
                return UiStrings.UpsertLogicalEntryPrefix() + logical.LogicalId
                    + UiStrings.UpsertOriginPrefix() + (int)logical.Origin
                    + UiStrings.UpsertUnknownValueSuffix();
            }

            if (logical.Members is null)
            {
                return UiStrings.UpsertLogicalEntryPrefix() + logical.LogicalId + UiStrings.UpsertMembersNullSuffix();
            }

            // A logical account needs at least one member. An empty group is refused here and in
            // UpsertLogicalAccount.
            if (logical.Members.Count == 0)
            {
                return UiStrings.UpsertLogicalEntryPrefix() + logical.LogicalId + UiStrings.UpsertMembersEmptySuffix();
            }

            // Member source IDs are checked for presence and channel only; duplicates are found
            // later by VerifyUniqueLogicalMembers.
            for (var memberIndex = 0; memberIndex < logical.Members.Count; memberIndex++)
            {
                var member = logical.Members[memberIndex];
                if (member is null)
                {
                    return UiStrings.UpsertLogicalEntryPrefix() + logical.LogicalId + UiStrings.UpsertMemberPrefix() + memberIndex + UiStrings.UpsertEntryNullSuffix();
                }

                if (string.IsNullOrWhiteSpace(member.SourceId))
                {
                    return UiStrings.UpsertLogicalEntryPrefix() + logical.LogicalId
                        + UiStrings.UpsertMemberPrefix() + memberIndex + UiStrings.UpsertMemberIdBlankSuffix();
                }

                if (!Enum.IsDefined(typeof(MemberChannel), member.Channel))
                {
                    return UiStrings.UpsertLogicalEntryPrefix() + logical.LogicalId
                        + UiStrings.UpsertMemberPrefix() + memberIndex + UiStrings.UpsertChannelPrefix()
                        + (int)member.Channel + UiStrings.UpsertUnknownValueSuffix();
                }
            }
        }

        for (var decisionIndex = 0; decisionIndex < decisions.Count; decisionIndex++)
        {
            var decision = decisions[decisionIndex];
            if (decision is null)
            {
                return UiStrings.UpsertDecisionEntryPrefix() + decisionIndex + UiStrings.UpsertEntryNullSuffix();
            }

            // DecidedAt must only be non-blank; its text is not parsed as a date here.
            if (string.IsNullOrWhiteSpace(decision.DecidedAt))
            {
                return UiStrings.UpsertDecisionTargetPrefix() + decision.PairA
                    + UiStrings.UpsertPairSeparator() + decision.PairB + UiStrings.UpsertDecidedAtBlankSuffix();
            }

            // PairA and PairB are not checked in this loop; FindSemanticCorruptionReason requires
            // them to be non-blank and ordered.
            if (!Enum.IsDefined(typeof(MergeVerdict), decision.Verdict))
            {
                return UiStrings.UpsertDecisionTargetPrefix() + decision.PairA
                    + UiStrings.UpsertPairSeparator() + decision.PairB + UiStrings.UpsertVerdictPrefix()
                    + (int)decision.Verdict + UiStrings.UpsertUnknownValueSuffix();
            }

            if (!Enum.IsDefined(typeof(MergeDecidedBy), decision.DecidedBy))
            {
                return UiStrings.UpsertDecisionTargetPrefix() + decision.PairA
                    + UiStrings.UpsertPairSeparator() + decision.PairB + UiStrings.UpsertDecidedByPrefix()
                    + (int)decision.DecidedBy + UiStrings.UpsertUnknownValueSuffix();
            }
        }

        for (var pendingIndex = 0; pendingIndex < pendingPairs.Count; pendingIndex++)
        {
            var pending = pendingPairs[pendingIndex];
            if (pending is null)
            {
                return UiStrings.UpsertPendingEntryPrefix() + pendingIndex + UiStrings.UpsertEntryNullSuffix();
            }

            // BlockedBy may be empty but not null, and none of its items may be null.
            if (pending.BlockedBy is null)
            {
                return UiStrings.UpsertPendingPrefix() + pending.PairA
                    + UiStrings.UpsertPairSeparator() + pending.PairB + UiStrings.UpsertBlockedByNullSuffix();
            }

            for (var blockedIndex = 0; blockedIndex < pending.BlockedBy.Count; blockedIndex++)
            {
                if (pending.BlockedBy[blockedIndex] is null)
                {
                    return UiStrings.UpsertPendingPrefix() + pending.PairA
                        + UiStrings.UpsertPairSeparator() + pending.PairB + UiStrings.UpsertBlockedByItemPrefix()
                        + blockedIndex + UiStrings.UpsertEntryNullSuffix();
                }
            }
        }

        return null;
    }

    private static void VerifyNoSeparatedConnectedMembers(
        RegistrySnapshot snapshot,
        IReadOnlyDictionary<string, string> digestBySourceId)
    {
        // Relies on ValidateRegistrySnapshot having run, because Members is used without a null
        // check.
        foreach (var logical in snapshot.LogicalAccounts)
        {
            var separated = FindFirstDecisionMatchingConnectedMemberPair(
                snapshot,
                logical.Members,
                sourceId => GetIdentityDigest(digestBySourceId, sourceId));
            if (separated is not null)
            {
                throw new InvalidOperationException(
                    UiStrings.OperationsYieldDecisionPrefix() + logical.LogicalId
                    + UiStrings.UpsertDigestMiddle() + separated.PairA
                    + UiStrings.UpsertPairSeparator() + separated.PairB
                    + UiStrings.DecisionOperationDigestMiddle() + separated.DecidedBy
                    + UiStrings.PendingOperationBasisPrefix() + separated.Basis
                    + UiStrings.ValidationWithoutDigestSuffix());
            }
        }
    }

    private static void VerifyPairOrdering(RegistrySnapshot snapshot)
    {
        // Despite its name, this reuses the loader's pair-order rule, so an unordered pair in
        // memory fails with the same reason a file would.
        var reason = FindSemanticCorruptionReason(snapshot.Decisions, snapshot.PendingPairs);
        if (reason is not null)
        {
            throw new InvalidOperationException(UiStrings.SemanticViolationPrefix() + reason + UiStrings.SemanticViolationSuffix());
        }
    }

    /// <summary>
    /// Returns the first decision, then the first pending entry, whose pair is blank or not in
    /// strict ordinal order. A null PairA or PairB is shown as a placeholder in the message.
    /// </summary>
    private static string? FindSemanticCorruptionReason(
        IReadOnlyList<MergeDecision> decisions,
        IReadOnlyList<PendingPairEntry> pendingPairs)
    {
        foreach (var decision in decisions)
        {
            if (!IsOrderedPair(decision.PairA, decision.PairB))
            {
                return UiStrings.DecisionPairOrderPrefix()
                    + (decision.PairA ?? UiStrings.MissingValuePlaceholder())
                    + UiStrings.PairOrderSeparator()
                    + (decision.PairB ?? UiStrings.MissingValuePlaceholder())
                    + UiStrings.PairOrderSuffix();
            }
        }

        foreach (var pending in pendingPairs)
        {
            if (!IsOrderedPair(pending.PairA, pending.PairB))
            {
                return UiStrings.PendingPairOrderPrefix()
                    + (pending.PairA ?? UiStrings.MissingValuePlaceholder())
                    + UiStrings.PairOrderSeparator()
                    + (pending.PairB ?? UiStrings.MissingValuePlaceholder())
                    + UiStrings.PairOrderSuffix();
            }
        }

        return null;
    }

    private static bool IsOrderedPair(string? pairA, string? pairB)
    {
        // Strict ordinal order: ("a","b") passes, while ("b","a"), ("a","a") and any blank side
        // fail. Ordinal order puts "Z" before "a".
        return !string.IsNullOrWhiteSpace(pairA)
            && !string.IsNullOrWhiteSpace(pairB)
            && string.CompareOrdinal(pairA, pairB) < 0;
    }

    /// <summary>
    /// One pass tracks logical IDs and the owner of each source ID, so one walk finds a repeated
    /// logical ID, a member shared by two accounts and a member listed twice in one account.
    /// </summary>
    private static void VerifyUniqueLogicalMembers(RegistrySnapshot snapshot)
    {
        var logicalIds = new HashSet<string>(StringComparer.Ordinal);
        var ownerBySourceId = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var logical in snapshot.LogicalAccounts)
        {
            // HashSet.Add returns false on a repeat, which means a second entry with the same
            // LogicalId.
            if (!logicalIds.Add(logical.LogicalId))
            {
                throw new InvalidOperationException(
                    UiStrings.DuplicateLogicalIdPrefix() + logical.LogicalId + UiStrings.DuplicateLogicalIdSuffix());
            }

            foreach (var member in logical.Members)
            {
                var sourceId = member.SourceId;
                // A second sighting of a source ID is split by its recorded owner: another logical
                // ID means cross-account sharing, the same logical ID means a repeat within one
                // account.
                if (ownerBySourceId.TryGetValue(sourceId, out var owner))
                {
                    string message;
                    if (!string.Equals(owner, logical.LogicalId, StringComparison.Ordinal))
                    {
                        message = UiStrings.MemberInTwoLogicalsPrefix() + sourceId
                            + UiStrings.MemberInTwoLogicalsMiddle() + owner
                            + UiStrings.MemberInTwoLogicalsOtherPrefix() + logical.LogicalId
                            + UiStrings.UpsertContractViolationSuffix();
                    }
                    else
                    {
                        message = UiStrings.DuplicateMemberPrefix() + logical.LogicalId
                            + UiStrings.DuplicateMemberMiddle() + sourceId
                            + UiStrings.DuplicateMemberSuffix();
                    }

                    throw new InvalidOperationException(message);
                }

                ownerBySourceId[sourceId] = logical.LogicalId;
            }
        }
    }

    /// <summary>
    /// Every user decision in the before state must still exist in the after state as a user
    /// decision for the same ordered pair. Its verdict may change: user Merged A|B replaced by user
    /// Separated A|B passes, while replacing it with an auto decision or dropping it throws.
    /// </summary>
    private static void VerifyNoUserRejectOverridden(RegistrySnapshot before, RegistrySnapshot after)
    {
        foreach (var before_decision in before.Decisions)
        {
            if (before_decision.DecidedBy == MergeDecidedBy.User
                && !after.Decisions.Any(
                    item => item.DecidedBy == MergeDecidedBy.User
                        && string.Equals(item.PairA, before_decision.PairA, StringComparison.Ordinal)
                        && string.Equals(item.PairB, before_decision.PairB, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    UiStrings.OperationAlreadyOverriddenPrefix()
                    + before_decision.PairA + UiStrings.UpsertPairSeparator() + before_decision.PairB
                    + UiStrings.OperationOverridesApplied()
                    + before_decision.Verdict + UiStrings.OperationForBasisPrefix()
                    + before_decision.Basis + UiStrings.OperationRejectsOverrideSuffix()
                    + UiStrings.UserDecisionRemovedTail());
            }
        }
    }

    /// <summary>
    /// Automatic separations work as locks. Each Separated plus Auto decision in the before state
    /// must survive unchanged in pair and kind unless its pair was revoked in this transaction.
    /// </summary>
    private static void VerifyNoLockedAutoSeparationCleared(
        RegistrySnapshot before,
        RegistrySnapshot after,
        IReadOnlySet<(string A, string B)>? revokedPairs)
    {
        foreach (var before_decision in before.Decisions)
        {
            // Null checks are kept here even though ValidateRegistrySnapshot has refused null
            // entries in the after state; the before state is not validated by that call.
            if (before_decision is not null
                && before_decision.Verdict == MergeVerdict.Separated
                && before_decision.DecidedBy == MergeDecidedBy.Auto
                && !after.Decisions.Any(
                    item => item is not null
                        && item.Verdict == MergeVerdict.Separated
                        && item.DecidedBy == MergeDecidedBy.Auto
                        && string.Equals(item.PairA, before_decision.PairA, StringComparison.Ordinal)
                        && string.Equals(item.PairB, before_decision.PairB, StringComparison.Ordinal)))
            {
                // The lookup uses the exact ordered tuple. RevokeSeparation reports the normalized
                // pair, which matches the stored order because stored pairs are always ordered.
                if (revokedPairs is not null
                    && revokedPairs.Contains((before_decision.PairA, before_decision.PairB)))
                {
                    continue;
                }

                throw new InvalidOperationException(
                    UiStrings.AutoSeparationClearedPrefix()
                    + before_decision.PairA + UiStrings.UpsertPairSeparator() + before_decision.PairB
                    + UiStrings.OperationClearsAutoBasisPrefix() + before_decision.Basis
                    + UiStrings.AutoClearRejectsSuffix()
                    + UiStrings.AutoClearRejectsTail());
            }
        }
    }

    /// <summary>
    /// Checks each unordered pair of members once (i before j) and returns the first Separated
    /// decision that matches by ordered IDs or by digests, in member order. For three members this
    /// checks (0,1), (0,2) and (1,2).
    /// </summary>
    private static MergeDecision? FindFirstDecisionMatchingConnectedMemberPair(
        RegistrySnapshot snapshot,
        IReadOnlyList<LogicalMember> members,
        Func<string, string> digestResolver)
    {
        for (var i = 0; i < members.Count; i++)
        {
            for (var j = i + 1; j < members.Count; j++)
            {
                var sourceIdX = members[i].SourceId;
                var sourceIdY = members[j].SourceId;
                // A source ID repeated within the list is skipped here, because NormalizePair
                // would throw on equal IDs.
                if (string.Equals(sourceIdX, sourceIdY, StringComparison.Ordinal))
                {
                    continue;
                }

                // NormalizePair throws ArgumentException on a blank source ID, so callers must
                // have refused blank IDs beforehand.
                var (pairA, pairB, identityA, identityB) = NormalizePair(
                    sourceIdX,
                    digestResolver(sourceIdX),
                    sourceIdY,
                    digestResolver(sourceIdY));
                var decision = FindMatchingDecisions(snapshot, pairA, pairB, identityA, identityB)
                    .FirstOrDefault(item => item.Verdict == MergeVerdict.Separated);
                if (decision is not null)
                {
                    return decision;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A single member forms no pair, so it needs no digest. Otherwise the first member whose
    /// digest is missing, null or whitespace is reported.
    /// </summary>
    private static string? FindFirstMemberWithUnknownIdentityDigest(
        IReadOnlyList<LogicalMember> members,
        IReadOnlyDictionary<string, string>? digestBySourceId)
    {
        if (members.Count <= 1)
        {
            return null;
        }

        foreach (var member in members)
        {
            if (string.IsNullOrWhiteSpace(GetIdentityDigest(digestBySourceId, member.SourceId)))
            {
                return member.SourceId;
            }
        }

        return null;
    }

    /// <summary>
    /// A null map, a null source ID, a missing key or a null value all become an empty string,
    /// which DecisionMatchesPair treats as having no digest.
    /// </summary>
    private static string GetIdentityDigest(
        IReadOnlyDictionary<string, string>? digestBySourceId,
        string? sourceId)
    {
        return digestBySourceId is not null
            && sourceId is not null
            && digestBySourceId.TryGetValue(sourceId, out var digest)
            ? digest ?? string.Empty
            : string.Empty;
    }

    private static RegistrySnapshot LoadSnapshot(string registryFilePath)
    {
        // A missing file is a normal empty registry, not corruption, so CorruptionRecoveredFrom
        // stays null.
        if (!File.Exists(registryFilePath))
        {
            return new RegistrySnapshot(
                Array.Empty<LogicalAccountEntry>(),
                Array.Empty<MergeDecision>(),
                Array.Empty<PendingPairEntry>(),
                null);
        }

        try
        {
            var content = File.ReadAllText(registryFilePath);
            // Malformed JSON and numeric enum values throw JsonException here, and the catch below
            // handles both.
            var registry = JsonSerializer.Deserialize<RegistryFile>(content, JsonOptions);
            // Deserialize returns null when the file holds only the JSON literal null. A missing
            // array or any schema version other than 1 is treated the same way as unreadable text.
            if (registry is null
                || registry.SchemaVersion != 1
                || registry.LogicalAccounts is null
                || registry.Decisions is null
                || registry.PendingPairs is null)
            {
                // A missing version is reported with a placeholder word, while a wrong version is
                // reported as its number, for example 2.
                var versionText = registry?.SchemaVersion is null
                    ? UiStrings.UpsertContractMissing()
                    : registry.SchemaVersion.Value.ToString();
                // Every rule failure is raised as JsonException so that it takes the same
                // archive-and-reset path as a parse error.
                throw new JsonException(UiStrings.UpsertContractVersionPrefix() + versionText + UiStrings.SchemaVersionSuffix());
            }

            var contentError = ValidateDeserializedContent(
                registry.LogicalAccounts,
                registry.Decisions,
                registry.PendingPairs);
            if (contentError is not null)
            {
                throw new JsonException(contentError);
            }

            var semanticError = FindSemanticCorruptionReason(
                registry.Decisions,
                registry.PendingPairs);
            if (semanticError is not null)
            {
                throw new JsonException(semanticError + UiStrings.CorruptArchivedSuffix());
            }

            // Returns the deserialized lists as they are; Read and ApplyCore clone them before
            // anything else sees them.
            return new RegistrySnapshot(
                registry.LogicalAccounts,
                registry.Decisions,
                registry.PendingPairs,
                null);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Caller holds the NamedLock: move the corrupt file aside under a
            // timestamped name, then serve a fresh empty snapshot.
            var corruptPath = registryFilePath + CorruptSuffixPrefix + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ", CultureInfo.InvariantCulture);
            // On a collision, ".1-" and four hex characters from a new GUID are added to keep the
            // archive name distinct.
            if (File.Exists(corruptPath))
            {
                corruptPath = corruptPath + ".1-"
                    + Guid.NewGuid().ToString("N")[..4];
            }

            // Moving the file away, rather than overwriting it, keeps the bad content for
            // inspection. The archive also makes ApplyIfUnchanged refuse while it exists.
            File.Move(registryFilePath, corruptPath);
            // The empty snapshot carries the archive path, which ApplyCore uses to fail the
            // unchanged-state gate and passes back to its caller.
            return new RegistrySnapshot(
                Array.Empty<LogicalAccountEntry>(),
                Array.Empty<MergeDecision>(),
                Array.Empty<PendingPairEntry>(),
                CorruptionRecoveredFrom: corruptPath);
        }
    }

    /// <summary>
    /// The name says the lock must already be held, since the text read here is compared with a
    /// payload that is about to be written under the same lock.
    /// </summary>
    private static bool ContentExistsLocked(string registryFilePath, string expectedContent)
    {
        if (!File.Exists(registryFilePath))
        {
            return false;
        }

        try
        {
            var current = File.ReadAllText(registryFilePath);
            // The comparison is ordinal on the whole text, so any difference in whitespace or
            // property order counts as a change and triggers a write.
            return string.Equals(current, expectedContent, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The file may be unreadable; treat it as absent so a fresh payload is committed.
            return false;
        }
    }

    private static void CommitPayloadLocked(string registryFilePath, string payload)
    {
        // Creates the target directory on first use, so a registry under a new data directory can
        // be written without setup.
        Directory.CreateDirectory(Path.GetDirectoryName(registryFilePath) ?? string.Empty);
        // A GUID-named temp file next to the target avoids clashes between attempts. Keeping it in
        // the same directory keeps the later replace or move on one volume.
        var tempPath = registryFilePath + ".reg-"
            + Guid.NewGuid().ToString("N");
        // CreateNew throws if the temp name already exists, and FileShare.None keeps other handles
        // out while the payload is written.
        using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            writer.Write(payload);
            writer.Flush();
            // Forces the data to storage before the swap, so a crash after the swap does not leave
            // a registry whose contents never reached the disk.
            stream.Flush(flushToDisk: true);
        }

        try
        {
            if (File.Exists(registryFilePath))
            {
                // File.Replace swaps in the temp file and keeps the previous contents under the
                // backup suffix, overwriting the backup left by the last write.
                File.Replace(tempPath, registryFilePath, registryFilePath + UiStrings.RegistryBackupSuffix());
            }
            else
            {
                // First write: File.Replace needs an existing destination, so a plain move is used
                // instead.
                File.Move(tempPath, registryFilePath);
            }
        }
        catch
        {
            // Tries to remove the temp file, ignores any error from that cleanup, and rethrows the
            // original failure unchanged.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception)
            { /* best-effort cleanup of the temp file before rethrow */
            }

            throw;
        }
    }

    /// <summary>
    /// Orders two source IDs ordinally and carries each digest along with its ID. For example
    /// ("b","d1","a","d2") becomes ("a","b","d2","d1"). Null digests become empty strings, and
    /// blank or equal IDs throw ArgumentException.
    /// </summary>
    public static (string PairA, string PairB, string DigestA, string DigestB) NormalizePair(
        string sourceIdX,
        string digestX,
        string sourceIdY,
        string digestY)
    {
        if (string.IsNullOrWhiteSpace(sourceIdX))
        {
            throw new ArgumentException(UiStrings.SourceIdBlankReason(), nameof(sourceIdX));
        }

        if (string.IsNullOrWhiteSpace(sourceIdY))
        {
            throw new ArgumentException(UiStrings.SourceIdBlankReason(), nameof(sourceIdY));
        }

        var comparison = string.CompareOrdinal(sourceIdX, sourceIdY);
        if (comparison == 0)
        {
            throw new ArgumentException(UiStrings.NormalizePairSelfPrefix() + sourceIdX + UiStrings.UpsertContractViolationSuffix(), nameof(sourceIdY));
        }

        return comparison < 0
            ? (sourceIdX, sourceIdY, digestX ?? string.Empty, digestY ?? string.Empty)
            : (sourceIdY, sourceIdX, digestY ?? string.Empty, digestX ?? string.Empty);
    }

    /// <summary>
    /// Resolves the effective decision for a pair: a user decision wins over automatic ones,
    /// and contradicting user verdicts for the same pair throw.
    /// </summary>
    public static MergeDecision? FindDecision(
        RegistrySnapshot snapshot,
        string pairA,
        string pairB,
        string digestA,
        string digestB)
    {
        // Arguments may come in either order; normalizing puts them in stored order before
        // matching.
        var (normPairA, normPairB, normNewDigestA, normNewDigestB) = NormalizePair(pairA, digestA, pairB, digestB);

        // Collects every decision that matches by ordered IDs or by digests, so one pair can pick
        // up several decisions.
        var all = FindMatchingDecisions(snapshot, normPairA, normPairB, normNewDigestA, normNewDigestB);
        if (all.Count == 0)
        {
            return null;
        }

        var userDecisions = all.Where(decision => decision.DecidedBy == MergeDecidedBy.User).ToList();
        // Only user decisions are checked for contradiction. For example, a user Merged found by
        // ID and a user Separated found by digest for the same pair throws, while auto decisions
        // that disagree are tolerated.
        if (userDecisions.Count > 1
            && userDecisions.Select(decision => decision.Verdict).Distinct().Count() > 1)
        {
            var firstUser = userDecisions[0];
            var firstContradictoryUser = userDecisions.First(
                other => other.Verdict != firstUser.Verdict);
            throw new InvalidOperationException(
                UiStrings.FindDecisionContradictedPrefix()
                + firstUser.PairA + UiStrings.UpsertPairSeparator() + firstUser.PairB
                + UiStrings.FindDecisionVerdictSeparator() + firstUser.Verdict
                + UiStrings.FindDecisionMiddle()
                + firstContradictoryUser.PairA + UiStrings.UpsertPairSeparator() + firstContradictoryUser.PairB
                + UiStrings.FindDecisionVerdictSeparator() + firstContradictoryUser.Verdict
                + UiStrings.FindDecisionSuffix());
        }

        if (userDecisions.Count > 0)
        {
            // With user decisions present, the first one in stored order wins. Otherwise the first
            // matching decision, which is then automatic, is returned.
            return userDecisions[0];
        }

        return all[0];
    }

    /// <summary>
    /// Expects arguments already normalized by NormalizePair; unnormalized IDs would miss the
    /// ordered-pair route of matching.
    /// </summary>
    internal static List<MergeDecision> FindMatchingDecisions(
        RegistrySnapshot snapshot,
        string normPairA,
        string normPairB,
        string normNewDigestA,
        string normNewDigestB)
    {
        return snapshot.Decisions
            .Where(
                decision => DecisionMatchesPair(
                    decision.PairA,
                    decision.PairB,
                    decision.PairIdentityA,
                    decision.PairIdentityB,
                    normPairA,
                    normPairB,
                    normNewDigestA,
                    normNewDigestB))
            .ToList();
    }

    private static bool DecisionMatchesPair(
        string? pairA,
        string? pairB,
        string? storedDigestA,
        string? storedDigestB,
        string normPairA,
        string normPairB,
        string normNewDigestA,
        string normNewDigestB)
    {
        // The ID route needs the stored pair to equal the normalized pair in the same order.
        var pairOrdered = string.Equals(pairA, normPairA, StringComparison.Ordinal)
            && string.Equals(pairB, normPairB, StringComparison.Ordinal);
        // The digest route needs all four digests non-empty and matches them case-insensitively in
        // either order. For example, stored ("AB12","CD34") matches new ("cd34","ab12") even under
        // different source IDs. An empty digest on either side disables this route.
        var digestConsistent = !string.IsNullOrEmpty(normNewDigestA)
            && !string.IsNullOrEmpty(normNewDigestB)
            && !string.IsNullOrEmpty(storedDigestA)
            && !string.IsNullOrEmpty(storedDigestB)
            && ((string.Equals(storedDigestA, normNewDigestA, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(storedDigestB, normNewDigestB, StringComparison.OrdinalIgnoreCase))
                || (string.Equals(storedDigestA, normNewDigestB, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(storedDigestB, normNewDigestA, StringComparison.OrdinalIgnoreCase)));
        return pairOrdered || digestConsistent;
    }

    internal static RegistrySnapshot ApplyMergeDecision(
        RegistrySnapshot snapshot,
        MergeDecision decision,
        IReadOnlyDictionary<string, string>? digestBySourceId = null)
    {
        // Normalizing first keeps every stored decision ordered, as VerifyPairOrdering requires.
        var (pairA, pairB, identityA, identityB) = NormalizePair(
            decision.PairA,
            decision.PairIdentityA,
            decision.PairB,
            decision.PairIdentityB);
        var normalized = decision with
        {
            PairA = pairA,
            PairB = pairB,
            PairIdentityA = identityA,
            PairIdentityB = identityB
        };

        // All existing decisions for the same pair, found by ID or by digest; the rules below are
        // decided from this set.
        var existingTuple = snapshot.Decisions
            .Where(
                item => DecisionMatchesPair(
                    item.PairA,
                    item.PairB,
                    item.PairIdentityA,
                    item.PairIdentityB,
                    pairA,
                    pairB,
                    identityA,
                    identityB))
            .ToList();
        // The lock applies only to an auto separation stored under the exact same ordered IDs. Any
        // incoming decision for that pair, even the same auto separation again, is refused;
        // removal goes only through RevokeSeparation.
        var lockedAutoSeparation = existingTuple.FirstOrDefault(
            item => item.Verdict == MergeVerdict.Separated
                && item.DecidedBy == MergeDecidedBy.Auto
                && string.Equals(item.PairA, pairA, StringComparison.Ordinal)
                && string.Equals(item.PairB, pairB, StringComparison.Ordinal));
        if (lockedAutoSeparation is not null)
        {
            throw new InvalidOperationException(
                UiStrings.UpsertLockedSeparationPrefix()
                + lockedAutoSeparation.PairA + UiStrings.UpsertPairSeparator() + lockedAutoSeparation.PairB
                + UiStrings.WritePairsSeparator() + UiStrings.UpsertBasisLabel() + lockedAutoSeparation.Basis
                + UiStrings.UpsertDigestMiddle2()
                + normalized.Verdict + UiStrings.UpsertDigestMiddle3() + normalized.DecidedBy + UiStrings.IncomingPairExposedSuffix()
                + UiStrings.IncomingPairExposedTail());
        }

        // A user decision is refused when the pair matches a decision stored under different IDs
        // through digests only, so the two would never be replaced together.
        if (normalized.DecidedBy == MergeDecidedBy.User)
        {
            var existing = existingTuple.FirstOrDefault(
                item => !(string.Equals(item.PairA, pairA, StringComparison.Ordinal)
                    && string.Equals(item.PairB, pairB, StringComparison.Ordinal)));
            if (existing is not null)
            {
                throw new InvalidOperationException(
                    UiStrings.UpsertCrossIdentityPrefix()
                    + pairA + UiStrings.UpsertPairSeparator() + pairB + UiStrings.UpsertBasisMiddle()
                    + UiStrings.UpsertExistingDecisionPrefix()
                    + existing.PairA + UiStrings.UpsertPairSeparator() + existing.PairB
                    + UiStrings.OperationOverridesApplied() + existing.Verdict
                    + UiStrings.UpsertDigestMiddle3() + existing.DecidedBy + UiStrings.ClauseCloseSuffix()
                    + UiStrings.UpsertExistingBasisPrefix() + existing.Basis
                    + UiStrings.UpsertBasisRejectSuffix());
            }
        }

        // Before a separation is stored, every multi-member logical account must have known
        // digests, and no account may already join the two sides.
        if (normalized.Verdict == MergeVerdict.Separated)
        {
            ValidateMemberDigests(snapshot, normalized, digestBySourceId);
        }

        // User decisions outrank automatic ones. An incoming auto decision for a pair with user
        // decisions is dropped, and any auto decisions already matching that pair are removed;
        // with none to remove, the same snapshot instance is returned.
        if (normalized.DecidedBy == MergeDecidedBy.Auto)
        {
            if (existingTuple.Any(item => item.DecidedBy == MergeDecidedBy.User))
            {
                if (!existingTuple.Any(item => item.DecidedBy == MergeDecidedBy.Auto))
                {
                    return snapshot;
                }

                var cleanedDecisions = snapshot.Decisions
                    .Where(
                        item => item.DecidedBy != MergeDecidedBy.Auto
                            || !DecisionMatchesPair(
                                item.PairA,
                                item.PairB,
                                item.PairIdentityA,
                                item.PairIdentityB,
                                pairA,
                                pairB,
                                identityA,
                                identityB))
                    .ToList();
                return snapshot with { Decisions = cleanedDecisions };
            }
        }

        // Otherwise the new decision replaces every match, taking the position of the first match,
        // or is appended when nothing matched.
        var decisions = ReplaceMatching(
            snapshot.Decisions,
            normalized,
            item => DecisionMatchesPair(
                item.PairA,
                item.PairB,
                item.PairIdentityA,
                item.PairIdentityB,
                pairA,
                pairB,
                identityA,
                identityB));
        return snapshot with { Decisions = decisions };
    }

    /// <summary>
    /// Removes only the matching Separated + Auto decisions; other decisions are preserved.
    /// Throws when no such decision exists.
    /// </summary>
    internal static RegistrySnapshot RemoveSeparation(RegistrySnapshot snapshot, string pairA, string pairB)
    {
        // Same removal as RevokeSeparation, but the normalized pair is discarded, so callers get
        // nothing to pass as revokedPairs.
        return RevokeSeparation(snapshot, pairA, pairB, out _);
    }

    internal static RegistrySnapshot RevokeSeparation(
        RegistrySnapshot snapshot,
        string pairA,
        string pairB,
        out (string A, string B) revokedPair)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Empty digests are passed because revocation matches only by exact ordered IDs.
        // NormalizePair still refuses blank or equal IDs.
        var (normPairA, normPairB, _, _) = NormalizePair(pairA, string.Empty, pairB, string.Empty);
        // Set before the removal so the caller gets the ordered pair, for example ("a","b") for
        // input ("b","a"), in the same form VerifyNoLockedAutoSeparationCleared looks up.
        revokedPair = (normPairA, normPairB);

        // A static local function; its parameters shadow the outer pairA and pairB, so it compares
        // against the normalized values it is given.
        static bool IsRevokedPair(MergeDecision? decision, string pairA, string pairB)
        {
            return decision is not null
                && decision.Verdict == MergeVerdict.Separated
                && decision.DecidedBy == MergeDecidedBy.Auto
                && string.Equals(decision.PairA, pairA, StringComparison.Ordinal)
                && string.Equals(decision.PairB, pairB, StringComparison.Ordinal);
        }

        // Removes every matching auto separation, so duplicates for the same pair all go in one
        // call.
        var decisions = new List<MergeDecision>(snapshot.Decisions.Count);
        var removed = 0;
        foreach (var decision in snapshot.Decisions)
        {
            if (IsRevokedPair(decision, normPairA, normPairB))
            {
                removed++;
                continue;
            }

            decisions.Add(decision);
        }

        // Revoking a pair with no auto separation throws rather than returning the snapshot
        // unchanged.
        if (removed == 0)
        {
            throw new InvalidOperationException(
                UiStrings.ClearAutoRevokeNonePrefix() + normPairA
                + UiStrings.UpsertPairSeparator() + normPairB
                + UiStrings.ClearAutoRevokeNoneSuffix()
                + UiStrings.ClearAutoRevokeNoneTail());
        }

        return snapshot with { Decisions = decisions };
    }

    internal static void ValidateMemberDigests(
        RegistrySnapshot snapshot,
        MergeDecision separation,
        IReadOnlyDictionary<string, string>? digestBySourceId)
    {
        // First pass: every member of every multi-member account needs a digest, even members
        // unrelated to the separated pair, because the digest route of matching could link any of
        // them.
        foreach (var logical in snapshot.LogicalAccounts)
        {
            if (logical?.Members is null || logical.Members.Count <= 1)
            {
                continue;
            }

            var memberWithUnknownDigest = FindFirstMemberWithUnknownIdentityDigest(logical.Members, digestBySourceId);
            if (memberWithUnknownDigest is not null)
            {
                throw new ArgumentException(
                    UiStrings.ByteIdentityBasisPrefix() + separation.PairA + UiStrings.UpsertPairSeparator() + separation.PairB
                    + UiStrings.ByteIdentityAdoptionMiddle()
                    + UiStrings.ByteIdentityLogicalPrefix() + logical.LogicalId
                    + UiStrings.ByteIdentityMemberMiddle()
                    + UiStrings.ByteIdentityMemberPrefix() + memberWithUnknownDigest
                    + UiStrings.UpsertContractViolationSuffix(),
                    nameof(digestBySourceId));
            }
        }

        // Second pass: each connected member pair is matched against the new separation. A match
        // by IDs or by digests means the separation would split an existing account, and it is
        // refused.
        foreach (var logical in snapshot.LogicalAccounts)
        {
            if (logical?.Members is { Count: > 1 })
            {
                for (var i = 0; i < logical.Members.Count; i++)
                {
                    for (var j = i + 1; j < logical.Members.Count; j++)
                    {
                        var sourceIdX = logical.Members[i]?.SourceId;
                        var sourceIdY = logical.Members[j]?.SourceId;
                        // Blank or repeated IDs are skipped so NormalizePair cannot throw here;
                        // the structural checks report those cases separately.
                        if (string.IsNullOrWhiteSpace(sourceIdX)
                            || string.IsNullOrWhiteSpace(sourceIdY)
                            || string.Equals(sourceIdX, sourceIdY, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        var digestX = GetIdentityDigest(digestBySourceId, sourceIdX);
                        var digestY = GetIdentityDigest(digestBySourceId, sourceIdY);
                        var (connectedA, connectedB, connectedDigestA, connectedDigestB) = NormalizePair(
                            sourceIdX,
                            digestX,
                            sourceIdY,
                            digestY);
                        // The separation's stored pair and digests play the stored role here, so a
                        // separation recorded under other IDs but with the same digests still
                        // counts as a conflict.
                        if (DecisionMatchesPair(
                                separation.PairA,
                                separation.PairB,
                                separation.PairIdentityA,
                                separation.PairIdentityB,
                                connectedA,
                                connectedB,
                                connectedDigestA,
                                connectedDigestB))
                        {
                            throw new InvalidOperationException(
                                UiStrings.SeparateLogicalPrefix() + logical.LogicalId + UiStrings.UpsertDigestMiddle() + connectedA + UiStrings.UpsertPairSeparator() + connectedB
                                + UiStrings.SeparateConnectedSeparatePrefix() + separation.PairA + UiStrings.UpsertPairSeparator() + separation.PairB
                                + UiStrings.SeparateDecidedByLabel() + UiStrings.OperationOverridesApplied() + separation.DecidedBy
                                + UiStrings.PendingOperationBasisPrefix() + separation.Basis
                                + UiStrings.SeparateRejectSuffix()
                                + UiStrings.SeparateRejectTail());
                        }
                    }
                }
            }
        }
    }

    internal static RegistrySnapshot ApplyPendingPair(RegistrySnapshot snapshot, PendingPairEntry pendingPair)
    {
        // Pending pairs are normalized the same way as decisions, so the loader's order check also
        // holds for them.
        var (pairA, pairB, identityA, identityB) = NormalizePair(
            pendingPair.PairA,
            pendingPair.PairIdentityA,
            pendingPair.PairB,
            pendingPair.PairIdentityB);
        var normalized = pendingPair with { PairA = pairA, PairB = pairB, PairIdentityA = identityA, PairIdentityB = identityB };
        // Upserts with the same matching as decisions: entries that match by ordered IDs or by
        // digests are replaced at the first match's position. Entries without digests match by IDs
        // only.
        var pending = ReplaceMatching(
            snapshot.PendingPairs,
            normalized,
            item => DecisionMatchesPair(
                item.PairA,
                item.PairB,
                item.PairIdentityA,
                item.PairIdentityB,
                pairA,
                pairB,
                identityA,
                identityB));

        return snapshot with { PendingPairs = pending };
    }

    internal static RegistrySnapshot RemovePendingPair(
        RegistrySnapshot snapshot,
        string pairA,
        string pairB,
        string digestA,
        string digestB)
    {
        // Matching uses the normalized pair with its digests, so an entry stored under other IDs
        // with the same digests is removed too.
        var (normPairA, normPairB, normDigestA, normDigestB) = NormalizePair(pairA, digestA, pairB, digestB);
        var filtered = snapshot.PendingPairs
            .Where(
                item => !DecisionMatchesPair(
                    item.PairA,
                    item.PairB,
                    item.PairIdentityA,
                    item.PairIdentityB,
                    normPairA,
                    normPairB,
                    normDigestA,
                    normDigestB))
            .ToList();

        // When nothing matched, the same snapshot instance is returned instead of an error.
        if (filtered.Count == snapshot.PendingPairs.Count)
        {
            return snapshot;
        }

        return snapshot with { PendingPairs = filtered };
    }

    /// <summary>
    /// Validates and upserts a logical account member set.
    /// Member source IDs must be unique and must not belong to another logical account.
    /// </summary>
    internal static RegistrySnapshot UpsertLogicalAccount(
        RegistrySnapshot snapshot,
        LogicalAccountEntry logicalAccount,
        IReadOnlyDictionary<string, string>? digestBySourceId = null)
    {
        // Checks run cheapest first: shape, duplicate members, digests, membership in other
        // accounts, then separation conflicts. Only after all pass is the account inserted or
        // replaced.
        ArgumentNullException.ThrowIfNull(logicalAccount);

        // A blank ID and a null or empty member list share one error, which quotes the ID as
        // given.
        if (string.IsNullOrWhiteSpace(logicalAccount.LogicalId)
            || logicalAccount.Members is null
            || logicalAccount.Members.Count == 0)
        {
            throw new ArgumentException(
                UiStrings.EntryRejectedIdBlankPrefix() + logicalAccount.LogicalId + UiStrings.ValidationWithoutDigestSuffix(),
                nameof(logicalAccount));
        }

        var uniqueIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var member in logicalAccount.Members)
        {
            if (member is null)
            {
                throw new ArgumentException(
                    UiStrings.UpsertLogicalEntryPrefix() + logicalAccount.LogicalId + UiStrings.EntryRejectedMemberNullSuffix(),
                    nameof(logicalAccount));
            }

            // Ordinal comparison, so "abc" and "ABC" count as different members.
            if (!uniqueIds.Add(member.SourceId))
            {
                throw new ArgumentException(
                    UiStrings.EntryRejectedMemberDuplicatePrefix() + member.SourceId,
                    nameof(logicalAccount));
            }
        }

        // Every member of a multi-member account needs a known digest so later separations can be
        // checked against it by digest; a single-member account is exempt.
        var unknownDigest = FindFirstMemberWithUnknownIdentityDigest(
            logicalAccount.Members,
            digestBySourceId);
        if (unknownDigest is not null)
        {
            throw new ArgumentException(
                UiStrings.UnknownDigestLogicalPrefix() + logicalAccount.LogicalId
                + UiStrings.ByteIdentityLogicalMiddle()
                + UiStrings.UnknownDigestMemberPrefix() + unknownDigest
                + UiStrings.UpsertContractViolationSuffix(),
                nameof(digestBySourceId));
        }

        foreach (var member in logicalAccount.Members)
        {
            // The account with the same LogicalId is skipped, because its members will be replaced
            // rather than duplicated.
            var conflicting = snapshot.LogicalAccounts.FirstOrDefault(
                item => item?.Members is not null
                    && !string.Equals(item.LogicalId, logicalAccount.LogicalId, StringComparison.Ordinal)
                    && item.Members.Any(
                        existing => string.Equals(existing.SourceId, member.SourceId, StringComparison.Ordinal)));
            if (conflicting is not null)
            {
                throw new InvalidOperationException(
                    UiStrings.UpsertMemberKnownPrefix() + member.SourceId
                    + UiStrings.UpsertMemberRegisteredMiddle() + conflicting.LogicalId
                    + UiStrings.ClauseCloseSuffix()
                    + UiStrings.EntryRejectedOtherIdSuffix() + logicalAccount.LogicalId + UiStrings.EntryRejectedBinaryAmbiguityTail());
            }
        }

        // Refuses the group when any two of its members already have a Separated decision,
        // whichever of them made it.
        var conflictDecision = FindFirstDecisionMatchingConnectedMemberPair(
            snapshot,
            logicalAccount.Members,
            sourceId => GetIdentityDigest(digestBySourceId, sourceId));
        if (conflictDecision is not null)
        {
            throw new InvalidOperationException(
                UiStrings.UpsertConnectedPairPrefix() + logicalAccount.LogicalId + UiStrings.UpsertDigestMiddle() + conflictDecision.PairA + UiStrings.UpsertPairSeparator() + conflictDecision.PairB + UiStrings.EntryRejectedBinaryPairTail()
                + UiStrings.UpsertRejectBasisMiddle() + conflictDecision.DecidedBy + UiStrings.PendingOperationBasisPrefix() + conflictDecision.Basis + UiStrings.ValidationWithoutDigestSuffix());
        }

        // An existing account keeps its position and gets the new entry; a new one is appended at
        // the end.
        var logicalAccounts = snapshot.LogicalAccounts.ToList();
        var existingIndex = logicalAccounts.FindIndex(
            item => string.Equals(item.LogicalId, logicalAccount.LogicalId, StringComparison.Ordinal));
        if (existingIndex >= 0)
        {
            logicalAccounts[existingIndex] = logicalAccount;
        }
        else
        {
            logicalAccounts.Add(logicalAccount);
        }

        return snapshot with { LogicalAccounts = logicalAccounts };
    }

    internal static RegistrySnapshot RemoveLogicalAccount(RegistrySnapshot snapshot, string logicalId)
    {
        // Removes every entry with that ID; a missing ID returns the same snapshot instance
        // without error.
        var remaining = snapshot.LogicalAccounts
            .Where(item => !string.Equals(item.LogicalId, logicalId, StringComparison.Ordinal))
            .ToList();

        if (remaining.Count == snapshot.LogicalAccounts.Count)
        {
            return snapshot;
        }

        return snapshot with { LogicalAccounts = remaining };
    }

    /// <summary>
    /// Wraps a reason in the registry-corruption wording; ValidateRegistrySnapshot uses it for
    /// absent arrays.
    /// </summary>
    internal static InvalidOperationException CreateRegistryError(string reason)
        => new(UiStrings.UpsertCorruptPrefix() + reason
            + UiStrings.UpsertCorruptSuffix());

    /// <summary>
    /// File shape for serialization. Every property is nullable so a missing field arrives as null
    /// and LoadSnapshot can refuse it instead of getting a default.
    /// </summary>
    private sealed class RegistryFile
    {
        /// <summary>
        /// Nullable so a missing version can be told apart from a wrong number in the error text.
        /// </summary>
        public int? SchemaVersion { get; set; }
        public List<LogicalAccountEntry>? LogicalAccounts { get; set; }
        public List<MergeDecision>? Decisions { get; set; }
        public List<PendingPairEntry>? PendingPairs { get; set; }
    }
    /// <summary>
    /// Drops every item that matches and puts the replacement where the first match stood, or at
    /// the end when nothing matched.
    /// </summary>
    private static IReadOnlyList<T> ReplaceMatching<T>(IReadOnlyList<T> items, T replacement, Func<T, bool> matches)
    {
        // Capacity is one more than the input for the case where nothing matches and the
        // replacement is appended. For example, [x, m1, y, m2] with both m entries matching
        // becomes [x, r, y].
        var result = new List<T>(items.Count + 1);
        var placed = false;
        foreach (var item in items)
        {
            if (!matches(item))
            {
                result.Add(item);
            }
            else if (!placed)
            {
                result.Add(replacement);
                placed = true;
            }
        }
        // No item matched, so the replacement goes at the end.
        if (!placed)
        {
            result.Add(replacement);
        }
        return result.AsReadOnly();
    }
}
