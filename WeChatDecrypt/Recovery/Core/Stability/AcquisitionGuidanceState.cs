namespace WeChatDecrypt.Recovery.Core.Stability;

/// <summary>The steps of a guided phone acquisition, as the guidance state machine walks them.</summary>
public enum AcquisitionGuidanceState
{
    Idle,
    Probing,
    Ready,
    NeedDeviceAuthorization,
    NeedPassword,
    NeedImei,
    Transferring,
    Verifying,
    Done,
    Succeeded,
    Failed,
    Cancelled,
    TimedOut,
}
