/*
 * STAND-IN for an OPPO/OnePlus phone's Mina backup service (a device that cannot be had here).
 * It listens on loopback, speaks the Mina framing through the program's own OppoMinaFrameCodec,
 * and serves the files of a local folder as the phone's backup items: a device-info reply, a
 * manifest of every non-empty file, and each item as numbered chunks followed by the byte count.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Oppo;

public sealed class OppoMinaPhoneStandIn : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string backupFolder;
    private readonly OppoMinaDeviceInfo deviceInfo;
    private readonly int chunkBytes;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stopping = new();
    private readonly Task acceptLoop;

    public OppoMinaPhoneStandIn(string backupFolder, OppoMinaDeviceInfo? deviceInfo = null, int chunkBytes = 64 * 1024)
    {
        this.backupFolder = Path.GetFullPath(backupFolder);
        this.deviceInfo = deviceInfo ?? new OppoMinaDeviceInfo(1, "Mina stand-in", "stand-in", true, false);
        this.chunkBytes = chunkBytes;
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        acceptLoop = AcceptAsync();
    }

    public int Port { get; }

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

            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var codec = new OppoMinaFrameCodec();
            var items = ListItems();
            try
            {
                while (!stopping.IsCancellationRequested)
                {
                    var request = await codec.ReadFrameAsync(stream, codec.MaxPayload, stopping.Token).ConfigureAwait(false);
                    if (request.Type == OppoMinaFrameType.DeviceInfoRequest)
                    {
                        await SendAsync(codec, stream, OppoMinaFrameType.DeviceInfoResponse, 0, JsonSerializer.SerializeToUtf8Bytes(deviceInfo, Json)).ConfigureAwait(false);
                    }
                    else if (request.Type == OppoMinaFrameType.ManifestRequest && request.Payload.IsEmpty)
                    {
                        var manifest = items.Select(static item => item.Descriptor).ToArray();
                        await SendAsync(codec, stream, OppoMinaFrameType.ManifestResponse, 0, JsonSerializer.SerializeToUtf8Bytes(manifest, Json)).ConfigureAwait(false);
                    }
                    else if (request.Type == OppoMinaFrameType.ManifestRequest)
                    {
                        var wanted = JsonSerializer.Deserialize<ValueRequest<string>>(request.Payload.Span, Json)?.Value;
                        var item = items.FirstOrDefault(candidate => candidate.Descriptor.ItemId == wanted);
                        if (item.Path is null)
                        {
                            await SendAsync(codec, stream, OppoMinaFrameType.Error, 0, default).ConfigureAwait(false);
                            continue;
                        }

                        await SendItemAsync(codec, stream, item.Path).ConfigureAwait(false);
                    }
                    else
                    {
                        await SendAsync(codec, stream, OppoMinaFrameType.Error, 0, default).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
            }
            catch (IOException)
            {
                // The client closed the connection.
            }
        }
    }

    private async Task SendItemAsync(OppoMinaFrameCodec codec, Stream stream, string path)
    {
        var buffer = new byte[chunkBytes];
        long total = 0;
        uint sequence = 0;
        await using var file = File.OpenRead(path);
        int read;
        while ((read = await file.ReadAsync(buffer, stopping.Token).ConfigureAwait(false)) > 0)
        {
            await SendAsync(codec, stream, OppoMinaFrameType.ChunkData, sequence++, buffer.AsMemory(0, read)).ConfigureAwait(false);
            total += read;
        }

        var count = new byte[sizeof(long)];
        BinaryPrimitives.WriteInt64BigEndian(count, total);
        await SendAsync(codec, stream, OppoMinaFrameType.TransferComplete, sequence, count).ConfigureAwait(false);
    }

    private Task SendAsync(OppoMinaFrameCodec codec, Stream stream, OppoMinaFrameType type, uint sequence, ReadOnlyMemory<byte> payload)
        => codec.WriteFrameAsync(stream, new OppoMinaFrame(type, sequence, payload), stopping.Token);

    private List<(OppoBackupItemDescriptor Descriptor, string Path)> ListItems()
    {
        var items = new List<(OppoBackupItemDescriptor, string)>();
        foreach (var path in Directory.EnumerateFiles(backupFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var length = new FileInfo(path).Length;
            if (length == 0) continue;
            using var file = File.OpenRead(path);
            var sha256 = Convert.ToHexString(SHA256.HashData(file));
            var relative = Path.GetRelativePath(backupFolder, path).Replace('\\', '/');
            items.Add((new OppoBackupItemDescriptor("item-" + items.Count, "com.stand.in", relative, length, sha256), path));
        }

        return items;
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
