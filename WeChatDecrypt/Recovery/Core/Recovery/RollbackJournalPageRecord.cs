namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// A page record recovered from the SQLite rollback journal.
/// </summary>
public sealed record RollbackJournalPageRecord
{
    /// <summary>Source identity from detection (file path).</summary>
    public required string SourceFile { get; init; }

    /// <summary>SHA256 hash of the source file.</summary>
    public string? SourceFileSha256 { get; init; }

    /// <summary>0-based index of this record within the journal.</summary>
    public int RecordIndex { get; init; }

    /// <summary>0-based index of the journal segment containing this record.</summary>
    public int SegmentIndex { get; init; }

    /// <summary>Page number read from the record header (1-based).</summary>
    public long PageNumber { get; init; }

    /// <summary>Absolute byte offset of the record header within the journal file.</summary>
    public long RecordOffset { get; init; }

    /// <summary>Absolute byte offset of the page data within the journal file.</summary>
    public long PageFileOffset { get; init; }

    /// <summary>Outcome of transactional admission.</summary>
    public RollbackJournalRecordStatus Status { get; init; }

    /// <summary>Reason for rejection.</summary>
    public string? RejectReason { get; init; }

    /// <summary>True when the record came from a zeroed-header scan.</summary>
    public bool FromZeroedHeader { get; init; }

    /// <summary>Checksum was verified.</summary>
    public bool ChecksumVerified { get; init; }

    /// <summary>HMAC footer was verified (encrypted databases).</summary>
    public bool HmacVerified { get; init; }

    /// <summary>Page size from the journal header.</summary>
    public int PageSize { get; init; }

    /// <summary>Raw page bytes as stored in the journal.</summary>
    public byte[]? PageData { get; init; }

    /// <summary>
    /// Decrypted plaintext page. Null when decryption has
    /// not been performed.
    /// </summary>
    public byte[]? PlaintextPage { get; init; }
}

/// <summary>
/// Outcome of a rollback journal scan operation:
/// header state, segment layout and per-record results.
/// </summary>
public sealed class RollbackJournalScanReport
{
    /// <summary>Path to the scanned journal file.</summary>
    public required string JournalPath { get; init; }

    /// <summary>SHA256 of the journal file.</summary>
    public string? JournalSha256 { get; internal set; }

    /// <summary>File size in bytes.</summary>
    public long JournalBytes { get; internal set; }

    /// <summary>True if the header was authenticated.</summary>
    public bool HeaderAuthenticated { get; internal set; }

    /// <summary>True if the header consisted entirely of zeros (zeroed-header recovery candidate).</summary>
    public bool HeaderZeroed { get; internal set; }

    /// <summary>True if the database is encrypted.</summary>
    public bool Encrypted { get; internal set; }

    /// <summary>Header rejection reason if not authenticated.</summary>
    public string? JournalRejectionReason { get; internal set; }

    /// <summary>Number of pages declared in the header.</summary>
    public uint PageCount { get; internal set; }

    /// <summary>Checksum nonce from the header.</summary>
    public uint ChecksumNonce { get; internal set; }

    /// <summary>Initial database size from the header.</summary>
    public uint InitialDbPageCount { get; internal set; }

    /// <summary>Sector size from the header.</summary>
    public int SectorSize { get; internal set; }

    /// <summary>Page size from the header.</summary>
    public int PageSize { get; internal set; }

    /// <summary>Reserved bytes per page.</summary>
    public int ReservedBytes { get; internal set; }

    /// <summary>Number of journal segments parsed.</summary>
    public int SegmentCount { get; internal set; }

    /// <summary>Trailing bytes past the last page record.</summary>
    public long TrailingBytes { get; internal set; }

    /// <summary>All page records found across all segments.</summary>
    public IReadOnlyList<RollbackJournalPageRecord> Records { get; internal set; } = Array.Empty<RollbackJournalPageRecord>();

    /// <summary>Total record count.</summary>
    public int TotalRecords => Records.Count;

    /// <summary>Records that passed transactional admission.</summary>
    public int AuthenticatedCount { get; internal set; }

    /// <summary>Records with status PersistRecovered.</summary>
    public int PersistRecoveredCount { get; internal set; }

    /// <summary>Records with checksum mismatch.</summary>
    public int ChecksumMismatchCount { get; internal set; }

    /// <summary>Records with page number outside the committed db range.</summary>
    public int BadPageNumberCount { get; internal set; }

    /// <summary>Truncated record count.</summary>
    public int TruncatedCount { get; internal set; }

    /// <summary>Encrypted records with HMAC mismatch.</summary>
    public int HmacMismatchCount { get; internal set; }

    /// <summary>Page structure invalid after decryption.</summary>
    public int PageStructureInvalidCount { get; internal set; }

    /// <summary>Decryption failed for this record.</summary>
    public int DecryptFailedCount { get; internal set; }

    /// <summary>Records that carry a decrypted plaintext page.</summary>
    public IEnumerable<RollbackJournalPageRecord> RecoveredRecords =>
        Records.Where(r => r.PlaintextPage is not null);
}
