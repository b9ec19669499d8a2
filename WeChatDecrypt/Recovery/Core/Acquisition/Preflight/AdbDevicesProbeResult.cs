namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

/// <summary>
/// ADB 设备输出解析结果。
/// Represents the parsed state of <c>adb devices</c> output.
/// </summary>
public sealed record AdbDevicesProbeResult(
    bool Executed,
    int OnlineCount,
    int UnauthorizedCount,
    int OfflineCount,
    IReadOnlyList<string> DeviceSummaries,
    string? ErrorSummary = null);
