/*
 * Holds the checked result of one guarded ext4 read, so that later code can match its status,
 * rejection, bytes and extent scan against the reader that produced it. The constructor requires
 * that a success carries bytes and no rejection, and that a failure carries a rejection owned by
 * the same reader and no bytes. It also stores its own copy of the bytes. IsConsistentWith checks
 * that the report belongs to a given reader and asks that reader whether the report and its extent
 * scan are current.
 */
namespace Acquisition;

/// <summary>
/// Immutable report for a guarded ext4 data read.
/// </summary>
internal sealed class Ext4ReadOutcome
{
    private readonly Ext4PathReader operation;
    private readonly WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus status;
    private readonly Ext4PathReadIssue issue;
    private readonly System.Collections.Generic.IReadOnlyList<byte>
        data;

    /// <summary>
    /// Kept apart from data because a failed read stores no bytes but still records a count.
    /// </summary>
    private readonly int dataLength;
    private readonly WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentTreeReadResult extentTreeResult;

    internal Ext4ReadOutcome(
        Ext4PathReader operation,
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus
            status,
        Ext4PathReadIssue? rejection,
        byte[]? bytes,
        int bytesRead,
        WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4ExtentTreeReadResult?
            extentTreeScan)
    {
        System.ArgumentNullException.ThrowIfNull(
            operation,
            Resources.Messages.BhS());
        // Rejects casted integers that match no named status, so later status comparisons only see
        // known values.
        if (!System.Enum.IsDefined(status))
        {
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.Bhq());
        }
        if (bytesRead < 0)
        {
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.BMe());
        }
        // For example, a success with a 512-byte array must pass exactly 512 as bytesRead and a
        // null rejection, or the constructor throws.
        if (status == WeChatDecrypt.Recovery.Core.DiskImages.Ext4.
            Ext4MetadataReadStatus.Success)
        {
            if (rejection is not null || bytes is null ||
                bytesRead != bytes.Length)
            {
                throw new System.ArgumentException(
                    Resources.Messages.BMF());
            }
        }
        else if (rejection is null ||
            !rejection.IsOwnedBy(operation) || bytes is not null)
        {
            // Reached when a failure has no rejection, has a rejection owned by another reader, or
            // comes with bytes.
            throw new System.ArgumentException(
                Resources.Messages.BMf());
        }

        this.operation = operation;
        this.status = status;
        this.issue = rejection;
        // ToArray makes a new array, so later writes to the caller's buffer don't reach this
        // report. On failure data stays null.
        if (bytes is not null)
        {
            this.data = new System.Collections.ObjectModel.
                ReadOnlyCollection<byte>(
                        System.Linq.Enumerable.ToArray(bytes));
        }

        // On failure this count is only checked to be non-negative, not matched against any bytes.
        this.dataLength = bytesRead;
        // The extent scan is not checked and may be null whatever the status.
        this.extentTreeResult = extentTreeScan;
    }

    /// <summary>
    /// Immutable guarded read operation that produced this report.
    /// </summary>
    internal Ext4PathReader Operation => this.operation;

    /// <summary>
    /// Status of the guarded read.
    /// </summary>
    internal WeChatDecrypt.Recovery.Core.DiskImages.Ext4.
        Ext4MetadataReadStatus
        Status() => this.status;

    /// <summary>
    /// Rejection reason for an invalid or unverified read.
    /// </summary>
    internal Ext4PathReadIssue? Source() => this.issue;

    /// <summary>
    /// Local defensive copy of the verified bytes, null for failures.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<byte>? Data() => this.
        data;

    /// <summary>
    /// Number of bytes verified by the read.
    /// </summary>
    internal int DataLength() => this.dataLength;

    /// <summary>
    /// Immutable extent tree scan collected during the read.
    /// </summary>
    internal WeChatDecrypt.Recovery.Core.DiskImages.Ext4.
        Ext4ExtentTreeReadResult? ExtentTreeResult() => this.extentTreeResult;

    /// <summary>
    /// True when this report was created by the given read operation.
    /// </summary>
    /// <param name="other">Another immutable read operation.</param>
    /// <returns>True when the report belongs to that operation.</returns>
    internal bool IsConsistentWith(Ext4PathReader? other) => this.Operation == other && other.IsResultCurrent(this) && (this.
        Source() == null || this.Source().IsOwnedBy(other)) && (this.ExtentTreeResult() == null || other.IsExtentTreeResultCurrent(this.
        ExtentTreeResult()));
}
