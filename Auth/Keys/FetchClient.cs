/*
 * Fetches one HTTPS resource and returns its media type and body, or a failure carrying a
 * localized message. The URI is validated first. When an attestor is configured, cookie state is
 * checked before sending and again after the body is read. The body is streamed in 80 KiB chunks
 * and capped at MaxContentLength, whether or not a length is declared. DisposeAsync disposes the
 * HttpClient, which also disposes the handler, and later fetches fail validation.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Auth.Keys
{
    internal sealed class FetchClient : App.Records.IFeedClient, IAsyncDisposable
    {
        /// <summary>
        /// 16,777,216 bytes, which is 16 MiB.
        /// </summary>
        internal const int MaxContentLength = 16_777_216;
        private readonly HttpMessageHandler handler;
        private readonly HttpClient httpClient;
        private readonly App.Records.IRequestFactory? attestor;
        /// <summary>
        /// 0 while usable, 1 after DisposeAsync; written atomically and read with Volatile.Read.
        /// </summary>
        private int disposed;

        internal FetchClient(HttpMessageHandler handler)
            : this(handler, null) { }

        internal FetchClient(HttpMessageHandler handler, App.Records.IRequestFactory? isolationAttestor)
        {
            this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
            this.attestor = isolationAttestor;
            // With an infinite timeout, the cancellation token is the only way to stop a hung
            // request.
            this.httpClient = new HttpClient(handler, disposeHandler: true)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
        }

        public async Task<global::Acceptance.ResolutionResult<App.Records.ContentSnapshot?>> FetchFeedAsync(Uri uri, CancellationToken cancellationToken)
        {
            // Rejects a null or relative URI, any non-HTTPS scheme, an explicit non-default port,
            // embedded user info, or a disposed client.
            if (uri is null || !uri.IsAbsoluteUri || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo) || Volatile.Read(in this.disposed) != 0)
            {
                return Failure(Localization.UiStrings.afG());
            }

            try
            {
                using HttpRequestMessage request = new(HttpMethod.Get, uri);
                // With an attestor, a null state or any state that is not fully unused fails
                // before anything is sent.
                App.Records.CookieState? observedTransport = this.attestor?.SendRequest(this.handler, request);
                if (this.attestor is not null && observedTransport?.IsUnused() != true)
                {
                    return Failure(Localization.UiStrings.afG());
                }
                // ResponseHeadersRead lets the length and type checks run before any body bytes
                // are buffered.
                using (HttpResponseMessage response = await this.httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // Non-success responses keep the status code in the error info.
                        return new global::Acceptance.ResolutionResult<App.Records.ContentSnapshot?>(false, null, new global::Acceptance.ErrorInfo(Localization.UiStrings.BrS(), response.StatusCode, default));
                    }

                    long? declaredLength = response.Content.Headers.ContentLength;
                    // A missing Content-Length passes here; the read loop still enforces the cap.
                    if (declaredLength is < 0 or > MaxContentLength)
                    {
                        return Failure(Localization.UiStrings.Brh());
                    }

                    string? contentType = response.Content.Headers.ContentType?.MediaType;
                    if (string.IsNullOrWhiteSpace(contentType))
                    {
                        return Failure(Localization.UiStrings.BrH());
                    }

                    // The buffer is presized only when a valid length was declared.
                    await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    using MemoryStream buffer = declaredLength is >= 0 and <= MaxContentLength
                        ? new MemoryStream((int)declaredLength.Value)
                        : new MemoryStream();
                    byte[] chunk = new byte[81920];
                    int total = 0;
                    for (; ; )
                    {
                        // Reads stop one byte past the cap so overflow is detectable: at total
                        // 16,777,200 the next read asks for at most 17 bytes, and reaching
                        // 16,777,217 fails.
                        int remaining = MaxContentLength + 1 - total;
                        int read = await stream.ReadAsync(chunk.AsMemory(0, Math.Min(chunk.Length, remaining)), cancellationToken).ConfigureAwait(false);
                        if (read == 0)
                        {
                            break;
                        }

                        total += read;
                        if (total > MaxContentLength)
                        {
                            return Failure(Localization.UiStrings.Brh());
                        }

                        buffer.Write(chunk, 0, read);
                    }

                    // A second check catches cookie state that changed during the transfer; this
                    // final state goes into the snapshot.
                    App.Records.CookieState? finalTransport = this.attestor?.SendRequest(this.handler, request);
                    if (this.attestor is not null && finalTransport?.IsUnused() != true)
                    {
                        return Failure(Localization.UiStrings.afG());
                    }
                    return new global::Acceptance.ResolutionResult<App.Records.ContentSnapshot?>(true, new App.Records.ContentSnapshot(contentType, buffer.ToArray(), finalTransport), null);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation gets its own message; every other exception below maps to the same
                // transport message.
                return Failure(Localization.UiStrings.ajY());
            }
            catch (HttpRequestException)
            {
                return Failure(Localization.UiStrings.BrS());
            }
            catch (IOException)
            {
                return Failure(Localization.UiStrings.BrS());
            }
            catch (ObjectDisposedException)
            {
                return Failure(Localization.UiStrings.BrS());
            }
            catch
            {
                return Failure(Localization.UiStrings.BrS());
            }
        }

        public ValueTask DisposeAsync()
        {
            // Exchange makes sure only the first call disposes the client.
            if (Interlocked.Exchange(ref this.disposed, 1) == 0)
            {
                this.httpClient.Dispose();
            }
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Failures carry only a message, with no status code.
        /// </summary>
        private static global::Acceptance.ResolutionResult<App.Records.ContentSnapshot?> Failure(string message)
            => new(false, null, new global::Acceptance.ErrorInfo(message));
    }
}
