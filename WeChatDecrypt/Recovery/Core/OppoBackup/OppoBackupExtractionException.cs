/*
 * Defines the IOException raised when selected backup archives cannot be fully extracted. It
 * carries an issue value alongside the message and inner exception, and IOException filters also
 * catch it.
 */
namespace WeChatDecrypt.Recovery.Core.OppoBackup;

/// <summary>
/// Raised when one or more selected OPPO backup archives cannot be fully
/// extracted.
/// </summary>
public sealed class OppoBackupExtractionException : IOException
{
    public OppoBackupExtractionException(
        OppoBackupExtractionIssue issue,
        string message,
        Exception? inner = null)
        : base(message, inner)
    {
        Issue = issue;
    }

    public OppoBackupExtractionIssue Issue { get; }
}
