/*
 * Opens a download as a stream; the response carries the content, its declared length and the
 * address reached after redirects.
 */
namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

public interface IAssetStreamFetcher
{
    Task<AssetStreamResponse> OpenReadAsync(Uri uri, CancellationToken cancellationToken = default);
}
