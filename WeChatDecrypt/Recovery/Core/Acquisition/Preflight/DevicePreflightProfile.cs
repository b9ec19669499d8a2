namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

public enum DevicePreflightProfile
{
    AndroidUsb,
    IosDirect,
    HarmonyHdc,
}
