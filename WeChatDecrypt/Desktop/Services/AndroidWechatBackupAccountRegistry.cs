/*
 * Keeps a JSON list of Android WeChat backup account records, one per account root directory, and
 * turns a record into a WeChatAccountInfo. The static methods each take a NamedLock lease on the
 * registry path, read the file, change the list and write the whole list back through a temporary
 * file that then replaces the registry. A RegistrySession instead holds one lease across several
 * calls and works on an in-memory snapshot, which it updates only after the file write succeeds.
 * Load is the lenient reader and yields an empty list on any problem. LoadSnapshot is the strict
 * reader and throws on everything except a missing file.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using AdbBackup;
using Records;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 安卓微信备份账号注册表，以规范化的账号根目录为键。
/// </summary>
public static class AndroidWechatBackupAccountRegistry
{
    public const string OwnerNoteAuthenticatedPrefs =
        "安卓微信备份：uin 取自认证清单内 shared_prefs（清单外拒绝、缺失硬失败）";

    /// <summary>账号标识中 uin 的前缀。</summary>
    private const string OwnerAliasPrefix = "wxuin-";

    /// <summary>
    /// 注册表文件的默认路径。
    /// </summary>
    public static string DefaultRegistryFilePath
    {
        get
        {
            // The path is rebuilt on every read, so it follows whatever DataPaths.GetDataDirectory
            // returns at that moment.
            return Path.Combine(DataPaths.GetDataDirectory(), "AccountRegistry", "android-wechat-backup-accounts.json");
        }
    }

    /// <summary>
    /// AccountRootDirectory is the key; the trailing fields default to empty strings, and
    /// LoadSnapshot turns null values read from JSON into empty strings as well.
    /// </summary>
    public sealed record Entry(
        string AccountRootDirectory,
        string AccountId,
        string SourceId = "",
        string ContentIdentity = "",
        string OwnerNamespace = "",
        string OwnerValue = "",
        string OwnerEvidence = "",
        string OwnerEvidenceNote = "")
    {
        /// <summary>
        /// A null owner matches any entry, including one with stored owner fields; otherwise all
        /// four fields must be equal, with the enum fields compared by their ToString names, so
        /// owner Namespace Uin needs OwnerNamespace to be exactly "Uin".
        /// </summary>
        internal bool MatchesOwner(OwnerIdentity? owner)
        {
            if (owner is null)
            {
                return true;
            }

            return OwnerNamespace == owner.Namespace.ToString()
                && OwnerValue == owner.Value
                && OwnerEvidence == owner.Evidence.ToString()
                && OwnerEvidenceNote == owner.EvidenceNote;
        }
    }

    /// <summary>
    /// A missing file, invalid JSON, a null list, a null element or any thrown exception all give
    /// an empty list; roots are returned as stored, not normalized, so callers normalize both sides
    /// when comparing.
    /// </summary>
    public static IReadOnlyList<Entry> Load(string registryFilePath)
    {
        try
        {
            if (!File.Exists(registryFilePath))
            {
                return [];
            }

            var content = File.ReadAllText(registryFilePath);
            RegistryFile? registryFile = JsonSerializer.Deserialize<RegistryFile>(content);
            var accounts = registryFile?.Accounts;
            // One null element discards the whole list rather than just that element.
            if (accounts is null || accounts.Any(static entry => entry is null))
            {
                return [];
            }

            return accounts
                .Where(static entry => entry is not null && !string.IsNullOrWhiteSpace(entry.AccountRootDirectory))
                .ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>取得注册表独占锁并加载记录快照。</summary>
    internal static RegistrySession OpenSession(string registryFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(registryFilePath);
        // The session takes ownership of this lease and releases it in its Dispose.
        IDisposable lease = NamedLock.Acquire(registryFilePath, 30000);
        try
        {
            Entry[] snapshot = LoadSnapshot(registryFilePath);
            return new RegistrySession(registryFilePath, lease, snapshot);
        }
        catch
        {
            // If the strict load throws, no session exists to own the lease, so it is released
            // here before rethrowing.
            lease.Dispose();
            throw;
        }
    }

    /// <summary>兼容入口：不带内容标识与所有权登记。</summary>
    public static Entry Register(
        string registryFilePath,
        string accountRootDirectory,
        string accountId)
    {
        // The empty source and content identity are stored as empty strings, and no owner fields
        // are set.
        return Register(registryFilePath, accountRootDirectory, accountId, string.Empty, string.Empty);
    }

    /// <summary>
    /// 登记账号根；已登记时返回现有记录。
    /// </summary>
    public static Entry Register(
        string registryFilePath,
        string accountRootDirectory,
        string accountId,
        string sourceId,
        string contentIdentity)
    {
        string accountRoot = NormalizeDirectory(accountRootDirectory);
        using IDisposable registryLock = NamedLock.Acquire(registryFilePath, 30000);
        // The strict reader is used here because Load would turn a corrupt file into an empty
        // list, and the write below would then replace every stored account with this single
        // entry.
        IReadOnlyList<Entry> entries = LoadSnapshot(registryFilePath);
        Entry? existing = entries.FirstOrDefault(entry =>
            string.Equals(NormalizeDirectory(entry.AccountRootDirectory), accountRoot, StringComparison.OrdinalIgnoreCase));
        // An existing root wins as stored, even if the given account id or identities differ from
        // it.
        if (existing is not null)
        {
            return existing;
        }

        // A blank account id falls back to the root's last segment; for example, "C:\b\wxuin-7\"
        // normalizes to "C:\b\wxuin-7", which gives the id "wxuin-7". The content identity is
        // trimmed and lowercased, and the owner fields stay empty, so ResolveOwner later derives
        // the owner from the account id.
        Entry entry = new(
            accountRoot,
            string.IsNullOrWhiteSpace(accountId)
                ? Path.GetFileName(accountRoot)
                : accountId.Trim(),
            (sourceId ?? string.Empty).Trim(),
            (contentIdentity ?? string.Empty).Trim().ToLowerInvariant());
        var updated = entries.ToList();
        updated.Add(entry);
        Directory.CreateDirectory(Path.GetDirectoryName(registryFilePath) ?? AppPaths.FallbackRoot);
        var registryFile = new RegistryFile { Accounts = updated };
        string json = JsonSerializer.Serialize(
            registryFile,
            new JsonSerializerOptions { WriteIndented = true });
        // The whole list is rewritten, including earlier entries in the normalized form that
        // LoadSnapshot returned.
        WriteJsonAtomically(registryFilePath, json);
        return entry;
    }

    /// <summary>
    /// 按账号标识与内容标识查找已登记的备份根。
    /// </summary>
    public static Entry? FindByContentIdentity(string registryFilePath, string accountId, string contentIdentity)
    {
        // A blank identity returns null without taking the lock, and stored entries with an empty
        // ContentIdentity can never match.
        if (string.IsNullOrWhiteSpace(contentIdentity))
        {
            return null;
        }

        using var _ = NamedLock.Acquire(registryFilePath, 30000);
        // The lenient Load is used, so an unreadable registry reads as no match. The account id
        // comparison is case-sensitive, while the content identity is compared ignoring case after
        // the argument is trimmed.
        return Load(registryFilePath).FirstOrDefault(entry =>
            string.Equals(entry.AccountId, accountId, StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(entry.ContentIdentity) &&
            string.Equals(entry.ContentIdentity, contentIdentity.Trim(),
                StringComparison.OrdinalIgnoreCase));
    }

    public static Entry? FindByRoot(string registryFilePath, string accountRootDirectory)
    {
        string accountRoot = NormalizeDirectory(accountRootDirectory);
        using var _ = NamedLock.Acquire(registryFilePath, 30000);
        // Both the stored root and the argument are normalized and compared ignoring case, so
        // "C:\A\" finds an entry stored as "c:\a".
        return Load(registryFilePath)
            .FirstOrDefault(entry =>
                string.Equals(NormalizeDirectory(entry.AccountRootDirectory), accountRoot, StringComparison.OrdinalIgnoreCase));
    }

    public static bool Unregister(string registryFilePath, string accountRootDirectory)
    {
        using var _ = NamedLock.Acquire(registryFilePath, 30000);
        string accountRoot = NormalizeDirectory(accountRootDirectory);
        // Load turns an unreadable registry into an empty list, so the method then returns false
        // and leaves the file untouched.
        var entries = Load(registryFilePath).ToList();
        // RemoveAll drops every entry whose normalized root matches, not just the first one.
        int removed = entries.RemoveAll(entry =>
            string.Equals(NormalizeDirectory(entry.AccountRootDirectory), accountRoot, StringComparison.OrdinalIgnoreCase));
        // No write happens when nothing matched, so the file content stays as it was.
        if (removed == 0)
        {
            return false;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(registryFilePath) ?? AppPaths.FallbackRoot);
        var registryFile = new RegistryFile { Accounts = entries };
        string json = JsonSerializer.Serialize(
            registryFile,
            new JsonSerializerOptions { WriteIndented = true });
        WriteJsonAtomically(registryFilePath, json);
        return true;
    }

    /// <summary>
    /// 硬失败读取：仅缺失才为空；格式、I/O、重复规范根或无效记录均返回失败。
    /// </summary>
    private static Entry[] LoadSnapshot(string registryFilePath)
    {
        // A missing file or directory is the only case that yields an empty snapshot; every other
        // read error is wrapped in BackupRecoveryException.
        string content;
        try
        {
            content = File.ReadAllText(registryFilePath);
        }
        catch (FileNotFoundException)
        {
            return [];
        }
        catch (DirectoryNotFoundException)
        {
            return [];
        }
        catch (Exception ex)
        {
            throw new BackupRecoveryException("读取安卓备份账号注册表失败。", ex);
        }

        // The InvalidDataExceptions thrown below are caught here as well, so callers see one
        // exception type, with the specific cause as its inner exception.
        try
        {
            RegistryFile? registryFile = JsonSerializer.Deserialize<RegistryFile>(content);
            if (registryFile?.Accounts is null)
            {
                throw new InvalidDataException("安卓备份账号注册表缺少账号列表，硬失败。");
            }

            // The set ignores case, just as the root lookups do, so "C:\A" and "c:\a\" count as
            // duplicates and fail the whole load.
            var knownRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var entries = new Entry[registryFile.Accounts.Count];
            for (int index = 0; index < registryFile.Accounts.Count; index++)
            {
                Entry? entry = registryFile.Accounts[index];
                if (entry is null
                    || string.IsNullOrWhiteSpace(entry.AccountRootDirectory)
                    || string.IsNullOrWhiteSpace(entry.AccountId))
                {
                    throw new InvalidDataException("安卓备份账号注册表包含无效账号记录，硬失败。");
                }

                string normalizedRoot = NormalizeDirectory(entry.AccountRootDirectory);
                if (!knownRoots.Add(normalizedRoot))
                {
                    throw new InvalidDataException("安卓备份账号注册表包含重复账号根路径，硬失败。");
                }

                // The normalized root is stored in the snapshot, which lets Locate normalize only
                // its argument.
                entries[index] = new Entry(
                    normalizedRoot,
                    entry.AccountId,
                    entry.SourceId ?? string.Empty,
                    entry.ContentIdentity ?? string.Empty,
                    entry.OwnerNamespace ?? string.Empty,
                    entry.OwnerValue ?? string.Empty,
                    entry.OwnerEvidence ?? string.Empty,
                    entry.OwnerEvidenceNote ?? string.Empty);
            }

            return entries;
        }
        catch (Exception ex)
        {
            throw new BackupRecoveryException("读取安卓备份账号注册表失败。", ex);
        }
    }

    /// <summary>
    /// Every query reads the in-memory snapshot, not the file; only RegisterAccount writes, and
    /// after Dispose every member except Dispose throws ObjectDisposedException.
    /// </summary>
    internal sealed class RegistrySession : IDisposable
    {
        private readonly string _registryPath;
        private IDisposable? _lease;

        /// <summary>
        /// The field is replaced only after a successful write, so a failed write leaves it
        /// matching the file.
        /// </summary>
        private Entry[] _snapshot;

        internal RegistrySession(
            string registryPath,
            IDisposable lease,
            Entry[] initialSnapshot)
        {
            _registryPath = registryPath;
            _lease = lease;
            _snapshot = initialSnapshot;
        }

        /// <summary>返回快照中账号标识与内容标识均相同的记录。</summary>
        internal IReadOnlyList<Entry> QueryByIdentity(string accountId, string contentIdentity)
        {
            ThrowIfReleased();
            // Unlike FindByContentIdentity, this path demands an exact lowercase 64-character
            // token and compares it case-sensitively.
            return FilterByIdentity(_snapshot, accountId, contentIdentity);
        }

        internal Entry? FindByRoot(string accountRootDirectory)
        {
            ThrowIfReleased();
            return Locate(_snapshot, accountRootDirectory);
        }

        internal Entry RegisterAccount(
            string accountRoot,
            string accountId,
            string sourceId,
            string contentIdentity,
            OwnerIdentity? owner = null)
        {
            ThrowIfReleased();
            // The field is passed by ref so that the helper can swap in the new snapshot after it
            // writes the file.
            return ResolveOrRegisterWithOwner(
                _registryPath,
                ref _snapshot,
                accountRoot,
                accountId,
                sourceId,
                contentIdentity,
                owner);
        }

        public void Dispose()
        {
            // The field is cleared before release, so a second Dispose does nothing, and
            // ThrowIfReleased sees the session as closed.
            IDisposable? lease = _lease;
            _lease = null;
            lease?.Dispose();
        }

        private void ThrowIfReleased()
        {
            ObjectDisposedException.ThrowIf(_lease is null, this);
        }
    }

    private static IReadOnlyList<Entry> FilterByIdentity(
        IReadOnlyList<Entry> entries,
        string accountId,
        string contentIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId, nameof(accountId));
        ValidateContentToken(contentIdentity, 64, nameof(contentIdentity));
        // The result wraps a fresh array, so a later snapshot swap does not change a list that was
        // already returned.
        return System.Array.AsReadOnly(entries
            .Where(entry =>
                string.Equals(entry.AccountId, accountId, StringComparison.Ordinal)
                && entry.ContentIdentity.Length != 0
                && string.Equals(entry.ContentIdentity, contentIdentity, StringComparison.Ordinal))
            .ToArray());
    }

    private static Entry? Locate(IReadOnlyList<Entry> entries, string accountRootDirectory)
    {
        // Only the argument is normalized, because the snapshot roots already come normalized from
        // LoadSnapshot or ResolveOrRegisterWithOwner.
        string normalizedRoot = NormalizeDirectory(accountRootDirectory);
        return entries.FirstOrDefault(entry =>
            string.Equals(entry.AccountRootDirectory, normalizedRoot, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>以本事务快照解析或登记账号所有权；不另开加锁与读快照。</summary>
    private static Entry ResolveOrRegisterWithOwner(
        string registryPath,
        ref Entry[] snapshot,
        string accountRoot,
        string accountId,
        string sourceId,
        string contentIdentity,
        OwnerIdentity? owner)
    {
        // The caller must pass an already normalized root; for example, "C:\data\acct\" normalizes
        // to "C:\data\acct", differs ordinally and is rejected, and a relative path is rejected
        // the same way because GetFullPath expands it.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountRoot, nameof(accountRoot));
        string normalizedRoot = NormalizeDirectory(accountRoot);
        if (!string.Equals(accountRoot, normalizedRoot, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "账号根必须是规范的完整父目录（非尾随分隔符）。",
                nameof(accountRoot));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(accountId, nameof(accountId));
        // Both tokens must be lowercase hex of a fixed length, 12 for the source and 64 for the
        // content, so empty identities cannot be registered through a session.
        ValidateContentToken(sourceId, 12, nameof(sourceId));
        ValidateContentToken(contentIdentity, 64, nameof(contentIdentity));

        // For a root that already exists, every field must match, and a null owner matches any
        // stored owner. Any difference throws and leaves both the file and the snapshot unchanged.
        Entry? existing = Locate(snapshot, normalizedRoot);
        if (existing is not null)
        {
            // 同根账号：标识与所有权证据必须与写入时一致。
            if (string.Equals(existing.AccountRootDirectory, normalizedRoot, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(existing.SourceId, sourceId, StringComparison.Ordinal)
                && string.Equals(existing.ContentIdentity, contentIdentity, StringComparison.Ordinal)
                && existing.MatchesOwner(owner))
            {
                return existing;
            }

            throw new BackupRecoveryException(
                "同根账号恢复时发现内容身份或所有权不符，硬失败。", null);
        }

        var entries = new List<Entry>(snapshot);
        // The owner enums are stored by name, and a null owner stores empty strings, which
        // ResolveOwner later treats as having no evidence.
        var entry = new Entry(
            normalizedRoot,
            accountId,
            sourceId,
            contentIdentity,
            owner?.Namespace.ToString() ?? string.Empty,
            owner?.Value ?? string.Empty,
            owner?.Evidence.ToString() ?? string.Empty,
            owner?.EvidenceNote ?? string.Empty);
        entries.Add(entry);
        Entry[] updatedSnapshot = entries.ToArray();

        // 在持锁时写回注册表，再更新快照。
        var registryFile = new RegistryFile { Accounts = entries };
        string json = JsonSerializer.Serialize(registryFile,
            new JsonSerializerOptions { WriteIndented = true });
        // No lock is taken here; the session's lease covers this write.
        WriteJsonAtomically(registryPath, json);
        snapshot = updatedSnapshot;
        return entry;
    }

    private static void ValidateContentToken(string? token, int expectedLength, string paramName)
    {
        // A null token, a wrong length or any character outside 0-9 and a-f fails; for example,
        // "0123456789AB" is rejected as a sourceId because of its uppercase letters.
        if (token is null || token.Length != expectedLength || token.Any(character => !IsHexadecimalCharacter(character)))
        {
            throw new ArgumentException(
                $"内容标识必须使用固定长度的小写十六进制令牌（{expectedLength} 个字符）。",
                paramName);
        }
    }

    private static bool IsHexadecimalCharacter(char character)
    {
        // The "and" patterns bind tighter than "or", so this tests the two ranges a-f and 0-9.
        return character is >= 'a' and <= 'f' or >= '0' and <= '9';
    }

    /// <summary>
    /// The file's JSON shape is an object with an Accounts array; the property is nullable so that
    /// LoadSnapshot can detect a missing list.
    /// </summary>
    private sealed class RegistryFile
    {
        public List<Entry>? Accounts { get; set; }
    }

    /// <summary>
    /// 将账号路径转换为规范化的完整目录路径。
    /// </summary>
    private static string NormalizeDirectory(string directory)
    {
        // GetFullPath resolves relative paths against the current directory and collapses "..",
        // and the trailing separator is then removed except on a drive root such as "C:\".
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
    }

    private static void WriteJsonAtomically(string registryPath, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(registryPath) ?? AppPaths.FallbackRoot);
        // The temporary file sits next to the registry with a unique GUID suffix, and CreateNew
        // fails rather than overwrite an existing file.
        string temporaryPath = registryPath + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                writer.Write(json);
                writer.Flush();
                // The data is flushed to disk before the swap below, so the registry is replaced
                // only by fully written content.
                stream.Flush(flushToDisk: true);
            }

            // File.Replace needs an existing target and keeps the previous content as ".bak",
            // overwriting any earlier backup; a first write uses Move instead.
            if (File.Exists(registryPath))
            {
                File.Replace(temporaryPath, registryPath, registryPath + ".bak");
            }
            else
            {
                File.Move(temporaryPath, registryPath);
            }
        }
        catch
        {
            // Cleanup failures are ignored so that the original exception is the one rethrown.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception) { }

            throw;
        }
    }

    public static WeChatAccountInfo CreateAccountInfo(Entry entry)
    {
        string accountRoot = NormalizeDirectory(entry.AccountRootDirectory);
        // The label is at most the first six characters of SourceId; for example, "a1b2c3d4e5f6"
        // gives "a1b2c3", and an empty SourceId gives null.
        string? sourceRootProjection = string.IsNullOrEmpty(entry.SourceId)
            ? null
            : entry.SourceId[..Math.Min(6, entry.SourceId.Length)];
        OwnerIdentity owner = ResolveOwner(entry);
        // IsActive and the database counts are fixed at false and zero here and are not read from
        // the backup.
        return new WeChatAccountInfo
        {
            AccountId = entry.AccountId,
            DbDirectory = accountRoot,
            AccountSource = InputAccount.FromAndroidBackup().Source,
            DataIsolationKey = WeChatAccountInfo.CreatePathScopedDataIsolationKey(entry.AccountId, accountRoot),
            SnapshotLabel = sourceRootProjection,
            Owner = owner,
            IsActive = false,
            DatabaseCount = 0,
            MessageDatabaseBytes = 0
        };
    }

    /// <summary>自注册表记录读所有权，证据无效或与命名空间不符时为 <see cref="OwnerIdentity.Absent"/>。</summary>
    private static OwnerIdentity ResolveOwner(Entry entry)
    {
        // Stored evidence takes priority; the account id prefix is used only when no evidence
        // string was stored.
        if (string.IsNullOrEmpty(entry.OwnerEvidence))
        {
            // 无证据的旧条目由账号标识推导所有权。
            return ParseDeviceOwnerFromEntry(entry.AccountId);
        }

        string note = entry.OwnerEvidenceNote ?? string.Empty;
        // Evidence that fails to parse, or a blank owner value, gives Absent, which still carries
        // the stored note.
        if (!OwnerIdentity.TryParseEvidence(entry.OwnerEvidence, out OwnerEvidence evidence) || string.IsNullOrWhiteSpace(entry.OwnerValue))
        {
            return OwnerIdentity.Absent(note);
        }

        // The namespace is trimmed and matched against the three enum names ignoring case, so "
        // uin " selects Uin, while any other text leaves it null and leads to Absent.
        string? normalizedNamespace = entry.OwnerNamespace?.Trim().ToUpperInvariant();
        OwnerNamespace? ownerNamespace = null;
        foreach (OwnerNamespace candidate in new[] { OwnerNamespace.Uin, OwnerNamespace.WeChatId, OwnerNamespace.Device })
        {
            if (string.Equals(normalizedNamespace, candidate.ToString().ToUpperInvariant(), StringComparison.Ordinal))
            {
                ownerNamespace = candidate;
                break;
            }
        }

        // Evidence must fit its namespace: Verified and Unverified need Uin or WeChatId, and
        // DeviceScoped needs Device; for example, Verified with Device falls through to Absent.
        return evidence switch
        {
            OwnerEvidence.Verified when ownerNamespace is OwnerNamespace.WeChatId or OwnerNamespace.Uin =>
                OwnerIdentity.Verified(ownerNamespace.Value, entry.OwnerValue, note),
            OwnerEvidence.Unverified when ownerNamespace is OwnerNamespace.WeChatId or OwnerNamespace.Uin =>
                OwnerIdentity.Unverified(ownerNamespace.Value, entry.OwnerValue, note),
            OwnerEvidence.DeviceScoped when ownerNamespace == OwnerNamespace.Device =>
                OwnerIdentity.DeviceScoped(entry.OwnerValue, note),
            _ => OwnerIdentity.Absent(note)
        };
    }

    /// <summary>从带 uin 前缀的账号标识取得所有权；无前缀时为缺失。</summary>
    private static OwnerIdentity ParseDeviceOwnerFromEntry(string accountId)
    {
        // The id is trimmed and the prefix is matched case-sensitively; for example, "wxuin-12345"
        // gives a Verified Uin owner with the value "12345", while "wxuin-" alone or "WXUIN-1"
        // gives Absent.
        string normalized = (accountId ?? string.Empty).Trim();
        const string AccountPrefix = OwnerAliasPrefix;
        string value = normalized.StartsWith(AccountPrefix, StringComparison.Ordinal)
            ? normalized[AccountPrefix.Length..]
            : string.Empty;
        return value.Length == 0
            ? OwnerIdentity.Absent(OwnerIdentity.OwnerEvidenceUnavailable)
            : OwnerIdentity.Verified(OwnerNamespace.Uin, value, OwnerIdentity.AndroidBackupEntryNote);
    }
}
