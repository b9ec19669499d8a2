namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Where one card of the iPhone raw-JSON panels came from: the record's identity in the export,
/// the export file and the backup table, field and value it was read from.
/// </summary>
public sealed class IosPhoneDataSourceRecord
{
    public string RecordIdentity { get; init; } = string.Empty;
    public string ExportFilePath { get; init; } = string.Empty;
    public long SerialNumber { get; init; }
    public string SourceRelativePath { get; init; } = string.Empty;
    public string SourceTable { get; init; } = string.Empty;
    public string SourceField { get; init; } = string.Empty;
    public string SourceValueText { get; init; } = string.Empty;
}

// The panels fill these cards from the raw-JSON exports by property, without a stored record
// behind them; the record constructors stay for the cards built from the offline store.

public sealed partial class IosContactCard
{
    private string? displayName;

    public IosContactCard() => Record = new IosContactRecord();

    public IosPhoneDataSourceRecord SourceRecord { get; set; } = new();
    public string OtherInformation { get; set; } = string.Empty;
}

public sealed partial class IosCallCard
{
    public IosCallCard() => Record = new IosCallRecord();

    public IosPhoneDataSourceRecord SourceRecord { get; set; } = new();
    public string DisplayName { get; set; } = string.Empty;
    public string BytesText { get; set; } = string.Empty;
    public string DateTimeText { get; set; } = string.Empty;
}

public sealed partial class IosSmsConversationCard
{
    public IosSmsConversationCard() => Conversation = new IosSmsConversation();

    public IosPhoneDataSourceRecord SourceRecord { get; set; } = new();
    public string ChatGuid { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Participants { get; set; } = string.Empty;
    public string PreviewText { get; set; } = string.Empty;
    public string LastMessageTimeText { get; set; } = string.Empty;
}

public sealed partial class IosPhotoCard
{
    private bool? hasThumbnail;

    public IosPhotoCard() : this(new IosPhotoRecord(), string.Empty)
    {
    }

    public bool HasPhoto { get; set; }
    public string PhotoFileName { get; set; } = string.Empty;
    public string KindText { get; set; } = string.Empty;
    public string AddedTimeText { get; set; } = string.Empty;
    public object? CachedImage { get; set; }
    public bool IsDeletedPhoto { get; set; }
}

public sealed partial class IosNoteCard
{
    private string? modifiedTimeText;

    public IosNoteCard() => Record = new IosNoteRecord();

    public IosPhoneDataSourceRecord SourceRecord { get; set; } = new();
    public string FriendlyId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string CreatedTimeText { get; set; } = string.Empty;
    public string TruncatedPreview { get; set; } = string.Empty;
    public string StringContent { get; set; } = string.Empty;
    public bool IsLocked { get; set; }
    public string? AppData { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public int MediaCount { get; set; }
    public bool IsDeleted { get; set; }
    public string RawModificationTimeText { get; set; } = string.Empty;
}

public sealed partial class IosVoiceMemoCard
{
    public IosVoiceMemoCard() => Record = new IosVoiceMemoRecord();

    public IosPhoneDataSourceRecord SourceRecord { get; set; } = new();
    public string Duration { get; set; } = string.Empty;
    public string CreatedTimeText { get; set; } = string.Empty;
    public bool HasFile { get; set; }
}

public sealed partial class IosCalendarEventCard
{
    public IosCalendarEventCard() => Record = new IosCalendarEventRecord();

    public IosPhoneDataSourceRecord SourceRecord { get; set; } = new();
    public string DisplayName { get; set; } = string.Empty;
    public bool IsAllDay { get; set; }
    public string StartTimeText { get; set; } = string.Empty;
    public string EndTimeText { get; set; } = string.Empty;
    public string AlertDate { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string RepeatRules { get; set; } = string.Empty;
}

public sealed partial class IosReminderCard
{
    public IosReminderCard() => Record = new IosReminderRecord();

    public IosPhoneDataSourceRecord SourceRecord { get; set; } = new();
    public string ListName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }
    public string CompletedAtText { get; set; } = string.Empty;
    public string ScheduledTimeText { get; set; } = string.Empty;
    public string ModifiedTimeText { get; set; } = string.Empty;
}

public sealed partial class IosBookmarkCard
{
    public IosBookmarkCard() => Record = new IosBookmarkRecord();

    public IosPhoneDataSourceRecord SourceRecord { get; set; } = new();
    public string DisplayName { get; set; } = string.Empty;
    public string UrlString { get; set; } = string.Empty;
    public string OwnerApplicationId { get; set; } = string.Empty;
}
