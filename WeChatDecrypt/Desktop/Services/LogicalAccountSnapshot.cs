/*
 * Immutable record bundling a logical account's sessions, decoded message total and per-type
 * counts.
 */
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public sealed record LogicalAccountSnapshot(
    IReadOnlyList<SessionInfo> Sessions,
    long TotalDecodedMessages,
    IReadOnlyDictionary<int, long> TypeCounts);
