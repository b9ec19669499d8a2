namespace WeChatDecrypt.Recovery.Core.Acquisition.Oppo;

/// <summary>The frame markers and the payload cap of the ColorOS marker-delimited wire format.</summary>
public sealed record OppoColorOsWireOptions(string StartMarker, string EndMarker, int MaxFrameBytes);
