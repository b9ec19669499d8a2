using WeChatDecrypt.Stubs;

namespace Desktop.Tests.Services;

/// <summary>A server on this machine that answers each path with the bytes the test gives it, 404 otherwise.</summary>
internal sealed class LoopbackHttp : IDisposable
{
    private readonly LoopbackHttpHost host;

    public LoopbackHttp(Dictionary<string, byte[]> answers)
    {
        host = new LoopbackHttpHost(async (request, response) =>
        {
            if (answers.TryGetValue(request.Url!.AbsolutePath, out var body))
                await response.OutputStream.WriteAsync(body);
            else
                response.StatusCode = 404;
        });
    }

    public string BaseUrl => host.BaseUri.AbsoluteUri.TrimEnd('/');

    public void Dispose() => host.Dispose();
}
