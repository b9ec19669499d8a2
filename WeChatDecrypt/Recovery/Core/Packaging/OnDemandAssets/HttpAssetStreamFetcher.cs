/*
 * IAssetStreamFetcher over HttpClient: a GET that returns once the headers arrive, so the body is
 * streamed; a status other than success throws HttpRequestException.
 */
using System.Net.Http;

namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

public sealed class HttpAssetStreamFetcher : IAssetStreamFetcher, IDisposable
{
    private readonly HttpClient client;

    public HttpAssetStreamFetcher(TimeSpan? timeout = null)
    {
        client = new HttpClient { Timeout = timeout ?? TimeSpan.FromMinutes(5) };
    }

    public async Task<AssetStreamResponse> OpenReadAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        try
        {
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return new AssetStreamResponse(content, response.Content.Headers.ContentLength, response.RequestMessage?.RequestUri ?? uri);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    public void Dispose() => client.Dispose();
}
