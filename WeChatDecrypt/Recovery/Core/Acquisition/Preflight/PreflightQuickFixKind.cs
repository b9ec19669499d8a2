namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

public enum PreflightQuickFixKind
{
    None,
    ChooseOutputDirectory,
    RestartAdbServer,
    InstallAdbTool,
    ShowUsbDebugSteps,
    ShowIphoneTrustSteps,
    OpenHdcDownloadPage,
    InstallScrcpyTool,
    InstallIosTools,
    DownloadAppleDriver,
    CheckAppleService,
}
