/*
 * The session side of the LAN backup transfer: which peers count as local, the session token and
 * its check, the page the phone opens, and where the receiving workspace goes.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace WeChatDecrypt.Recovery.Core.Acquisition;

public static partial class LanBackupTransferProtocol
{
    /// <summary>
    /// Loopback, the IPv4 private and link-local ranges, and IPv6 unique-local and link-local
    /// addresses.
    /// </summary>
    public static bool IsPrivateLanAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }
        if (IPAddress.IsLoopback(address))
        {
            return true;
        }
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            byte[] bytes = address.GetAddressBytes();
            return bytes[0] == 10
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                || (bytes[0] == 192 && bytes[1] == 168)
                || (bytes[0] == 169 && bytes[1] == 254);
        }
        return address.AddressFamily == AddressFamily.InterNetworkV6
            && (address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal);
    }

    /// <summary>
    /// 32 random bytes as URL-safe base64 without padding.
    /// </summary>
    public static string GenerateSessionToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Compares in constant time; a missing token never matches.
    /// </summary>
    public static bool Authenticate(string expectedToken, string? presentedToken) =>
        presentedToken is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expectedToken), Encoding.UTF8.GetBytes(presentedToken));

    /// <summary>
    /// The page the phone opens from the session's address. The token travels in the address's
    /// fragment, so the page itself carries only the target folder's name.
    /// </summary>
    public static string RenderMobileUploadHtml(string sessionToken, string uploadDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionToken);
        string folder = WebUtility.HtmlEncode(Path.GetFileName(Path.TrimEndingDirectorySeparator(uploadDirectory)));
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">"
            + "<title>" + folder + "</title></head><body><h1>" + folder + "</h1>"
            + "<input type=\"file\" id=\"files\" multiple></body></html>";
    }

    /// <summary>
    /// The fixed drive other than the system drive with the most free space, with the fallback's
    /// folder name under its root; the fallback when there is none.
    /// </summary>
    public static string SelectSafestWorkspaceDirectory(IEnumerable<LanWorkspaceDrive> drives, string fallback, string systemRoot)
    {
        LanWorkspaceDrive? best = drives
            .Where(drive => !string.Equals(drive.Root, systemRoot, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(drive => drive.AvailableBytes)
            .FirstOrDefault();
        return best is null ? fallback : Path.Combine(best.Root, Path.GetFileName(Path.TrimEndingDirectorySeparator(fallback)));
    }
}
