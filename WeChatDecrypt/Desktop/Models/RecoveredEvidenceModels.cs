namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// One recovered (deleted or residual) evidence row, as stored in the recovered-evidence table and
/// handed to the forensic export.
/// </summary>
public sealed class RecoveredEvidenceRecord
{
    public string EvidenceKey { get; set; } = string.Empty;
    public string SourceFile { get; set; } = string.Empty;
    public string SourceFileSha256 { get; set; } = string.Empty;
    public long? WalSlotNumber { get; set; }
    public string? WalSlotScope { get; set; }
    public long? PageNumber { get; set; }
    public long? OffsetInPage { get; set; }
    public long? FileByteOffset { get; set; }
    public string RecoveryMethod { get; set; } = string.Empty;
    public long? LocalId { get; set; }
    public long? ServerId { get; set; }
    public long? LocalType { get; set; }
    public long? CreateTime { get; set; }
    public bool? IsSender { get; set; }
    public string? SenderName { get; set; }
    public string? Content { get; set; }
    public string? ContentFingerprint { get; set; }
    public string? Classification { get; set; }
    public string? RejectReason { get; set; }
    public string? DecodeStatus { get; set; }
    public string? ConfidenceLevel { get; set; }
    /// <summary>Serialised media links of the record (MediaMessageLinkService).</summary>
    public string? LinkDetail { get; set; }
}

/// <summary>
/// The records recovered from one source file; replacing a batch replaces every earlier record of
/// that file.
/// </summary>
public sealed class RecoveredEvidenceSourceBatch
{
    public string SourceFile { get; set; } = string.Empty;
    public string SourceFileSha256 { get; set; } = string.Empty;
    public IReadOnlyList<RecoveredEvidenceRecord> Records { get; set; } = Array.Empty<RecoveredEvidenceRecord>();
}

public sealed class RecoveredEvidenceReplaceResult
{
    public int SourceCount { get; set; }
    public int InputCount { get; set; }
    public int AddedCount { get; set; }
    public long TotalCount { get; set; }
}
