using System.IO;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace WeChatDecrypt.Desktop.Services.AndroidNoRoot;

/// <summary>
/// Owns the folder that one Android backup transfer staged its payloads in. It opens a staged payload
/// only when it lies under the payload root and still has the length and SHA-256 it was staged with,
/// and disposing it removes the staging folder.
/// </summary>
internal sealed class AndroidBackupTransferStagingAuthority : IAsyncDisposable
{
    private readonly object _gate = new();
    private Task? _disposeTask;

    internal AndroidBackupTransferStagingAuthority(string ownerRootPath, string payloadRootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerRootPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadRootPath);
        OwnerRootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ownerRootPath));
        PayloadRootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(payloadRootPath));
    }

    internal string OwnerRootPath { get; }

    internal string PayloadRootPath { get; }

    internal async ValueTask<IRandomAccessImageSource> OpenVerifiedPayloadSourceAsync(
        string payloadPath,
        long expectedLength,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposeTask != null, this);
        }

        string fullPath = Path.GetFullPath(payloadPath);
        if (!fullPath.StartsWith(PayloadRootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Backup payload is outside the staging folder.");
        }

        FileImageSource source = await FileImageSource.OpenAsync(fullPath, null, cancellationToken).ConfigureAwait(false);
        if (source.Length != expectedLength ||
            !string.Equals(source.Identity.Sha256, expectedSha256, StringComparison.Ordinal))
        {
            await source.DisposeAsync().ConfigureAwait(false);
            throw new InvalidDataException("Backup payload no longer matches what was staged.");
        }

        return source;
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            _disposeTask ??= Task.Run(() =>
            {
                if (Directory.Exists(OwnerRootPath))
                {
                    Directory.Delete(OwnerRootPath, true);
                }
            });
            return new ValueTask(_disposeTask);
        }
    }
}
