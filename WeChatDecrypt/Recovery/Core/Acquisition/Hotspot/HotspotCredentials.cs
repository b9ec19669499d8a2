/*
 * The hotspot's SSID, WPA2 passphrase, upload port and gateway address; CreateRandom makes a
 * fresh SSID and passphrase from a cryptographic random source.
 */
using System.Security.Cryptography;
using System.Text;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Hotspot;

public sealed record HotspotCredentials(string Ssid, string Passphrase, int Port, string? GatewayIp)
{
    private const string PassphraseAlphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static HotspotCredentials CreateRandom(int port, string? gatewayIpHint)
    {
        if (port is <= 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        var ssid = "WCD-" + RandomNumberGenerator.GetHexString(6);
        var passphrase = RandomNumberGenerator.GetString(PassphraseAlphabet, 16);
        return new HotspotCredentials(ssid, passphrase, port, gatewayIpHint);
    }
}

/// <summary>One audited step of a hotspot session.</summary>
public sealed record HotspotAuditEvent(DateTimeOffset TimestampUtc, string Event, string Note);

/// <summary>Which QR payload the phone scans to join the hotspot.</summary>
public enum HotspotVendorQrMode
{
    /// <summary>The standard Wi-Fi onboarding text that the Android camera reads.</summary>
    StandardWifi,
}

/// <summary>Outcome of one host-side hotspot step.</summary>
public sealed record HotspotBridgeResult(bool Succeeded, string Message, string? GatewayIp = null);

/// <summary>
/// The host side of a hotspot session: the firewall rule for the upload port and the mobile
/// hotspot itself (Windows tethering).
/// </summary>
public interface IHotspotHostBridge
{
    string? GatewayIpHint { get; }

    Task<HotspotBridgeResult> EnsureFirewallRuleAsync(int port, CancellationToken cancellationToken);

    Task<HotspotBridgeResult> RemoveFirewallRuleAsync(int port, CancellationToken cancellationToken);

    Task<HotspotBridgeResult> StartTetheringAsync(HotspotCredentials credentials, CancellationToken cancellationToken);

    Task<HotspotBridgeResult> StopTetheringAsync(CancellationToken cancellationToken);

    Task<HotspotBridgeResult> TryGetHotspotGatewayIpAsync(CancellationToken cancellationToken);
}

/// <summary>Builds the QR text for a hotspot session.</summary>
public static class HotspotQrPayloadBuilder
{
    public static string Build(HotspotCredentials credentials, HotspotVendorQrMode mode)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        if (string.IsNullOrWhiteSpace(credentials.Ssid) || credentials.Passphrase is null
            || credentials.Passphrase.Length is < 8 or > 63)
        {
            throw new ArgumentException("The hotspot SSID or passphrase is not valid for WPA2.", nameof(credentials));
        }

        var payload = mode switch
        {
            HotspotVendorQrMode.StandardWifi =>
                "WIFI:T:WPA;S:" + Escape(credentials.Ssid) + ";P:" + Escape(credentials.Passphrase) + ";H:false;;",
            _ => throw new ArgumentException("Unknown QR mode.", nameof(mode)),
        };
        if (Encoding.UTF8.GetByteCount(payload) > QrCodeMatrixGenerator.MaximumPayloadBytes)
        {
            throw new ArgumentException("The hotspot QR payload is too long.", nameof(credentials));
        }

        return payload;
    }

    public static string VendorDisplayName(HotspotVendorQrMode mode) => mode switch
    {
        HotspotVendorQrMode.StandardWifi => "Wi-Fi",
        _ => mode.ToString(),
    };

    // The Wi-Fi QR text escapes \ ; , : and " with a backslash.
    private static string Escape(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (character is '\\' or ';' or ',' or ':' or '"')
            {
                builder.Append('\\');
            }

            builder.Append(character);
        }

        return builder.ToString();
    }
}
