/*
 * One IOException type for failed Android backup operations that carries a failure kind and a
 * cleanup status. Any inner exception goes through ExceptionConverter.CopyException, and the
 * result is stored as InnerException. Only this assembly can raise it.
 */
using Backup;

namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

public sealed class AndroidBackupOperationException : IOException
{
    internal AndroidBackupOperationException(
        AndroidBackupOperationFailureKind failureKind,
        AndroidBackupCleanupStatus cleanupStatus,
        Exception? innerException = null)
        : base(
            "The Android backup operation failed. Use FailureKind, preserved cancellation types, and CleanupStatus.",
            ExceptionConverter.CopyException(innerException))
    {
        FailureKind = failureKind;
        CleanupStatus = cleanupStatus;
    }

    public AndroidBackupOperationFailureKind FailureKind { get; }

    public AndroidBackupCleanupStatus CleanupStatus { get; }
}
