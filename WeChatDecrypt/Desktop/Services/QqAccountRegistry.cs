/*
 * Keeps a JSON file of QQ accounts, where each entry is an account id and its database directory.
 * Register reads the file strictly, updates or appends the entry, then writes it back through a
 * temporary file. LoadAccounts reads the same file leniently, treating any failure as an empty
 * list. Both turn entries into WeChatAccountInfo with the source "qq".
 */
using System.IO;
using System.Text.Json;
using Records;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 管理 QQ 账号的登记。
/// 账号由调用方显式登记，后续扫描读取这份登记文件重建账号列表。
/// </summary>
public static class QqAccountRegistry
{
    /// <summary>
    /// The shape stored in the JSON file; the property names become the JSON keys.
    /// </summary>
    public sealed class Entry
    {
        public string AccountId { get; set; } = string.Empty;
        public string DbDirectory { get; set; } = string.Empty;
    }

    public static string DefaultRegistryFilePath
    {
        get
        {
            return Path.Combine(DataPaths.GetDataDirectory(), "qq_accounts.json");
        }
    }

    /// <summary>
    /// 登记一个 QQ 账号。
    /// </summary>
    public static WeChatAccountInfo Register(
        string registryFilePath,
        string qqNumber,
        string dbDirectory)
    {
        // The stored id is the localized QQ prefix followed by the number, so lookups match only
        // ids built with the same prefix text.
        var accountId = Localization.UiStrings.Core_Qq + qqNumber;
        // Read strictly: a locked or broken file throws instead of being replaced by an empty list.
        var entries = ReadEntries(registryFilePath);

        // Ids are compared ordinally, so registering the same number again replaces its directory
        // instead of adding a duplicate entry.
        var existing = entries.FirstOrDefault(e =>
            string.Equals(e.AccountId, accountId, StringComparison.Ordinal));
        if (existing is not null)
        {
            existing.DbDirectory = dbDirectory;
        }
        else
        {
            entries.Add(new Entry
            {
                AccountId = accountId,
                DbDirectory = dbDirectory
            });
        }

        SaveEntries(registryFilePath, entries);
        // The returned account reflects the values just saved, built from a new Entry rather than
        // the stored one.
        return ToAccountInfo(new Entry { AccountId = accountId, DbDirectory = dbDirectory });
    }

    /// <summary>
    /// 从登记文件加载所有 QQ 账号。
    /// 登记文件不存在时返回空列表。
    /// </summary>
    public static List<WeChatAccountInfo> LoadAccounts(string registryFilePath)
    {
        return LoadEntries(registryFilePath).Select(ToAccountInfo).ToList();
    }

    private static WeChatAccountInfo ToAccountInfo(Entry entry)
    {
        // The account id doubles as the data isolation key, and loaded accounts always start
        // inactive.
        return new WeChatAccountInfo
        {
            AccountId = entry.AccountId,
            DbDirectory = entry.DbDirectory,
            AccountSource = "qq",
            DataIsolationKey = entry.AccountId,
            IsActive = false
        };
    }

    private static List<Entry> LoadEntries(string filePath)
    {
        try
        {
            return ReadEntries(filePath);
        }
        catch (Exception)
        {
            // 登记文件不可读或损坏时返回空列表
        }
        // Any read or parse error, and a missing file, yields an empty list.
        return [];
    }

    private static List<Entry> ReadEntries(string filePath)
    {
        if (File.Exists(filePath))
        {
            var json = File.ReadAllText(filePath);
            // A file holding JSON null also gives an empty list.
            return JsonSerializer.Deserialize<List<Entry>>(json) ?? [];
        }
        return [];
    }

    private static void SaveEntries(string filePath, List<Entry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // Writing to a side file and then moving it over the target means a failed write leaves
        // the previous registry file in place.
        var tempDataFile = filePath + ".tmp";
        File.WriteAllText(tempDataFile, JsonSerializer.Serialize(entries));
        File.Move(tempDataFile, filePath, overwrite: true);
    }
}
