/*
 * Presents one deleted-friend clue item as a list row by passing its fields through and adding an
 * avatar colour index, a joined group list and two settable UI flags.
 */
using System;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Desktop.ViewModels;

public sealed class DeletedFriendClueRow : ViewModelBase
{
    private bool _isSharedGroupExpanded;
    private bool _isPreviewRestricted;
    private readonly DeletedFriendClueItem _item;
    private readonly int _avatarTone;

    public DeletedFriendClueRow(DeletedFriendClueItem item, bool isPreviewRestricted)
    {
        _item = item ?? throw new ArgumentNullException(nameof(item));
        _isPreviewRestricted = isPreviewRestricted;
        // Hashes the user name, or the display name when the user name is empty, with the ordinal
        // comparer, masks off the sign bit so the remainder is not negative, and takes it modulo 3
        // to give a tone of 0, 1 or 2. On .NET Core, string hashes are randomized per process, so
        // the tone stays the same within one run but can change between runs.
        _avatarTone = (StringComparer.Ordinal.GetHashCode(item.UserName.Length > 0 ? item.UserName : item.DisplayName) & int.MaxValue) % 3;
    }

    public DeletedFriendClueItem Item => _item;
    public int AvatarTone => _avatarTone;
    public string DisplayName => Item.DisplayName;
    public string AvatarInitial => Item.AvatarInitial;
    public string PreferredWeChatId => Item.PreferredWeChatId;
    public string RedactedWeChatId => Item.RedactedWeChatId;
    public bool HasSearchableWeChatId => Item.HasSearchableWeChatId;
    public string PrimaryClueBadgeText => Item.PrimaryClueBadgeText;
    public bool HasSharedGroup => Item.HasSharedGroup;
    public string PrimarySharedGroupName => Item.PrimarySharedGroupName;
    /// <summary>
    /// Joins the groups with " / ", so an empty group list gives an empty string.
    /// </summary>
    public string SharedGroupDetailText => string.Join(" / ", Item.SharedGroups);
    public bool HasHistoricalMessages => Item.HasHistoricalMessages;
    public string HistoryText => $"{Item.HistoricalMessageCount} 条记录";
    /// <summary>
    /// These are the row's only settable state, and both raise change notifications so bindings
    /// refresh.
    /// </summary>
    public bool IsPreviewRestricted { get => _isPreviewRestricted; set => SetProperty(ref _isPreviewRestricted, value); }
    public bool IsSharedGroupExpanded { get => _isSharedGroupExpanded; set => SetProperty(ref _isSharedGroupExpanded, value); }
}
