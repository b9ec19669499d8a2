namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

/// <summary>
/// 设备执行前预检报告。
/// Represents the execution preflight result for one target device.
/// </summary>
public sealed record DevicePreflightReport(
    DevicePreflightProfile Profile,
    PreflightCheckStatus OverallStatus,
    string SummaryText,
    IReadOnlyList<PreflightCheckItem> Checks,
    DateTimeOffset CheckedAtUtc)
{
    /// <summary>
    /// 指示当前环境是否可以继续执行提取。
    /// Gets a value indicating whether the extraction can proceed.
    /// </summary>
    public bool CanProceed => OverallStatus != PreflightCheckStatus.Blocked;

    /// <summary>
    /// 获取阻塞或警告项数量。
    /// Gets the number of checks that are not ready.
    /// </summary>
    public int IssueCount => Checks.Count(check => check.Status is PreflightCheckStatus.Blocked or PreflightCheckStatus.Warning);
}
