/*
 * Holds one chat session's contact details, message counts and source information for a bound list
 * view. AvatarPath, MessageCount, ArchivedDeletedCount and IsSelected raise PropertyChanged, and
 * only when the value actually changes. The other setters store the value without notifying, so a
 * view shows later changes to them only after it re-reads the item. Category and the flags built
 * on it are recomputed from the stored type, flag and source fields on every read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WeChatDecrypt.Desktop.Helpers;

namespace WeChatDecrypt.Desktop.Models;

public class SessionInfo : INotifyPropertyChanged
{
    private string _username = string.Empty;
    private string _displayName = string.Empty;
    private string _nickName = string.Empty;
    private string _remark = string.Empty;
    private string _alias = string.Empty;
    private string _lastMessage = string.Empty;

    public string LogicalSourceFilter { get; set; } = string.Empty;
    public int LogicalPendingCount { get; set; }
    public int PrimarySourceMessageCount { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling member's name when no name is passed, but the setters
    /// here pass nameof explicitly.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public string Username { get => _username; set => _username = value; }
    public string DisplayName { get => _displayName; set => _displayName = value; }

    /// <summary>头像首字，如果显示名为空则显示默认字符</summary>
    public string AvatarInitial =>
        !string.IsNullOrWhiteSpace(DisplayName)
            ? System.Globalization.StringInfo.GetNextTextElement(DisplayName)
            : Strings.SessionAvatarDefault;

    public string NickName { get => _nickName; set => _nickName = value; }
    public string Remark { get => _remark; set => _remark = value; }
    public string Alias { get => _alias; set => _alias = value; }
    /// <summary>
    /// A null or empty Alias counts as no alias, while a whitespace-only alias still counts as one.
    /// </summary>
    public bool HasAlias => !string.IsNullOrEmpty(Alias);

    private string? _avatarPath;
    public string? AvatarPath
    {
        get => _avatarPath;
        set { if (_avatarPath != value) { _avatarPath = value; OnPropertyChanged(nameof(AvatarPath)); } }
    }

    public string LastMessage { get => _lastMessage; set => _lastMessage = value; }
    public DateTime? LastMessageTime { get; set; }
    public int UnreadCount { get; set; }
    private int _messageCount;
    public int MessageCount
    {
        get => _messageCount;
        // MessageCountText is derived from MessageCount, so both notifications are raised. For
        // example, changing 0 to 12 gives "12" followed by the count suffix, and going back to 0
        // gives an empty string.
        set { if (_messageCount != value) { _messageCount = value; OnPropertyChanged(nameof(MessageCount)); OnPropertyChanged(nameof(MessageCountText)); } }
    }
    /// <summary>
    /// A zero or negative count gives an empty string, so no count text is shown.
    /// </summary>
    public string MessageCountText => MessageCount > 0 ? $"{MessageCount}{Strings.SessionCountSuffix}" : string.Empty;
    private int _archivedDeletedCount;
    public int ArchivedDeletedCount
    {
        get => _archivedDeletedCount;
        set { if (_archivedDeletedCount != value) { _archivedDeletedCount = value; OnPropertyChanged(nameof(ArchivedDeletedCount)); } }
    }
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
    }

    /// <summary>
    /// These raw values, together with Username, IsBusinessAccount and ContactSourceKind, are the
    /// inputs passed to the classifier for Category.
    /// </summary>
    public long ContactType { get; set; }
    public long ContactFlag { get; set; }
    public long DeleteFlag { get; set; }
    public long VerifyFlag { get; set; }
    public bool IsBusinessAccount { get; set; }
    public ContactSourceKind ContactSourceKind { get; set; }

    /// <summary>
    /// This is evaluated on each access, so IsFriend, IsGroup, IsOfficialAccount, IsDeletedContact
    /// and CategoryLabel each run a fresh classification.
    /// </summary>
    public ContactCategory Category => ContactClassifier.Classify(
        Username, ContactType, ContactFlag, DeleteFlag, VerifyFlag,
        IsBusinessAccount, ContactSourceKind);

    public bool IsFriend => Category == ContactCategory.Friend;
    public bool IsGroup => Category == ContactCategory.Group;
    public bool IsOfficialAccount => Category == ContactCategory.OfficialAccount;
    /// <summary>
    /// Both deleted-contact categories count as deleted here.
    /// </summary>
    public bool IsDeletedContact => Category is ContactCategory.DeletedContact or ContactCategory.DeletedChatroomCandidate;
    public string CategoryLabel => ContactClassifier.GetDisplayName(Category);

    public bool IsOffline { get; set; }
    public string? SourceFile { get; set; }
    public DateTime? ImportTime { get; set; }

    /// <summary>A copy with the same values and no subscribers.</summary>
    public SessionInfo Clone()
    {
        // MemberwiseClone copies every field shallowly, including the event's delegate. Clearing
        // PropertyChanged stops the original's listeners from being notified of changes made to
        // the copy.
        var copy = (SessionInfo)MemberwiseClone();
        copy.PropertyChanged = null;
        return copy;
    }
}
