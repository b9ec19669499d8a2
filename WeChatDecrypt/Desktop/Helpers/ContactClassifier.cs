/*
 * Sorts a contact row into one ContactCategory from its username, numeric type and flag fields,
 * and maps each category to a Chinese display label. Classify runs the Is... predicates as an
 * ordered chain in which the first match wins, so the order matters. For example, a hidden row is
 * never reported as a group, and a group is never reported as an enterprise contact or official
 * account. The predicates are public and can be called alone, but then they skip the earlier
 * checks that Classify applies first.
 */
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Helpers;

public static class ContactClassifier
{
    /// <summary>
    /// FRIEND_FLAG_CONTACT is the bit that Classify and IsEnterpriseContact test against flag with
    /// a bitwise AND.
    /// </summary>
    private const long FRIEND_FLAG_CONTACT = 0x1;
    private const long FRIEND_FLAG_FRIENDED = 0x2;
    private const long STRANGER_FLAG = 0x3;
    private const long BUSINESS_CONTACT_FLAG = 0x5;
    private const long ENTERPRISE_CONTACT_FLAG = 0x6;
    private const long DELETED_FRIEND_FLAG_BIT = 0x8;

    /// <summary>
    /// Same value as DELETED_FRIEND_FLAG_BIT; this is the constant Classify tests.
    /// </summary>
    private const long DELETED_FRIEND_FLAG = 0x8;

    public static ContactCategory Classify(
        string username,
        long localType,
        long flag,
        long deleteFlag,
        long verifyFlag,
        bool isBusinessAccount,
        ContactSourceKind sourceKind = ContactSourceKind.Unknown)
    {
        // Any non-zero deleteFlag wins over every other rule, including the filehelper, system and
        // group checks.
        if (deleteFlag != 0)
        {
            return ContactCategory.Hidden;
        }

        if (IsFileTransfer(username))
        {
            return ContactCategory.FileTransfer;
        }

        if (IsSystemContact(username))
        {
            return ContactCategory.System;
        }

        if (IsGroup(username, localType))
        {
            return ContactCategory.Group;
        }

        // Checked before official accounts, so an @openim username or a type-6 row stays
        // enterprise even if verifyFlag or isBusinessAccount would mark it official. Type 6 gives
        // EnterpriseGroupMember; type 5 with the contact bit, or an @openim name, gives
        // EnterpriseContact.
        if (IsEnterpriseContact(username, localType, flag))
        {
            return localType == 6 ? ContactCategory.EnterpriseGroupMember : ContactCategory.EnterpriseContact;
        }

        if (IsOfficialAccount(username, verifyFlag, isBusinessAccount))
        {
            return ContactCategory.OfficialAccount;
        }

        // Needs bit 0x8 set and bit 0x1 clear: flag 8 returns DeletedFriend, while flag 9 (0x8 |
        // 0x1) falls through. This runs before the localType checks, so it applies whatever
        // localType is.
        if ((flag & DELETED_FRIEND_FLAG) != 0 && (flag & FRIEND_FLAG_CONTACT) == 0)
        {
            return ContactCategory.DeletedFriend;
        }

        // sourceKind matters only here; the default Unknown skips this rule.
        if (sourceKind == ContactSourceKind.Stranger)
        {
            return ContactCategory.Stranger;
        }

        // Friend needs both localType 1 and the contact bit; localType 1 without the bit ends at
        // Other.
        if (localType == 1 && (flag & FRIEND_FLAG_CONTACT) != 0)
        {
            return ContactCategory.Friend;
        }

        if (localType == 3)
        {
            return ContactCategory.GroupMember;
        }

        return ContactCategory.Other;
    }

    public static bool IsGroup(string username, long localType)
    {
        return localType == 2 ||
               (!string.IsNullOrWhiteSpace(username) &&
                username.EndsWith("@chatroom", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any one of three signals is enough: the business flag, bit 0x8 of verifyFlag, or a gh_
    /// prefix in any case.
    /// </summary>
    public static bool IsOfficialAccount(string username, long verifyFlag, bool isBusinessAccount)
    {
        return isBusinessAccount ||
               (verifyFlag & 0x8) != 0 ||
               (!string.IsNullOrWhiteSpace(username) && username.StartsWith("gh_", StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsEnterpriseContact(string username, long localType, long flag)
    {
        if (localType == 6)
        {
            return true;
        }

        if (localType == 5 && (flag & FRIEND_FLAG_CONTACT) != 0)
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(username) && username.Contains("@openim", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// string.Equals accepts null, so a null username returns false here rather than throwing.
    /// </summary>
    public static bool IsFileTransfer(string username)
    {
        return string.Equals(username, "filehelper", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exact, case-insensitive match against a fixed list of reserved usernames; a name that only
    /// starts with one of them does not match.
    /// </summary>
    public static bool IsSystemContact(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return false;
        }

        return username.Equals("newsapp", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("floatbottle", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("qmessage", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("qqmail", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("tmessage", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("medianote", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("fmessage", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("inoticemanager", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("weixin", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("brandsessionholder", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("voipmphelper", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("brandservicesessionholder", StringComparison.OrdinalIgnoreCase) ||
               username.Equals("notifymessage", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Labels for the UI; any category not listed, such as Other, gets the default label.
    /// </summary>
    public static string GetDisplayName(ContactCategory category)
    {
        return category switch
        {
            ContactCategory.Friend => "好友",
            ContactCategory.Group => "群聊",
            ContactCategory.OfficialAccount => "公众号",
            ContactCategory.EnterpriseContact => "企业联系人",
            ContactCategory.EnterpriseGroupMember => "企业群成员",
            ContactCategory.GroupMember => "群成员",
            ContactCategory.System => "系统账号",
            ContactCategory.FileTransfer => "文件传输助手",
            ContactCategory.Stranger => "陌生人",
            ContactCategory.Hidden => "已隐藏",
            ContactCategory.DeletedFriend => "已删除好友",
            _ => "其他"
        };
    }
}
