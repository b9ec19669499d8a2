using System.Security.Cryptography;
using System.Text.Json;
using Records;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Paths of the sign-in and membership server's endpoints, relative to its base address.
/// </summary>
internal static class CommercialEndpointRegistry
{
    public const string AuthenticationPath = "/api/auth/login";
    public const string RefreshPath = "/api/auth/refresh";
    public const string HeartbeatPath = "/api/auth/heartbeat";
    public const string MembershipPath = "/api/membership";
    public const string ShortDeliveryTokenPath = "/api/delivery/token";
    public const string RedeemPath = "/api/redeem";

    public static string DeliveryOperationPath(string operation) => "/api/delivery/" + operation;
}

/// <summary>
/// The optional commercial.json beside the executable that names the sign-in server.
/// </summary>
internal static class ProductCommercialConfig
{
    public const string FileName = "commercial.json";
    public const string RootPropertyName = "commercial";
    public const string DefaultAuthServerPropertyName = "authServer";
}

internal static class ProductCreditActions
{
    /// <summary>The credit balance shown to the user.</summary>
    public const string VisibleBalanceAction = "general";
}

internal static class CommercialApiFieldNames
{
    public const string MachineFingerprintHash = "machineFingerprintHash";
    public const string Module = "module";
}

/// <summary>
/// Phases of a pending delivery redeem.
/// </summary>
internal static class DeliveryPhases
{
    public const string Started = "started";
    public const string CredentialsTranslated = "credentials-translated";
}

/// <summary>
/// Keeps the sign-in session in one file, encrypted for the current Windows user (DPAPI).
/// </summary>
internal sealed class DpapiAuthTokenStore : IAuthTokenStore
{
    private readonly string path;

    public DpapiAuthTokenStore(string path) => this.path = path;

    /// <summary>
    /// A missing, unreadable or foreign file gives no session (null).
    /// </summary>
    public AuthSession Load()
    {
        try
        {
            if (!File.Exists(path))
                return null!;
            return JsonSerializer.Deserialize<AuthSession>(Unprotect(File.ReadAllBytes(path)))!;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or PlatformNotSupportedException)
        {
            return null!;
        }
    }

    public void Save(AuthSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var protectedBytes = Protect(JsonSerializer.SerializeToUtf8Bytes(session));
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, protectedBytes);
        File.Move(temp, path, overwrite: true);
    }

    // DPAPI stays in these two methods, so reading a missing file never loads it.
    private static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    private static byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    public void Clear()
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}
