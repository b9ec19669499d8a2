/*
 * Removes a pending pair entry from a registry snapshot, matched by both account IDs and the
 * digest given for each side.
 */
using Records;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 按账号对及两侧 digest 移除待对条目。
/// </summary>
public sealed record RemovePendingPairOperation(string PairA, string PairB, string DigestA, string DigestB) : RegistryOperation
{
    internal override RegistrySnapshot Apply(RegistrySnapshot snapshot, RegistryOperationIndex current)
    {
        return LogicalAccountRegistry.RemovePendingPair(snapshot, this.PairA, this.PairB, this.DigestA, this.DigestB);
    }
}
