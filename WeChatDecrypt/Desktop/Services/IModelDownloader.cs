namespace WeChatDecrypt.Desktop.Services;

/// <summary>Downloads and validates optional local model resources.</summary>
public interface IModelDownloader
{
    /// <summary>
    /// There is a cancellation token but no progress reporter, so callers cannot watch the
    /// transfer.
    /// </summary>
    Task DownloadAsync(string url, string destinationPath, CancellationToken cancellationToken);
}
