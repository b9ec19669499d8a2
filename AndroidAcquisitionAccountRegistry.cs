using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using WeChatDecrypt.Recovery.Core.Models;

namespace
#nullable enable
WeChatDecrypt.Desktop.Services;

public static class AndroidAcquisitionAccountRegistry
{
    public sealed record Entry(string AccountRootDirectory, string AccountId);

    private sealed class RegistryFile
    {
        public List<Entry> Accounts { get; set; } = new List<Entry>();
    }

    public const string ManifestFileName = "acquisition_manifest.jsonl";

    public const string ReportFileName = "acquisition-report.md";

    private static readonly Regex ManifestLinePattern = new Regex(global::Localization.UiStrings.DX(), RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public const string OwnerNoteDeviceIdentity = "安卓采集：AccountId 为设备型号-序列号（或目录名），是设备身份而非账号身份，不参与归并";

    public static string DefaultRegistryFilePath => Path.Combine(global::Records.DataPaths.GetDataDirectory(), global::Localization.UiStrings.Dr());

    public static bool IsAndroidAcquisitionRoot(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return false;
        }
        // A folder counts only when both marker files exist in it.
        return File.Exists(Path.Combine(directory, global::Localization.UiStrings.DS())) && File.Exists(Path.Combine(directory, global::Localization.UiStrings.Ds()));
    }

    public static IReadOnlyList<Entry> Load(string registryFilePath)
    {
        try
        {
            if (!File.Exists(registryFilePath))
            {
                return Array.Empty<Entry>();
            }
            // A missing file, bad JSON or a null result all give an empty list, and entries with a
            // blank root are dropped. Load never throws, so Register on an unreadable file
            // rewrites it with only the new entry.
            return (IReadOnlyList<Entry>?)JsonSerializer.Deserialize<RegistryFile>(File.ReadAllText(registryFilePath))?.Accounts.Where((Entry account) => !string.IsNullOrWhiteSpace(account.AccountRootDirectory)).ToList() ?? Array.Empty<Entry>();
        }
        catch (Exception)
        {
            return Array.Empty<Entry>();
        }
    }

    public static Entry Register(string registryFilePath, string accountRootDirectory, string accountId)
    {
        string fullPath = NormalizePath(accountRootDirectory);
        List<Entry> list = Load(registryFilePath).ToList();
        // Paths are compared after full-path resolution and trailing-separator trimming, ignoring
        // case. So "C:\dumps\A\" matches "c:\dumps\a". An existing entry is returned as is, even
        // when accountId differs.
        Entry? entry = list.FirstOrDefault((Entry account) => string.Equals(NormalizePath(account.AccountRootDirectory), fullPath, StringComparison.OrdinalIgnoreCase));
        if (entry != null)
        {
            return entry;
        }
        // A blank id falls back to the folder name, so "D:\dumps\phone1" gives "phone1".
        Entry entry2 = new Entry(fullPath, string.IsNullOrWhiteSpace(accountId) ? Path.GetFileName(fullPath) : accountId.Trim());
        list.Add(entry2);
        // GetDirectoryName returns null for a root path, so the fallback directory is used then.
        Directory.CreateDirectory(Path.GetDirectoryName(registryFilePath) ?? global::Localization.UiStrings.DT());
        string contents = JsonSerializer.Serialize(new RegistryFile
        {
            Accounts = list
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(registryFilePath, contents);
        return entry2;
    }

    public static bool Unregister(string registryFilePath, string accountRootDirectory)
    {
        string target = NormalizePath(accountRootDirectory);
        List<Entry> list = Load(registryFilePath).ToList();
        // Every matching duplicate is removed. When nothing matched, the file is not rewritten.
        if (list.RemoveAll((Entry account) => string.Equals(NormalizePath(account.AccountRootDirectory), target, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            return false;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(registryFilePath) ?? global::Localization.UiStrings.DT());
        string contents = JsonSerializer.Serialize(new RegistryFile
        {
            Accounts = list
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(registryFilePath, contents);
        return true;
    }

    public static string DetectAccountId(string accountRootDirectory)
    {
        string fullPath = NormalizePath(accountRootDirectory);
        string? text = null;
        string? text2 = null;
        try
        {
            string path = Path.Combine(fullPath, global::Localization.UiStrings.Ds());
            if (File.Exists(path))
            {
                // The scan stops as soon as both values are found. Before that, a later matching
                // line overwrites an earlier one. Any matched line whose group is not the Du value
                // fills text2.
                foreach (string line in File.ReadLines(path))
                {
                    Match match = ManifestLinePattern.Match(line.Trim());
                    if (!match.Success)
                    {
                        continue;
                    }
                    string value = match.Groups[global::Localization.UiStrings.Dt()].Value.Trim();
                    if (match.Groups[global::Localization.UiStrings.DU()].Value == global::Localization.UiStrings.Du())
                    {
                        text = value;
                    }
                    else
                    {
                        text2 = value;
                    }
                    if (text != null && text2 != null)
                    {
                        break;
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        // Both parts are required. If either is missing, or reading failed, the folder name is
        // used instead.
        if (text == null || text2 == null)
        {
            return Path.GetFileName(fullPath);
        }
        return text + global::Localization.UiStrings.DV() + text2;
    }

    public static WeChatAccountInfo CreateAccountInfo(Entry entry)
    {
        string path = NormalizePath(entry.AccountRootDirectory);
        return new WeChatAccountInfo
        {
            AccountId = entry.AccountId,
            DbDirectory = path,
            AccountSource = global::Localization.UiStrings.Dv(),
            DataIsolationKey = WeChatAccountInfo.CreatePathScopedDataIsolationKey(entry.AccountId, path),
            IsActive = false,
            DatabaseCount = 0,
            MessageDatabaseBytes = 0L,
            Owner = (string.IsNullOrWhiteSpace(entry.AccountId) ? OwnerIdentity.Absent(global::Localization.UiStrings.Dw()) : OwnerIdentity.DeviceScoped(entry.AccountId, global::Localization.UiStrings.DW()))
        };
    }

    private static string NormalizePath(string path)
    {
        // Relative paths resolve against the current directory. A root such as "C:\" keeps its
        // separator.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }
}
