/*
 * Immutable record of one recovered account's profile fields, database and media paths and clone
 * flag; OwnerMatchKind is set separately by an initializer, and IsStrongOwnerMatch is computed
 * from it.
 */
using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;

public sealed record HarmonyAlitaAccount(
    string Hash,
    string UserDbPath,
    string AlitaRoot,
    string? Username,
    string? Nickname,
    string? Alias,
    string? Uin,
    string? PhoneNumber,
    string? AvatarUrl,
    bool IsClone,
    IReadOnlyList<string> MessageShardPaths,
    string? ContactDbPath,
    string? ConversationDbPath,
    string? SnsDbPath,
    string? HeadImageRoot,
    string? MediaRoot,
    string? MediaV2Root
)
{
    public HarmonyAlitaOwnerMatchKind OwnerMatchKind { init; get; }

    /// <summary>
    /// True only for Uid or Path matches; any other kind counts as weak.
    /// </summary>
    public bool IsStrongOwnerMatch =>
        OwnerMatchKind is HarmonyAlitaOwnerMatchKind.Uid
            or HarmonyAlitaOwnerMatchKind.Path;
}
