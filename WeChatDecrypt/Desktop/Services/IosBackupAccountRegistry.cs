/*
 * Keeps a JSON list of iOS backup account roots and works out which account owns each root. Each
 * change (Register, Unregister, SetBackupRoot, ClearBackupRoot) does a strict Load, edits the list
 * in memory and writes the whole file back through Save. Entries are matched by their root path
 * after NormalizePath, ignoring case. DetectOwner takes a hex md5 from the directory name and
 * gathers candidate names from two SQLite tables and from tokens found in manifest database bytes.
 * It hashes each candidate and grades the prefix matches into a Verified or Unverified
 * OwnerIdentity.
 */
namespace WeChatDecrypt.Desktop.Services;

using System.Data;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.Models;
using UiStrings = global::Localization.UiStrings;

/// <summary>
/// 登记 iOS 备份账号根目录列表，以及各账号对应的 iOS 备份根目录；按目录名 md5 反查账号主人。
/// </summary>
public static class IosBackupAccountRegistry
{
    private const string RegistryFileName = "ios-backup-accounts.json";
    /// <summary>
    /// Matches standalone 40-character lowercase hex runs in manifest bytes;
    /// ExtractMd5IdentifierCandidates uses each match as a candidate string.
    /// </summary>
    private static readonly Regex iosManifestFilePattern = new(@"\b([0-9a-f]{40})\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Each listed name found verbatim in a manifest file's text is added as a candidate, alongside
    /// the hex tokens.
    /// </summary>
    private static readonly string[] iosManifestExactNames = { "key_info.data", "wccontact_new2.db", "packagePreference", "packagepreference", "packagepreferencev2", "packagepreferencev3", "packagePreferencev2", "packagePreferencev3", UiStrings.sP(), UiStrings.sp(), UiStrings.sQ(), UiStrings.sq(), UiStrings.sR(), UiStrings.sr() };
    /// <summary>
    /// Sets the width of the hex run ExtractAccountDirectoryMd5 looks for. Any directory hash
    /// shorter than this is only a prefix and can never be reported as Verified.
    /// </summary>
    public const int FullMd5HexLength = 32;
    public const string OwnerNoteMd5Hit = "iOS 备份：目录名完整 md5 在备份内候选中唯一命中";
    public const string OwnerNoteShortPrefix = "iOS 备份：目录名 md5 前缀不完整（短前缀有歧义），按未验证处理";
    public const string OwnerNoteAmbiguousMatch = "iOS 备份：多个候选命中同一目录名哈希，按未验证处理";
    public const string OwnerNoteDirectoryFallback = "iOS 备份：md5 反查未命中，退回目录名（未验证）";
    public const string OwnerNoteLegacyEntry = "iOS 备份：升级前登记项，无证据记录（按未验证处理；重新添加该目录可刷新）";
    public const string OwnerNoteRootWithoutName = "iOS 备份：账号根为卷/共享根，目录名为空，无法识别主人";
    public const string OwnerNoteMissingSource = "iOS 备份：命中候选无来源记录，按未验证处理";

    /// <summary>
    /// The registry file name is joined to the application's data directory; callers pass this path
    /// to the methods below.
    /// </summary>
    public static string DefaultRegistryFilePath =>
        Path.Combine(global::Records.DataPaths.GetDataDirectory(), RegistryFileName);

    /// <summary>
    /// iOS 备份账号根目录需要能被扫描器接受：消息目录下至少有一个数据库文件。
    /// </summary>
    public static bool IsIosBackupAccountRoot(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return false;
        }

        // Only the top level of the message folder is searched, and Any stops at the first .db
        // file found.
        var messageDir = Path.Combine(directory, WeChatPaths.MessageFolderName);
        return Directory.Exists(messageDir) && Directory.EnumerateFiles(messageDir, "*.db").Any();
    }

    public static IReadOnlyList<Entry> Load(string registryFilePath, bool strict = false)
    {
        try
        {
            if (!File.Exists(registryFilePath))
            {
                return Array.Empty<Entry>();
            }

            // Missing, unreadable or unparsable files all load as an empty list, and entries with
            // a blank root are dropped. A strict load, which each rewrite of the file rests on,
            // rethrows a failed read, so a locked file is not overwritten with an empty list.
            var registryFile = JsonSerializer.Deserialize<RegistryFile>(File.ReadAllText(registryFilePath));
            return registryFile?.Accounts.Where(e => !string.IsNullOrWhiteSpace(e.AccountRootDirectory)).ToList()
                   ?? (IReadOnlyList<Entry>)Array.Empty<Entry>();
        }
        catch (Exception exception) when (!strict || exception is JsonException)
        {
            return Array.Empty<Entry>();
        }
    }

    /// <summary>
    /// Adds a root or updates the owner of an existing one, and returns the entry now stored.
    /// </summary>
    public static Entry Register(string registryFilePath, string accountRootDirectory, string accountId, OwnerIdentity? owner = null)
    {
        var normalizedRoot = NormalizePath(accountRootDirectory);
        var entries = Load(registryFilePath, strict: true).ToList();

        var existingIndex = entries.FindIndex(
            e => string.Equals(NormalizePath(e.AccountRootDirectory), normalizedRoot, StringComparison.OrdinalIgnoreCase));
        if (existingIndex >= 0)
        {
            var existing = entries[existingIndex];
            // A null owner never changes an existing entry. The entry is also left as it is when
            // both the owner value and the evidence text already match, and in either case no file
            // write happens.
            if (owner is null || (string.Equals(existing.OwnerValue ?? string.Empty, owner.Value, StringComparison.Ordinal)
                && string.Equals(existing.OwnerEvidence ?? string.Empty, owner.Evidence.ToString(), StringComparison.Ordinal)))
            {
                return existing;
            }

            var refreshed = existing with
            {
                OwnerValue = owner.Value,
                OwnerEvidence = owner.Evidence.ToString()
            };
            entries[existingIndex] = refreshed;
            Save(registryFilePath, entries);
            return refreshed;
        }

        // With a blank accountId the last path segment is used, so for root "D:\b\abc" the id
        // becomes "abc". The backup root starts empty.
        var normalizedAccountId = string.IsNullOrWhiteSpace(accountId)
            ? Path.GetFileName(normalizedRoot)
            : accountId.Trim();
        var newEntry = new Entry(normalizedRoot, normalizedAccountId, string.Empty, owner?.Value ?? string.Empty, owner is null ? string.Empty : owner.Evidence.ToString());
        entries.Add(newEntry);
        Save(registryFilePath, entries);

        return newEntry;
    }

    public static bool Unregister(string registryFilePath, string accountRootDirectory)
    {
        var normalizedRoot = NormalizePath(accountRootDirectory);
        var entries = Load(registryFilePath, strict: true).ToList();

        // RemoveAll drops every entry that resolves to the same normalized root, not just the
        // first one.
        var removed = entries.RemoveAll(
            e => string.Equals(NormalizePath(e.AccountRootDirectory), normalizedRoot, StringComparison.OrdinalIgnoreCase));
        if (removed == 0)
        {
            return false;
        }

        Save(registryFilePath, entries);
        return true;
    }

    /// <summary>
    /// Returns false when the directory is not a backup root or the account is not registered.
    /// Returns true without writing when the stored root already equals the new one, ignoring case.
    /// </summary>
    public static bool SetBackupRoot(string registryFilePath, string accountRootDirectory, string backupRootDirectory)
    {
        if (!IosBackupRootLocator.IsBackupRoot(backupRootDirectory))
        {
            return false;
        }

        var normalizedAccountRoot = NormalizePath(accountRootDirectory);
        var normalizedBackupRoot = NormalizePath(backupRootDirectory);
        var entries = Load(registryFilePath, strict: true).ToList();
        var existingIndex = entries.FindIndex(
            e => string.Equals(NormalizePath(e.AccountRootDirectory), normalizedAccountRoot, StringComparison.OrdinalIgnoreCase));
        if (existingIndex < 0)
        {
            return false;
        }

        if (string.Equals(entries[existingIndex].BackupRootDirectory ?? string.Empty, normalizedBackupRoot, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        entries[existingIndex] = entries[existingIndex] with
        {
            BackupRootDirectory = normalizedBackupRoot
        };
        Save(registryFilePath, entries);
        return true;
    }

    public static bool ClearBackupRoot(string registryFilePath, string accountRootDirectory)
    {
        var normalizedAccountRoot = NormalizePath(accountRootDirectory);
        var entries = Load(registryFilePath, strict: true).ToList();
        var existingIndex = entries.FindIndex(
            e => string.Equals(NormalizePath(e.AccountRootDirectory), normalizedAccountRoot, StringComparison.OrdinalIgnoreCase));
        if (existingIndex < 0)
        {
            return false;
        }

        // An already empty value counts as cleared and skips the write.
        if (string.IsNullOrWhiteSpace(entries[existingIndex].BackupRootDirectory))
        {
            return true;
        }

        entries[existingIndex] = entries[existingIndex] with
        {
            BackupRootDirectory = string.Empty
        };
        Save(registryFilePath, entries);
        return true;
    }

    /// <summary>
    /// Uses a non-strict load and checks IsBackupRoot again at read time. A stored backup root that
    /// has since gone away yields null even though it is still in the file.
    /// </summary>
    public static string? GetRegisteredBackupRoot(string registryFilePath, string accountRootDirectory)
    {
        var normalizedAccountRoot = NormalizePath(accountRootDirectory);
        return Load(registryFilePath)
            .FirstOrDefault(e =>
                string.Equals(NormalizePath(e.AccountRootDirectory), normalizedAccountRoot, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(e.BackupRootDirectory)
                && IosBackupRootLocator.IsBackupRoot(e.BackupRootDirectory))?.BackupRootDirectory is { } backupRoot
            ? NormalizePath(backupRoot)
            : null;
    }

    public static string? DetectAccountId(string accountRootDirectory)
    {
        return DetectOwner(accountRootDirectory).AccountId;
    }

    public static OwnerIdentity DetectOwnerIdentity(string accountRootDirectory)
    {
        return DetectOwner(accountRootDirectory).Owner;
    }

    /// <summary>
    /// The root is normalized first, so for a volume root such as "C:\" GetFileName returns "" and
    /// the result is Absent.
    /// </summary>
    public static OwnerDetection DetectOwner(string accountRootDirectory)
    {
        var normalizedRoot = NormalizePath(accountRootDirectory);
        var accountDirectoryName = Path.GetFileName(normalizedRoot);
        if (string.IsNullOrEmpty(accountDirectoryName))
        {
            return new OwnerDetection(accountDirectoryName, OwnerIdentity.Absent("iOS backup account root has no directory name"));
        }

        var directoryMd5 = ExtractAccountDirectoryMd5(accountDirectoryName);
        if (directoryMd5 is null)
        {
            return new OwnerDetection(accountDirectoryName, OwnerIdentity.Unverified(OwnerNamespace.IosAccountAccountId, accountDirectoryName, "iOS 备份：目录名不像 32 位 md5 标识，未按账号识别"));
        }

        // Candidates come in a fixed order: message_0.db names, then hldns names, then manifest
        // tokens. matches keeps that order, so matches[0] is the earliest source.
        var candidateSources = BuildCandidateSources(normalizedRoot);
        var matches = new List<(string FullMd5, IReadOnlyList<string> Sources)>();
        var searchedCandidateCount = 0;

        foreach (var (candidate, sourceOrigins) in candidateSources)
        {
            // Each candidate is hashed and compared by prefix. For example, the 8-character
            // directory hash "1a2b3c4d" matches any candidate whose md5 starts with those
            // characters.
            var hashed = HashAccountCandidate(candidate);
            searchedCandidateCount++;
            if (!hashed.StartsWith(directoryMd5, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            matches.Add((candidate, sourceOrigins));
        }

        var owner = BuildOwnerFromMatches(accountDirectoryName, directoryMd5, matches, searchedCandidateCount);

        // The returned AccountId is the first matching candidate in plain form, not its hash. With
        // no match it falls back to the directory name.
        return new OwnerDetection(matches.Count > 0 ? matches[0].FullMd5 : accountDirectoryName, owner);
    }

    /// <summary>
    /// Applies its checks in order, and the first one that holds decides the result. No match is
    /// Unverified with the directory name. A shortened hash is Unverified even with a single hit.
    /// Several full-hash hits are Unverified. A single hit with no recorded source is Unverified.
    /// Only one full-length hit with at least one source is Verified.
    /// </summary>
    internal static OwnerIdentity BuildOwnerFromMatches(string accountDirectoryName, string directoryMd5, IReadOnlyList<(string FullMd5, IReadOnlyList<string> Sources)> matches, int searchedCandidateCount)
    {
        if (matches.Count == 0)
        {
            return OwnerIdentity.Unverified(OwnerNamespace.IosAccountAccountId, accountDirectoryName, $"iOS 备份：md5 反查未命中：未找到 md5(候选)={directoryMd5}，已尝试候选数={searchedCandidateCount}");
        }

        var candidateMd5 = matches[0].FullMd5;
        if (directoryMd5.Length < FullMd5HexLength)
        {
            return OwnerIdentity.Unverified(OwnerNamespace.IosAccountAccountId, candidateMd5, $"iOS 备份：目录名 md5 前缀不完整（{directoryMd5.Length} 位 < {FullMd5HexLength}），存在同前缀候选（候选数={matches.Count}）");
        }

        if (matches.Count > 1)
        {
            return OwnerIdentity.Unverified(OwnerNamespace.IosAccountAccountId, candidateMd5, $"iOS 备份：完整 md5 候选命中 {matches.Count} 个，无法唯一确认：{directoryMd5}");
        }

        var sources = matches[0].Sources;
        // Candidates built by BuildCandidateSources always carry at least one origin.
        if (sources.Count == 0)
        {
            return OwnerIdentity.Unverified(OwnerNamespace.IosAccountAccountId, candidateMd5, $"iOS 备份：唯一命中候选但无来源证据：md5={directoryMd5}，候选={candidateMd5}");
        }

        return OwnerIdentity.Verified(OwnerNamespace.IosAccountAccountId, candidateMd5, $"iOS 备份：目录名 md5 反查唯一命中：{directoryMd5} -> {candidateMd5}，来源={string.Join(",", sources)}");
    }

    /// <summary>
    /// Builds the display info from the entry and the files currently on disk. IsActive is always
    /// false here.
    /// </summary>
    public static WeChatAccountInfo CreateAccountInfo(Entry entry)
    {
        var dbDirectory = Path.Combine(NormalizePath(entry.AccountRootDirectory), WeChatPaths.MessageFolderName);
        var databaseCount = 0;
        long messageDatabaseBytes = 0;
        try
        {
            if (Directory.Exists(dbDirectory))
            {
                // Every top-level .db file adds to DatabaseCount, but only files named message_*
                // add to MessageDatabaseBytes.
                foreach (var file in Directory.EnumerateFiles(dbDirectory, "*.db", SearchOption.TopDirectoryOnly))
                {
                    databaseCount++;
                    var fileName = Path.GetFileName(file);
                    if (fileName.StartsWith("message_", StringComparison.OrdinalIgnoreCase))
                    {
                        messageDatabaseBytes += new FileInfo(file).Length;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return new WeChatAccountInfo
        {
            AccountId = entry.AccountId,
            DbDirectory = dbDirectory,
            AccountSource = WeChatDecrypt.Recovery.Core.Models.OwnerNamespace.IosAccountAccountId.ToString(),
            DataIsolationKey = WeChatDecrypt.Recovery.Core.Models.WeChatAccountInfo.CreatePathScopedDataIsolationKey(entry.AccountId, NormalizePath(entry.AccountRootDirectory)),
            IsActive = false,
            DatabaseCount = databaseCount,
            MessageDatabaseBytes = messageDatabaseBytes,
            Owner = CreateOwnerIdentity(entry)
        };
    }

    /// <summary>
    /// A stored OwnerValue takes precedence over AccountId. It is Verified only when the stored
    /// evidence parses as NamespaceAuthoritativeFingerprint. Otherwise a non-empty AccountId gives
    /// Unverified, and a blank one gives Absent.
    /// </summary>
    private static OwnerIdentity CreateOwnerIdentity(Entry entry)
    {
        var accountValue = (entry.OwnerValue ?? string.Empty).Trim();
        var accountId = (entry.AccountId ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(accountValue))
        {
            return OwnerIdentity.TryParseEvidence(entry.OwnerEvidence, out var parsed) && parsed == OwnerEvidence.NamespaceAuthoritativeFingerprint
                ? OwnerIdentity.Verified(OwnerNamespace.IosAccountAccountId, accountValue, "恢复账号已验证来源")
                : OwnerIdentity.Unverified(OwnerNamespace.IosAccountAccountId, accountValue, "iOS 备份：历史登记来源不是完整 md5 反查");
        }

        if (accountId.Length > 0)
        {
            return OwnerIdentity.Unverified(OwnerNamespace.IosAccountAccountId, accountId, "恢复账号来源证据未验证");
        }

        return OwnerIdentity.Absent("恢复账号来源证据不存在");
    }

    /// <summary>
    /// Takes the first 32-character hex run anywhere in the name, so a 40-character hex name
    /// returns its first 32 characters. Failing that, a name that is entirely hex and at least 8
    /// characters long is returned as a prefix. For example, "1A2B3C4D" becomes "1a2b3c4d", while
    /// "user1" gives null. All results are lower case.
    /// </summary>
    private static string? ExtractAccountDirectoryMd5(string directoryName)
    {
        var match = Regex.Match(
            directoryName,
            @"([0-9a-fA-F]{" + FullMd5HexLength + @"})",
            RegexOptions.CultureInvariant);
        if (match.Success)
        {
            return match.Groups[1].Value.ToLowerInvariant();
        }

        if (!Regex.IsMatch(directoryName, @"^[0-9a-fA-F]{8,}$", RegexOptions.CultureInvariant))
        {
            return null;
        }

        return directoryName.ToLowerInvariant();
    }

    private static IReadOnlyList<(string Candidate, IReadOnlyList<string> Sources)> BuildCandidateSources(string normalizedRoot)
    {
        var candidateSources = new List<(string Candidate, List<string> Sources)>();
        // Maps each distinct candidate, compared ordinally, to its index in candidateSources. A
        // name seen in several places therefore appears once with all of its origins.
        var sourceIndexByCandidate = new Dictionary<string, int>(StringComparer.Ordinal);
        // Only UserName values matching the LIKE pattern are read; the query string is fixed, not
        // built from input.
        var mappedUinCandidates = LoadSqliteTable(
            Path.Combine(Path.Combine(normalizedRoot, WeChatPaths.MessageFolderName), "message_0.db"),
            "SELECT UserName FROM Name2ID WHERE UserName LIKE 'wxid_%'");

        foreach (var candidate in mappedUinCandidates)
        {
            AppendCandidateSource(candidate, "message/message_0.db.Name2ID.UserName", ref candidateSources, ref sourceIndexByCandidate);
        }

        var hladnsWxids = LoadSqliteTable(
            Path.Combine(normalizedRoot, WeChatPaths.HladnsFolderName, WeChatPaths.HladnsDatabaseName),
            "SELECT UserName FROM UserNameInfo2 WHERE UserName LIKE 'wxid_%'");

        foreach (var wxid in hladnsWxids)
        {
            AppendCandidateSource(wxid, "hldns/hldns.db.UserNameInfo2.UserName", ref candidateSources, ref sourceIndexByCandidate);
        }

        var hashedIdentifierCandidates = ExtractMd5IdentifierCandidates(normalizedRoot);
        foreach (var candidate in hashedIdentifierCandidates)
        {
            AppendCandidateSource(candidate, "manifest-md5-token", ref candidateSources, ref sourceIndexByCandidate);
        }

        // The origin lists are exposed read-only. Each keeps origins in the order they were first
        // added.
        return candidateSources.Select(static item => (item.Candidate, (IReadOnlyList<string>)item.Sources)).ToList();
    }

    /// <summary>
    /// Returns only non-null values that are non-empty after trimming, in reader order. A missing
    /// file returns an empty list.
    /// </summary>
    private static IEnumerable<string> LoadSqliteTable(string databasePath, string query)
    {
        var names = new List<string>();
        if (!File.Exists(databasePath))
        {
            return names;
        }

        try
        {
            // The database is opened read-only and without pooling, so no pooled handle keeps the
            // backup file open after the using block.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };

            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = query;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (reader.IsDBNull(0))
                {
                    continue;
                }

                var value = Convert.ToString(reader.GetValue(0))?.Trim() ?? string.Empty;
                if (value.Length > 0)
                {
                    names.Add(value);
                }
            }
        }
        catch (Exception)
        {
        }

        return names;
    }

    /// <summary>
    /// Scans every .db file under the manifest folder, including subfolders, as raw text. The
    /// result is a set, so a token found in several files appears only once.
    /// </summary>
    private static IEnumerable<string> ExtractMd5IdentifierCandidates(string normalizedRoot)
    {
        var hashes = new HashSet<string>(StringComparer.Ordinal);

        try
        {
            var manifestRoot = Path.Combine(normalizedRoot, WeChatPaths.HladnsFolderName, UiStrings.sj());
            if (!Directory.Exists(manifestRoot))
            {
                return hashes;
            }

            foreach (var filePath in Directory.EnumerateFiles(manifestRoot, "*.db", SearchOption.AllDirectories))
            {
                byte[] bytes;
                // ReadWrite sharing lets the scan read files that another process still has open
                // for writing.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bytes = new byte[stream.Length];
                    var offset = 0;
                    // Read may return fewer bytes than asked, so the loop continues until the
                    // buffer is full or the stream ends.
                    while (offset < bytes.Length)
                    {
                        var read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }

                        offset += read;
                    }

                    // If the file shrank after Length was read, the buffer is cut to the bytes
                    // actually read.
                    if (offset != bytes.Length)
                    {
                        Array.Resize(ref bytes, offset);
                    }
                }
                // Latin1 maps each byte to exactly one char, so binary content converts without
                // decoding errors and hex runs stay intact for the regex.
                var text = Encoding.Latin1.GetString(bytes);
                foreach (Match match in iosManifestFilePattern.Matches(text))
                {
                    hashes.Add(match.Value);
                }

                foreach (var exact in iosManifestExactNames)
                {
                    if (text.Contains(exact, StringComparison.Ordinal))
                    {
                        hashes.Add(exact);
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return hashes;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with MD5 and returns 32 lowercase hex characters, the same form used
    /// for directory hashes.
    /// </summary>
    private static string HashAccountCandidate(string candidate)
    {
        var bytes = Encoding.UTF8.GetBytes(candidate);
        var hash = System.Security.Cryptography.MD5.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// A repeated candidate keeps its first position and gains only origins it does not already
    /// list.
    /// </summary>
    private static void AppendCandidateSource(string candidate, string sourceOrigin, ref List<(string Candidate, List<string> Sources)> candidateSources, ref Dictionary<string, int> sourceIndex)
    {
        if (sourceIndex.TryGetValue(candidate, out var index))
        {
            if (!candidateSources[index].Sources.Contains(sourceOrigin))
            {
                candidateSources[index].Sources.Add(sourceOrigin);
            }
        }
        else
        {
            sourceIndex[candidate] = candidateSources.Count;
            candidateSources.Add((candidate, new List<string> { sourceOrigin }));
        }
    }

    /// <summary>
    /// Resolves relative paths against the current directory and drops a trailing separator, so
    /// "D:\b\" and "D:\b" compare equal. A volume root keeps its separator.
    /// </summary>
    private static string NormalizePath(string directory)
    {
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
    }

    private static void Save(string registryFilePath, List<Entry> entries)
    {
        var registryFile = new RegistryFile { Accounts = entries };
        // Writes the whole list as indented JSON, replacing the file's previous contents.
        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(registryFile, options);
        WriteFileAtomically(registryFilePath, json);
    }

    private static void WriteFileAtomically(string filePath, string content)
    {
        // Creates the registry folder on first save, when the data directory may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? ".");
        // The GUID suffix gives each write its own temp file, and CreateNew makes the open fail
        // rather than reuse an existing one.
        var tempFilePath = filePath + ".tmp." + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(
            tempFilePath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            writer.Write(content);
            writer.Flush();
            // Flushes to disk before the swap, so the replaced file is never left holding partly
            // written content.
            stream.Flush(true);
        }

        try
        {
            if (File.Exists(filePath))
            {
                // Replace swaps the temp file in over the existing file with no backup copy; a
                // first save moves it into place instead.
                File.Replace(tempFilePath, filePath, null);
            }
            else
            {
                File.Move(tempFilePath, filePath);
            }
        }
        catch
        {
            try
            {
                // On any failure the temp file is removed when possible and the original error is
                // rethrown.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch (Exception)
            {
            }

            throw;
        }
    }

    /// <summary>
    /// Pairs the chosen account id, either the matching candidate or the directory name, with the
    /// graded owner identity.
    /// </summary>
    public sealed record OwnerDetection(string AccountId, OwnerIdentity Owner);

    /// <summary>
    /// 登记文件中的一条账号记录。
    /// </summary>
    public sealed record Entry(string AccountRootDirectory, string AccountId, string BackupRootDirectory = "", string OwnerValue = "", string OwnerEvidence = "");

    /// <summary>
    /// Top-level JSON shape of the registry file. The initializer keeps Accounts non-null when the
    /// key is absent.
    /// </summary>
    private sealed class RegistryFile
    {
        public List<Entry> Accounts { get; set; } = new();
    }
}
