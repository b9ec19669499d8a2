/*
 * Holds cookie-related transport state observed for one request, as reported by the request
 * attestor.
 */
namespace App.Records
{
    internal sealed record CookieState(
        bool IsEnabled,
        bool UseCookies,
        int CookieCount,
        bool HasCookieHeader)
    {
        /// <summary>
        /// True only when all four hold: enabled, cookies off, zero stored cookies, no cookie
        /// header.
        /// </summary>
        internal bool IsUnused()
            => this.IsEnabled && !this.UseCookies && this.CookieCount == 0 && !this.HasCookieHeader;

        internal int GetCount()
            => this.CookieCount;
    }
}
