/*
 * Revokes a committed separation between two sources in a registry snapshot and registers the
 * affected source pair in the current index.
 */
using System;
using Records;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 撤销两个 source 之间已提交的拆分结论，并把撤销涉及的 source 对登记到当前索引。
/// </summary>
public sealed record RevokeHardVetoOperation(string SourceIdA, string SourceIdB, string Basis) : RegistryOperation
{
    internal override RegistrySnapshot Apply(RegistrySnapshot snapshot, RegistryOperationIndex current)
    {
        // Basis is checked before revoking, so a blank one throws without changing the snapshot or
        // the index.
        if (string.IsNullOrWhiteSpace(this.Basis))
        {
            throw new ArgumentException("Basis is required.", "Basis");
        }
        var updated = LogicalAccountRegistry.RevokeSeparation(snapshot, this.SourceIdA, this.SourceIdB, out var pair);
        current.AddSourcePair(pair.Item1, pair.Item2);
        return updated;
    }
}
