using System.Security.Cryptography;
using System.Text;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Folder names of the program's own data.
/// </summary>
internal static class AppPaths
{
    /// <summary>Folder of the databases that a PC recovery writes, under the data directory.</summary>
    public const string RecoveryDatabases = "RecoveryDatabases";

    /// <summary>Where registries go when their path has no parent folder.</summary>
    public static string FallbackRoot => Records.DataPaths.GetDataDirectory();
}

/// <summary>
/// Folder and file names inside an iOS WeChat account root.
/// </summary>
internal static class WeChatPaths
{
    public const string MessageFolderName = "Message";
    public const string HladnsFolderName = "hladns";
    public const string HladnsDatabaseName = "hladns.db";
}

/// <summary>
/// Merge source ids.
/// </summary>
internal static class SourceIds
{
    /// <summary>
    /// An id fixed by the full folder path (case and a trailing separator ignored), so one folder
    /// always gives the same id and two folders never share one.
    /// </summary>
    public static string DerivePathScoped(string path)
    {
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)).ToUpperInvariant();
        return "path:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)), 0, 16).ToLowerInvariant();
    }
}

/// <summary>
/// The source label an imported account carries.
/// </summary>
internal sealed record InputAccount(string Source)
{
    public static InputAccount FromAndroidBackup() => new(WeChatAccountInfo.AndroidWechatBackupSource);
}
