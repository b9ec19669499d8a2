/*
 * The receiving side's file rules of the LAN backup transfer: uploads land in a partial file
 * (".wcd-upload-<id>.partial") in the target folder until complete, and a sender's file name is
 * accepted only as a plain name that resolves directly inside the target folder. Partial, so the
 * session side of the protocol (tokens, addresses, the upload page) can stand beside it.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition;

public static partial class LanBackupTransferProtocol
{
    public const string PartialFilePrefix = ".wcd-upload-";
    public const string PartialFileSuffix = ".partial";

    public static string ResolveSafeTargetPath(string targetDirectory, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDirectory);
        if (string.IsNullOrWhiteSpace(fileName)
            || fileName.Length > 255
            || fileName is "." or ".."
            || fileName.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0
            || fileName.Any(char.IsControl)
            || fileName.EndsWith('.') || fileName.EndsWith(' ')
            || fileName.StartsWith(PartialFilePrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The upload file name is not a plain file name.", nameof(fileName));
        }

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDirectory));
        var target = Path.GetFullPath(Path.Combine(root, fileName));
        if (!string.Equals(Path.GetDirectoryName(target), root, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The upload file name leaves the target folder.", nameof(fileName));
        }

        return target;
    }
}

/// <summary>The receiver's messages for upload failures the sender can act on.</summary>
internal static class UserFacingStrings
{
    public const string LanTargetFileAlreadyExists = "A file with this name already exists in the target folder.";
    public const string LanConcurrentTransferCapacityReached = "Too many transfers are open at once; finish or cancel one first.";
    public const string LanInsufficientResumableTransferStorage = "The target drive has too little free space for this transfer.";
    public const string LanInvalidUploadChunkFraming = "The upload chunk does not match the session's chunk layout.";
    public const string LanUploadChunkDigestMismatch = "The upload chunk does not match its checksum.";
    public const string LanUploadChunkAlreadyReceived = "This chunk was already received with different content.";
    public const string LanReceiverStorageInsufficient = "The receiver ran out of disk space.";
    public const string LanWholeFileDigestConflicts = "The file checksum differs from the one given when the transfer started.";
    public const string LanExpectedAndActualDigestsDisagree = "The received file does not match the expected checksum.";
    public const string LanTransferNotCompletedCannotFinish = "The transfer cannot finish before every chunk has arrived.";
    public const string LanWholeFileDigestMismatch = "The received file does not match its checksum.";
    public const string LanUploadSessionNotActive = "The upload session is no longer active.";
    public const string LanExpectedDigestMustBeSha256 = "The expected checksum must be a SHA-256 value (64 hex digits).";
    public const string LanCompletedTransferSizeMismatch = "The received file has a different size than announced.";
    public const string LanUploadedBytesChanged = "The received file changed while it was being verified.";
}
