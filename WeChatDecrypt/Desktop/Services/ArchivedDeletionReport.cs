/*
 * Plain mutable result holders with no logic of their own: one object per scanned session, and an
 * aggregate keeping totals, the session entries and the detected records.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public sealed class ArchivedDeletionSessionReport
{
    /// <summary>
    /// Required, so every session entry must set it in its object initializer.
    /// </summary>
    public required string Session { get; init; }
    public int ArchivedRows { get; set; }
    public int CurrentMessages { get; set; }
    public int DetectedCount { get; set; }
    public int SenderOwn { get; set; }
    public int SenderPeer { get; set; }
    public long? MaxCurrentCreateTime { get; set; }
    public string? Error { get; set; }
}

public sealed class ArchivedDeletionReport
{
    public int SessionsScanned { get; set; }
    public int SessionsFailed { get; set; }
    public long TotalArchivedRows { get; set; }
    public long TotalCurrentMessages { get; set; }
    public int TotalDetected { get; set; }
    public int SenderOwnCount { get; set; }
    public int SenderPeerCount { get; set; }
    public long EvidenceAdded { get; set; }
    /// <summary>
    /// Get-only and initialized empty: callers add to this same list rather than replacing it.
    /// </summary>
    public List<ArchivedDeletionSessionReport> Sessions { get; } = new();
    public List<RecoveredEvidenceRecord> DetectedRecords { get; } = new();
}
