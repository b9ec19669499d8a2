/*
 * Models the results of a recovered-evidence scan: one report per database with WAL slot,
 * candidate and rollback-journal counts, plus a scan-wide report that sums them.
 * RecoveredEvidenceScanReport keeps the per-database reports in Databases, but its totals change
 * only through AccumulateDatabase. Whether a database counts as ready is decided by comparing its
 * Status string with the localized BuildReady text. That check affects both the scanned WAL count
 * and the balance check. ResidualCandidateFile is a separate plain record of a file's path, kind,
 * size and write time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public sealed class ResidualCandidateFile
{
    /// <summary>
    /// Starts Path and Kind as empty strings rather than null, so readers can use them without null
    /// checks.
    /// </summary>
    public ResidualCandidateFile()
    {
        Path = string.Empty;
        Kind = string.Empty;
    }

    public string Path { get; set; }
    public string Kind { get; set; }
    public long Size { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
}

public sealed class RecoveredEvidenceDatabaseReport
{
    public required string RelativePath { get; init; }
    public required string DatabaseRole { get; init; }
    /// <summary>
    /// Starts as the not-scanned text. Only a Status equal to BuildReady adds to ScannedWalCount
    /// and takes part in the scan-wide IsBalanced.
    /// </summary>
    public string Status { get; set; } = Localization.UiStrings.NotScannedStatus();
    public string Detail { get; set; } = string.Empty;
    public string? WalSha256 { get; set; }
    public int TotalSlots { get; set; }
    public int Authenticated { get; set; }
    public int PreviousGeneration { get; set; }
    public int Stale { get; set; }
    public int BadStructure { get; set; }
    public int SaltMismatch { get; set; }
    public int ChecksumMismatch { get; set; }
    public int ChainBroken { get; set; }
    public int HmacMismatch { get; set; }
    public int PagesScanned { get; set; }
    public int MainDbPagesScanned { get; set; }
    public int MainDbCandidates { get; set; }
    public int MainDbNewDeletedCandidates { get; set; }
    public string IdentitySource { get; set; } = Localization.UiStrings.ChineseNativeIdentitySource();
    public int Candidates { get; set; }
    public int TrueDuplicates { get; set; }
    public int Conflicts { get; set; }
    public int NewDeletedCandidates { get; set; }
    public int CarveRejections { get; set; }
    public IReadOnlyDictionary<string, int> CarveRejectedByReason { get; set; } = new Dictionary<string, int>();
    public bool IsBalanced { get; set; }

    // ── RollbackJournal ─────────────────────────────────────────────
    public string? JournalStatus { get; set; }
    public string? JournalDetail { get; set; }
    public string? JournalSha256 { get; set; }
    public int JournalRecords { get; set; }
    public int JournalAuthenticated { get; set; }
    public int JournalCandidates { get; set; }
    public int JournalNewDeletedCandidates { get; set; }

    /// <summary>
    /// Defaults to an empty array, so the scan-wide SelectMany works for reports that never set
    /// details.
    /// </summary>
    public IReadOnlyList<RecoveredEvidenceRecord> NewDeletedCandidateDetails { get; set; } = Array.Empty<RecoveredEvidenceRecord>();
}

public sealed class RecoveredEvidenceScanReport
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<RecoveredEvidenceDatabaseReport> Databases { get; } = new();

    /// <summary>
    /// Totals with a private setter change only in AccumulateDatabase.
    /// </summary>
    public int ScannedWalCount { get; private set; }
    public long TotalSlots { get; private set; }
    public long AuthenticatedSlots { get; private set; }
    public long PreviousGenerationSlots { get; private set; }
    public int TotalCandidates { get; private set; }
    public int TrueDuplicates { get; private set; }
    public int Conflicts { get; private set; }
    public int NewDeletedCandidates { get; private set; }
    public int RejectedCarveCount { get; private set; }

    // ── RollbackJournal / FTS 统计 ──────────────────────────────────
    public int ScannedJournalCount { get; internal set; }
    public int JournalNewDeletedCandidates { get; internal set; }
    public int ScannedFtsCount { get; internal set; }
    public int FtsRecoveredCount { get; internal set; }

    public long EvidenceAdded { get; set; }
    public long EvidenceTotal { get; set; }
    public TimeSpan Duration { get; set; }
    /// <summary>
    /// Databases that are not ready are ignored. If no database is ready, All returns true, so an
    /// empty or fully failed scan reports balanced.
    /// </summary>
    public bool IsBalanced => Databases.Where(static database => database.Status == Localization.UiStrings.BuildReady()).All(static database => database.IsBalanced);
    public IEnumerable<RecoveredEvidenceRecord> NewDeletedCandidateDetails => Databases.SelectMany(static database => database.NewDeletedCandidateDetails);

    /// <summary>
    /// Adding a report to Databases does not call this method, so each report needs its own call.
    /// Calling it twice for the same report counts that report twice.
    /// </summary>
    internal void AccumulateDatabase(RecoveredEvidenceDatabaseReport database)
    {
        if (database.Status == Localization.UiStrings.BuildReady())
        {
            ScannedWalCount++;
        }

        // Slot and candidate sums take every report, whatever its Status.
        TotalSlots += database.TotalSlots;
        AuthenticatedSlots += database.Authenticated;
        PreviousGenerationSlots += database.PreviousGeneration;

        TotalCandidates += database.Candidates;
        TrueDuplicates += database.TrueDuplicates;
        Conflicts += database.Conflicts;
        // Adds WAL and main-database new deletions, for example 3 + 2 gives 5.
        // JournalNewDeletedCandidates is not included here.
        NewDeletedCandidates += database.NewDeletedCandidates + database.MainDbNewDeletedCandidates;
        RejectedCarveCount += database.CarveRejections;
    }
}
