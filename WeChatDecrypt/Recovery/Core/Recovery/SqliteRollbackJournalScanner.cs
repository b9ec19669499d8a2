/*
 * Reads the pages a plaintext SQLite rollback journal kept. A journal holds one or more segments,
 * each a header (magic, record count, checksum nonce, initial database size, sector size, page
 * size) padded to the sector size, followed by records of a 4-byte page number, the page and a
 * 4-byte checksum (the nonce plus every 200th byte counted back from the page end). A journal left
 * by journal_mode=PERSIST has its header zeroed; its records are then kept only when the page they
 * hold parses as a b-tree page, under the first sector and page size that give any such page.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.Recovery;

public static class SqliteRollbackJournalScanner
{
    private const int HeaderLength = 28;
    private static readonly byte[] Magic = { 0xD9, 0xD5, 0x05, 0xF9, 0x20, 0xA1, 0x63, 0xD7 };
    private static readonly int[] ZeroedSectorSizes = { 4096, 512 };
    private static readonly int[] ZeroedPageSizes = { 4096, 1024, 2048, 8192, 16384, 32768, 65536, 512 };

    public static RollbackJournalScanReport ScanPlaintext(string journalPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(journalPath);
        byte[] journal = File.ReadAllBytes(journalPath);
        var report = new RollbackJournalScanReport
        {
            JournalPath = journalPath,
            JournalSha256 = Convert.ToHexString(SHA256.HashData(journal)).ToLowerInvariant(),
            JournalBytes = journal.Length,
        };
        if (journal.Length < HeaderLength)
        {
            report.JournalRejectionReason = nameof(RollbackJournalRecordStatus.Truncated);
            return report;
        }

        var records = new List<RollbackJournalPageRecord>();
        if (journal.AsSpan(0, HeaderLength).IndexOfAnyExcept((byte)0) < 0)
        {
            report.HeaderZeroed = true;
            ScanZeroed(journalPath, report.JournalSha256, journal, records);
        }
        else if (journal.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            report.HeaderAuthenticated = true;
            ScanSegments(journalPath, report, journal, records);
        }
        else
        {
            report.JournalRejectionReason = nameof(Magic);
        }

        report.Records = records;
        report.AuthenticatedCount = records.Count(r => r.Status == RollbackJournalRecordStatus.Authenticated);
        report.PersistRecoveredCount = records.Count(r => r.Status == RollbackJournalRecordStatus.PersistRecovered);
        report.ChecksumMismatchCount = records.Count(r => r.Status == RollbackJournalRecordStatus.ChecksumMismatch);
        report.BadPageNumberCount = records.Count(r => r.Status == RollbackJournalRecordStatus.BadPageNumber);
        report.TruncatedCount = records.Count(r => r.Status == RollbackJournalRecordStatus.Truncated);
        return report;
    }

    private static void ScanSegments(string path, RollbackJournalScanReport report, byte[] journal, List<RollbackJournalPageRecord> records)
    {
        long offset = 0;
        while (offset + HeaderLength <= journal.Length && journal.AsSpan((int)offset, Magic.Length).SequenceEqual(Magic))
        {
            ReadOnlySpan<byte> header = journal.AsSpan((int)offset, HeaderLength);
            uint recordCount = BinaryPrimitives.ReadUInt32BigEndian(header[8..]);
            uint nonce = BinaryPrimitives.ReadUInt32BigEndian(header[12..]);
            uint initialPages = BinaryPrimitives.ReadUInt32BigEndian(header[16..]);
            int sectorSize = (int)BinaryPrimitives.ReadUInt32BigEndian(header[20..]);
            int pageSize = (int)BinaryPrimitives.ReadUInt32BigEndian(header[24..]);
            if (report.SegmentCount == 0)
            {
                report.PageCount = recordCount;
                report.ChecksumNonce = nonce;
                report.InitialDbPageCount = initialPages;
                report.SectorSize = sectorSize;
                report.PageSize = pageSize;
            }

            if (sectorSize < 512 || pageSize < 512 || pageSize > 65536 || (pageSize & (pageSize - 1)) != 0)
            {
                report.JournalRejectionReason = nameof(report.PageSize);
                return;
            }

            report.SegmentCount++;
            long recordLength = 8L + pageSize;
            long position = offset + sectorSize;
            // 0xFFFFFFFF asks for as many records as the journal holds.
            long count = recordCount == uint.MaxValue ? (journal.Length - position) / recordLength : recordCount;
            for (long index = 0; index < count; index++, position += recordLength)
            {
                if (position + recordLength > journal.Length)
                {
                    records.Add(Record(path, report.JournalSha256, records.Count, report.SegmentCount - 1, 0, position, pageSize,
                        RollbackJournalRecordStatus.Truncated, null, false));
                    report.TrailingBytes = journal.Length - position;
                    return;
                }

                uint pageNumber = BinaryPrimitives.ReadUInt32BigEndian(journal.AsSpan((int)position, 4));
                byte[] page = journal.AsSpan((int)position + 4, pageSize).ToArray();
                uint stored = BinaryPrimitives.ReadUInt32BigEndian(journal.AsSpan((int)(position + 4 + pageSize), 4));
                RollbackJournalRecordStatus status =
                    pageNumber == 0 || (initialPages > 0 && pageNumber > initialPages) ? RollbackJournalRecordStatus.BadPageNumber
                    : Checksum(nonce, page) != stored ? RollbackJournalRecordStatus.ChecksumMismatch
                    : RollbackJournalRecordStatus.Authenticated;
                records.Add(Record(path, report.JournalSha256, records.Count, report.SegmentCount - 1, pageNumber, position, pageSize,
                    status, page, status == RollbackJournalRecordStatus.Authenticated));
            }

            // The next segment starts at the next sector boundary.
            offset = (position + sectorSize - 1) / sectorSize * sectorSize;
        }

        report.TrailingBytes = Math.Max(0, journal.Length - offset);
    }

    private static void ScanZeroed(string path, string? sha256, byte[] journal, List<RollbackJournalPageRecord> records)
    {
        foreach (int sectorSize in ZeroedSectorSizes)
        {
            foreach (int pageSize in ZeroedPageSizes)
            {
                var found = new List<RollbackJournalPageRecord>();
                long recordLength = 8L + pageSize;
                for (long position = sectorSize; position + recordLength <= journal.Length; position += recordLength)
                {
                    uint pageNumber = BinaryPrimitives.ReadUInt32BigEndian(journal.AsSpan((int)position, 4));
                    if (pageNumber == 0 || pageNumber > int.MaxValue) break;
                    byte[] page = journal.AsSpan((int)position + 4, pageSize).ToArray();
                    if (pageNumber > 1 && !SqlitePageReader.ParsePageHeader(page, (int)pageNumber).IsValid) break;
                    found.Add(Record(path, sha256, found.Count, 0, pageNumber, position, pageSize,
                        RollbackJournalRecordStatus.PersistRecovered, page, false));
                }

                if (found.Any(record => record.PageNumber > 1))
                {
                    foreach (RollbackJournalPageRecord record in found) records.Add(record with { FromZeroedHeader = true });
                    return;
                }
            }
        }
    }

    private static RollbackJournalPageRecord Record(string path, string? sha256, int index, int segment, uint pageNumber, long position,
        int pageSize, RollbackJournalRecordStatus status, byte[]? page, bool checksumVerified) => new()
    {
        SourceFile = path,
        SourceFileSha256 = sha256,
        RecordIndex = index,
        SegmentIndex = segment,
        PageNumber = pageNumber,
        RecordOffset = position,
        PageFileOffset = position + 4,
        Status = status,
        RejectReason = status is RollbackJournalRecordStatus.Authenticated or RollbackJournalRecordStatus.PersistRecovered ? null : status.ToString(),
        ChecksumVerified = checksumVerified,
        PageSize = pageSize,
        PageData = page,
        PlaintextPage = status is RollbackJournalRecordStatus.Authenticated or RollbackJournalRecordStatus.PersistRecovered ? page : null,
    };

    /// <summary>The nonce plus the bytes at pageSize-200, pageSize-400, … down to but not including 0.</summary>
    private static uint Checksum(uint nonce, ReadOnlySpan<byte> page)
    {
        uint sum = nonce;
        for (int index = page.Length - 200; index > 0; index -= 200) sum += page[index];
        return sum;
    }
}
