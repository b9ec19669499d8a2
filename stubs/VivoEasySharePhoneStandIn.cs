/*
 * STAND-IN for a vivo phone's EasyShare backup-sharing HTTP service (a device that cannot be had
 * here). It listens on loopback and answers the endpoints a VivoEasyShareEndpoints names: the
 * device info, the list of backup packages (the files of a local folder, by file name), and each
 * package's bytes with its SHA-256 in the checksum header.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using WeChatDecrypt.Stubs;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Vivo;

public sealed class VivoEasySharePhoneStandIn : IDisposable
{
    private readonly LoopbackHttpHost host;
    private readonly string folder;
    private readonly VivoEasyShareEndpoints endpoints;
    private readonly VivoEasyShareDeviceInfo device;

    public VivoEasySharePhoneStandIn(string folder, VivoEasyShareEndpoints endpoints, VivoEasyShareDeviceInfo? device = null)
    {
        this.folder = Path.GetFullPath(folder);
        this.endpoints = endpoints;
        this.device = device ?? new VivoEasyShareDeviceInfo("EasyShare stand-in", "2", true, true);
        host = new LoopbackHttpHost(AnswerAsync);
    }

    public Uri BaseUri => host.BaseUri;

    private async Task AnswerAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath.TrimStart('/');
        byte[] body;
        if (path == endpoints.DeviceInfoPath.TrimStart('/'))
        {
            body = JsonSerializer.SerializeToUtf8Bytes(device, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        else if (path == endpoints.BackupTargetsPath.TrimStart('/'))
        {
            var targets = Directory.GetFiles(folder).Order(StringComparer.Ordinal)
                .Select(file => new VivoEasyShareBackupTarget(Path.GetFileName(file), Path.GetFileNameWithoutExtension(file)));
            body = JsonSerializer.SerializeToUtf8Bytes(targets, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        else if (path.StartsWith(endpoints.DownloadPathPrefix.TrimStart('/'), StringComparison.Ordinal)
            && File.Exists(Path.Combine(folder, Path.GetFileName(path))))
        {
            body = await File.ReadAllBytesAsync(Path.Combine(folder, Path.GetFileName(path))).ConfigureAwait(false);
            response.Headers[endpoints.Sha256Header] = Convert.ToHexString(SHA256.HashData(body));
        }
        else
        {
            response.StatusCode = 404;
            return;
        }

        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body).ConfigureAwait(false);
    }

    public void Dispose() => host.Dispose();
}
