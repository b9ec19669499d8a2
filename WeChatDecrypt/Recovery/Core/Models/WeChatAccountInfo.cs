using System.Security.Cryptography;
using System.Text;

namespace WeChatDecrypt.Recovery.Core.Models;

/// <summary>
/// One account that the workspace lists: a PC WeChat folder, an iOS or Android backup, an Android
/// acquisition package or a QQ database. AccountSource tells which; the registries set it.
/// </summary>
public sealed class WeChatAccountInfo
{
    /// <summary>AccountSource of QqAccountRegistry accounts.</summary>
    public const string QqSource = "qq";
    /// <summary>AccountSource of IosBackupAccountRegistry accounts (OwnerNamespace.IosAccountAccountId).</summary>
    public const string IosBackupSource = "IosAccountAccountId";
    /// <summary>AccountSource of AndroidWechatBackupAccountRegistry accounts (InputAccount.FromAndroidBackup().Source).</summary>
    public const string AndroidWechatBackupSource = "android-wechat-backup";

    public string AccountId { get; init; } = string.Empty;
    public string DbDirectory { get; init; } = string.Empty;
    public string AccountSource { get; init; } = string.Empty;
    public string DataIsolationKey { get; init; } = string.Empty;
    public bool IsActive { get; set; }
    public int DatabaseCount { get; init; }
    public long MessageDatabaseBytes { get; init; }
    public OwnerIdentity? Owner { get; set; }
    public string? SnapshotLabel { get; init; }
    public string ObfuscatedWeChatId { get; init; } = string.Empty;

    public string WeChatId => AccountId;
    public string DisplayName => string.IsNullOrWhiteSpace(SnapshotLabel) ? AccountId : $"{AccountId} ({SnapshotLabel})";

    public bool IsQqAccount => string.Equals(AccountSource, QqSource, StringComparison.Ordinal);
    public bool IsIosBackupAccount => string.Equals(AccountSource, IosBackupSource, StringComparison.Ordinal);
    public bool IsAndroidWechatBackupAccount => string.Equals(AccountSource, AndroidWechatBackupSource, StringComparison.Ordinal);
    public bool IsAndroidAcquisitionAccount => string.Equals(AccountSource, Localization.UiStrings.Dv(), StringComparison.Ordinal);
    public bool IsPcWeChatAccount => !IsQqAccount && !IsIosBackupAccount && !IsAndroidWechatBackupAccount && !IsAndroidAcquisitionAccount;

    /// <summary>
    /// One account id can stand in several roots (two backups of one phone): the key joins the id
    /// with a digest of the full root path, so each root keeps its own cache.
    /// </summary>
    public static string CreatePathScopedDataIsolationKey(string accountId, string rootPath)
    {
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath)).ToUpperInvariant();
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)), 0, 8).ToLowerInvariant();
        return $"{accountId}_{digest}";
    }
}
