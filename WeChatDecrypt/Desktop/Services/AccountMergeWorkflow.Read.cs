namespace WeChatDecrypt.Desktop.Services;

public sealed partial class AccountMergeWorkflow
{
    /// <summary>
    /// Runs read on one logical account under the accounts lock, with the cache path of each of
    /// its members. A registry that was just recovered from corruption, an unknown logical id or
    /// a member that is not among the sources is refused rather than read in part.
    /// </summary>
    public Task<T> ReadAsync<T>(
        IEnumerable<MergeWorkflowSource> sources,
        string logicalId,
        Func<LogicalAccountEntry, IReadOnlyDictionary<string, string>, T> read,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalId);
        var inputSources = ValidateSources(sources);
        return Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            using var guard = NamedLock.Acquire(accountsDirectory, 30000);
            var registry = ReadRegistry();
            if (registry.CorruptionRecoveredFrom != null)
                throw new InvalidOperationException("账号登记表已从损坏中恢复，暂不读取合并账号");
            var entry = registry.LogicalAccounts.FirstOrDefault(a => string.Equals(a.LogicalId, logicalId, StringComparison.Ordinal))
                ?? throw new KeyNotFoundException("未找到合并账号 " + logicalId);
            var paths = inputSources.ToDictionary(s => s.SourceId, s => s.CachePath, StringComparer.Ordinal);
            if (entry.Members.Any(m => !paths.ContainsKey(m.SourceId)))
                throw new InvalidOperationException("合并账号的成员来源不在当前来源列表中");
            return read(entry, paths);
        }, token);
    }
}

/// <summary>
/// Reason code of a pair whose merge the user approved although its overlap score was low.
/// </summary>
internal static class MergeReasonCodes
{
    public const string UserApprovedLowF1 = "user_approved_low_f1";
}
