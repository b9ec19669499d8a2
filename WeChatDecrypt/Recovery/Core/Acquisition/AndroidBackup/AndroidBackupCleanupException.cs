/*
 * Reports an extraction failure whose artifact owner still needs cleanup. It carries either the
 * primary exception or the primary failure result, never both. Each constructor first checks that
 * the cleanup status is Pending and that AndroidBackupIssueDefaults.IsDefault accepts the issue,
 * then stores a Clone of the issue.
 */
using AndroidBackupCrypto;
using Backup;

namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

public sealed class AndroidBackupCleanupException : IOException
{
    internal AndroidBackupCleanupException(
        Exception primaryException,
        AndroidBackupIssue cleanupIssue,
        AndroidBackupCleanupStatus cleanupStatus)
        : base(
            "Android backup extraction failed and its isolated artifact owner requires cleanup.",
            ExceptionConverter.CopyNonNullException(primaryException))
    {
        ValidateCleanup(cleanupIssue, cleanupStatus);
        // Reads back the InnerException that the base received from
        // ExceptionConverter.CopyNonNullException, so PrimaryException and InnerException are the
        // same object.
        PrimaryException = InnerException;
        PrimaryResult = null;
        CleanupIssue = cleanupIssue.Clone();
        CleanupStatus = cleanupStatus;
    }

    internal AndroidBackupCleanupException(
        AndroidBackupExtractResult primaryResult,
        AndroidBackupIssue cleanupIssue,
        AndroidBackupCleanupStatus cleanupStatus)
        : base(
            "Android backup extraction failed and its isolated artifact owner requires cleanup.")
    {
        ValidateCleanup(cleanupIssue, cleanupStatus);
        PrimaryException = null;
        // CreateFrom throws on null, on success and on results holding an artifact, so
        // PrimaryResult is always an artifact-free failure.
        PrimaryResult = AndroidBackupExtractResult.CreateFrom(primaryResult);
        CleanupIssue = cleanupIssue.Clone();
        CleanupStatus = cleanupStatus;
    }

    public Exception? PrimaryException { get; }

    public AndroidBackupExtractResult? PrimaryResult { get; }

    public AndroidBackupIssue CleanupIssue { get; }

    public AndroidBackupCleanupStatus CleanupStatus { get; }

    private static void ValidateCleanup(
        AndroidBackupIssue cleanupIssue,
        AndroidBackupCleanupStatus cleanupStatus)
    {
        ArgumentNullException.ThrowIfNull(cleanupIssue);
        if (cleanupStatus is not AndroidBackupCleanupStatus.Pending
            || !AndroidBackupIssueDefaults.IsDefault(cleanupIssue))
        {
            throw new ArgumentException(
                "Cleanup exception details require a pending host-created cleanup issue.",
                nameof(cleanupIssue));
        }
    }
}
