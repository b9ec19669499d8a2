/*
 * Holds the final status of an asset download; the path, checksum, byte count and message are
 * optional.
 */
namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;
public sealed record AssetDownloadResult(string AssetId, AssetDownloadStatus Status, string? LocalPath = null, string? ActualSha256 = null, long BytesWritten = 0L, string? Message = null);
