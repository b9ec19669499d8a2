using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Joins the messages already stored for a session with newly read ones. A message is identified
/// by its source row (database, table, local id) or, without one, by server id, else by time,
/// sender and content; a new copy of a stored message replaces it.
/// </summary>
public static class MessageIdentityMerger
{
    public sealed record MergeResult(IReadOnlyList<MessageInfo> DisplayMessages, int AddedCount, int ReplacedCount);

    public static MergeResult Merge(IEnumerable<MessageInfo> stored, IEnumerable<MessageInfo> incoming, CancellationToken cancellationToken = default)
    {
        var byKey = new Dictionary<string, MessageInfo>(StringComparer.Ordinal);
        foreach (var message in stored)
        {
            byKey[IdentityOf(message)] = message;
        }

        int added = 0, replaced = 0;
        foreach (var message in incoming)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = IdentityOf(message);
            if (byKey.ContainsKey(key))
            {
                replaced++;
            }
            else
            {
                added++;
            }

            byKey[key] = message;
        }

        var ordered = byKey.Values.OrderBy(message => message.CreateTime).ThenBy(message => message.Id).ToList();
        return new MergeResult(ordered, added, replaced);
    }

    private static string IdentityOf(MessageInfo message)
    {
        if (message.SourceLocalId != 0 && !string.IsNullOrEmpty(message.SourceTable))
        {
            return $"src\u001f{message.SourceDatabasePath}\u001f{message.SourceTable}\u001f{message.SourceLocalId}";
        }

        return message.ServerId != 0
            ? $"srv\u001f{message.ServerId}"
            : $"txt\u001f{message.CreateTime}\u001f{message.IsSender}\u001f{message.SenderName}\u001f{message.Content}";
    }
}
