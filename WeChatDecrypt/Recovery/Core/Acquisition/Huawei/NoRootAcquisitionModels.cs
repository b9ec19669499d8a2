namespace WeChatDecrypt.Recovery.Core.Acquisition.Huawei;

using WeChatDecrypt.Recovery.Core.Stability;

/// <summary>
/// Describes a guided pull of public user directories from a Huawei phone.
/// </summary>
public abstract record NoRootAcquisitionRequest
{
    /// <summary>
    /// Gets the application-owned output directory for the forensic pull.
    /// The directory must not already exist and must be outside protected source and evidence roots.
    /// </summary>
    public required string OutputDirectory { get; init; }

    /// <summary>
    /// Gets the original evidence, export, and source roots that must not be overwritten by the pull destination.
    /// </summary>
    public IReadOnlyList<string> ProtectedRoots { get; init; } = [];

    /// <summary>
    /// Gets the progress-based watchdog timeout.
    /// </summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Gets the maximum total acquisition time.
    /// </summary>
    public TimeSpan HardTimeout { get; init; } = TimeSpan.FromMinutes(30);
}

/// <summary>
/// Describes one acquired file by its size and SHA-256 hash.
/// </summary>
public sealed record NoRootAcquisitionFile(
    long Bytes,
    string Sha256);

/// <summary>
/// Represents the result of a best-effort no-root guided acquisition.
/// </summary>
public sealed record NoRootAcquisitionResult(
    string ReasonCode,
    AcquisitionGuidanceSnapshot Guidance,
    WatchdogSnapshot? Watchdog,
    IReadOnlyList<NoRootAcquisitionFile> Files,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Gets a value indicating whether no-root acquisition completed.
    /// Callers still decide whether the coverage signals are sufficient for export.
    /// </summary>
    public bool Succeeded => ReasonCode == StabilityReasonCodes.Ok;
}
