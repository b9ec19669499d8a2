/*
 * Registers an account pair that is still gathering evidence, returning the snapshot the registry
 * builds from the entry.
 */
using System;
using Records;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 登记待攒证据的账号对。
/// </summary>
public sealed record RecordPendingPairOperation(PendingPairEntry Entry) : RegistryOperation
{
    internal override RegistrySnapshot Apply(RegistrySnapshot snapshot, RegistryOperationIndex current)
    {
        ArgumentNullException.ThrowIfNull(this.Entry, "Entry");
        return LogicalAccountRegistry.ApplyPendingPair(snapshot, this.Entry);
    }
}
