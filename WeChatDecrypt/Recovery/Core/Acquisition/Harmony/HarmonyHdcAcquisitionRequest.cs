/*
 * Extends NoRootAcquisitionRequest with a connect key, a remote backup root, and an option to run
 * a recovery scan automatically.
 */
using WeChatDecrypt.Recovery.Core.Acquisition.Huawei;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Harmony;

public sealed record HarmonyHdcAcquisitionRequest : NoRootAcquisitionRequest
{
    public required string ConnectKey { get; init; }
    public required string RemoteBackupRoot { get; init; }
    public bool AutoRunRecoveryScan { get; init; }
}
