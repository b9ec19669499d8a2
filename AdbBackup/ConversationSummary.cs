/*
 * Display summary of one conversation. The preview and time come from the last message in the
 * list, which is the newest only when the list is sorted by time.
 */
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace AdbBackup;

internal sealed record ConversationSummary(string Title, int MessageCount, int DeletedCount, IReadOnlyList<ChatMessage> Messages)
{
    public string LastPreview => Messages.LastOrDefault() is { } last ? last.Text : UiStrings.NoMessagePreview();

    public string LastTimeLabel => Messages.LastOrDefault()?.CreatedTimeText ?? UiStrings.NoMessageTime();

    public string MessageCountLabel => $"{UiStrings.MessageCountPrefix()}{MessageCount}";

    public string DeletedCountLabel => $"{UiStrings.DeletedCountPrefix()}{DeletedCount}";

    /// <summary>
    /// This uses the stored count, not the IsDeleted flags of the messages.
    /// </summary>
    public bool HasDeleted => DeletedCount > 0;
}
