/*
 * Bundles one account's recovered data into a single immutable record, whose generated equality
 * compares the lists and map by reference, not by contents.
 */
namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;

public sealed record HarmonyAlitaAccountData(
    HarmonyAlitaAccount Account,
    IReadOnlyList<HarmonyAlitaContact> Contacts,
    IReadOnlyList<HarmonyAlitaConversation> Conversations,
    IReadOnlyList<HarmonyAlitaMessage> Messages,
    IReadOnlyList<HarmonyAlitaSnsPost> SnsPosts,
    IReadOnlyList<HarmonyAlitaMediaEntry> MediaFiles,
    IReadOnlyDictionary<string, string> AvatarMap,
    IReadOnlyList<HarmonyAlitaDeletedCandidate> DeletedCandidates,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Set through an object initializer or a with-expression; left unset, it is an empty array
    /// rather than null.
    /// </summary>
    public IReadOnlyList<HarmonyAlitaGroupMember> GroupMembers { get; init; } = Array.Empty<HarmonyAlitaGroupMember>();

    /// <summary>
    /// Likewise empty unless set.
    /// </summary>
    public IReadOnlyList<string> FailedShards { get; init; } = Array.Empty<string>();
}
