#nullable enable

using System.Net.Sockets;

namespace Records;

internal sealed partial class LanBackupSession
{
    /// <summary>
    /// Accepts clients until shutdown. Each client is listed as active while it is served, so
    /// shutdown can dispose it and IsIdle can see it.
    /// </summary>
    private async Task AcceptLoopAsync()
    {
        CancellationToken scope = _shutdown.Token;
        while (!scope.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(scope).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException or InvalidOperationException)
            {
                return;
            }

            lock (_lifecycleGate)
            {
                if (scope.IsCancellationRequested)
                {
                    client.Dispose();
                    return;
                }
                _activeClients.Add(client);
            }

            try
            {
                await HandleClientAsync(client, scope).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // A dropped or cancelled connection ends only that client.
            }
            finally
            {
                lock (_lifecycleGate)
                {
                    _activeClients.Remove(client);
                }
                client.Dispose();
            }
        }
    }

    private sealed record ValueEnvelope<T>(T Message);

    private sealed record StatusEnvelope<TTransfer, TChunks>(TTransfer Transfer, TChunks CompletedChunks);

    private sealed record SnapshotPayload<TId, TName, TReceived, TTotal, TState, TProgress, TRate, TSha256>(
        TId UploadId,
        TName FileName,
        TReceived ReceivedBytes,
        TTotal TotalBytes,
        TState State,
        TProgress ProgressPercent,
        TRate BytesPerSecond,
        TSha256 FileSha256);
}
