namespace WeChatDecrypt.Recovery.Core.Qq;

/// <summary>
/// Output summary for a QQ archive export.
/// </summary>
public sealed record QqArchiveExportResult(string OutputPath, int MessageCount, long FileSizeBytes);
