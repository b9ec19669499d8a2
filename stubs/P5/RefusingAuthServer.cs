/*
 * STAND-IN for the licence and sign-in server (sign-in, refresh, heartbeat, membership and
 * delivery tokens), which cannot be had here. It listens on loopback, reads each HTTP request and
 * answers it with 403 Forbidden and a JSON error body, always; the program reaches it through its
 * own AuthClient when WCD_AUTH_SERVER points at BaseUrl.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WeChatDecrypt.Desktop.Services;

public sealed class RefusingAuthServer : IAsyncDisposable
{
    private static readonly byte[] RefusalBody = Encoding.UTF8.GetBytes("{\"error\":\"forbidden\",\"message\":\"refused\"}");
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stopping = new();
    private readonly Task acceptLoop;

    public RefusingAuthServer()
    {
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        acceptLoop = AcceptAsync();
    }

    public int Port { get; }

    public string BaseUrl => $"http://{IPAddress.Loopback}:{Port}";

    private async Task AcceptAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stopping.Token).ConfigureAwait(false);
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }

            _ = RefuseAsync(client);
        }
    }

    /// <summary>Reads one request (its head and Content-Length body), refuses it and closes the connection.</summary>
    private async Task RefuseAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.Latin1, false, 4096, leaveOpen: true);
                var length = 0;
                string? line;
                while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync(stopping.Token).ConfigureAwait(false)))
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line.AsSpan("Content-Length:".Length).Trim());
                }

                if (length > 0)
                    await reader.ReadBlockAsync(new char[length], stopping.Token).ConfigureAwait(false);
                var head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 403 Forbidden\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {RefusalBody.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head, stopping.Token).ConfigureAwait(false);
                await stream.WriteAsync(RefusalBody, stopping.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or FormatException)
            {
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        listener.Stop();
        try
        {
            await acceptLoop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        stopping.Dispose();
    }
}
