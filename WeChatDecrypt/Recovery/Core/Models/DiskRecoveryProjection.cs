/*
 * Models the JSON output of a disk-image scan, an exception for failures when recovered files are
 * written out, and the result of that writing step. The report holds raw per-path counters (MFT,
 * carving, scanner) as init properties. Totals and the IsBalanced check are computed from those
 * counters and the candidate list each time they are read, including during serialization. The
 * materialization result holds its counts and artifacts side by side.
 */
using System.Text.Json.Serialization;

namespace WeChatDecrypt.Recovery.Core.Models;

/// <summary>
/// JSON-serializable projection of disk candidates and rejections.
/// </summary>
public sealed record DiskImageRecoveryReport
{
    /// <summary>
    /// Defaults to 1 when the producer does not set it.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("status")]
    public required DiskImageRecoveryStatus Status { get; init; }

    [JsonPropertyName("issueCode")]
    public required DiskImageRecoveryIssueCode IssueCode { get; init; }

    [JsonPropertyName("isComplete")]
    public required bool IsComplete { get; init; }

    [JsonPropertyName("sourceImageSha256")]
    public required string SourceImageSha256 { get; init; }

    [JsonPropertyName("partitionOffset")]
    public required long PartitionOffset { get; init; }

    [JsonPropertyName("volumeIdentity")]
    public required string VolumeIdentity { get; init; }

    [JsonPropertyName("candidates")]
    public IReadOnlyList<DiskRecoveryCandidate> Candidates { get; init; } = [];

    [JsonPropertyName("rejections")]
    public IReadOnlyList<DiskRecoveryRejection> Rejections { get; init; } = [];

    /// <summary>
    /// Holds a total per reason, and for balance the totals must add up to RejectedCount.
    /// Rejections can hold fewer detailed entries than that.
    /// </summary>
    [JsonPropertyName("rejectedByReason")]
    public IReadOnlyDictionary<DiskRecoveryRejectionReason, long> RejectedByReason { get; init; } =
        new Dictionary<DiskRecoveryRejectionReason, long>();

    [JsonPropertyName("mftAttemptCount")]
    public long MftAttemptCount { get; init; }

    [JsonPropertyName("mftAcceptedCount")]
    public long MftAcceptedCount { get; init; }

    [JsonPropertyName("mftRejectedCount")]
    public long MftRejectedCount { get; init; }

    [JsonPropertyName("mftSkippedCount")]
    public long MftSkippedCount { get; init; }

    [JsonPropertyName("carveInspectionAttemptCount")]
    public long CarveInspectionAttemptCount { get; init; }

    [JsonPropertyName("carveAcceptedCount")]
    public long CarveAcceptedCount { get; init; }

    [JsonPropertyName("carveRejectedCount")]
    public long CarveRejectedCount { get; init; }

    [JsonPropertyName("scannerRejectedCount")]
    public long ScannerRejectedCount { get; init; }

    /// <summary>
    /// The checked addition throws OverflowException instead of wrapping, so serializing a report
    /// with overflowing counters throws.
    /// </summary>
    [JsonPropertyName("examinedCount")]
    public long ExaminedCount => checked(MftAttemptCount + CarveInspectionAttemptCount + ScannerRejectedCount);

    [JsonPropertyName("candidateCount")]
    public long CandidateCount => Candidates.Count;

    [JsonPropertyName("rejectedCount")]
    public long RejectedCount => checked(MftRejectedCount + CarveRejectedCount + ScannerRejectedCount);

    /// <summary>
    /// Worked example: MFT 10 attempts = 7 accepted + 3 rejected, carving 5 = 2 + 3, scanner 1
    /// rejected. Candidates must then number 9 and RejectedCount is 7. ExaminedCount is 10 + 5 + 1
    /// = 16, which equals 9 + 7, so the report balances if the reason totals also sum to 7.
    /// </summary>
    [JsonPropertyName("isBalanced")]
    public bool IsBalanced =>
        MftAttemptCount == MftAcceptedCount + MftRejectedCount &&
        CarveInspectionAttemptCount == CarveAcceptedCount + CarveRejectedCount &&
        CandidateCount == MftAcceptedCount + CarveAcceptedCount &&
        RejectedByReason.Values.Sum() == RejectedCount &&
        Rejections.Count <= RejectedCount &&
        ExaminedCount == CandidateCount + RejectedCount;

    /// <summary>
    /// Set by the producer, independent of the counters, so a scan can balance and still be
    /// incomplete.
    /// </summary>
    [JsonPropertyName("candidateBudgetExhausted")]
    public bool CandidateBudgetExhausted { get; init; }

    [JsonPropertyName("inspectionAttemptBudgetExhausted")]
    public bool InspectionAttemptBudgetExhausted { get; init; }

    [JsonPropertyName("byteBudgetExhausted")]
    public bool ByteBudgetExhausted { get; init; }

    [JsonPropertyName("scannedBytes")]
    public long ScannedBytes { get; init; }
}

/// <summary>
/// Derives from IOException, so handlers that catch IOException also receive it, with IssueCode as
/// the machine-readable category.
/// </summary>
public sealed class DiskRecoveryMaterializationException : IOException
{
    public DiskRecoveryMaterializationException(
        DiskRecoveryMaterializationIssueCode issueCode,
        string message)
        : base(message)
    {
        IssueCode = issueCode;
    }

    /// <summary>
    /// Same as above, but keeps the underlying failure as InnerException.
    /// </summary>
    public DiskRecoveryMaterializationException(
        DiskRecoveryMaterializationIssueCode issueCode,
        string message,
        Exception innerException)
        : base(message, innerException)
    {
        IssueCode = issueCode;
    }

    public DiskRecoveryMaterializationIssueCode IssueCode { get; }
}

public sealed record DiskRecoveryMaterializedArtifact
{
    [JsonPropertyName("occurrenceKey")]
    public required string OccurrenceKey { get; init; }

    [JsonPropertyName("artifactSha256")]
    public required string ArtifactSha256 { get; init; }

    [JsonPropertyName("artifactPath")]
    public required string ArtifactPath { get; init; }

    /// <summary>
    /// Set by the producer; this record does not check that ArtifactPath exists.
    /// </summary>
    [JsonPropertyName("wasReused")]
    public required bool WasReused { get; init; }
}

public sealed record DiskRecoveryMaterializationResult
{
    /// <summary>
    /// These counts are set separately from Artifacts, and nothing here makes them match the
    /// WasReused flags in the list.
    /// </summary>
    [JsonPropertyName("newlyWrittenCount")]
    public required long NewlyWrittenCount { get; init; }

    [JsonPropertyName("reusedCount")]
    public required long ReusedCount { get; init; }

    [JsonPropertyName("artifacts")]
    public IReadOnlyList<DiskRecoveryMaterializedArtifact> Artifacts { get; init; } = [];
}
