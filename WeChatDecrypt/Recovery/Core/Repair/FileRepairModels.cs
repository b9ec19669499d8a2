/*
 * The vocabulary of file repair: what kind a file is, how a repair ended, what one repairer
 * returns (RepairAttempt), the batch options, and the per-file report the batch gives back.
 */
namespace WeChatDecrypt.Recovery.Core.Repair;

public enum RepairFileKind
{
    Unsupported,
    Pdf,
    Zip,
    Docx,
    Xlsx,
    Pptx,
    Mp4,
    Mov,
    Database,
    Image,
    Voice,
    Video,
    Audio,
    Archive,
    Document,
    PdfDocument,
    Backup,
}

public enum RepairStatus
{
    InProgress,
    Succeeded,
    Repaired,
    ReadyForAtomicReplacement,
    Partial,
    PartiallyRepaired,
    RecoveredLossy,
    AlreadyHealthy,
    Skipped,
    Unrepairable,
    Cancelled,
}

/// <summary>What one repairer did with one file; OutputPath is null when nothing was written.</summary>
public sealed record RepairAttempt(
    RepairStatus Status,
    RepairFileKind Kind,
    string? OutputPath,
    long BytesWritten,
    int RecoveredUnits,
    int SkippedUnits,
    string Message,
    IReadOnlyList<string> Notes);

/// <param name="ReferenceSamplePath">A healthy file from the same device, used to rebuild a missing MP4 header.</param>
/// <param name="KeepExistingOutputs">When true an output name that is taken gets a numbered suffix instead of being replaced.</param>
public sealed record FileRepairOptions(string? ReferenceSamplePath, bool KeepExistingOutputs);

public sealed record FileRepairReport(
    string SourcePath,
    RepairFileKind Kind,
    RepairStatus Status,
    string? OutputPath,
    long RepairedBytes,
    int RecoveredUnits,
    int SkippedCorruptUnits,
    string Summary,
    IReadOnlyList<string> Diagnostics);
