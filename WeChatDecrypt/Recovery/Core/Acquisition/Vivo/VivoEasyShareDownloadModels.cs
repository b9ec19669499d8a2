/*
 * Immutable records describe a backup to fetch, transfer progress and a finished download, and
 * failures raise an IOException subtype that carries a reason code.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.Vivo;

/// <summary>
/// System.Text.Json deserialization throws when PackageId is absent from the input.
/// </summary>
public sealed record VivoEasyShareBackupTarget(
    [property: System.Text.Json.Serialization.JsonRequired] string PackageId,
    string DisplayName,
    string? Sha256 = null);

public sealed record VivoTransferProgress(
    long BytesReceived,
    long? TotalBytes);

public sealed record VivoBackupDownload(
    long BytesReceived,
    string ExpectedSha256);

public sealed class VivoEasyShareException : System.IO.IOException
{
    internal VivoEasyShareException(string message)
        : base(message)
    {
        // ReasonCode always holds the same text as the message.
        ReasonCode = message;
    }

    public string ReasonCode { get; }
}
