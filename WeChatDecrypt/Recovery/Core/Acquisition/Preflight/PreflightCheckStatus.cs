namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

public enum PreflightCheckStatus
{
    Ready,
    Warning,
    OptionalMissing,
    Blocked,
}
