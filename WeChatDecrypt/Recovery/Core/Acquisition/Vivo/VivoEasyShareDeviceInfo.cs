/*
 * Device details read from JSON. JsonRequired makes deserialization fail when either flag is
 * missing, instead of defaulting it to false.
 */
using System.Text.Json.Serialization;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Vivo;

public sealed record VivoEasyShareDeviceInfo(
    string Model,
    string ProtocolVersion,
    [property: JsonRequired] bool IsAuthorized,
    [property: JsonRequired] bool SupportsAppBackup);
