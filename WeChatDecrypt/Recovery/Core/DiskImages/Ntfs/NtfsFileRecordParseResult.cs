/*
 * Holds the outcome of parsing one file record, built by the internal factories in three shapes:
 * rejected, with an issue code and offset but a null Record; succeeded; or pending, with a partial
 * record and the extension offset.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

public sealed record NtfsFileRecordParseResult(
    NtfsRecordParseStatus Status,
    NtfsMetadataIssueCode IssueCode,
    int IssueOffset,
    NtfsFileRecord Record)
{
    internal static NtfsFileRecordParseResult Rejected(NtfsMetadataIssueCode issueCode, int issueOffset)
    {
        return new NtfsFileRecordParseResult(NtfsRecordParseStatus.Rejected, issueCode, issueOffset, null);
    }

    internal static NtfsFileRecordParseResult Succeeded(NtfsFileRecord record)
    {
        // An IssueOffset of -1 means no offset applies on success.
        return new NtfsFileRecordParseResult(NtfsRecordParseStatus.Success, NtfsMetadataIssueCode.None, -1, record);
    }

    internal static NtfsFileRecordParseResult Pending(NtfsFileRecord record, int extensionOffset)
    {
        return new NtfsFileRecordParseResult(
            NtfsRecordParseStatus.Pending,
            NtfsMetadataIssueCode.MetadataExtensionPending,
            extensionOffset,
            record);
    }
}
