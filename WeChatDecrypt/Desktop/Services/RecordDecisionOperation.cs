/*
 * Applies a merge decision to a registry snapshot and returns the new snapshot, passing along the
 * digests that the current index resolves for this operation.
 */
using System;
using System.Collections.Generic;
using Records;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// RecordDecision：把融合决议应用到注册表快照，可携带按 source_id 的 digest。
/// </summary>
public sealed record RecordDecisionOperation(MergeDecision Decision, IReadOnlyDictionary<string, string>? DigestBySourceId = null) : RegistryOperation
{
    internal override IReadOnlyDictionary<string, string>? SourceDigests => this.DigestBySourceId;

    internal override RegistrySnapshot Apply(RegistrySnapshot snapshot, RegistryOperationIndex current)
    {
        ArgumentNullException.ThrowIfNull(current, "current");
        // Decision is checked here because a record's positional parameter accepts null when the
        // record is constructed.
        ArgumentNullException.ThrowIfNull(this.Decision, "Decision");
        return LogicalAccountRegistry.ApplyMergeDecision(snapshot, this.Decision, current.GetDigests(this));
    }
}
