namespace WeChatDecrypt.Recovery.Core.Acquisition.Oppo;

/// <summary>The type byte of an OPPO Mina frame.</summary>
public enum OppoMinaFrameType : ushort
{
    DeviceInfoRequest = 1,
    DeviceInfoResponse = 2,
    ManifestRequest = 3,
    ManifestResponse = 4,
    ChunkData = 5,
    TransferComplete = 6,
    Error = 7,
}

/// <summary>The flag byte of an OPPO Mina frame.</summary>
[Flags]
public enum OppoMinaFrameFlags : byte
{
    None = 0,
    Encrypted = 1,
}
