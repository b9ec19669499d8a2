/*
 * Picks the name shown for a group-chat sender. It tries the trimmed group alias, then the trimmed
 * remark or nickname, then a shortened wxid_ id, and returns null if none applies.
 */
namespace WeChatDecrypt.Desktop.Helpers;

public static class GroupMemberDisplayName
{
    public static string Resolve(
        string? senderName,
        string? groupAlias,
        string? remarkOrNickName)
    {
        if (!string.IsNullOrWhiteSpace(groupAlias))
        {
            return groupAlias.Trim();
        }

        if (!string.IsNullOrWhiteSpace(remarkOrNickName))
        {
            return remarkOrNickName.Trim();
        }

        return ShortenSenderId(senderName);
    }

    public static string? ShortenSenderId(string? senderId)
    {
        if (string.IsNullOrWhiteSpace(senderId))
        {
            return null;
        }

        if (!senderId.StartsWith("wxid_", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var suffix = senderId["wxid_".Length..];
        if (suffix.Length == 0)
        {
            return null;
        }

        // Suffixes longer than six characters are cut, so wxid_abcdefghij becomes wxid_abcdef..,
        // while wxid_abc is returned unchanged. Ids without the wxid_ prefix give null.
        if (suffix.Length > 6)
        {
            return $"wxid_{suffix[..6]}..";
        }

        return senderId;
    }
}
