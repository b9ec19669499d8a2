/*
 * Immutable record grouping a list of members under one logical identifier, tagged with its
 * origin.
 */
namespace WeChatDecrypt.Desktop.Services;

public sealed record LogicalAccountEntry(
    string LogicalId,
    IReadOnlyList<LogicalMember> Members,
    LogicalAccountOrigin Origin);
