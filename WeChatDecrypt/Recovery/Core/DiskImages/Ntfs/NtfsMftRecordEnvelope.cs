/*
 * Bundles one MFT record's number, logical offset, source segments, MFT bitmap allocation,
 * eligibility and status with its issue codes and original parse result.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

public sealed record NtfsMftRecordEnvelope(
    uint RecordNumber,
    long LogicalOffset,
    IReadOnlyList<NtfsSourceSegment> SourceSegments,
    bool IsMftBitmapAllocated,
    bool IsEligible,
    NtfsMetadataRecordStatus Status,
    NtfsMetadataIssueCode IssueCode,
    NtfsMetadataReadIssueCode MetadataIssueCode,
    NtfsFileRecordParseResult OriginalParseResult);
