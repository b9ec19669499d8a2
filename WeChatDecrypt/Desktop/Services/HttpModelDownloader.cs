/*
 * Streams a model file from an absolute URL to a local path, enforcing a byte ceiling against both
 * the declared Content-Length and the bytes actually read. DownloadAsync validates the request
 * URI, opens the response through the fetcher, rechecks the final URI, then copies the body in
 * fixed-size chunks while reporting progress. If the copy fails, the partial file is closed and
 * deleted before the exception is rethrown. This instance disposes the fetcher only when it
 * created it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

namespace WeChatDecrypt.Desktop.Services;

public sealed class HttpModelDownloader : IModelDownloader, IDisposable
{
    public const long DefaultMaxBytes = 560_000_000;
    private const int CopyBufferSize = 81920;

    private readonly HttpAssetStreamFetcher fetcher;
    /// <summary>
    /// True only when the constructor built its own fetcher; a fetcher passed in by the caller is
    /// left for the caller to dispose.
    /// </summary>
    private readonly bool disposeFetcher;
    private readonly long maxBytes;
    private readonly IProgress<AssetDownloadProgress>? progress;
    private readonly string assetId;

    public HttpModelDownloader(
        HttpAssetStreamFetcher? fetcher = null,
        long maxBytes = DefaultMaxBytes,
        IProgress<AssetDownloadProgress>? progress = null,
        string assetId = "whisper-ggml-base")
    {
        if (maxBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
        }

        this.fetcher = fetcher ?? new HttpAssetStreamFetcher(timeout: TimeSpan.FromMinutes(30));
        disposeFetcher = fetcher is null;
        this.maxBytes = maxBytes;
        this.progress = progress;
        this.assetId = assetId;
    }

    public async Task DownloadAsync(string url, string destinationPath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(destinationPath)) throw new ArgumentException("Destination path is required.", nameof(destinationPath));
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || !OnDemandAssetValidation.IsSecureDownloadUri(uri))
        {
            throw new InvalidOperationException("Whisper 模型下载链接无效，或禁止 localhost / 私网 / 回环 HTTP。");
        }

        cancellationToken.ThrowIfCancellationRequested();

        AssetStreamResponse response = await fetcher.OpenReadAsync(uri, cancellationToken).ConfigureAwait(false);
        try
        {
            // Redirects can end at a different address, so the final URI is validated again before
            // anything is written.
            if (!OnDemandAssetValidation.IsSecureDownloadUri(response.FinalUri))
            {
                throw new InvalidOperationException("Whisper 模型下载重定向后的最终地址无效。");
            }

            var contentLength = response.ContentLength;
            // When Content-Length is missing, this early check is skipped, and the running total
            // in the copy loop still enforces the limit.
            if (contentLength.HasValue && contentLength.Value > maxBytes)
            {
                throw new InvalidOperationException($"Whisper 模型响应大小 {contentLength.Value} byte 超过本地安全上限 {maxBytes} byte。");
            }

            string fullPath = Path.GetFullPath(destinationPath);
            string? directory = Path.GetDirectoryName(fullPath);
            if (!String.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await using var output = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
            try
            {
                byte[] buffer = new byte[CopyBufferSize];
                long total = 0;
                progress?.Report(new AssetDownloadProgress(assetId, 0, response.ContentLength));
                while (true)
                {
                    // Example: with the 81,920-byte buffer, a 200,000-byte body may arrive as
                    // reads of 81,920, 81,920 and 36,160, and then a read of 0 ends the loop.
                    int read = await response.Content.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0) break;
                    total += read;
                    // The limit is checked before the write, so the file never holds more than
                    // maxBytes bytes.
                    if (total > maxBytes) throw new InvalidOperationException($"Whisper 模型实际内容超过 {maxBytes} byte，已停止写入。");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    progress?.Report(new AssetDownloadProgress(assetId, total, response.ContentLength));
                }

                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // An incomplete file must not remain at the destination path.
                await output.DisposeAsync().ConfigureAwait(false);
                // Deletion errors are swallowed so that the original exception, not a cleanup
                // error, reaches the caller.
                try
                {
                    File.Delete(fullPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                throw;
            }
        }
        finally
        {
            // The response is released whether the copy succeeded, failed validation or was
            // cancelled.
            response.Dispose();
        }
    }

    public void Dispose()
    {
        if (disposeFetcher) fetcher.Dispose();
    }
}
