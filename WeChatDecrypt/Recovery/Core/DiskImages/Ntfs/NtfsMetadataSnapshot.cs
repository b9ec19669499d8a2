/*
 * Holds file-table metadata that was read from a volume, and streams every file record through the
 * parser. Each record's own in-use flag is checked against the usage bitmap. The constructor only
 * stores values computed by its caller, and the properties expose them unchanged.
 * EnumerateRecordsAsync walks records in order, finding each one at its record number times the
 * boot sector's record size. IsRecordInUseAsync answers a single bitmap query.
 */
using System.Runtime.CompilerServices;
using App.NtfsStreams;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

public sealed class NtfsMetadataSnapshot
{
    private readonly NtfsAttributeStream mftStream;
    private readonly BlockCache recordUsage;
    private readonly NtfsBootSector bootSector;
    private readonly byte majorVersion;
    private readonly byte minorVersion;
    private readonly long mftFileSize;
    private readonly long mftValidDataLength;
    private readonly IReadOnlyList<NtfsDataRun> mftRuns;
    private readonly NtfsAllocationMap allocationMap;
    private long currentRecord;

    internal NtfsMetadataSnapshot(
        byte majorVersion,
        byte minorVersion,
        long mftFileSize,
        long mftValidDataLength,
        IReadOnlyList<NtfsDataRun> mftRuns,
        NtfsAllocationMap allocationMap,
        NtfsAttributeStream mftStream,
        BlockCache recordUsage,
        NtfsBootSector bootSector,
        long recordCount)
    {
        this.majorVersion = majorVersion;
        this.minorVersion = minorVersion;
        this.mftFileSize = mftFileSize;
        this.mftValidDataLength = mftValidDataLength;
        // ToArray makes a new array, so later changes to the caller's list do not show through
        // MftRuns.
        this.mftRuns = Array.AsReadOnly(mftRuns.ToArray());
        this.allocationMap = allocationMap;
        this.mftStream = mftStream;
        this.recordUsage = recordUsage;
        this.bootSector = bootSector;
        RecordCount = recordCount;
    }

    public byte MajorVersion => majorVersion;

    public byte MinorVersion => minorVersion;

    public long MftFileSize => mftFileSize;

    public long MftValidDataLength => mftValidDataLength;

    public IReadOnlyList<NtfsDataRun> MftRuns => mftRuns;

    public NtfsAllocationMap AllocationMap => allocationMap;

    public long RecordCount { get; }

    /// <summary>
    /// The current-record value is plain shared state; neither accessor checks it against
    /// RecordCount.
    /// </summary>
    internal long GetCurrentRecord()
    {
        return currentRecord;
    }

    internal void SetCurrentRecord(long recordNumber)
    {
        currentRecord = recordNumber;
    }

    internal async ValueTask<bool> IsRecordInUseAsync(long recordNumber, CancellationToken cancellationToken = default)
    {
        // Valid numbers run from 0 to RecordCount minus one, so a RecordCount of zero rejects
        // every query.
        if (recordNumber < 0 || recordNumber >= RecordCount)
        {
            throw new ArgumentOutOfRangeException(nameof(recordNumber));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The cache is flushed both before and after the bit lookup, so each query begins and ends
        // with it flushed.
        recordUsage.Flush();
        bool inUse = await recordUsage.IsBitSetAsync(recordNumber, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        recordUsage.Flush();
        return inUse;
    }

    public async IAsyncEnumerable<NtfsMftRecordEnvelope> EnumerateRecordsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The stream check runs before the loop, at the start of each record, and again after each
        // read.
        mftStream.VerifyUnchanged2();
        for (long recordNumber = 0; recordNumber < RecordCount; recordNumber++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            mftStream.VerifyUnchanged2();
            // The checked cast throws OverflowException for any record number above uint.MaxValue.
            uint positionedRecordNumber = checked((uint)recordNumber);
            // For example, record 3 with 1024-byte records starts at byte 3072; the checked
            // multiply throws rather than wrapping.
            long byteOffset = checked(recordNumber * bootSector.FileRecordSize);
            byte[] recordBytes = new byte[bootSector.FileRecordSize];
            // Segments are mapped for the same range that is read next, and they travel with the
            // envelope.
            IReadOnlyList<NtfsSourceSegment> sourceSegments = mftStream.MapSegments(byteOffset, recordBytes.Length);
            await mftStream.ReadAsync(byteOffset, recordBytes, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            mftStream.VerifyUnchanged2();
            NtfsFileRecordParseResult parseResult = NtfsRecordParser.Parse(
                recordBytes,
                new NtfsRecordParseContext(bootSector, positionedRecordNumber),
                cancellationToken);
            bool inUse = await recordUsage.IsBitSetAsync(positionedRecordNumber, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            recordUsage.Flush();
            // A null record counts as a match, so a failed parse is never also reported as a
            // disagreement.
            bool headerFlagMatchesBitmap = parseResult.Record is null || parseResult.Record.IsInUse == inUse;
            bool success = parseResult.Status == NtfsRecordParseStatus.Success && headerFlagMatchesBitmap;
            var issueCode = headerFlagMatchesBitmap
                ? NtfsMetadataReadIssueCode.None
                : NtfsMetadataReadIssueCode.RecordInUseDisagreement;
            // Readable needs a successful parse plus a match, and Pending needs a pending parse
            // plus a match. Anything else is Unreadable; for example, a successful parse whose
            // flag disagrees with the bitmap becomes Unreadable.
            var status = success
                ? NtfsMetadataRecordStatus.Readable
                : parseResult.Status == NtfsRecordParseStatus.Pending && headerFlagMatchesBitmap
                    ? NtfsMetadataRecordStatus.Pending
                    : NtfsMetadataRecordStatus.Unreadable;
            // The envelope carries both the parser's own issue code and this method's disagreement
            // code.
            yield return new NtfsMftRecordEnvelope(
                positionedRecordNumber,
                byteOffset,
                sourceSegments,
                inUse,
                success,
                status,
                parseResult.IssueCode,
                issueCode,
                parseResult);
        }
    }
}
