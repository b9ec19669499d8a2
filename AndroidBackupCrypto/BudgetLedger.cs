/*
 * Enforces resource ceilings while a backup is unpacked. One BudgetLedger keeps running totals and
 * refuses any step that would push a total past its ceiling. Charge methods add to a total, and
 * Require methods test one value without storing it. Target files and directories use a
 * reserve-then-commit pair, so a slot is spent only when the caller commits it, and commits must
 * follow reservations in the order they were taken. Every refusal is a BudgetException whose issue
 * records the dimension, stage, attempted value and ceiling.
 */
namespace AndroidBackupCrypto;

#nullable enable

using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

/// <summary>
/// Committed is the directory count the reservation was taken from, and Reserved is that count plus
/// one. CommitTargetDirectory accepts the reservation only while the ledger still holds Committed.
/// </summary>
internal readonly record struct DirectoryReservation(long Committed, long Reserved);

internal sealed class BudgetLedger
{
    /// <summary>
    /// Validated limits, fixed at construction; every ceiling check reads from here.
    /// </summary>
    private readonly AndroidBackupBudget budgetHost;

    /// <summary>
    /// Running totals. The checked charges below update a total only after every test for that step
    /// has passed, so a rejected step leaves the ledger unchanged.
    /// </summary>
    private long declaredSourceFileLength;
    private long acceptedHeaderBytes;
    private long acceptedPaxBytes;
    private long acceptedBlobBytes;
    /// <summary>
    /// Overwritten, not summed: ChargeDecodedArchive stores the caller's cumulative count of
    /// encrypted bytes read, and Metrics reports it in the blob position.
    /// </summary>
    private long consumedBlobBytes;
    private long acceptedArchiveBytes;
    private long acceptedEntries;
    private long acceptedFiles;
    private long acceptedDirectories;
    private long acceptedPathBytes;
    private long acceptedTargetBytes;
    private long acceptedJournalBytes;
    private long acceptedArtifactManifestBytes;
    private long acceptedWrittenBytes;
    private long acceptedIndexNodes;
    /// <summary>
    /// A high-water mark set by ChargePathIndex, not a sum of calls.
    /// </summary>
    private long acceptedIndexAllocatedBytes;

    internal BudgetLedger(AndroidBackupBudget? budget)
    {
        // A null budget falls back to a built-in default set. The defaults still pass through
        // ResolveHost, so they face the same non-negative check as a caller's budget.
        budgetHost = ResolveHost(budget ?? new AndroidBackupBudget(
            549755813888L,
            65536,
            16384,
            1000000,
            4096,
            1099511627776L,
            1024,
            67108864L,
            2000000,
            2000000,
            2000000,
            137438953472L,
            549755813888L,
            32768,
            255,
            256,
            32768,
            65536,
            2000000,
            1073741824L,
            536870912L,
            536870912L,
            550829555712L,
            4294967296L));
    }

    internal AndroidBackupBudget Limits => budgetHost;

    internal long PathIndexNodes => acceptedIndexNodes;

    internal long PathIndexAllocatedBytes => acceptedIndexAllocatedBytes;

    internal AndroidBackupMetrics Metrics
    {
        get
        {
            // checked makes the int casts throw OverflowException if the header bytes, entry
            // count, file count or directory count passes int.MaxValue, instead of wrapping to a
            // negative number.
            return checked(new AndroidBackupMetrics(
                declaredSourceFileLength,
                (int)acceptedHeaderBytes,
                acceptedPaxBytes,
                consumedBlobBytes,
                acceptedArchiveBytes,
                (int)acceptedEntries,
                (int)acceptedFiles,
                (int)acceptedDirectories,
                acceptedPathBytes,
                acceptedTargetBytes,
                acceptedJournalBytes,
                acceptedArtifactManifestBytes,
                acceptedWrittenBytes));
        }
    }

    /// <summary>
    /// Cumulative charge for dimensions that have a running total. Only dimensions that
    /// AcceptedBudgetSlot maps are accepted. Dimensions with just a ceiling, such as PathDepth or
    /// DeclaredKdfRounds, throw ArgumentOutOfRangeException here and are checked through
    /// RequireDimensionWithin instead.
    /// </summary>
    internal void ChargeDimension(
        AndroidBackupBudgetDimension dimension,
        long amount,
        AndroidBackupStage stage,
        long? compatibilityIndex = null,
        long? sourceFileLength = null,
        string? archivePath = null)
    {
        if (amount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        // The ref lets the final assignment write straight into the matching field without a
        // second switch.
        ref var accepted = ref AcceptedBudgetSlot(dimension);
        var ceiling = BudgetCeiling(dimension);
        long attempted;
        try
        {
            // Overflow is reported as a budget rejection with attempted set to long.MaxValue, so
            // callers handle one exception type for both cases.
            attempted = checked(accepted + amount);
        }
        catch (OverflowException)
        {
            throw BudgetRejection(dimension, stage, long.MaxValue, ceiling, compatibilityIndex, sourceFileLength, archivePath);
        }

        // Example: a total of 90 plus an amount of 20 against a ceiling of 100 gives 110, which is
        // refused, and the total stays 90. An amount of 10 gives exactly 100, which passes because
        // only values above the ceiling fail.
        if (attempted > ceiling)
        {
            throw BudgetRejection(dimension, stage, attempted, ceiling, compatibilityIndex, sourceFileLength, archivePath);
        }

        accepted = attempted;
    }

    /// <summary>
    /// Checks one standalone value, such as a path depth or a single file size, against its ceiling
    /// without touching any total. Calling it twice with the same value gives the same answer.
    /// </summary>
    internal void RequireDimensionWithin(
        AndroidBackupBudgetDimension dimension,
        long amount,
        AndroidBackupStage stage,
        long? compatibilityIndex = null,
        long? sourceFileLength = null,
        string? archivePath = null)
    {
        if (amount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        var ceiling = BudgetCeiling(dimension);
        if (amount > ceiling)
        {
            throw BudgetRejection(dimension, stage, amount, ceiling, compatibilityIndex, sourceFileLength, archivePath);
        }
    }

    /// <summary>
    /// Charges inflated archive output and ties it to encrypted input. consumedEncryptedBytes is
    /// the running total read so far, not an increment, since it is stored as given.
    /// </summary>
    internal void ChargeDecodedArchive(
        long newlyInflatedBytes,
        long consumedEncryptedBytes,
        AndroidBackupStage stage,
        long? compatibilityIndex = null,
        long? sourceFileLength = null)
    {
        if (newlyInflatedBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(newlyInflatedBytes));
        }

        if (consumedEncryptedBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(consumedEncryptedBytes));
        }

        long decodedAttempted;
        try
        {
            // The decoded-size check runs first, so an oversize archive is reported as
            // DecodedArchiveBytes even when the ratio check would also fail.
            decodedAttempted = checked(acceptedArchiveBytes + newlyInflatedBytes);
        }
        catch (OverflowException)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.DecodedArchiveBytes,
                stage,
                long.MaxValue,
                budgetHost.MaximumDecodedArchiveBytes,
                compatibilityIndex,
                sourceFileLength,
                null);
        }

        if (decodedAttempted > budgetHost.MaximumDecodedArchiveBytes)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.DecodedArchiveBytes,
                stage,
                decodedAttempted,
                budgetHost.MaximumDecodedArchiveBytes,
                compatibilityIndex,
                sourceFileLength,
                null);
        }

        long ratioCeiling;
        try
        {
            // The allowed decoded total is the slack plus the ratio times the encrypted bytes
            // consumed; the slack covers output decoded before much ciphertext has been counted.
            // Example: slack 1000, ratio 4 and 500 consumed give 3000. With 2500 already decoded,
            // 600 more makes 3100, which is refused.
            ratioCeiling = checked(
                budgetHost.ExpansionRatioSlackBytes
                + (consumedEncryptedBytes * budgetHost.MaximumExpansionRatio));
        }
        catch (OverflowException)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.ExpansionRatioBytes,
                stage,
                decodedAttempted,
                long.MaxValue,
                compatibilityIndex,
                sourceFileLength,
                null);
        }

        if (decodedAttempted > ratioCeiling)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.ExpansionRatioBytes,
                stage,
                decodedAttempted,
                ratioCeiling,
                compatibilityIndex,
                sourceFileLength,
                null);
        }

        // Both fields change together, and only after both checks pass. A refusal leaves the
        // decoded and consumed totals at their old values.
        acceptedArchiveBytes = decodedAttempted;
        consumedBlobBytes = consumedEncryptedBytes;
    }

    /// <summary>
    /// Derived from the entry ceiling as twice the entries plus 32; for example, 1000 entries gives
    /// 2032. The checked arithmetic throws OverflowException for very large ceilings.
    /// </summary>
    internal long AndroidBackupBudgeting => checked((2L * budgetHost.MaximumArchiveEntries) + 32L);

    /// <summary>
    /// Adds to the pax total that Metrics reports. Negative amounts are refused, and the checked
    /// sum throws OverflowException on overflow.
    /// </summary>
    internal void ChargePaxBytes(long amount)
    {
        if (amount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        acceptedPaxBytes = checked(acceptedPaxBytes + amount);
    }

    /// <summary>
    /// Adds to the path total. The only refusal here is overflow, reported as a PathBudgetExceeded
    /// rejection with attempted and ceiling both set to long.MaxValue.
    /// </summary>
    internal void ChargeArchivePath(long amount)
    {
        if (amount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        try
        {
            acceptedPathBytes = checked(acceptedPathBytes + amount);
        }
        catch (OverflowException)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.ArchivePathBytes,
                AndroidBackupStage.Path,
                long.MaxValue,
                long.MaxValue);
        }
    }

    /// <summary>
    /// Reversed test: the configured value is a floor, so available must be at least
    /// MinimumFreeSpaceReserveBytes. An equal value passes, and one byte less is refused with
    /// InsufficientWorkDriveSpace.
    /// </summary>
    internal void RequireFreeSpaceReserve(long available, AndroidBackupStage stage)
    {
        if (available < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(available));
        }

        if (available < budgetHost.MinimumFreeSpaceReserveBytes)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.FreeSpaceReserveBytes,
                stage,
                available,
                budgetHost.MinimumFreeSpaceReserveBytes);
        }
    }

    /// <summary>
    /// Nodes and allocated bytes are summed into one figure, which is checked against
    /// MaximumPathIndexAllocatedBytes.
    /// </summary>
    internal void ChargePathIndex(long nodes, long allocatedBytes)
    {
        if (nodes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nodes));
        }

        if (allocatedBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(allocatedBytes));
        }

        long attemptedAllocatedBytes;
        try
        {
            attemptedAllocatedBytes = checked(nodes + allocatedBytes);
        }
        catch (OverflowException)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.PathIndexAllocatedBytes,
                AndroidBackupStage.Path,
                long.MaxValue,
                budgetHost.MaximumPathIndexAllocatedBytes);
        }

        if (attemptedAllocatedBytes > budgetHost.MaximumPathIndexAllocatedBytes)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.PathIndexAllocatedBytes,
                AndroidBackupStage.Path,
                attemptedAllocatedBytes,
                budgetHost.MaximumPathIndexAllocatedBytes);
        }

        // The ledger keeps the largest figure seen, so callers pass current sizes rather than
        // increments. Example: (10, 100) stores 110, and a later (5, 50) gives 55 and leaves 110
        // in place.
        if (attemptedAllocatedBytes > acceptedIndexAllocatedBytes)
        {
            acceptedIndexAllocatedBytes = attemptedAllocatedBytes;
        }
    }

    /// <summary>
    /// Preflight for one output file: it checks the file count and byte total as they would stand
    /// after this file, but changes nothing. The returned LongQuad holds the current count, current
    /// bytes, new count and new bytes, in that order, for CommitTargetFile.
    /// </summary>
    internal LongQuad ReserveTargetFile(
        long fileBytes,
        AndroidBackupStage stage,
        long? sourceFileLength = null,
        string? archivePath = null)
    {
        if (fileBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fileBytes));
        }

        // The count is checked before the bytes, so a file that breaks both limits is reported as
        // TargetFiles.
        long attemptedFiles = checked(acceptedFiles + 1);

        if (attemptedFiles > budgetHost.MaximumTargetFiles)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.TargetFiles,
                stage,
                attemptedFiles,
                budgetHost.MaximumTargetFiles,
                default,
                sourceFileLength,
                archivePath);
        }

        long attemptedTargetBytes;
        try
        {
            attemptedTargetBytes = checked(acceptedTargetBytes + fileBytes);
        }
        catch (OverflowException)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.TargetBytes,
                stage,
                long.MaxValue,
                budgetHost.MaximumTargetBytes,
                default,
                sourceFileLength,
                archivePath);
        }

        if (attemptedTargetBytes > budgetHost.MaximumTargetBytes)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.TargetBytes,
                stage,
                attemptedTargetBytes,
                budgetHost.MaximumTargetBytes,
                default,
                sourceFileLength,
                archivePath);
        }

        return new LongQuad(
            acceptedFiles,
            acceptedTargetBytes,
            attemptedFiles,
            attemptedTargetBytes);
    }

    /// <summary>
    /// Applies a reservation only if the ledger still holds the totals it was taken from. Example:
    /// two reservations taken at 3 files each plan 3 to 4. The first commit moves the ledger to 4,
    /// and the second sees 4 instead of 3 and throws, so one slot is never spent twice.
    /// </summary>
    internal void CommitTargetFile(LongQuad transaction)
    {
        if (acceptedFiles != transaction.GetFirst()
            || acceptedTargetBytes != transaction.GetSecond())
        {
            throw new InvalidOperationException(
                "The preflight transaction is stale or was not committed in order.");
        }

        acceptedFiles = transaction.GetThird();
        acceptedTargetBytes = transaction.GetFourth();
    }

    /// <summary>
    /// Reserve and commit in one step, for callers with nothing to do between the check and the
    /// charge.
    /// </summary>
    internal void AddTargetFile(
        long fileBytes,
        AndroidBackupStage stage,
        long? sourceFileLength = null,
        string? archivePath = null)
    {
        CommitTargetFile(
            ReserveTargetFile(
                fileBytes,
                stage,
                sourceFileLength,
                archivePath));
    }

    /// <summary>
    /// The same reserve-then-commit scheme as ReserveTargetFile, applied to the directory count
    /// only.
    /// </summary>
    internal DirectoryReservation ReserveTargetDirectory(
        AndroidBackupStage stage,
        long? sourceFileLength = null,
        string? archivePath = null)
    {
        long attemptedDirectories = checked(acceptedDirectories + 1);

        if (attemptedDirectories > budgetHost.MaximumTargetDirectories)
        {
            throw BudgetRejection(
                AndroidBackupBudgetDimension.TargetDirectories,
                stage,
                attemptedDirectories,
                budgetHost.MaximumTargetDirectories,
                default,
                sourceFileLength,
                archivePath);
        }

        return new DirectoryReservation(
            acceptedDirectories,
            attemptedDirectories);
    }

    internal void CommitTargetDirectory(
        DirectoryReservation transaction)
    {
        if (acceptedDirectories != transaction.Committed)
        {
            throw new InvalidOperationException(
                "The preflight directory transaction is stale or was not committed in order.");
        }

        acceptedDirectories = transaction.Reserved;
    }

    /// <summary>
    /// Maps a dimension to the field holding its running total. Dimensions that are only ever
    /// checked, never summed, have no slot and throw here.
    /// </summary>
    private ref long AcceptedBudgetSlot(AndroidBackupBudgetDimension dimension)
    {
        switch (dimension)
        {
            case AndroidBackupBudgetDimension.SourceBytes:
                return ref declaredSourceFileLength;

            case AndroidBackupBudgetDimension.HeaderBytes:
                return ref acceptedHeaderBytes;

            case AndroidBackupBudgetDimension.CryptoBlobBytes:
                return ref acceptedBlobBytes;

            case AndroidBackupBudgetDimension.DecodedArchiveBytes:
                return ref acceptedArchiveBytes;

            case AndroidBackupBudgetDimension.ArchiveEntries:
                return ref acceptedEntries;

            case AndroidBackupBudgetDimension.TargetFiles:
                return ref acceptedFiles;

            case AndroidBackupBudgetDimension.TargetDirectories:
                return ref acceptedDirectories;

            case AndroidBackupBudgetDimension.TargetBytes:
                return ref acceptedTargetBytes;

            case AndroidBackupBudgetDimension.PathIndexNodes:
                return ref acceptedIndexNodes;

            case AndroidBackupBudgetDimension.ManifestJournalBytes:
                return ref acceptedJournalBytes;

            case AndroidBackupBudgetDimension.ArtifactManifestBytes:
                return ref acceptedArtifactManifestBytes;

            case AndroidBackupBudgetDimension.TotalWrittenBytes:
                return ref acceptedWrittenBytes;

            default:
                throw new ArgumentOutOfRangeException(nameof(dimension));
        }
    }

    /// <summary>
    /// Maps each dimension to its limit. For ExpansionRatioBytes this returns only the slack,
    /// because the full ratio limit depends on bytes consumed and is computed in
    /// ChargeDecodedArchive. LeaseNameAttempts has a fixed limit of 8 rather than a configured one.
    /// </summary>
    private long BudgetCeiling(AndroidBackupBudgetDimension dimension)
    {
        switch (dimension)
        {
            case AndroidBackupBudgetDimension.SourceBytes:
                return budgetHost.MaximumSourceBytes;

            case AndroidBackupBudgetDimension.HeaderBytes:
                return budgetHost.MaximumHeaderBytes;

            case AndroidBackupBudgetDimension.DeclaredKdfRounds:
                return budgetHost.MaximumDeclaredKdfRounds;

            case AndroidBackupBudgetDimension.CryptoBlobBytes:
                return budgetHost.MaximumCryptoBlobBytes;

            case AndroidBackupBudgetDimension.DecodedArchiveBytes:
                return budgetHost.MaximumDecodedArchiveBytes;

            case AndroidBackupBudgetDimension.ExpansionRatioBytes:
                return budgetHost.ExpansionRatioSlackBytes;

            case AndroidBackupBudgetDimension.ArchiveEntries:
                return budgetHost.MaximumArchiveEntries;

            case AndroidBackupBudgetDimension.TargetFiles:
                return budgetHost.MaximumTargetFiles;

            case AndroidBackupBudgetDimension.TargetDirectories:
                return budgetHost.MaximumTargetDirectories;

            case AndroidBackupBudgetDimension.SingleFileBytes:
            case AndroidBackupBudgetDimension.EntryBytes:
            case AndroidBackupBudgetDimension.ApkBytes:
                return budgetHost.MaximumSingleFileBytes;

            case AndroidBackupBudgetDimension.TargetBytes:
                return budgetHost.MaximumTargetBytes;

            case AndroidBackupBudgetDimension.ArchivePathBytes:
                return budgetHost.MaximumArchivePathBytes;

            case AndroidBackupBudgetDimension.ComponentBytes:
            case AndroidBackupBudgetDimension.PathSegmentBytes:
                return budgetHost.MaximumComponentBytes;

            case AndroidBackupBudgetDimension.PathDepth:
            case AndroidBackupBudgetDimension.PathSegmentCount:
                return budgetHost.MaximumPathDepth;

            case AndroidBackupBudgetDimension.PaxBytes:
            case AndroidBackupBudgetDimension.PaxHeaderBytes:
                return budgetHost.MaximumPaxBytes;

            // A directory entry carries no payload.
            case AndroidBackupBudgetDimension.DirectoryPayloadBytes:
                return 0L;

            case AndroidBackupBudgetDimension.AndroidManifestBytes:
                return budgetHost.MaximumAndroidManifestBytes;

            case AndroidBackupBudgetDimension.PathIndexNodes:
                return budgetHost.MaximumPathIndexNodes;

            case AndroidBackupBudgetDimension.PathIndexAllocatedBytes:
                return budgetHost.MaximumPathIndexAllocatedBytes;

            case AndroidBackupBudgetDimension.ManifestJournalBytes:
                return budgetHost.MaximumManifestJournalBytes;

            case AndroidBackupBudgetDimension.ArtifactManifestBytes:
                return budgetHost.MaximumArtifactManifestBytes;

            case AndroidBackupBudgetDimension.TotalWrittenBytes:
                return budgetHost.MaximumTotalWrittenBytes;

            case AndroidBackupBudgetDimension.FreeSpaceReserveBytes:
                return budgetHost.MinimumFreeSpaceReserveBytes;

            case AndroidBackupBudgetDimension.LeaseNameAttempts:
                return 8L;

            default:
                throw new ArgumentOutOfRangeException(nameof(dimension));
        }
    }

    private static BudgetException BudgetRejection(
        AndroidBackupBudgetDimension dimension,
        AndroidBackupStage stage,
        long attempted,
        long ceiling,
        long? compatibilityIndex = null,
        long? sourceFileLength = null,
        string? archivePathSha256 = null)
    {
        // Several dimensions share one issue code, such as the three path dimensions. The issue
        // also keeps the dimension itself, so handlers can still tell them apart.
        var code = dimension switch
        {
            AndroidBackupBudgetDimension.SourceBytes => AndroidBackupIssueCode.SourceBudgetExceeded,
            AndroidBackupBudgetDimension.HeaderBytes
                or AndroidBackupBudgetDimension.DeclaredKdfRounds
                or AndroidBackupBudgetDimension.CryptoBlobBytes
                or AndroidBackupBudgetDimension.PaxBytes => AndroidBackupIssueCode.HeaderBudgetExceeded,
            AndroidBackupBudgetDimension.DecodedArchiveBytes
                or AndroidBackupBudgetDimension.ExpansionRatioBytes => AndroidBackupIssueCode.DecodedArchiveBudgetExceeded,
            AndroidBackupBudgetDimension.ArchiveEntries => AndroidBackupIssueCode.EntryBudgetExceeded,
            AndroidBackupBudgetDimension.TargetFiles => AndroidBackupIssueCode.TargetFileBudgetExceeded,
            AndroidBackupBudgetDimension.TargetDirectories => AndroidBackupIssueCode.TargetDirectoryBudgetExceeded,
            AndroidBackupBudgetDimension.SingleFileBytes => AndroidBackupIssueCode.SingleFileBudgetExceeded,
            AndroidBackupBudgetDimension.TargetBytes => AndroidBackupIssueCode.TargetByteBudgetExceeded,
            AndroidBackupBudgetDimension.ArchivePathBytes
                or AndroidBackupBudgetDimension.ComponentBytes
                or AndroidBackupBudgetDimension.PathDepth => AndroidBackupIssueCode.PathBudgetExceeded,
            AndroidBackupBudgetDimension.PathIndexNodes
                or AndroidBackupBudgetDimension.PathIndexAllocatedBytes => AndroidBackupIssueCode.PathIndexBudgetExceeded,
            AndroidBackupBudgetDimension.AndroidManifestBytes
                or AndroidBackupBudgetDimension.ManifestJournalBytes
                or AndroidBackupBudgetDimension.ArtifactManifestBytes => AndroidBackupIssueCode.ManifestBudgetExceeded,
            AndroidBackupBudgetDimension.TotalWrittenBytes => AndroidBackupIssueCode.TotalWrittenBudgetExceeded,
            AndroidBackupBudgetDimension.FreeSpaceReserveBytes => AndroidBackupIssueCode.InsufficientWorkDriveSpace,
            AndroidBackupBudgetDimension.LeaseNameAttempts => AndroidBackupIssueCode.LeaseNameCollisionExhausted,
            _ => throw new ArgumentOutOfRangeException(nameof(dimension)),
        };

        return new BudgetException(new AndroidBackupIssue(
            code,
            stage,
            compatibilityIndex,
            sourceFileLength,
            dimension,
            attempted,
            ceiling,
            archivePathSha256));
    }

    /// <summary>
    /// Validates a budget before the ledger uses it: null throws ArgumentNullException, and any
    /// negative ceiling throws ArgumentOutOfRangeException. Zero is allowed and makes any positive
    /// charge on that dimension fail.
    /// </summary>
    private static AndroidBackupBudget ResolveHost(AndroidBackupBudget? candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        long[] ceilings =
        [
            candidate.MaximumSourceBytes,
            candidate.MaximumHeaderBytes,
            candidate.MaximumHeaderLineBytes,
            candidate.MaximumDeclaredKdfRounds,
            candidate.MaximumCryptoBlobBytes,
            candidate.MaximumDecodedArchiveBytes,
            candidate.MaximumExpansionRatio,
            candidate.ExpansionRatioSlackBytes,
            candidate.MaximumArchiveEntries,
            candidate.MaximumTargetFiles,
            candidate.MaximumTargetDirectories,
            candidate.MaximumSingleFileBytes,
            candidate.MaximumTargetBytes,
            candidate.MaximumArchivePathBytes,
            candidate.MaximumComponentBytes,
            candidate.MaximumPathDepth,
            candidate.MaximumPaxBytes,
            candidate.MaximumAndroidManifestBytes,
            candidate.MaximumPathIndexNodes,
            candidate.MaximumPathIndexAllocatedBytes,
            candidate.MaximumManifestJournalBytes,
            candidate.MaximumArtifactManifestBytes,
            candidate.MaximumTotalWrittenBytes,
            candidate.MinimumFreeSpaceReserveBytes,
        ];
        if (Array.Exists(ceilings, ceiling => ceiling < 0))
        {
            throw new ArgumentOutOfRangeException(nameof(candidate));
        }

        // The ledger keeps the object that Clone returns rather than the caller's instance.
        return candidate.Clone();
    }
}
