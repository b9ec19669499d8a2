/*
 * Plain mutable data carriers for building and checking a forensic evidence package. A request
 * bundles case metadata, hashed source artifacts, live chat records, recovered evidence and
 * integrity notes. An export result reports the output paths, the manifest hash and per-kind
 * counts, and a verification result reports file-level outcomes. None of these types has
 * behaviour. String properties default to empty strings and list properties to empty arrays, so a
 * new object holds no null there unless a caller assigns one.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WeChatDecrypt.Recovery.Core.Export;

public sealed class ForensicCaseMetadata
{
    public string CaseId { get; set; } = string.Empty;

    public string CaseTitle { get; set; } = string.Empty;

    public string AccountLabel { get; set; } = string.Empty;

    public string SourcePlatform { get; set; } = string.Empty;

    public string ToolName { get; set; } = string.Empty;

    public string ToolVersion { get; set; } = string.Empty;

    /// <summary>
    /// The UTC clock is read once, when the metadata object is constructed. The value stays fixed
    /// afterwards unless it is reassigned, so an object built well before use carries its
    /// construction time.
    /// </summary>
    public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;

    public string OperatorNote { get; set; } = string.Empty;
}

public sealed class ForensicSourceArtifact
{
    public string Role { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public long FileSizeBytes { get; set; }

    /// <summary>
    /// Meant to carry a SHA-256 digest as hex text; this type does not check its length or letter
    /// case.
    /// </summary>
    public string Sha256Hex { get; set; } = string.Empty;

    public bool ReadOnlyVerified { get; set; }
}

public sealed class ForensicLiveRecord
{
    public string SessionId { get; set; } = string.Empty;

    public string SessionTitle { get; set; } = string.Empty;

    public string RecordId { get; set; } = string.Empty;

    /// <summary>
    /// Non-nullable, so an unset value reads as DateTime.MinValue rather than as absent.
    /// </summary>
    public DateTime TimestampUtc { get; set; }

    public string Sender { get; set; } = string.Empty;

    public bool IsSelf { get; set; }

    public int MessageType { get; set; }

    public string Content { get; set; } = string.Empty;

    public string SourceFileName { get; set; } = string.Empty;

    public string SourceTable { get; set; } = string.Empty;

    public string AttachmentRelativePath { get; set; } = string.Empty;

    public string AttachmentSha256 { get; set; } = string.Empty;
}

public sealed class ForensicRecoveredEvidenceRecord
{
    public string EvidenceKey { get; set; } = string.Empty;

    public string Classification { get; set; } = string.Empty;

    public string RecoveryMethod { get; set; } = string.Empty;

    public string ConfidenceLevel { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike the live record's timestamp, so a recovered fragment can have no time at
    /// all.
    /// </summary>
    public DateTime? TimestampUtc { get; set; }

    public string Sender { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public string SourceFileName { get; set; } = string.Empty;

    public string SourceFileSha256 { get; set; } = string.Empty;

    /// <summary>
    /// These four location fields are each nullable, so any of them can be missing for a record
    /// independently of the others.
    /// </summary>
    public long? WalSlotNumber { get; set; }

    public long? PageNumber { get; set; }

    public long? OffsetInPage { get; set; }

    public long? FileByteOffset { get; set; }

    public string DecodeStatus { get; set; } = string.Empty;
}

public sealed class ForensicEvidencePackageRequest
{
    /// <summary>
    /// Starts as a fresh metadata object, so the request always has metadata unless a caller sets
    /// it to null.
    /// </summary>
    public ForensicCaseMetadata Metadata { get; set; } = new();

    public IReadOnlyList<ForensicSourceArtifact> SourceArtifacts { get; set; } =
        Array.Empty<ForensicSourceArtifact>();

    public IReadOnlyList<ForensicLiveRecord> LiveRecords { get; set; } =
        Array.Empty<ForensicLiveRecord>();

    public IReadOnlyList<ForensicRecoveredEvidenceRecord> RecoveredEvidence { get; set; } =
        Array.Empty<ForensicRecoveredEvidenceRecord>();

    public IReadOnlyList<string> IntegrityNotes { get; set; } = Array.Empty<string>();
}

public sealed class ForensicPackageExportResult
{
    public string OutputDirectory { get; set; } = string.Empty;

    public string ReportHtmlPath { get; set; } = string.Empty;

    public string ManifestJsonPath { get; set; } = string.Empty;

    public string ChecksumsFilePath { get; set; } = string.Empty;

    public string ManifestSha256 { get; set; } = string.Empty;

    public int LiveCount { get; set; }

    public int RecoveredEvidenceCount { get; set; }

    public int SourceArtifactCount { get; set; }

    public int FilesHashed { get; set; }
}

public sealed class ForensicPackageVerificationResult
{
    /// <summary>
    /// Stored separately from the three file lists below; this type does not derive it from whether
    /// they are empty.
    /// </summary>
    public bool IsValid { get; set; }

    public int CheckedFileCount { get; set; }

    public IReadOnlyList<string> MissingFiles { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> MismatchedFiles { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> UnexpectedFiles { get; set; } = Array.Empty<string>();

    public string Summary { get; set; } = string.Empty;
}
