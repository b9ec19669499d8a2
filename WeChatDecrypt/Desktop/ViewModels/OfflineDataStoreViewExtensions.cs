using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// The store calls of the main view model under the names its pieces use, answered through the
/// members that IOfflineDataStore declares.
/// </summary>
internal static class OfflineDataStoreViewExtensions
{
    private const int WholeSession = int.MaxValue;

    public static Task<long> GetTotalCachedMessageCountAsync(this IOfflineDataStore store) => store.GetMessageCountAsync();

    public static Task<IReadOnlyDictionary<int, long>> GetCachedMessageCountsByTypeAsync(this IOfflineDataStore store) => store.GetMessageTypeCountsAsync();

    /// <summary>Brings the stored summary (last message, count) of a session up to date.</summary>
    public static Task SaveSessionMessagesAsync(this IOfflineDataStore store, string accountId, SessionInfo session) =>
        store.RefreshMessageSummariesAsync(new[] { session.Username });

    /// <summary>Every stored message of one session, oldest first.</summary>
    public static async Task<IReadOnlyList<MessageInfo>> LoadSessionMessagesAsync(this IOfflineDataStore store, string accountId, string username)
    {
        var newestFirst = await store.GetOfflineMessagesAsync(username, WholeSession);
        return newestFirst.Reverse().ToList();
    }

    /// <summary>Releases the pooled connections of the store's database file.</summary>
    public static void CloseConnection(this IOfflineDataStore store)
    {
        if (store is OfflineDataStore offline)
        {
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection(offline.ConnectionString);
            Microsoft.Data.Sqlite.SqliteConnection.ClearPool(connection);
        }
    }

    /// <summary>Brings the stored summaries of the given sessions up to date.</summary>
    public static Task BuildReadModel(this IOfflineDataStore store, IEnumerable<SessionInfo> sessions) =>
        store.RefreshMessageSummariesAsync(sessions.Select(session => session.Username).ToList());
}
