/*
 * Removes the logical account row matching LogicalId from a registry snapshot and returns the
 * resulting snapshot.
 */
using Records;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 按逻辑 ID 移除逻辑账号行。
/// </summary>
public sealed record RemoveLogicalAccountOperation(string LogicalId) : RegistryOperation
{
    internal override RegistrySnapshot Apply(RegistrySnapshot snapshot, RegistryOperationIndex current)
    {
        return LogicalAccountRegistry.RemoveLogicalAccount(snapshot, this.LogicalId);
    }
}
