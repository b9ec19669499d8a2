/*
 * Makes one on-demand asset available under the data root: a file named by the descriptor's
 * environment variable, or one already in place, is used when its SHA-256 matches; otherwise the
 * asset is downloaded into a ".partial" file beside the target, capped at MaxBytes, hashed, and
 * moved into place only when the hash matches. Expected failures come back as result values.
 */
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

public sealed class OnDemandAssetManager
{
    private const int CopyBufferSize = 81920;
    private readonly bool allowLoopbackHttp;

    /// <param name="allowLoopbackHttp">Also accept plain http on this machine (a local asset server).</param>
    public OnDemandAssetManager(bool allowLoopbackHttp = false)
    {
        this.allowLoopbackHttp = allowLoopbackHttp;
    }

    public async Task<AssetDownloadResult> EnsureDownloadedAsync(
        OnDemandAssetDescriptor asset,
        string dataRootDirectory,
        IAssetStreamFetcher fetcher,
        IProgress<AssetDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(fetcher);
        var expected = string.IsNullOrWhiteSpace(asset.ExpectedSha256) ? null : asset.ExpectedSha256.Trim();
        if (!OnDemandAssetValidation.IsSafeAssetId(asset.Id)
            || !OnDemandAssetValidation.IsSafeRelativeTargetPath(asset.RelativeTargetPath)
            || !OnDemandAssetValidation.IsSafeRelativeTargetPath(asset.DefaultFileName)
            || (expected is not null && !OnDemandAssetValidation.IsValidSha256Hex(expected))
            || asset.MaxBytes <= 0
            || string.IsNullOrWhiteSpace(dataRootDirectory)
            || !Path.IsPathFullyQualified(dataRootDirectory))
        {
            return new AssetDownloadResult(asset.Id, AssetDownloadStatus.InvalidDescriptor, Message: "The asset descriptor or data root is invalid.");
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(asset.EnvironmentOverrideVar))
            {
                var overridePath = Environment.GetEnvironmentVariable(asset.EnvironmentOverrideVar);
                if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
                {
                    var overrideHash = await HashFileAsync(overridePath, cancellationToken).ConfigureAwait(false);
                    if (expected is null || string.Equals(overrideHash, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        return new AssetDownloadResult(asset.Id, AssetDownloadStatus.ReadyFromUserPackageCache, overridePath, overrideHash, 0L);
                    }
                }
            }

            var targetPath = Path.GetFullPath(Path.Combine(dataRootDirectory, asset.RelativeTargetPath, asset.DefaultFileName));
            if (expected is not null && File.Exists(targetPath))
            {
                var existingHash = await HashFileAsync(targetPath, cancellationToken).ConfigureAwait(false);
                if (string.Equals(existingHash, expected, StringComparison.OrdinalIgnoreCase))
                {
                    return new AssetDownloadResult(asset.Id, AssetDownloadStatus.AlreadyValid, targetPath, existingHash, 0L);
                }
            }

            if (!Uri.TryCreate(asset.DownloadUrl?.Trim(), UriKind.Absolute, out var uri)
                || !OnDemandAssetValidation.IsSecureDownloadUri(uri, allowLoopbackHttp))
            {
                return new AssetDownloadResult(asset.Id, AssetDownloadStatus.InvalidDescriptor, Message: "The asset download URL is missing or not secure.");
            }

            return await DownloadAsync(asset, uri, targetPath, expected, fetcher, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new AssetDownloadResult(asset.Id, AssetDownloadStatus.Cancelled, Message: "The download was cancelled.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or HttpRequestException or InvalidOperationException)
        {
            return new AssetDownloadResult(asset.Id, AssetDownloadStatus.Failed, Message: error.Message);
        }
    }

    private async Task<AssetDownloadResult> DownloadAsync(
        OnDemandAssetDescriptor asset,
        Uri uri,
        string targetPath,
        string? expected,
        IAssetStreamFetcher fetcher,
        IProgress<AssetDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        var partialPath = targetPath + ".partial";
        var placed = false;
        try
        {
            using var response = await fetcher.OpenReadAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!OnDemandAssetValidation.IsSecureDownloadUri(response.FinalUri, allowLoopbackHttp))
            {
                return new AssetDownloadResult(asset.Id, AssetDownloadStatus.Failed, Message: "The download was redirected to an address that is not secure.");
            }

            if (response.ContentLength is long declared && declared > asset.MaxBytes)
            {
                return new AssetDownloadResult(asset.Id, AssetDownloadStatus.SizeMismatch, Message: $"The server declares {declared} bytes, above the limit of {asset.MaxBytes}.");
            }

            long total = 0;
            string actual;
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                await using (var output = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize, FileOptions.Asynchronous))
                {
                    var buffer = new byte[CopyBufferSize];
                    progress?.Report(new AssetDownloadProgress(asset.Id, 0, response.ContentLength));
                    int read;
                    while ((read = await response.Content.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        if (total > asset.MaxBytes)
                        {
                            return new AssetDownloadResult(asset.Id, AssetDownloadStatus.SizeMismatch, Message: $"The download exceeds the limit of {asset.MaxBytes} bytes.");
                        }

                        sha.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        progress?.Report(new AssetDownloadProgress(asset.Id, total, response.ContentLength));
                    }
                }

                actual = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
            }

            if (response.ContentLength is long length && length != total)
            {
                return new AssetDownloadResult(asset.Id, AssetDownloadStatus.SizeMismatch, null, actual, total, $"Received {total} of {length} declared bytes.");
            }

            if (expected is not null && !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                return new AssetDownloadResult(asset.Id, AssetDownloadStatus.ChecksumMismatch, null, actual, total, $"Expected SHA-256 {expected}, got {actual}.");
            }

            File.Move(partialPath, targetPath, overwrite: true);
            placed = true;
            return new AssetDownloadResult(asset.Id, AssetDownloadStatus.Downloaded, targetPath, actual, total);
        }
        finally
        {
            if (!placed)
            {
                try { File.Delete(partialPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
