/*
 * Default relative API paths and the SHA-256 response header name; each one can be overridden
 * through the record constructor.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.Vivo;

public sealed record VivoEasyShareEndpoints(
    string DeviceInfoPath = "api/v1/device/info",
    string BackupTargetsPath = "api/v1/backup/targets",
    string DownloadPathPrefix = "api/v1/backup/download/",
    string Sha256Header = "X-Backup-SHA256")
{
    /// <summary>
    /// Returns VivoEasySharePortalV2Profile.Default on every read.
    /// </summary>
    public static VivoEasySharePortalV2Profile EasySharePortalV2 => VivoEasySharePortalV2Profile.Default;
}
