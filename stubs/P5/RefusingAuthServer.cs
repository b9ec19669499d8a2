// Stand-in for the licence and sign-in server (sign-in, refresh, heartbeat, membership and
// delivery tokens). The real server cannot be had; this one refuses every request, always.
using System.Net;
using System.Net.Http;
using System.Text;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Answers every request with 403 Forbidden and a JSON error body.
/// </summary>
public sealed class RefusingAuthServer : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            RequestMessage = request,
            Content = new StringContent("{\"error\":\"forbidden\",\"message\":\"refused\"}", Encoding.UTF8, "application/json"),
        });
    }
}
