/*
 * What a guided OPPO Mina acquisition is asked to do, what it hands back, the user guidance it
 * shows on the way, and the name of the folder the phone's backup entries are written to.
 */
using WeChatDecrypt.Recovery.Core.Stability;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Oppo;

public sealed record OppoMinaAcquisitionRequest
{
    public required string Host { get; init; }

    public int Port { get; init; }

    /// <summary>Key of the USB device, so two acquisitions never drive the same phone.</summary>
    public required string DeviceKey { get; init; }

    public required string OutputDirectory { get; init; }

    public required string StagingDirectory { get; init; }

    public IReadOnlyList<string> ProtectedDirectories { get; init; } = Array.Empty<string>();

    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromMinutes(2);

    public TimeSpan HardTimeout { get; init; } = TimeSpan.FromHours(2);

    public TimeSpan AuthorizationPollInterval { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan LockTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public OppoMinaProtocolOptions Protocol { get; init; } = new();

    /// <summary>When set, the phone screen is mirrored while the user confirms on it.</summary>
    public ScrcpyMirrorOptions? MirrorOptions { get; init; }

    public bool AutoExtractBackup { get; init; } = true;
}

/// <param name="State">Where the guided acquisition ended.</param>
/// <param name="Detail">The committed folder on success, otherwise what blocked the run.</param>
/// <param name="ContainingProject">The case project the result was filed under, when there is one.</param>
public sealed record OppoMinaAcquisitionResult(
    AcquisitionGuidanceState State,
    string? Detail,
    string? ContainingProject,
    IReadOnlyList<OppoMinaAcquiredItem> Items,
    IReadOnlyList<string> Notes);

/// <summary>One downloaded backup entry, with the files extracted from it (relative to the run's folder).</summary>
public sealed record OppoMinaAcquiredItem(
    string LocalPath,
    long Bytes,
    string Sha256,
    IReadOnlyList<string> ExtractedPaths);

/// <summary>The guidance texts shown to the user during an OPPO acquisition.</summary>
public static class OppoDeviceGuidanceCatalog
{
    public static string GetIncomingConfirmationGuidance() => "请在手机上确认来自电脑的备份连接请求。";

    public static string GetPhoneUnlockedGuidance() => "手机已连接，请保持手机解锁并停留在备份界面。";

    public static string GetDeviceAuthorizationGuidance() => "请在手机上允许本机读取本地备份。";

    public static string GetLocalBackupEntriesReadyGuidance() => "手机已授权，正在读取本地备份条目。";

    public static string GetReceivingDataGuidance() => "正在接收手机备份数据，请勿断开连接。";

    public static string GetMirrorFallbackGuidance() => "无法启动投屏，请直接在手机屏幕上完成确认。";
}

/// <summary>Layout of an acquisition folder: downloaded entries sit under EntryDirectory.</summary>
public static class LocalArchiveInventoryPlanner
{
    public const string EntryDirectory = "entries";
}
