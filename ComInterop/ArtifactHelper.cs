using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace ComInterop;

/// <summary>
/// An extracted Android backup artifact together with the S1 cleanup lease of the operation that made
/// it: disposing it releases the artifact, then removes the S1 work folder, and the operation root's
/// own cleanup waits for both.
/// </summary>
internal sealed class ArtifactHelper : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly AndroidBackupArtifactLease _artifact;
    private readonly AndroidBackupOwnedOperationS1CleanupLease _s1CleanupLease;
    private Task? _disposeTask;

    internal ArtifactHelper(AndroidBackupArtifactLease artifact, AndroidBackupOwnedOperationS1CleanupLease s1CleanupLease)
    {
        _artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
        _s1CleanupLease = s1CleanupLease ?? throw new ArgumentNullException(nameof(s1CleanupLease));
    }

    /// <summary>The folder the backup was extracted to; it stays until the helper is disposed.</summary>
    internal string OutputPath() => _artifact.OutputPath();

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposeTask == null)
            {
                _disposeTask = DisposeCoreAsync();
                _s1CleanupLease.BindOwnerTerminal(_disposeTask);
            }

            return new ValueTask(_disposeTask);
        }
    }

    private async Task DisposeCoreAsync()
    {
        try
        {
            await _artifact.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            await _s1CleanupLease.DisposeAsync().ConfigureAwait(false);
        }
    }
}
