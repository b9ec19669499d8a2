using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Pure inventory for the account merge reviewer. It only proves the presence and
/// identity of account-private member caches; it never reads, retains, or returns
/// message, conversation, or member content from those caches.
/// </summary>
public static class AccountMergeSourceInventory
{
    /// <summary>
    /// Each account passes through checks in a fixed order: QQ or Android-acquisition kind, a blank
    /// database directory, channel-specific identity proof, then whether a cache file exists. The
    /// first failing check records one exclusion reason and moves on. Accounts that pass every
    /// check become visible rows, with one row per source id.
    /// </summary>
    public static MergeReviewInventory Create(
        IEnumerable<WeChatAccountInfo> accounts,
        IEnumerable<AndroidWechatBackupAccountRegistry.Entry> androidEntries,
        IEnumerable<IosBackupAccountRegistry.Entry> iosEntries,
        Func<WeChatAccountInfo, string> cachePath)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(cachePath);

        // The registries are materialized once so that each account's lookup scans the arrays
        // instead of enumerating the caller's sequences again.
        var androidRecords = androidEntries.ToArray();
        var iosRecords = iosEntries.ToArray();
        var visible = new List<MergeReviewSource>();
        var excluded = new List<MergeExcludedSource>();
        foreach (var account in accounts.ToArray())
        {
            ArgumentNullException.ThrowIfNull(account);
            var displayName = account.DisplayName;
            // This captures the display name and the shared exclusion list, so every early
            // `continue` path adds exactly one reason for the account.
            void Exclude(string reason) => excluded.Add(new MergeExcludedSource(displayName, reason));

            if (account.IsQqAccount || account.IsAndroidAcquisitionAccount)
            {
                Exclude("当前账号暂不使用同一条专属的联系人缓存");
                continue;
            }
            if (string.IsNullOrWhiteSpace(account.DbDirectory))
            {
                Exclude("当前账号的解密库路径不可用");
                continue;
            }

            MemberChannel channel;
            OwnerIdentity owner;
            string sourceId;
            if (account.IsAndroidWechatBackupAccount)
            {
                // A registry entry matches only when its account root equals the database
                // directory after full-path normalization, compared without regard to case, and
                // its account id is identical.
                var matches = androidRecords.Where(entry => PathMatches(
                    entry.AccountRootDirectory,
                    account.DbDirectory) && entry.AccountId == account.AccountId).ToArray();
                // Zero matches, more than one match, or a blank registry source id all mean the
                // identity cannot be proven unique.
                if (matches.Length != 1 || string.IsNullOrWhiteSpace(matches[0].SourceId))
                {
                    Exclude("本仓库不能唯一确认此备份的账号身份");
                    continue;
                }
                var registryEntry = matches[0];
                // The account's isolation key must equal the key rebuilt from its own account id
                // and the registry root, so the database directory alone is not enough.
                if (!ScopedMatches(account, registryEntry.AccountRootDirectory))
                {
                    Exclude("Android 备份必须通过同一账号和账号目录的隔离身份验证");
                    continue;
                }
                sourceId = registryEntry.SourceId;
                channel = MemberChannel.Awb;
                owner = AndroidWechatBackupAccountRegistry.CreateAccountInfo(registryEntry).Owner;
            }
            else if (account.IsIosBackupAccount)
            {
                // For iOS, the database directory is expected to be the "Documents" folder
                // directly under the registry's account root.
                var matches = iosRecords.Where(entry =>
                    PathMatches(Path.Combine(entry.AccountRootDirectory, "Documents"), account.DbDirectory)
                    && entry.AccountId == account.AccountId).ToArray();
                if (matches.Length != 1 || !ScopedMatches(account, matches[0].AccountRootDirectory))
                {
                    Exclude("无法证明解密库位于受支持的 iOS 账号目录之内");
                    continue;
                }
                // The iOS source id is derived from the account root, not taken from the registry
                // entry.
                sourceId = SourceIds.DerivePathScoped(matches[0].AccountRootDirectory);
                channel = MemberChannel.IosBackup;
                owner = IosBackupAccountRegistry.CreateAccountInfo(matches[0]).Owner;
            }
            else if (account.IsPcWeChatAccount && string.Equals(
                Path.GetFileName(Path.TrimEndingDirectorySeparator(account.DbDirectory)),
                AppPaths.RecoveryDatabases, StringComparison.OrdinalIgnoreCase))
            {
                sourceId = SourceIds.DerivePathScoped(account.DbDirectory);
                channel = MemberChannel.Pc4x;
                // A blank account id gives an absent owner; otherwise the id is kept as an
                // unverified owner.
                owner = string.IsNullOrWhiteSpace(account.AccountId)
                    ? OwnerIdentity.Absent("恢复账号缺少账号标识")
                    : OwnerIdentity.Unverified(OwnerNamespace.WeChatAccountId, account.AccountId,
                        "恢复账号目录只有账号标识签名");
            }
            else
            {
                Exclude("不支持此账号来源");
                continue;
            }

            // The delegate's path is normalized to a full path, so later duplicate comparisons see
            // one form of it.
            var cache = Path.GetFullPath(cachePath(account));
            if (!File.Exists(cache))
            {
                Exclude("尚无该账号自己生成的联系人缓存");
                continue;
            }
            var source = new MergeWorkflowSource(sourceId, channel, owner, cache);
            // The first account with a given source id keeps the row. A later account with the
            // same id must agree on channel, cache path and owner, or the whole call throws. When
            // they agree, it is dropped without an exclusion entry.
            var duplicate = visible.FirstOrDefault(row => row.Source.SourceId == sourceId);
            if (duplicate is not null)
            {
                if (duplicate.Source.Channel != channel
                    || !PathMatches(duplicate.Source.CachePath, cache)
                    || duplicate.Source.Owner != owner)
                {
                    throw new InvalidOperationException("同一账号来源身份出现冲突的缓存属性。");
                }
                continue;
            }
            visible.Add(new MergeReviewSource(
                $"{displayName} · {sourceId[..Math.Min(6, sourceId.Length)]}", source));
        }
        return new MergeReviewInventory(visible.AsReadOnly(), excluded.AsReadOnly());
    }

    /// <summary>
    /// Ordinal comparison, so isolation keys must match exactly, including case.
    /// </summary>
    private static bool ScopedMatches(WeChatAccountInfo account, string root) =>
        string.Equals(account.DataIsolationKey,
            WeChatAccountInfo.CreatePathScopedDataIsolationKey(account.AccountId, root),
            StringComparison.Ordinal);

    /// <summary>
    /// Both paths are made absolute and stripped of a trailing separator before a case-insensitive
    /// comparison.
    /// </summary>
    private static bool PathMatches(string left, string right) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Account-scoped member source. <see cref="Channel"/> preserves the real
/// origin of the account.
/// </summary>
public sealed record MergeWorkflowSource(
    string SourceId,
    MemberChannel Channel,
    OwnerIdentity Owner,
    string CachePath);

/// <summary>
/// The workflow outcome.
/// </summary>
public sealed record MergeWorkflowResult(
    RegistrySnapshot Snapshot,
    MergeGroupingProposal Proposal,
    IReadOnlyList<PendingPairEntry> VisiblePendingPairs,
    bool RequiresRegistryReview);
