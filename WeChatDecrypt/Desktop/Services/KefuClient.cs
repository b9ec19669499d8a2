using System.Net.Http.Headers;
using System.Text.Json;
using WeChatDecrypt.Recovery.Core.Services;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Client of the customer-service portal: reads the chat launch settings and builds the chat page
/// address. The portal's root address comes from the caller (the sign-in server setting).
/// </summary>
public sealed class KefuClient
{
    public const string LaunchConfigPath = "/api/kefu/launch-config";

    private readonly HttpClient httpClient;

    public KefuClient(string baseUrl, HttpClient? httpClient = null)
    {
        BaseUrl = NormalizePortalRootUrl(baseUrl);
        this.httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Trims the address and its trailing slashes; anything but an absolute http or https
    /// address is refused.
    /// </summary>
    public static string NormalizePortalRootUrl(string? url)
    {
        var value = (url ?? string.Empty).Trim().TrimEnd('/');
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("客服地址必须是 http 或 https 绝对地址", nameof(url));
        return value;
    }

    /// <summary>
    /// A failed request or an unreadable answer gives a config with Success false and the reason.
    /// </summary>
    public async Task<KefuLaunchConfig> FetchLaunchConfigAsync(string? accessToken, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + LaunchConfigPath);
            if (!string.IsNullOrWhiteSpace(accessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new KefuLaunchConfig { ErrorMessage = $"HTTP {(int)response.StatusCode}" };
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            KefuSignedIdentity? identity = null;
            if (root.TryGetProperty("identity", out var identityElement) && identityElement.ValueKind == JsonValueKind.Object)
                identity = new KefuSignedIdentity(Text(identityElement, "payload"), Text(identityElement, "signature"));
            var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            if (root.TryGetProperty("attributes", out var attributeElement) && attributeElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in attributeElement.EnumerateObject())
                    attributes[property.Name] = property.Value.ToString();
            }
            return new KefuLaunchConfig
            {
                Success = root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True,
                Enabled = root.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.True,
                Server = Text(root, "server"),
                PublicKey = Text(root, "publicKey"),
                H5Url = Text(root, "h5Url"),
                ThemeColor = Text(root, "themeColor"),
                KefuWechat = Text(root, "kefuWechat"),
                Identity = identity,
                Name = Text(root, "name"),
                Attributes = attributes,
                ErrorMessage = Text(root, "errorMessage"),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new KefuLaunchConfig { ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// The chat page address: the config's H5 address with the locale, the header flag, the
    /// signed identity and the sanitised client summary as query parameters.
    /// </summary>
    public static string BuildChatUrl(KefuLaunchConfig config, KefuClientContext? clientContext = null, string locale = "zh-CN", bool hideHeader = true)
    {
        ArgumentNullException.ThrowIfNull(config);
        var query = new List<KeyValuePair<string, string>>
        {
            new("locale", locale),
            new("hideHeader", hideHeader ? "1" : "0"),
        };
        if (config.Identity is { } identity)
        {
            query.Add(new("payload", identity.Payload));
            query.Add(new("signature", identity.Signature));
        }
        if (clientContext is not null)
            query.AddRange(clientContext.ToSanitizedDictionary());
        var separator = config.H5Url.Contains('?') ? "&" : "?";
        return config.H5Url + separator + string.Join("&", query.Select(static pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
    }

    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
}
