namespace WeChatDecrypt.Recovery.Core.Acquisition;

public enum LanUploadState
{
    Queued,
    Receiving,
    Paused,
    Verifying,
    VerifiedReady,
    Failed,
    Cancelled,
    // The transfer list's names for the states the upload manager reports as Receiving and VerifiedReady.
    Uploading = Receiving,
    Completed = VerifiedReady,
}
