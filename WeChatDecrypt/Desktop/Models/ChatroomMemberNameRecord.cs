namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Carries independently decrypted chatroom membership and the three possible
/// display names for that member. Keeping the names separate lets callers rank
/// a chatroom-specific alias above a friend remark or global nickname without
/// losing either lower-precedence value.
/// </summary>
public sealed class ChatroomMemberNameRecord
{
    /// <summary>
    /// Gets or sets the source chatroom identifier.
    /// </summary>
    public string RoomUsername { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the member's WeChat ID.
    /// </summary>
    public string MemberUsername { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the chatroom-specific alias.
    /// </summary>
    public string? GroupAlias { get; set; }

    /// <summary>
    /// Gets or sets the account-level contact remark.
    /// </summary>
    public string? Remark { get; set; }

    /// <summary>
    /// Gets or sets the member's stable account nickname.
    /// </summary>
    public string? NickName { get; set; }

    /// <summary>
    /// Indicates whether this member carries any name that can identify it.
    /// </summary>
    public bool HasAnyName =>
        !string.IsNullOrWhiteSpace(GroupAlias)
        || !string.IsNullOrWhiteSpace(Remark)
        || !string.IsNullOrWhiteSpace(NickName);
}
