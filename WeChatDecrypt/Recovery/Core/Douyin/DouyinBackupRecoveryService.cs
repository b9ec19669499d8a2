/*
 * Runs recovery over one backup folder and returns a single report. It detects the database
 * layout, then for each database prepares a working copy through the decryptor, scans any sibling
 * journal file, and scans the prepared copy for deleted records only when plaintext is available.
 * Candidates from all scans are then de-duplicated by a composite key, and per-account content is
 * built from the prepared shards, the scans and the plaintext journal rows. One notes list is
 * shared by every stage, including the semantic parser, which can append to it.
 */
namespace WeChatDecrypt.Recovery.Core.Douyin;

using App.NtfsStreams;
using WeChatDecrypt.Recovery.Core.GenericSqlite;
using WeChatDecrypt.Recovery.Core.Services;

public static class DouyinBackupRecoveryService
{
    /// <summary>
    /// Throws when the request is null or either root is blank. Cancellation is checked at the
    /// start of each database and passed down to the preparation, journal and parsing steps.
    /// </summary>
    public static async Task<DouyinBackupRecoveryReport> RecoverAsync(
        DouyinBackupRecoveryRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.BackupRoot))
            throw new ArgumentException(Resources.Messages.bIE(), "request");
        if (string.IsNullOrWhiteSpace(request.WorkRoot))
            throw new ArgumentException(Resources.Messages.bIe(), "request");

        var backupRoot = Path.GetFullPath(request.BackupRoot);
        var work = Path.GetFullPath(request.WorkRoot);
        // Notes always begins with one fixed message, so a returned report never has an empty
        // Notes list.
        var notes = new List<string> { Resources.Messages.bIl() };
        var layout = DouyinBackupLayoutDetector.Detect(backupRoot);
        progress?.Report(Resources.Messages.bIM());
        if (layout.Databases.Count == 0)
        {
            notes.Add(Resources.Messages.bIm());
            // Returns early, before any work folder is created, when detection found no databases.
            return CreateNoDatabaseReport(backupRoot, layout, notes);
        }

        var preparedRoot = Path.Combine(work, Resources.Messages.Uj());
        var basicRoot = Path.Combine(work, Resources.Messages.bIi());
        Directory.CreateDirectory(preparedRoot);
        Directory.CreateDirectory(basicRoot);
        var prepared = new List<SqliteShardPreparation>();
        var scans = new List<SqliteDeletedRecordReport>();
        var journalScans = new List<DouyinJournalScan>();
        var plaintextJournalRecords = new List<RecoveredRow>();
        var truncated = false;
        // One-based counter shown in progress messages and passed to PrepareAsync for each
        // database.
        var index = 0;
        foreach (var databasePath in layout.Databases)
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;
            progress?.Report($"{Resources.Messages.bIN()}{index}{Resources.Messages.EN()}{layout.Databases.Count}{Resources.Messages.XF()}{Path.GetFileName(databasePath)}");
            var shard = await DouyinDatabaseDecryptor.PrepareAsync(
                    databasePath, preparedRoot, basicRoot, index, request.KeyOrPassphrase, cancellationToken)
                .ConfigureAwait(false);
            prepared.Add(shard);

            // The journal is scanned whether or not the shard decrypted, so its summary is always
            // recorded. Its rows are kept only for plaintext shards, and a null PreparedPath is
            // passed as an empty string.
            var walPath = databasePath + Resources.Messages.Sc();
            if (File.Exists(walPath))
            {
                var (walScan, walRecords) = RowExtractor.ScanJournal(
                    databasePath,
                    shard.PreparedPath ?? string.Empty,
                    walPath,
                    request.MinColumns,
                    request.MaxColumns,
                    request.MaxRecordsPerDatabase,
                    cancellationToken);
                journalScans.Add(walScan);
                if (shard.HasPlaintext)
                    plaintextJournalRecords.AddRange(walRecords);
                if (walScan.RejectionReason is not null)
                    notes.Add($"{Path.GetFileName(walPath)}{Resources.Messages.bIn()}{walScan.RejectionReason}{Resources.Messages.bIO()}");
            }
            // Shards without plaintext are skipped here but stay in prepared, so their crypto
            // state still drives the notes below.
            if (!shard.HasPlaintext)
                continue;

            var report = SqliteDeletedRecordScanner.Scan(
                shard.PreparedPath,
                new SqliteDeletedRecordOptions
                {
                    MaxPages = request.MaxPagesPerDatabase,
                    MaxRecords = request.MaxRecordsPerDatabase,
                    MinColumns = request.MinColumns,
                    MaxColumns = request.MaxColumns
                });
            scans.Add(report);
            // Once any scan reports truncation by budget, the flag stays set for the whole run.
            truncated |= report.TruncatedByBudget;
            if (!report.Succeeded)
                notes.Add($"{Path.GetFileName(databasePath)}{Resources.Messages.bIj()}{report.FailureReason}");
        }

        var unique = new List<SqliteDeletedRecordCandidate>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var crossDuplicates = 0;
        // Counts duplicates that each scan found within its own database, kept separate from the
        // cross-database count below.
        var intraDuplicates = scans.Sum(scan => scan.DuplicateCount);
        foreach (var record in scans.SelectMany(scan => scan.Candidates))
        {
            // Candidates are visited in database order, and the first one with a given key is
            // kept. For example, if two databases both yield a row with the same table, source,
            // page, offset and hash, the second is dropped, so unique has one entry and
            // crossDuplicates becomes 1.
            var key = string.Join('|', record.TableName, record.Source, record.PageNumber, record.OffsetInPage, record.RecordSha256);
            if (!seen.Add(key)) { crossDuplicates++; continue; }
            unique.Add(record);
        }
        if (prepared.Any(result => result.State == SqliteShardCryptoState.NeedsKey))
            notes.Add(Resources.Messages.bIo());
        if (prepared.Any(result => result.State == SqliteShardCryptoState.Unsupported))
            notes.Add(Resources.Messages.bIP());
        if (truncated)
            notes.Add(Resources.Messages.bIp());

        // Runs after the key, unsupported and truncation notes are added, and receives the same
        // notes list.
        IReadOnlyList<DouyinAccountResult> accounts = DouyinSemanticParser.ParseWithJournal(
            prepared, scans, notes, cancellationToken, plaintextJournalRecords);
        if (journalScans.Count > 0)
        {
            // Sums the Residuals entries across all journal scans for the summary note.
            var rejected = journalScans.Sum(scan => scan.Residuals.Count);
            notes.Add($"{Resources.Messages.yF()}{journalScans.Count}{Resources.Messages.bIQ()}{rejected}{Resources.Messages.bIq()}{Resources.Messages.bIR()}");
        }

        // A layout not recognised from its files is upgraded when any parsed account is on iOS.
        // The with expression copies the record and appends one evidence entry.
        if (!layout.IsDouyinBackup && accounts.Any(account => account.Platform == DouyinPlatform.Ios))
        {
            layout = layout with
            {
                IsDouyinBackup = true,
                Evidence = layout.Evidence.Append(Resources.Messages.bIr()).ToArray()
            };
        }
        // Because the upgrade happens first, an upgraded layout does not get this note.
        if (!layout.IsDouyinBackup)
            notes.Add($"{Resources.Messages.bIS()}{layout.Databases.Count}{Resources.Messages.bIs()}");
        if (accounts.Count == 0)
            notes.Add(Resources.Messages.bIT());

        return new DouyinBackupRecoveryReport
        {
            BackupRoot = backupRoot,
            Layout = layout,
            Databases = prepared,
            Scans = scans,
            JournalScans = journalScans,
            Candidates = unique,
            CrossDatabaseDuplicateCount = crossDuplicates,
            IntraDatabaseDuplicateCount = intraDuplicates,
            SemanticAccounts = accounts,
            TruncatedByBudget = truncated,
            Notes = notes
        };
    }

    /// <summary>
    /// All collections are empty and all counts are zero. SemanticAccounts is not assigned, so it
    /// keeps the report type's default.
    /// </summary>
    private static DouyinBackupRecoveryReport CreateNoDatabaseReport(
        string backupRoot,
        DouyinBackupLayout layout,
        IReadOnlyList<string> notes) => new()
    {
        BackupRoot = backupRoot,
        Layout = layout,
        Databases = [],
        Scans = [],
        JournalScans = [],
        Candidates = [],
        CrossDatabaseDuplicateCount = 0,
        IntraDatabaseDuplicateCount = 0,
        TruncatedByBudget = false,
        Notes = notes
    };
}
