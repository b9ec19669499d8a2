using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace AdbBackup;

/// <summary>
/// A backup-recovery failure whose text is meant for the user as it stands. One made from an
/// extraction issue keeps the issue and names its code.
/// </summary>
internal sealed class BackupRecoveryException : Exception
{
    internal BackupRecoveryException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }

    internal BackupRecoveryException(AndroidBackupIssue issue)
        : base(issue.Code.ToString())
    {
        Issue = issue;
    }

    internal AndroidBackupIssue? Issue { get; }

    internal string GetErrorText() => Message;
}
