/*
 * Holds the settings for one scrcpy mirror session of a device, with audio off and read-only by
 * default.
 */
namespace WeChatDecrypt.Recovery.Core.Stability;

public sealed record ScrcpyMirrorOptions
(
    string DeviceSerial,
    string? WindowTitle = null,
    int? MaxSize = null,
    bool NoAudio = true,
    bool ReadOnly = true,
    string? ExecutablePath = null
);
