/*
 * Exposes one shared KefuClient for opening a support chat. The constructor normalizes a base URL,
 * falling back to AuthClient.ResolveBaseUrl when none is given, and the instance members forward
 * to that client. BuildChatUrl and BuildSanitizedContext are static, so they work without touching
 * Instance.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Recovery.Core.Services;

namespace WeChatDecrypt.Desktop.Services
{
    /// <summary>
    /// Thin desktop-side wrapper around <see cref="KefuClient"/>. Kept so the
    /// WPF app can call into the shared客服 client through a singleton without
    /// having to thread HttpClient / base URL plumbing through every view.
    /// </summary>
    public sealed class KefuService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds the instance once, on the first
        /// read of Instance, with a null base URL and HttpClient.
        /// </summary>
        private static readonly Lazy<KefuService> Lazy = new(() => new KefuService());
        public static KefuService Instance => Lazy.Value;

        private readonly KefuClient _client;

        public KefuService(string baseUrl = null, HttpClient httpClient = null)
        {
            _client = new KefuClient(
                KefuClient.NormalizePortalRootUrl(baseUrl ?? AuthClient.ResolveBaseUrl()),
                httpClient);
        }

        public string BaseUrl => _client.BaseUrl;

        public Task<KefuLaunchConfig> FetchLaunchConfigAsync(string accessToken = null, CancellationToken ct = default)
        {
            return _client.FetchLaunchConfigAsync(accessToken, ct);
        }

        public static string BuildChatUrl(KefuLaunchConfig config, KefuClientContext clientContext = null, string locale = "zh-CN", bool hideHeader = true)
        {
            return KefuClient.BuildChatUrl(config, clientContext, locale, hideHeader);
        }

        public static KefuClientContext BuildSanitizedContext(string membershipTier = null, string lastErrorCode = null)
        {
            var version = string.Empty;
            // Each probe is wrapped separately, so a failure leaves only that field empty rather
            // than failing the whole context.
            try { version = typeof(KefuService).Assembly.GetName().Version?.ToString() ?? string.Empty; }
            catch (Exception) { }

            var os = string.Empty;
            try { os = RuntimeInformation.OSDescription?.Trim() ?? string.Empty; }
            catch (Exception) { }

            // Null arguments become empty strings, so every field passed to the context is
            // non-null.
            return new KefuClientContext(
                version,
                os,
                membershipTier ?? string.Empty,
                lastErrorCode ?? string.Empty);
        }
    }
}
