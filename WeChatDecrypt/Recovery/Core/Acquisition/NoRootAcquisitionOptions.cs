/*
 * Records that carry no-root acquisition settings in and results out: the options fix the output
 * and staging folders, and the result lists each collected artifact with its size, SHA-256 and an
 * optional extraction summary.
 */
using WeChatDecrypt.Recovery.Core.Stability;

namespace WeChatDecrypt.Recovery.Core.Acquisition;

public sealed record NoRootAcquisitionOptions(
    string OutputDirectory,
    string StagingDirectory)
{
    public bool AutoExtractBackup { get; init; }

    public IReadOnlyList<string> ProtectedSourceDirectories { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to zero, while the idle and hard timeouts default to two minutes and two hours.
    /// </summary>
    public TimeSpan LockTimeout { get; init; } = TimeSpan.Zero;

    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromMinutes(2);

    public TimeSpan HardTimeout { get; init; } = TimeSpan.FromHours(2);

    public ScrcpyMirrorOptions? Mirror { get; init; }
}

public sealed record NoRootExtractionSummary(
    string RelativeDirectory,
    string Format,
    int FileCount,
    long TotalBytes,
    int BlockedTraversalEntries,
    int SkippedEntries,
    int CloneDomains);

public sealed record NoRootAcquiredArtifact(
    string RelativePath,
    long Bytes,
    string Sha256,
    NoRootExtractionSummary? Extraction = null);

public sealed record NoRootAcquisitionResult(
    AcquisitionGuidanceState State,
    string ReasonCode,
    string? OutputDirectory,
    IReadOnlyList<NoRootAcquiredArtifact> Artifacts,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// True only when State is Done; any other state gives false whatever Artifacts holds.
    /// </summary>
    public bool IsSuccess => State == AcquisitionGuidanceState.Done;
}
