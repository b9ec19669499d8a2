/*
 * Describes recovered disk occurrences as immutable records that serialize under fixed camelCase
 * JSON names. A candidate ties one occurrence to its source image hash, partition and volume. It
 * lists its extents as PhysicalRun values in source-image byte offsets, gives its MFT location,
 * and carries the method, format and evidence fields plus the artifact hash. Required members must
 * be set in the initializer, and optional ones stay null when they are not set.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace WeChatDecrypt.Recovery.Core.Models;

/// <summary>One physical extent expressed in source-image offsets.</summary>
public sealed record PhysicalRun(
    [property: JsonPropertyName("sourceOffset")] long SourceOffset,
    [property: JsonPropertyName("length")] long Length)
{
    /// <summary>
    /// This is an optional cluster view of the same extent, and both cluster members stay null
    /// unless they are set in the initializer.
    /// </summary>
    [JsonPropertyName("startLcn")]
    public long? StartLcn { get; init; }
    [JsonPropertyName("clusterCount")]
    public long? ClusterCount { get; init; }
}

/// <summary>One read-only disk-recovery occurrence.</summary>
public sealed record DiskRecoveryCandidate
{
    [JsonPropertyName("occurrenceKey")]
    public required string OccurrenceKey { get; init; }
    [JsonPropertyName("sourceImageSha256")]
    public required string SourceImageSha256 { get; init; }
    [JsonPropertyName("partitionOffset")]
    public required long PartitionOffset { get; init; }
    [JsonPropertyName("volumeIdentity")]
    public required string VolumeIdentity { get; init; }
    /// <summary>
    /// This is nullable while CandidateLength is required, so a length can be reported without a
    /// starting offset.
    /// </summary>
    [JsonPropertyName("sourceByteOffset")]
    public long? SourceByteOffset { get; init; }
    [JsonPropertyName("candidateLength")]
    public required long CandidateLength { get; init; }
    [JsonPropertyName("mftRecordNumber")]
    public long? MftRecordNumber { get; init; }
    [JsonPropertyName("mftSequenceNumber")]
    public int? MftSequenceNumber { get; init; }
    [JsonPropertyName("mftLogicalOffset")]
    public long? MftLogicalOffset { get; init; }
    [JsonPropertyName("attributeInstance")]
    public int? AttributeInstance { get; init; }
    [JsonPropertyName("residentValueOffsetInRecord")]
    public int? ResidentValueOffsetInRecord { get; init; }
    /// <summary>
    /// This and Runs both default to an empty array, so a candidate built without extents
    /// serializes as an empty array rather than null.
    /// </summary>
    [JsonPropertyName("mftRecordSourceSegments")]
    public IReadOnlyList<PhysicalRun> MftRecordSourceSegments { get; init; } = Array.Empty<PhysicalRun>();
    [JsonPropertyName("originalFileName")]
    public string OriginalFileName { get; init; }
    [JsonPropertyName("originalLength")]
    public required long OriginalLength { get; init; }
    [JsonPropertyName("runs")]
    public IReadOnlyList<PhysicalRun> Runs { get; init; } = Array.Empty<PhysicalRun>();
    /// <summary>
    /// These enum and evidence members are required, so any object initializer that omits one of
    /// them fails to compile.
    /// </summary>
    [JsonPropertyName("method")]
    public required DiskRecoveryMethod Method { get; init; }
    [JsonPropertyName("format")]
    public required string Format { get; init; }
    [JsonPropertyName("allocation")]
    public required DiskAllocationEvidence Allocation { get; init; }
    [JsonPropertyName("containerIntegrity")]
    public required DiskContainerIntegrity ContainerIntegrity { get; init; }
    [JsonPropertyName("ownershipConfidence")]
    public required DiskOwnershipConfidence OwnershipConfidence { get; init; }
    [JsonPropertyName("sourceTransform")]
    public required DiskRecoverySourceTransform SourceTransform { get; init; }
    [JsonPropertyName("decode")]
    public required DecodeStatus Decode { get; init; }
    [JsonPropertyName("confidence")]
    public required ConfidenceLevel Confidence { get; init; }
    /// <summary>
    /// This holds the SHA-256 of the recovered artifact, which is kept apart from
    /// SourceImageSha256, the hash of the whole source image.
    /// </summary>
    [JsonPropertyName("artifactSha256")]
    public required string ArtifactSha256 { get; init; }
    /// <summary>
    /// Unlike the required status fields above it, this is optional, so it stays null unless a
    /// reason is supplied.
    /// </summary>
    [JsonPropertyName("failureReason")]
    public string? FailureReason { get; init; }
}
