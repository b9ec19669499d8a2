using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

/// <summary>
/// Structured preflight diagnostics shared by Android / iOS / ownership / disk checks.
/// All types are immutable <c>record</c>s with <see cref="object.ToString"/> supplied by compiler.
/// </summary>
public sealed record AdbDevicesProbeResult(
    bool Executed,
    int OnlineCount,
    int UnauthorizedCount,
    int OfflineCount,
    IReadOnlyList<string> DeviceSummaries,
    string? ErrorSummary = null);

/// <summary>Result of a best-effort <c>hdc list targets</c> probe.</summary>
public sealed record HdcTargetsProbeResult(
    bool Executed,
    int OnlineCount,
    IReadOnlyList<string> TargetSummaries,
    string? ErrorSummary = null);

/// <summary>Snapshot of Apple Mobile Device service hints (via <c>sc query</c>) and the connected device roster.</summary>
public sealed record IosEnvironmentProbeResult(
    bool AppleServiceKnown,
    bool AppleServiceRunning,
    int ConnectedCount,
    int TrustedCount,
    IReadOnlyList<string> DeviceSummaries,
    string? ErrorSummary = null);

/// <summary>Result of checking the chosen output directory: drive root, free space and protection.</summary>
public sealed record OutputDirectoryProbeResult(
    bool IsConfigured,
    bool IsProtected,
    string? DriveRoot,
    long? AvailableFreeBytes,
    string? RejectReason = null);

/// <summary>
/// Outcome of a preflight quick fix.
/// </summary>
public sealed record PreflightQuickFixResult(bool Succeeded, string Message);

/// <summary>
/// Guard-relevant snapshots used by preflight checks.
/// </summary>
public sealed record PreflightGuardFacts(
    AdbProcessConflictReport? AdbConflicts = null,
    AsciiStagingRoot? StagingRoot = null);
