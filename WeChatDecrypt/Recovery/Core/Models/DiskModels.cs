/*
 * Holds the JSON-named record of a rejected recovery candidate and the immutable settings that
 * bound a disk-image scan.
 */
namespace WeChatDecrypt.Recovery.Core.Models;

using System.Text.Json.Serialization;

/// <summary>
/// The offset, MFT record number and detail default to null when a rejection has none of them.
/// </summary>
public sealed record DiskRecoveryRejection(
    [property: JsonPropertyName("channel")] DiskRecoveryRejectionChannel Channel,
    [property: JsonPropertyName("reason")] DiskRecoveryRejectionReason Reason,
    [property: JsonPropertyName("sourceByteOffset")] long? SourceByteOffset = null,
    [property: JsonPropertyName("mftRecordNumber")] long? MftRecordNumber = null,
    [property: JsonPropertyName("detail")] string? Detail = null);

public sealed record DiskImageRecoveryOptions
{
    public long? PartitionOffset { get; init; }
    /// <summary>
    /// The default is 4 MiB, which is 4,194,304 bytes.
    /// </summary>
    public int ScanChunkBytes { get; init; } = 4 * 1024 * 1024;
    public int MaximumCandidates { get; init; } = 10_000;
    public int MaximumRecordedRejections { get; init; } = 4_096;
    /// <summary>
    /// The L suffix keeps 256 MiB (268,435,456 bytes) in long arithmetic.
    /// </summary>
    public long MaximumCandidateBytes { get; init; } = 256L * 1024 * 1024;
    public int MaximumInspectionAttempts { get; init; } = 100_000;
    /// <summary>
    /// By default this puts no practical cap on scanned bytes.
    /// </summary>
    public long MaximumScannedBytes { get; init; } = long.MaxValue;
}
