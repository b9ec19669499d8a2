/*
 * Talks to a phone's local backup-sharing HTTP service: it reads device information, lists the
 * backup packages offered, and copies one package into a stream the caller supplies. The
 * constructor validates the base address and resolves every endpoint URI once, checking that each
 * stays on the same scheme, host and port. Later calls only reuse those stored URIs and the shared
 * HttpClient. A download enforces the byte limit and any declared Content-Length while copying,
 * and accepts at most one well-formed checksum header.
 */
using System.Linq;
using System.Text.Json;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Vivo;

/// <summary>
/// Live discovery and package download client for the official VIVO EasyShare local API.
/// This client intentionally does not restore data or control the device.
/// </summary>
public sealed partial class VivoEasyShareClient : IDisposable
{
    /// <summary>
    /// 64 GiB, used when the caller gives no limit.
    /// </summary>
    private const long DefaultMaximumTransferBytes = 64L * 1024 * 1024 * 1024;
    /// <summary>
    /// Web defaults match JSON property names case-insensitively and use camelCase naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly HttpClient httpClient;
    /// <summary>
    /// True only when this instance created the client, so Dispose leaves a caller's client alone.
    /// </summary>
    private readonly bool ownsHttpClient;
    private readonly Uri deviceInfoUri;
    private readonly Uri backupTargetsUri;
    private readonly Uri downloadPrefixUri;
    private readonly string checksumHeader;
    private readonly long maximumTransferBytes;

    /// <summary>
    /// Builds its own client with redirects and proxies turned off and no timeout, so long
    /// transfers end only by completion, failure or cancellation.
    /// </summary>
    public VivoEasyShareClient(
        Uri baseUri,
        VivoEasyShareEndpoints? endpoints = null,
        long maxTransferBytes = DefaultMaximumTransferBytes)
        : this(
            baseUri,
            endpoints,
            maxTransferBytes,
            () => new HttpClient(
                new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
                { Timeout = Timeout.InfiniteTimeSpan },
            ownsHttpClient: true)
    {
    }

    /// <summary>
    /// All validation and URI resolution happen before createHttpClient runs, so invalid arguments
    /// throw before any HttpClient exists.
    /// </summary>
    private VivoEasyShareClient(
        Uri baseUri,
        VivoEasyShareEndpoints? endpoints,
        long maxTransferBytes,
        Func<HttpClient> createHttpClient,
        bool ownsHttpClient)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxTransferBytes);
        // The base must be absolute http or https with a host, and must carry no user info, query
        // or fragment.
        if (!baseUri.IsAbsoluteUri || (baseUri.Scheme != Uri.UriSchemeHttp &&
            baseUri.Scheme != Uri.UriSchemeHttps) || baseUri.Host.Length == 0 ||
            baseUri.UserInfo.Length != 0 || baseUri.Query.Length != 0 ||
            baseUri.Fragment.Length != 0)
        {
            throw new ArgumentException(
                "base URI must be an absolute bare HTTP/HTTPS endpoint or path.",
                nameof(baseUri));
        }

        var normalizedBase = new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/");
        endpoints ??= new VivoEasyShareEndpoints(
            "v1/device/info",
            "v1/backup/targets",
            "v1/backups/",
            "info-sha256");
        deviceInfoUri = ResolveSameOrigin(normalizedBase, endpoints.DeviceInfoPath);
        backupTargetsUri = ResolveSameOrigin(normalizedBase, endpoints.BackupTargetsPath);
        var downloadPrefix = ResolveSameOrigin(normalizedBase, endpoints.DownloadPathPrefix);
        // Without the trailing slash, resolving a package ID would replace the last segment rather
        // than append to it. For example, "…/backups/" plus "abc" gives "…/backups/abc".
        downloadPrefixUri = new Uri(downloadPrefix.AbsoluteUri.TrimEnd('/') + "/");
        // The header name may contain only ASCII letters, digits and hyphens.
        if (string.IsNullOrWhiteSpace(endpoints.Sha256Header) ||
            endpoints.Sha256Header.Any(static c => !char.IsAsciiLetterOrDigit(c) &&
                c != '-'))
        {
            throw new ArgumentException(
                "SHA-256 header name must contain only HTTP field-name characters.",
                nameof(endpoints));
        }
        checksumHeader = endpoints.Sha256Header;
        maximumTransferBytes = maxTransferBytes;
        httpClient = createHttpClient();
        this.ownsHttpClient = ownsHttpClient;
    }

    /// <summary>Probe the device-info endpoint and return normalized metadata.</summary>
    public Task<VivoEasyShareDeviceInfo> ProbeDeviceAsync(
        CancellationToken cancellationToken = default) =>
        GetJsonAsync<VivoEasyShareDeviceInfo>(deviceInfoUri, cancellationToken);

    /// <summary>Enumerate device-advertised, ready package IDs.</summary>
    public async Task<IReadOnlyList<VivoEasyShareBackupTarget>> ListBackupTargetsAsync(
        CancellationToken cancellationToken = default)
    {
        var targets = await GetJsonAsync<VivoEasyShareBackupTarget[]>(
            backupTargetsUri, cancellationToken).ConfigureAwait(false);
        // A single null entry or blank ID rejects the whole list rather than silently dropping
        // entries.
        if (targets.Any(static target => target is null ||
            string.IsNullOrWhiteSpace(target.PackageId)))
        {
            throw new VivoEasyShareException(
                "target list contained a null or empty package ID.");
        }
        return Array.AsReadOnly(targets);
    }

    /// <summary>
    /// Download an advertised package into caller-owned storage without touching the device.
    /// Original ZIP bytes are preserved; raw checksums are taken from the
    /// SHA-256 response header when the device exposes one.
    /// </summary>
    public async Task<VivoBackupDownload> DownloadBackupPackageAsync(
        string packageId, Stream destination, IProgress<VivoTransferProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // "." and ".." are rejected because they would resolve to the prefix itself or its parent.
        // Other dots are allowed, as in "a.zip".
        if (string.IsNullOrEmpty(packageId) || packageId is "." or ".." ||
            packageId.Any(static c => !char.IsAsciiLetterOrDigit(c)
                && c != '-' && c != '.' && c != '_'))
        {
            throw new ArgumentException("invalid package ID.", nameof(packageId));
        }
        ArgumentNullException.ThrowIfNull(destination);
        using var response = await SendAsync(
            new Uri(downloadPrefixUri, packageId), cancellationToken).ConfigureAwait(false);
        long? expectedBytes = response.Content.Headers.ContentLength;
        // When Content-Length is absent, the lifted comparison is false, and the limit is enforced
        // only while copying.
        if (expectedBytes > maximumTransferBytes)
            throw new VivoEasyShareException("package exceeds the configured safety limit.");
        string? sha256 = null;
        if (response.Headers.TryGetValues(checksumHeader, out var values))
        {
            var headerValues = values.ToArray();
            // Several values, or a value that is not 64 hex digits, fail the download before any
            // bytes are written.
            if (headerValues.Length != 1 || !IsValidSha256(headerValues[0]))
            {
                throw new VivoEasyShareException("malformed packed-ZIP checksum header.");
            }
            sha256 = headerValues[0];
        }
        await using var source = await ReadBodyAsync(response, cancellationToken).ConfigureAwait(false);
        var buffer = new byte[64 * 1024];
        long total = 0;
        while (true)
        {
            int read;
            try
            {
                read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpIOException ex) when (ex.HttpRequestError ==
                HttpRequestError.ResponseEnded)
            {
                throw new VivoEasyShareException("response ended before the full package");
            }
            catch (IOException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new VivoEasyShareException(expectedBytes is not null
                    ? "response ended before the full package"
                    : "download stream failed before completion");
            }
            catch (HttpRequestException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new VivoEasyShareException("download stream failed before completion");
            }
            if (read == 0) break;
            // Comparing against the remaining allowance avoids overflow in total + read. For
            // example, with a limit of 100 and a total of 90, a read of 20 exceeds the remaining
            // 10 and throws.
            if (read > maximumTransferBytes - total)
                throw new VivoEasyShareException("package exceeds the configured safety limit.");
            // Rejects a body that runs past its declared Content-Length, even though the later
            // equality check would also catch it.
            if (expectedBytes is not null && read > expectedBytes.Value - total)
                throw new VivoEasyShareException("response ended before the full package");
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                .ConfigureAwait(false);
            total += read;
            // Reported after each write, so progress never counts bytes that were not stored.
            progress?.Report(new VivoTransferProgress(total, expectedBytes));
        }
        // Catches a stream that ended cleanly but shorter than declared.
        if (expectedBytes is not null && total != expectedBytes.Value)
        {
            throw new VivoEasyShareException("response ended before the full package");
        }
        // The checksum is only format-checked here. It is returned as the header text, or null
        // when the header was absent.
        return new VivoBackupDownload(total, sha256);
    }

    private static Uri ResolveSameOrigin(Uri baseUri, string path)
    {
        // Rejects a "//" prefix (host change), ':' (an absolute scheme), backslashes, query or
        // fragment markers and control characters. It then requires the resolved URI to have the
        // base's scheme, host and port.
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith("//", StringComparison.Ordinal) ||
            path.IndexOfAny([':', '\\', '?', '#']) >= 0 ||
            path.Any(char.IsControl) || !Uri.TryCreate(baseUri, path, out var uri) ||
            !string.Equals(baseUri.GetLeftPart(UriPartial.Authority),
                uri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "endpoint resolves outside the configured origin.", nameof(path));
        }
        return uri;
    }

    /// <summary>
    /// Accepts hex digits in either case.
    /// </summary>
    internal static bool IsValidSha256(string value) =>
        value.Length == 64 && value.All(Uri.IsHexDigit);

    private static HttpClient CreateWithoutRedirects(HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Turns off automatic redirects on the two handler types it recognises. The handler is not
        // disposed with the client, so it stays owned by the caller.
        if (handler is HttpClientHandler client && client.AllowAutoRedirect)
            client.AllowAutoRedirect = false;
        if (handler is SocketsHttpHandler sockets && sockets.AllowAutoRedirect)
            sockets.AllowAutoRedirect = false;
        return new HttpClient(handler, disposeHandler: false)
            { Timeout = Timeout.InfiniteTimeSpan };
    }

    public void Dispose()
    {
        // Only a client created by this instance is disposed.
        if (ownsHttpClient) httpClient.Dispose();
    }
}
