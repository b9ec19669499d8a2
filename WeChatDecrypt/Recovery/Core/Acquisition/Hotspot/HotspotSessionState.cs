namespace WeChatDecrypt.Recovery.Core.Acquisition.Hotspot;

public enum HotspotSessionState
{
    Idle,
    Starting,
    Active,
    Stopping,
    Stopped,
    Failed,
}
