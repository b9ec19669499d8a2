namespace WeChatDecrypt.Desktop.Models;

public enum ContactCategory
{
    Friend = 0,
    Group = 1,
    OfficialAccount = 2,
    EnterpriseContact = 3,
    EnterpriseGroupMember = 4,
    GroupMember = 5,
    System = 6,
    FileTransfer = 7,
    Stranger = 8,
    Hidden = 9,
    DeletedFriend = 10,
    Other = 11,
    DeletedContact = DeletedFriend,
    DeletedChatroomCandidate = 12
}

public enum ContactSourceKind
{
    Unknown = 0,
    Contact = 1,
    Stranger = 2,
    Session = 3
}

/// <summary>
/// This shares meanings with ContactCategory but not values: DeletedFriends is 7 here, while
/// DeletedFriend is 10 there.
/// </summary>
public enum SessionListCategory
{
    RecentChats = 0,
    Friends = 1,
    Groups = 2,
    OfficialAccounts = 3,
    EnterpriseContacts = 4,
    SystemAccounts = 5,
    OtherContacts = 6,
    DeletedFriends = 7
}
