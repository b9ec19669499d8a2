namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

/// <summary>
/// 单条执行前检查结果。
/// Represents one pre-execution check item.
/// </summary>
public sealed record PreflightCheckItem(
    string Id,
    string Title,
    PreflightCheckStatus Status,
    string Summary,
    string? RemediationTitle = null,
    IReadOnlyList<string>? RemediationSteps = null,
    PreflightQuickFixKind QuickFixKind = PreflightQuickFixKind.None)
{
    /// <summary>
    /// 状态键名。
    /// Gets the stable status key.
    /// </summary>
    public string StatusKey => Status.ToString();

    /// <summary>
    /// 状态显示文案。
    /// Gets the localized status label.
    /// </summary>
    public string StatusLabel =>
        Status switch
        {
            PreflightCheckStatus.Ready => AppText.Get("已就绪", "Ready"),
            PreflightCheckStatus.Warning => AppText.Get("需关注", "Needs Attention"),
            PreflightCheckStatus.Blocked => AppText.Get("未就绪", "Blocked"),
            _ => AppText.Get("未知", "Unknown")
        };

    /// <summary>
    /// 当前条目是否提供快捷修复动作。
    /// Gets a value indicating whether a quick remediation action is available.
    /// </summary>
    public bool HasQuickFix => QuickFixKind != PreflightQuickFixKind.None;

    /// <summary>
    /// 快捷修复按钮文本。
    /// Gets the quick remediation button text.
    /// </summary>
    public string QuickFixButtonText =>
        QuickFixKind switch
        {
            PreflightQuickFixKind.RestartAdbServer => AppText.Get("重启 ADB 服务", "Restart ADB Service"),
            PreflightQuickFixKind.CheckAppleService => AppText.Get("检查连接服务", "Check Apple Service"),
            PreflightQuickFixKind.ChooseOutputDirectory => AppText.Get("指定取证目录", "Choose Evidence Folder"),
            PreflightQuickFixKind.ShowUsbDebugSteps => AppText.Get("查看 USB 调试路径", "View USB Debugging Steps"),
            PreflightQuickFixKind.ShowIphoneTrustSteps => AppText.Get("查看 iPhone 信任路径", "View iPhone Trust Steps"),
            PreflightQuickFixKind.InstallAdbTool => AppText.Get("安装 ADB 工具", "Install ADB Tool"),
            PreflightQuickFixKind.InstallIosTools => AppText.Get("安装 iOS 工具", "Install iOS Tools"),
            PreflightQuickFixKind.InstallScrcpyTool => AppText.Get("安装 scrcpy 工具", "Install scrcpy Tool"),
            PreflightQuickFixKind.OpenHdcDownloadPage => AppText.Get("打开 hdc 下载来源", "Open hdc Download Source"),
            PreflightQuickFixKind.DownloadAppleDriver => AppText.Get("打开苹果连接服务来源", "Open Apple Driver Source"),
            _ => string.Empty,
        };
}
