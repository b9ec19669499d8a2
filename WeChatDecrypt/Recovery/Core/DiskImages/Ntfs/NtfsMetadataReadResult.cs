/*
 * Reports a metadata read as success with a snapshot, rejection with its cause and where it
 * occurred, or pending while an extension record is awaited; fields that don't fit the state stay
 * null.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

public sealed record NtfsMetadataReadResult(
    NtfsMetadataReadStatus Status,
    NtfsMetadataReadIssueCode IssueCode,
    NtfsMetadataIssueCode? RecordIssueCode,
    long? SourceOffset,
    int? RecordIssueOffset,
    uint? IssueRecordNumber,
    long? IssueLcn,
    NtfsMetadataSnapshot? Metadata)
{
    /// <summary>
    /// Success uses issue code None and leaves every location field null; among these factories,
    /// only this one sets Metadata.
    /// </summary>
    internal static NtfsMetadataReadResult CreateSuccess(NtfsMetadataSnapshot metadata) =>
        new(
            NtfsMetadataReadStatus.Success,
            NtfsMetadataReadIssueCode.None,
            null,
            null,
            null,
            null,
            null,
            metadata);

    /// <summary>
    /// Callers pass only the location details they know, e.g. CreateRejected(code, issueLcn: 5)
    /// leaves record number and offsets null; Metadata is always null.
    /// </summary>
    internal static NtfsMetadataReadResult CreateRejected(
        NtfsMetadataReadIssueCode issueCode,
        uint? issueRecordNumber = null,
        NtfsMetadataIssueCode? recordIssueCode = null,
        int? recordIssueOffset = null,
        long? sourceOffset = null,
        long? issueLcn = null) =>
        new(
            NtfsMetadataReadStatus.Rejected,
            issueCode,
            recordIssueCode,
            sourceOffset,
            recordIssueOffset,
            issueRecordNumber,
            issueLcn,
            null);

    /// <summary>
    /// Pending always reports MetadataExtensionPending, requires record number, record issue and
    /// offset, and leaves IssueLcn and Metadata null.
    /// </summary>
    internal static NtfsMetadataReadResult CreatePending(
        uint issueRecordNumber,
        NtfsMetadataIssueCode recordIssueCode,
        int recordIssueOffset,
        long? sourceOffset) =>
        new(
            NtfsMetadataReadStatus.Pending,
            NtfsMetadataReadIssueCode.MetadataExtensionPending,
            recordIssueCode,
            sourceOffset,
            recordIssueOffset,
            issueRecordNumber,
            null,
            null);
}
