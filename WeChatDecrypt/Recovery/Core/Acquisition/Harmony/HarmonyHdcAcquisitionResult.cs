namespace WeChatDecrypt.Recovery.Core.Acquisition.Harmony;

/// <summary>
/// Combined acquisition result and recovery scan summary.
/// </summary>
public sealed record HarmonyHdcAcquisitionResult(
    Huawei.NoRootAcquisitionResult Acquisition,
    HarmonyRecoveryScanSummary RecoveryScan);
