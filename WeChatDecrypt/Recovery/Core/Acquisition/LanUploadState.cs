namespace WeChatDecrypt.Recovery.Core.Acquisition;

public enum LanUploadState
{
    Queued,
    Uploading,
    Receiving,
    Paused,
    Verifying,
    VerifiedReady,
    Completed,
    Failed,
    Cancelled,
}
