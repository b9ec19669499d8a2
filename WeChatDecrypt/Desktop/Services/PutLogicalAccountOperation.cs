/*
 * Upserts one logical account row into a registry snapshot, together with the per-source_id
 * digests that the current index resolves for this operation.
 */
using System;
using System.Collections.Generic;
using Records;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 写入逻辑账号行（upsert），可携带按 source_id 的 digest。
/// </summary>
public sealed record PutLogicalAccountOperation(LogicalAccountEntry Account, IReadOnlyDictionary<string, string>? DigestBySourceId = null) : RegistryOperation
{
    internal override IReadOnlyDictionary<string, string>? SourceDigests => this.DigestBySourceId;

    internal override RegistrySnapshot Apply(RegistrySnapshot snapshot, RegistryOperationIndex current)
    {
        // The index is dereferenced for GetDigests, so a null one throws before any registry call.
        ArgumentNullException.ThrowIfNull(current, "current");
        return LogicalAccountRegistry.UpsertLogicalAccount(snapshot, this.Account, current.GetDigests(this));
    }
}
