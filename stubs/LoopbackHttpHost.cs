/*
 * Part of the stand-ins, not of the program: an HTTP listener on a free loopback port that hands each
 * request to the stand-in that owns it (the phone's EasyShare service, the sign-in server) and then
 * closes the response.
 */
using System.Net;
using System.Net.Sockets;

namespace WeChatDecrypt.Stubs;

public sealed class LoopbackHttpHost : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Func<HttpListenerRequest, HttpListenerResponse, Task> answer;

    public LoopbackHttpHost(Func<HttpListenerRequest, HttpListenerResponse, Task> answer)
    {
        this.answer = answer;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://{IPAddress.Loopback}:{port}/");
        listener.Prefixes.Add(BaseUri.AbsoluteUri);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUri { get; }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            using var response = context.Response;
            try
            {
                await answer(context.Request, response).ConfigureAwait(false);
            }
            catch (HttpListenerException)
            {
                // The client went away.
            }
        }
    }

    public void Dispose() => listener.Close();
}
