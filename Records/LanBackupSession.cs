/*
 * Runs a small HTTP/1.x server on a private LAN address so a phone can push a file in chunks into
 * a local upload directory. The constructor binds a listener on a random port, builds the upload
 * page and a token-bearing URL, and starts the accept-loop tasks. Each connection is checked for a
 * private remote address, a matching Host header and the session token, then routed to one of four
 * endpoints that read bounded bodies and call into LanChunkedUploadManager. Errors become JSON
 * responses with a status code. BeginShutdown is idempotent and cancels, stops and disposes in a
 * fixed order under _lifecycleGate.
 */
#nullable enable

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Recovery.Core.Acquisition;

namespace Records;

internal sealed partial class LanBackupSession : IDisposable
{
    /// <summary>
    /// Size of the rented buffer and the upper bound on the request head plus any body bytes that
    /// arrive with it in the same reads.
    /// </summary>
    private const int MaximumBufferedBodyBytes = 16384;
    /// <summary>
    /// Body cap for the JSON endpoints; chunk uploads use their own 8 MiB cap in RouteAsync.
    /// </summary>
    private const int MaximumJsonBodyBytes = 4096;
    private const int MaximumConcurrentClients = 6;

    /// <summary>
    /// Bound to one address and a random port by CreateListener; its endpoint text becomes the only
    /// Host value HandleClientAsync accepts.
    /// </summary>
    private readonly TcpListener _listener;
    private readonly Task[] _acceptLoops;
    private readonly string _expectedOrigin;
    private readonly byte[] _html;
    /// <summary>
    /// Set once by BeginShutdown and returned on later calls, which makes shutdown idempotent.
    /// </summary>
    private Task? _fullyStopped;
    private readonly string _sessionToken;
    private readonly string _uploadUrl;
    private readonly LanChunkedUploadManager _uploadManager;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Guards _activeClients and _fullyStopped; every read of the client set and the shutdown path
    /// take this lock.
    /// </summary>
    private readonly object _lifecycleGate = new();
    private readonly HashSet<TcpClient> _activeClients = [];

    internal LanBackupSession(IPAddress bindAddress, string uploadDirectory)
    {
        if (!LanBackupTransferProtocol.IsPrivateLanAddress(bindAddress))
        {
            throw new ArgumentException("手机传输只能绑定局域网地址。", nameof(bindAddress));
        }

        // Passes the upload directory, a 64 GiB byte count (64 × 1024³ = 68,719,476,736) and null
        // to the manager.
        _uploadManager = new LanChunkedUploadManager(uploadDirectory,
            64L * 1024L * 1024L * 1024L, null);
        _sessionToken = LanBackupTransferProtocol.GenerateSessionToken();
        _html = Encoding.UTF8.GetBytes(
            LanBackupTransferProtocol.RenderMobileUploadHtml(GetSessionToken(), uploadDirectory));
        _listener = CreateListener(bindAddress);
        // Taken after Start, so the text holds the port that was actually bound, not a requested
        // one.
        _expectedOrigin = _listener.LocalEndpoint.ToString()!;
        _uploadUrl = "http://" + _expectedOrigin + "/clone#token=" + GetSessionToken();
        // Starts MaximumConcurrentClients accept-loop tasks at once; ShutdownAsync awaits every
        // one of them.
        _acceptLoops = Enumerable.Range(0, MaximumConcurrentClients).Select(_ => AcceptLoopAsync()).ToArray();
    }

    internal string GetSessionToken() => _sessionToken;

    internal string GetUploadUrl() => _uploadUrl;

    internal LanChunkedUploadManager GetUploadManager() => _uploadManager;

    /// <summary>
    /// Reports idle only when no client is registered; in-progress transfers in the upload manager
    /// are not considered, unlike TryBeginShutdown.
    /// </summary>
    internal bool IsIdle()
    {
        lock (_lifecycleGate)
        {
            return _activeClients.Count == 0;
        }
    }

    /// <summary>
    /// Returns null when no adapter that is up has a private, non-loopback unicast address.
    /// </summary>
    internal static IPAddress? FindLanAddress()
    {
        // Prefer adapters with an IPv4 default gateway, then wireless adapters.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up)
            .SelectMany(network =>
            {
                var properties = network.GetIPProperties();
                var hasGateway = properties.GatewayAddresses.Any(
                    gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                               !gateway.Address.Equals(IPAddress.Any));
                return properties.UnicastAddresses.Select(address => new
                {
                    address.Address,
                    hasGateway,
                    isWireless = network.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                });
            })
            .Where(candidate => LanBackupTransferProtocol.IsPrivateLanAddress(candidate.Address) &&
                                !candidate.Address.Equals(IPAddress.Loopback))
            .OrderByDescending(candidate => candidate.hasGateway)
            .ThenByDescending(candidate => candidate.isWireless)
            .Select(candidate => candidate.Address)
            .FirstOrDefault();
    }

    private static TcpListener CreateListener(IPAddress bindAddress)
    {
        // Tries up to 24 random ports; only an address-in-use failure leads to another try.
        for (var attempt = 0; attempt < 24; attempt++)
        {
            var listener = new TcpListener(
                bindAddress,
                RandomNumberGenerator.GetInt32(54000, 60000));
            // Keeps other sockets from binding the same address and port while this listener holds
            // it.
            listener.ExclusiveAddressUse = true;

            try
            {
                listener.Start(backlog: 16);
                return listener;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                // Stops the failed listener to free its socket before the next port is tried.
                listener.Stop();
            }
            catch
            {
                // Any other failure, such as a bad bind address, is not retried; the socket is
                // released and the exception rethrown.
                listener.Stop();
                throw;
            }
        }

        throw new IOException("没有可用的手机传输端口。");
    }

    /// <summary>
    /// Safe to call repeatedly; every caller after the first gets the same task.
    /// </summary>
    internal Task BeginShutdown()
    {
        lock (_lifecycleGate)
        {
            if (_fullyStopped is not null)
            {
                return _fullyStopped;
            }

            // Cancels first so loops and handlers watching the token stop, then stops the listener
            // so pending accepts end, then disposes connected clients so blocked reads and writes
            // fail at once.
            _shutdown.Cancel();
            _listener.Stop();
            foreach (var client in _activeClients)
            {
                client.Dispose();
            }
            // The task is assigned inside the lock, so concurrent callers cannot start
            // ShutdownAsync twice.
            return _fullyStopped = ShutdownAsync();
        }
    }

    /// <summary>
    /// Declines to stop while any client is registered or the upload manager still lists transfers;
    /// on false the out task is null and must not be awaited.
    /// </summary>
    internal bool TryBeginShutdown(out Task shutdown)
    {
        lock (_lifecycleGate)
        {
            if (_activeClients.Count != 0 || GetUploadManager().GetTransfers().Count != 0)
            {
                shutdown = null!;
                return false;
            }

            // The nested lock inside BeginShutdown is fine because Monitor locks are re-entrant on
            // the same thread.
            shutdown = BeginShutdown();
            return true;
        }
    }

    /// <summary>
    /// The finally block disposes the upload manager and the cancellation source even if an accept
    /// loop faulted; the source is disposed only after all loops have finished using its token.
    /// </summary>
    private async Task ShutdownAsync()
    {
        try
        {
            await Task.WhenAll(_acceptLoops).ConfigureAwait(false);
        }
        finally
        {
            await GetUploadManager().DisposeAsync().ConfigureAwait(false);
            _shutdown.Dispose();
        }
    }

    /// <summary>
    /// Waits at most two seconds for shutdown so disposal cannot hang.
    /// </summary>
    public void Dispose()
    {
        var shutdown = BeginShutdown();
        if (!shutdown.Wait(TimeSpan.FromSeconds(2)))
        {
            // If shutdown is still running, a continuation reads the task's exception so a later
            // fault is observed rather than left unobserved.
            shutdown.ContinueWith(
                static task => task.Exception,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Serves one request per connection: every path writes at most one response and returns, and
    /// the stream is disposed on exit.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken scope)
    {
        using var stream = client.GetStream();
        // Rejects peers without an IP endpoint or outside private ranges before any bytes are read
        // or a buffer is rented.
        if (client.Client.RemoteEndPoint is not IPEndPoint endpoint ||
            !LanBackupTransferProtocol.IsPrivateLanAddress(endpoint.Address))
        {
            await WriteJsonAsync(stream, 403, "仅接受局域网连接。", scope).ConfigureAwait(false);
            return;
        }

        // Rent may return a larger array, but ReadHeadAsync never uses more than
        // MaximumBufferedBodyBytes of it.
        var buffer = ArrayPool<byte>.Shared.Rent(MaximumBufferedBodyBytes);
        try
        {
            try
            {
                // Linked to scope so shutdown also cancels; the first ten seconds cover reading
                // the head only.
                using var operationTimeout = CancellationTokenSource.CreateLinkedTokenSource(scope);
                operationTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                var request = await ReadHeadAsync(stream, buffer, operationTimeout.Token).ConfigureAwait(false);
                if (!request.Headers.TryGetValue("Host", out var host) ||
                    !string.Equals(host, _expectedOrigin, StringComparison.OrdinalIgnoreCase))
                {
                    throw new HttpStatusException(403, "Host 不匹配。");
                }
                // The token is taken from a query parameter and checked on every request,
                // including page and status requests.
                if (!LanBackupTransferProtocol.Authenticate(GetSessionToken(),
                        request.Query.GetValueOrDefault(Localization.UiStrings.afx())))
                {
                    // Delays each failed authentication by 300 ms before answering 401.
                    await Task.Delay(300, scope).ConfigureAwait(false);
                    throw new HttpStatusException(401, Localization.UiStrings.Bkh());
                }

                // CancelAfter restarts the timer, giving body reads sixty seconds from this point;
                // responses are written with scope plus their own ten-second limit instead.
                operationTimeout.CancelAfter(TimeSpan.FromSeconds(60));
                await RouteAsync(stream, request, operationTimeout.Token, scope)
                    .ConfigureAwait(false);
            }
            catch (HttpStatusException ex)
            {
                await WriteJsonAsync(stream, ex.StatusCode, ex.Message, scope).ConfigureAwait(false);
            }
            catch (KeyNotFoundException)
            {
                await WriteJsonAsync(stream, 404, Localization.UiStrings.BkI(), scope).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                await WriteJsonAsync(stream, 400, Localization.UiStrings.Bki(), scope).ConfigureAwait(false);
            }
            catch (ArgumentException ex)
            {
                await WriteJsonAsync(stream, 400, ex.Message, scope).ConfigureAwait(false);
            }
            catch (InvalidDataException ex)
            {
                await WriteJsonAsync(stream, 422, ex.Message, scope).ConfigureAwait(false);
            }
            catch (LanUploadPausedException ex)
            {
                await WriteJsonAsync(stream, 423, ex.Message, scope).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex)
            {
                await WriteJsonAsync(stream, 409, ex.Message, scope).ConfigureAwait(false);
            }
            catch (IOException)
            {
                await WriteJsonAsync(stream, 507, "局域网传输存储不可用。", scope).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException)
            {
                await WriteJsonAsync(stream, 507, "局域网传输存储没有访问权限。", scope).ConfigureAwait(false);
            }
        }
        finally
        {
            // Cleared on return because the buffer held the request head, including the session
            // token.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    /// <summary>
    /// readToken limits body reads, token limits writes; any method and path not matched below
    /// falls through to 404.
    /// </summary>
    private async Task RouteAsync(NetworkStream stream, HttpRequest request,
        CancellationToken readToken, CancellationToken token)
    {
        var method = request.Method;
        var path = request.Path;
        if (method == "GET")
        {
            if (path == "/clone")
            {
                await WriteResponseAsync(stream, 200, Localization.UiStrings.BLC(), _html, token)
                    .ConfigureAwait(false);
                return;
            }

            if (path == "/status")
            {
                await WriteJsonAsync(stream, 200,
                        ToPayload(GetUploadManager().GetStatus(GetSessionId(request))), token)
                    .ConfigureAwait(false);
                return;
            }
        }
        else if (method == "POST")
        {
            if (path == "/senderTransfers")
            {
                // The body limit is checked before allocation, so an oversized Content-Length gets
                // 413 without reading.
                var body = await ReadBodyAsync(stream, request, MaximumJsonBodyBytes, readToken)
                    .ConfigureAwait(false);
                var init = JsonSerializer.Deserialize<InitSessionRequest>(body, JsonOptions)
                           ?? throw new HttpStatusException(400, "缺少传输请求。");
                var status = GetUploadManager().InitSession(
                    init.FileName, init.TotalBytes, init.ChunkSize,
                    init.ExpectedFileSha256, init.ResumeFromBytes);
                await WriteJsonAsync(stream, 200, ToPayload(status), token).ConfigureAwait(false);
                return;
            }

            if (path == "/complete")
            {
                var sessionId = GetSessionId(request);
                var body = await ReadBodyAsync(stream, request, MaximumJsonBodyBytes, readToken)
                    .ConfigureAwait(false);
                // An empty body means no hash, so null is passed and the check is left to
                // CompleteSession.
                var sha256 = body.Length == 0
                    ? null
                    : JsonSerializer.Deserialize<CompleteSessionRequest>(body, JsonOptions)?.Sha256;
                var snapshot = await GetUploadManager().CompleteSession(sessionId, sha256, token)
                    .ConfigureAwait(false);
                await WriteJsonAsync(stream, 200, ToPayload(snapshot), token).ConfigureAwait(false);
                return;
            }
        }
        else if (method == Localization.UiStrings.Bkz())
        {
            if (path == "/chunk")
            {
                var sessionId = GetSessionId(request);
                // NumberStyles.None rejects signs and whitespace, so "-1" or " 3" gives 400;
                // values above int.MaxValue also fail to parse.
                if (!int.TryParse(request.Query.GetValueOrDefault("index"),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var index))
                {
                    throw new HttpStatusException(400, "切片索引无效。");
                }

                // Chunks may be up to 8 × 1024 × 1024 = 8,388,608 bytes.
                var payload = await ReadBodyAsync(stream, request, 8 * 1024 * 1024, readToken)
                    .ConfigureAwait(false);
                try
                {
                    await GetUploadManager().WriteChunk(
                            sessionId, index, payload,
                            request.Headers.GetValueOrDefault(Localization.UiStrings.BLE()), readToken)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Wipes the chunk bytes whether or not WriteChunk succeeded.
                    CryptographicOperations.ZeroMemory(payload);
                }
                await WriteResponseAsync(stream, 204, Localization.UiStrings.ia(), ReadOnlyMemory<byte>.Empty, token)
                    .ConfigureAwait(false);
                return;
            }
        }

        throw new HttpStatusException(404, "未知手机传输端点。");
    }

    /// <summary>
    /// The status envelope pairs the transfer snapshot payload with the list of completed chunk
    /// indexes.
    /// </summary>
    private static object ToPayload(LanUploadStatus status) =>
        new StatusEnvelope<object, IReadOnlyList<int>>(ToPayload(status.Transfer), status.CompletedChunks);

    private static object ToPayload(LanUploadSnapshot snapshot) =>
        new SnapshotPayload<string, string, long, long, LanUploadState, double, long, string>(
            snapshot.UploadId, snapshot.FileName, snapshot.ReceivedBytes, snapshot.TotalBytes,
            snapshot.State, snapshot.ProgressPercent, snapshot.BytesPerSecond, snapshot.FileSha256);

    /// <summary>
    /// Requires a GUID in the exact format from UiStrings.Dp(); re-formatting it yields one
    /// canonical lowercase string whatever hex case the client sent.
    /// </summary>
    private static string GetSessionId(HttpRequest request)
    {
        if (!Guid.TryParseExact(request.Query.GetValueOrDefault(Localization.UiStrings.KK()),
                Localization.UiStrings.Dp(), out var sessionId))
        {
            throw new HttpStatusException(400, "缺少传输会话。");
        }

        return sessionId.ToString(Localization.UiStrings.Dp());
    }

    /// <summary>
    /// Reads until the blank line ending the head, then parses the request line, headers,
    /// Content-Length and query; bytes read past the head are returned as the start of the body.
    /// </summary>
    private static async Task<HttpRequest> ReadHeadAsync(NetworkStream stream, byte[] buffer,
        CancellationToken cancellationToken)
    {
        var total = 0;
        var headerEnd = -1;
        while (total < MaximumBufferedBodyBytes)
        {
            // Searching from three bytes before the old end finds a terminator split across reads;
            // with 10 bytes held, the search starts at offset 7.
            var searchStart = Math.Max(0, total - 3);
            var read = await stream.ReadAsync(
                    buffer.AsMemory(total, MaximumBufferedBodyBytes - total), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                // A peer closing before the head is complete raises EndOfStreamException.
                throw new EndOfStreamException();
            }

            total += read;
            var found = buffer.AsSpan(searchStart, total - searchStart).IndexOf("\r\n\r\n"u8);
            if (found >= 0)
            {
                headerEnd = searchStart + found;
                break;
            }
        }

        // Reached when 16384 bytes arrive with no blank line.
        if (headerEnd < 0)
        {
            throw new HttpStatusException(400, Localization.UiStrings.Bkk());
        }

        var lines = Encoding.ASCII.GetString(buffer, 0, headerEnd)
            .Split(Localization.UiStrings.hY(), StringSplitOptions.None);
        var requestLine = lines[0].Split(' ', StringSplitOptions.None);
        if (requestLine.Length != 3 || !requestLine[1].StartsWith('/') ||
            requestLine[2] != Localization.UiStrings.BkL())
        {
            throw new HttpStatusException(400, Localization.UiStrings.Bkl());
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            // Header lines without a name or repeated names are rejected; names compare
            // case-insensitively, so "host" and "Host" count as duplicates.
            if (colon <= 0 || !headers.TryAdd(line[..colon], line[(colon + 1)..].Trim()))
            {
                throw new HttpStatusException(400, Localization.UiStrings.BkM());
            }
        }

        var contentLength = 0;
        // && binds tighter than ||: this fails if the header named by Bkm() exists, or if the
        // length header exists but is not a plain non-negative int; with no length header,
        // contentLength stays 0.
        if (headers.ContainsKey(Localization.UiStrings.Bkm()) ||
            headers.TryGetValue(Localization.UiStrings.BkN(), out var lengthText) &&
            !int.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out contentLength))
        {
            throw new HttpStatusException(400, Localization.UiStrings.Bkn());
        }

        if (headers.ContainsKey(Localization.UiStrings.BkO()))
        {
            throw new HttpStatusException(417, Localization.UiStrings.Bko());
        }

        var target = requestLine[1].Split('?', 2, StringSplitOptions.None);
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        if (target.Length == 2)
        {
            foreach (var pair in target[1].Split('&', StringSplitOptions.None))
            {
                var parts = pair.Split('=', 2, StringSplitOptions.None);
                // Each query pair needs an '=' and a unique name; only values are URL-decoded,
                // names are compared as sent.
                if (parts.Length != 2 || !query.TryAdd(parts[0], WebUtility.UrlDecode(parts[1])))
                {
                    throw new HttpStatusException(400, Localization.UiStrings.BkP());
                }
            }
        }

        var bodyStart = headerEnd + 4;
        // Bytes already read beyond the declared length are refused, so a second request cannot
        // ride on the same read.
        if (total - bodyStart > contentLength)
        {
            throw new HttpStatusException(400, Localization.UiStrings.Bkp());
        }

        // Body is a slice of the pooled buffer and is only valid until HandleClientAsync returns
        // the buffer.
        return new HttpRequest(requestLine[0], target[0], query, headers, contentLength,
            buffer.AsMemory(bodyStart, total - bodyStart));
    }

    /// <summary>
    /// Copies the bytes that came with the head into a new array, then reads exactly the rest; for
    /// Content-Length 100 with 30 prefetched bytes it reads 70 more.
    /// </summary>
    private static async Task<byte[]> ReadBodyAsync(NetworkStream stream, HttpRequest request,
        int limit, CancellationToken cancellationToken)
    {
        if (request.ContentLength > limit)
        {
            throw new HttpStatusException(413, Localization.UiStrings.BkK());
        }

        var body = new byte[request.ContentLength];
        request.Body.CopyTo(body);
        await stream.ReadExactlyAsync(body.AsMemory(request.Body.Length), cancellationToken)
            .ConfigureAwait(false);
        return body;
    }

    /// <summary>
    /// Wraps a message string in a ValueEnvelope so errors share one JSON shape.
    /// </summary>
    private static Task WriteJsonAsync(NetworkStream stream, int status, string message,
        CancellationToken cancellationToken) =>
        WriteJsonAsync(stream, status, new ValueEnvelope<string>(message), cancellationToken);

    private static Task WriteJsonAsync(NetworkStream stream, int status, object payload,
        CancellationToken cancellationToken) =>
        WriteResponseAsync(stream, status, Localization.UiStrings.ia(),
            JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions), cancellationToken);

    /// <summary>
    /// Writes a status line, headers and optional body; codes missing from the table, such as 507,
    /// get the default reason text.
    /// </summary>
    private static async Task WriteResponseAsync(NetworkStream stream, int statusCode, string contentType,
        ReadOnlyMemory<byte> body, CancellationToken cancellationToken)
    {
        var reason = statusCode switch
        {
            200 => Localization.UiStrings.BkQ(),
            204 => Localization.UiStrings.Bkq(),
            400 => Localization.UiStrings.BkR(),
            401 => Localization.UiStrings.Bkr(),
            403 => Localization.UiStrings.BkS(),
            404 => Localization.UiStrings.Bks(),
            409 => Localization.UiStrings.BkT(),
            413 => Localization.UiStrings.Bkt(),
            417 => Localization.UiStrings.BkU(),
            422 => Localization.UiStrings.Bku(),
            423 => Localization.UiStrings.BkV(),
            _ => Localization.UiStrings.Bkv(),
        };
        // 204 responses carry no Content-Length header.
        var lengthHeader = statusCode != 204
            ? $"{Localization.UiStrings.BkW()}{body.Length}{Localization.UiStrings.hY()}"
            : string.Empty;
        var head = $"{Localization.UiStrings.Bkw()}{statusCode}{Localization.UiStrings.eY()}{reason}" +
                   $"{Localization.UiStrings.hY()}{lengthHeader}{Localization.UiStrings.BkX()}{contentType}" +
                   $"{Localization.UiStrings.Bkx()}" + Localization.UiStrings.BkY();

        using var writeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Ten seconds bound both writes together, on top of the caller's token.
        writeTimeout.CancelAfter(TimeSpan.FromSeconds(10));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), writeTimeout.Token).ConfigureAwait(false);
        if (!body.IsEmpty)
        {
            await stream.WriteAsync(body, writeTimeout.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names; enums are read and written as
    /// their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed record HttpRequest(
        string Method,
        string Path,
        Dictionary<string, string> Query,
        Dictionary<string, string> Headers,
        int ContentLength,
        ReadOnlyMemory<byte> Body);

    private sealed record InitSessionRequest(
        string FileName,
        long TotalBytes,
        int ChunkSize,
        string? ExpectedFileSha256,
        long? ResumeFromBytes);

    private sealed record CompleteSessionRequest(string? Sha256);

    /// <summary>
    /// Carries the HTTP status that HandleClientAsync writes, with the message as the JSON text.
    /// </summary>
    private sealed class HttpStatusException : Exception
    {
        public HttpStatusException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        internal int StatusCode { get; }
    }
}
