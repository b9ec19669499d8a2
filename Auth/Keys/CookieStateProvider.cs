/*
 * Reports the cookie state of a handler and request pair for FetchClient, which calls it before
 * sending and again after reading the body. Only an HttpClientHandler or an IStateReader handler
 * yields a CookieState. For any other handler the result is null, which FetchClient treats as a
 * failed check.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Auth.Keys
{
    /// <summary>Default public-cookie transport attestor; deliberately observes no cookie/session identifiers.</summary>
    internal sealed class CookieStateProvider : App.Records.IRequestFactory
    {
        public App.Records.CookieState? SendRequest(HttpMessageHandler handler, HttpRequestMessage request)
        {
            ArgumentNullException.ThrowIfNull(handler);
            ArgumentNullException.ThrowIfNull(request);
            bool useCookies;
            int cookieCount;
            // For IStateReader handlers, IsReady stands in for UseCookies and GetState for the
            // cookie count.
            switch (handler)
            {
                case HttpClientHandler clientHandler:
                    useCookies = clientHandler.UseCookies;
                    cookieCount = clientHandler.CookieContainer.Count;
                    break;
                case App.Records.IStateReader stateReader:
                    useCookies = stateReader.IsReady();
                    cookieCount = stateReader.GetState();
                    break;
                default:
                    return null;
            }
            // IsEnabled is always true here; the header check looks up the name from UiStrings.BrJ
            // on the request's own headers.
            return new App.Records.CookieState(
                IsEnabled: true,
                UseCookies: useCookies,
                CookieCount: cookieCount,
                HasCookieHeader: request.Headers.Contains(Localization.UiStrings.BrJ()));
        }
    }
}
