/*
 * The HTTP half of VivoEasyShareClient: one GET that returns once the headers arrive, refusing
 * any status other than success (redirects included, since they are not followed); a bounded
 * JSON read; and the response body as a stream.
 */
using System.Text.Json;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Vivo;

public sealed partial class VivoEasyShareClient
{
    /// <summary>Upper bound of a JSON answer (device info, target list).</summary>
    private const int MaximumJsonBytes = 4 * 1024 * 1024;

    private async Task<T> GetJsonAsync<T>(Uri uri, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(uri, cancellationToken).ConfigureAwait(false);
        if (response.Content.Headers.ContentLength > MaximumJsonBytes)
            throw new VivoEasyShareException("JSON response exceeds the size limit.");
        await using var body = await ReadBodyAsync(response, cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > MaximumJsonBytes)
                throw new VivoEasyShareException("JSON response exceeds the size limit.");
            buffer.Write(chunk, 0, read);
        }

        try
        {
            return JsonSerializer.Deserialize<T>(buffer.ToArray(), JsonOptions)
                ?? throw new VivoEasyShareException("device returned an empty JSON document.");
        }
        catch (JsonException)
        {
            throw new VivoEasyShareException("device returned malformed JSON.");
        }
    }

    private async Task<HttpResponseMessage> SendAsync(Uri uri, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new VivoEasyShareException("device is not reachable.");
        }

        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            response.Dispose();
            throw new VivoEasyShareException("device answered HTTP " + status + ".");
        }

        return response;
    }

    private static Task<Stream> ReadBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        => response.Content.ReadAsStreamAsync(cancellationToken);
}
