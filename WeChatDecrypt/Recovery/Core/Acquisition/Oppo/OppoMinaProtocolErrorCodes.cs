namespace WeChatDecrypt.Recovery.Core.Acquisition.Oppo;

/// <summary>Stable reason codes carried by OppoMinaProtocolException.</summary>
public static class OppoMinaProtocolErrorCodes
{
    public const string Truncated = "mina_truncated";
    public const string InvalidMessage = "mina_invalid_message";
    public const string PayloadTooLarge = "mina_payload_too_large";
    public const string EncryptedFrame = "mina_encrypted_frame";
}
