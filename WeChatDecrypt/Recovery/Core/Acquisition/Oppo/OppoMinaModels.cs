/*
 * The JSON payloads of the OPPO Mina protocol: the device info reply, one manifest entry, the
 * item request, and the transfer progress the client reports.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.Oppo;

public sealed record OppoMinaDeviceInfo(
    int ProtocolVersion,
    string Model,
    string ColorOsVersion,
    bool IsAuthorized,
    bool DeclaresEncryptedStream);

public sealed record OppoBackupItemDescriptor(
    string ItemId,
    string PackageName,
    string RelativeFileName,
    long ExpectedBytes,
    string? Sha256 = null);

/// <summary>A request whose only field is a value, sent as <c>{"value": …}</c>.</summary>
public sealed record ValueRequest<T>(T Value);

public sealed record OppoTransferProgress(long BytesReceived, long TotalBytes);
