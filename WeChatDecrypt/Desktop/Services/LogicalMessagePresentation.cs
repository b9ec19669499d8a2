/*
 * Immutable record pairing string-keyed avatar lookups with string-keyed chatroom member name
 * records.
 */
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public sealed record LogicalMessagePresentation(
    IReadOnlyDictionary<string, string> Avatars,
    IReadOnlyDictionary<string, ChatroomMemberNameRecord> Members);
