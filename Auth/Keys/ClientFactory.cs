/*
 * Builds feed clients from a handler factory and an optional request attestor. Each CreateProvider
 * call asks the factory for a fresh handler and wraps it in a FetchClient that owns and disposes
 * it. The default configuration pairs a cookie-free handler with CookieStateProvider, so the
 * client's cookie checks pass for it.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Auth.Keys
{
    internal sealed class ClientFactory : App.Records.IProviderFactory
    {
        private readonly Func<HttpMessageHandler?> handlerFactory;
        private readonly App.Records.IRequestFactory? requestFactory;

        /// <summary>
        /// The default handler has UseCookies false and a new, empty container, so the default
        /// attestor reports an unused state and requests can proceed.
        /// </summary>
        internal ClientFactory()
        {
            this.handlerFactory = CreateDefaultHandler;
            this.requestFactory = new CookieStateProvider();
        }

        /// <summary>
        /// No attestor is set here, so clients skip the cookie-state checks entirely.
        /// </summary>
        internal ClientFactory(Func<HttpMessageHandler?> handlerFactory)
        {
            this.handlerFactory = handlerFactory ?? throw new ArgumentNullException(nameof(handlerFactory));
        }

        internal ClientFactory(Func<HttpMessageHandler?> handlerFactory, App.Records.IRequestFactory requestFactory)
        {
            this.handlerFactory = handlerFactory ?? throw new ArgumentNullException(nameof(handlerFactory));
            this.requestFactory = requestFactory ?? throw new ArgumentNullException(nameof(requestFactory));
        }

        /// <summary>
        /// A null handler from the factory throws InvalidOperationException instead of building a
        /// client.
        /// </summary>
        public App.Records.IFeedClient CreateProvider()
            => new FetchClient(this.handlerFactory() ?? throw new InvalidOperationException(), this.requestFactory);

        /// <summary>
        /// Redirects, decompression, cookies and credentials are all disabled, and certificate
        /// revocation is checked.
        /// </summary>
        private static HttpMessageHandler CreateDefaultHandler()
            => new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None,
                CookieContainer = new CookieContainer(),
                UseCookies = false,
                UseDefaultCredentials = false,
                Credentials = null,
                CheckCertificateRevocationList = true
            };
    }
}
