namespace WeChatDecrypt.Recovery.Core.Acquisition.Oppo;

/// <summary>
/// Result of a single Oppo download.
/// </summary>
public sealed record OppoMinaDownloadResult(long Bytes, string Sha256);
