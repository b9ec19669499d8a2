/*
 * STAND-IN for the licence and sign-in server (sign-in, refresh, heartbeat, membership and
 * delivery tokens), which cannot be had here. It listens on loopback and answers every HTTP
 * request with 403 Forbidden and a JSON error body, always; the program reaches it through its
 * own AuthClient when WCD_AUTH_SERVER points at BaseUrl.
 */
using System.Net;
using System.Text;
using WeChatDecrypt.Stubs;

namespace WeChatDecrypt.Desktop.Services;

public sealed class RefusingAuthServer : IDisposable
{
    private static readonly byte[] RefusalBody = Encoding.UTF8.GetBytes("{\"error\":\"forbidden\",\"message\":\"refused\"}");
    private readonly LoopbackHttpHost host = new(static async (_, response) =>
    {
        response.StatusCode = (int)HttpStatusCode.Forbidden;
        response.ContentType = "application/json; charset=utf-8";
        await response.OutputStream.WriteAsync(RefusalBody).ConfigureAwait(false);
    });

    public string BaseUrl => host.BaseUri.AbsoluteUri.TrimEnd('/');

    public void Dispose() => host.Dispose();
}
