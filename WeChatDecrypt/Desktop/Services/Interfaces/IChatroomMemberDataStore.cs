using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>Resolves chatroom member aliases from the export database.</summary>
public interface IChatroomMemberDataStore
{
    /// <summary>Replaces the chatroom-member display-name cache.</summary>
    Task<long> ReplaceChatroomMembersAsync(IEnumerable<ChatroomMemberNameRecord> records, CancellationToken cancellationToken = default);

    /// <summary>Returns display names keyed by member username for one room.</summary>
    Task<IReadOnlyDictionary<string, ChatroomMemberNameRecord>> GetChatroomMemberNamesAsync(
        string roomUsername,
        IEnumerable<string> memberUsernames,
        CancellationToken cancellationToken = default);
}
