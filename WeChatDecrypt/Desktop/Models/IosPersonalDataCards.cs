using System;
using System.Linq;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// One captured note, with a stable title/preview and the body plus its
/// decode flag for the detail pane.
/// </summary>
public sealed partial class IosNoteRecord
{
    /// <summary>
    /// Empty, not null, is the "unknown" value for every string here, so the cards test Length
    /// rather than null.
    /// </summary>
    public string SourceDatabasePath { get; set; } = string.Empty;

    public long NoteId { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string BodyText { get; set; } = string.Empty;

    /// <summary>True when the body was decoded from this note row
    /// (not merely the Summary). The detail pane uses this to distinguish
    /// real recovered body text from the stub message.</summary>
    public bool BodyDecoded { get; set; }

    public string BodySource { get; set; } = string.Empty;

    /// <summary>Unix epoch seconds; 0 when unknown.</summary>
    public long ModifiedTime { get; set; }

    /// <summary>iOS-side pending-deletion flag. Independent of
    /// IsDeleted.</summary>
    public bool MarkedForDeletion { get; set; }

    public bool IsDeleted { get; set; }

    /// <summary>Provenance when IsDeleted is true. Empty for live notes.</summary>
    public string RecoverySource { get; set; } = string.Empty;
}

/// <summary>One captured voice memo. Label is the user-visible name; the
/// RelativePath locates the recording relative to the backup root.</summary>
public sealed partial class IosVoiceMemoRecord
{
    public string SourceDatabasePath { get; set; } = string.Empty;

    public long RecordingId { get; set; }

    public string Label { get; set; } = string.Empty;

    /// <summary>Path relative to the backup root. Empty when the
    /// row had no path.</summary>
    public string RelativePath { get; set; } = string.Empty;

    public double DurationSeconds { get; set; }

    /// <summary>Unix epoch seconds; 0 when the row's date was non-positive.</summary>
    public long RecordedTime { get; set; }

    /// <summary>Unix epoch seconds of eviction; null when not evicted.</summary>
    public long? EvictedTime { get; set; }

    public bool IsDeleted { get; set; }

    /// <summary>Provenance when IsDeleted is true. Empty for live clips.</summary>
    public string RecoverySource { get; set; } = string.Empty;
}

/// <summary>One captured calendar event.
/// <see cref="StartTime"/> / <see cref="EndTime"/> are Unix epoch seconds.</summary>
public sealed partial class IosCalendarEventRecord
{
    public string SourceDatabasePath { get; set; } = string.Empty;

    public long RowId { get; set; }

    public string Summary { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public long StartTime { get; set; }

    public long EndTime { get; set; }

    public bool AllDay { get; set; }

    /// <summary>Title of the calendar the event belongs to. Empty when
    /// unknown.</summary>
    public string CalendarTitle { get; set; } = string.Empty;

    /// <summary>Venue title of the event's location. Empty when the event
    /// has no location.</summary>
    public string LocationTitle { get; set; } = string.Empty;

    /// <summary>Full address line for the same location; complements
    /// <see cref="LocationTitle"/> for the detail pane.</summary>
    public string LocationAddress { get; set; } = string.Empty;
}

/// <summary>One captured reminder. <see cref="DueTime"/> /
/// <see cref="CompletedTime"/> are nullable — reminders without a due date
/// are common.</summary>
public sealed partial class IosReminderRecord
{
    public string SourceDatabasePath { get; set; } = string.Empty;

    public long ReminderId { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;

    public long CreatedTime { get; set; }

    public long ModifiedTime { get; set; }

    /// <summary>Null when the reminder has no scheduled due date.</summary>
    public long? DueTime { get; set; }

    /// <summary>Null when the reminder has not been marked completed.</summary>
    public long? CompletedTime { get; set; }

    public bool Completed { get; set; }

    public bool Flagged { get; set; }

    public bool MarkedForDeletion { get; set; }
}

/// <summary>One captured Safari URL.</summary>
public sealed partial class IosBookmarkRecord
{
    public string SourceDatabasePath { get; set; } = string.Empty;

    public long BookmarkId { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    /// <summary>True when the URL has been hidden from Safari's Today view.</summary>
    public bool Hidden { get; set; }
}

/// <summary>Presentation wrapper: precomputes the per-note display fields so
/// the FlowDocument body and the cards ItemsControl bind directly to the
/// already-decided text rather than re-doing it in the template.</summary>
public sealed partial class IosNoteCard
{
    public IosNoteCard(IosNoteRecord record) => Record = record;

    public IosNoteRecord Record { get; }

    public string Title => Record.Title.Length > 0 ? Record.Title : "（无标题）";

    public string PreviewText
    {
        get
        {
            var body = FullBodyText;
            // PreviewText is the first non-blank-trimmed line of FullBodyText, e.g.
            // "Meeting\r\nagenda" gives "Meeting". FullBodyText is never empty, so Summary is used
            // only when that first line trims to nothing, as with a body starting with a newline.
            var firstLine = TrimToFirstLine(body);
            return firstLine.Length > 0 ? firstLine : Record.Summary;
        }
    }

    /// <summary>Body to show in the detail pane. Prefers the recovered
    /// <c>BodyText</c> regardless of Summary; falls back to Summary; then to
    /// the no-recovered-content stub.</summary>
    public string FullBodyText
    {
        get
        {
            // Order matters: recovered BodyText wins, then Summary, and the stub text is chosen
            // only when both are empty. BodyDecoded then picks which stub is shown.
            if (Record.BodyText.Length > 0) return Record.BodyText;
            if (Record.Summary.Length > 0) return Record.Summary;
            if (!Record.BodyDecoded)
                return "（仅提取到摘要；正文存储方式尚未解码）";
            return "（无可用正文）";
        }
    }

    public string ModifiedTimeText { get => modifiedTimeText ?? IosContactCard.FormatUnixTime(Record.ModifiedTime); set => modifiedTimeText = value; }

    /// <summary>Badge text for the deleted medium. Takes priority over the
    /// pending-deletion hint when both apply.</summary>
    public string StatusBadge
    {
        get
        {
            // Checks run in priority order: WAL-recovered deletions, other deletions, then pending
            // deletion, then summary-only notes. Moving a later check up would hide the earlier
            // badges.
            if (Record.IsDeleted && string.Equals(
                    Record.RecoverySource, IosNoteRecovery.WalRecoverySource, StringComparison.Ordinal))
                return "WAL 回收";
            if (Record.IsDeleted) return "已删除（回收痕迹）";
            if (Record.MarkedForDeletion) return "待删除";
            if (!Record.BodyDecoded) return "仅摘要";
            return "可用";
        }
    }

    /// <summary>
    /// Pending-deletion notes count as evidence even when not deleted.
    /// </summary>
    public bool IsEvidence => Record.IsDeleted || Record.MarkedForDeletion;

    /// <summary>
    /// A placeholder is shown when no database path was recorded. Every card's SourceText follows
    /// this rule.
    /// </summary>
    public string SourceText
        => Record.SourceDatabasePath.Length > 0
            ? Record.SourceDatabasePath
            : "（系统备份数据库）";

    internal static string TrimToFirstLine(string text)
    {
        // Cuts at the first CR or LF, so both "\r\n" and "\n" line endings work. Text without a
        // line break is only trimmed, and empty input returns empty.
        var idx = text.IndexOfAny(new[] { '\r', '\n' });
        var line = idx < 0 ? text : text[..idx];
        return line.Trim();
    }
}

/// <summary>Presentation wrapper around an <see cref="IosVoiceMemoRecord"/>.</summary>
public sealed partial class IosVoiceMemoCard
{
    public IosVoiceMemoCard(IosVoiceMemoRecord record) => Record = record;

    public IosVoiceMemoRecord Record { get; }

    /// <summary>
    /// Falls back to the file name of RelativePath, then to the placeholder. A path ending in a
    /// separator gives an empty name and so the placeholder.
    /// </summary>
    public string Label => Record.Label.Length > 0 ? Record.Label : GetFileName(Record.RelativePath) is var f && f.Length > 0 ? f : "（无标题）";

    public string DurationText
    {
        get
        {
            // A zero or negative duration shows no text rather than "0:00".
            if (Record.DurationSeconds <= 0) return string.Empty;
            var secs = TimeSpan.FromSeconds(Record.DurationSeconds);
            // Hours appear only from one hour up: 3725 s gives "1:02:05", while 65.4 s gives
            // "1:05".
            return secs.TotalHours >= 1
                ? secs.ToString(@"h\:mm\:ss")
                : secs.ToString(@"m\:ss");
        }
    }

    public string RecordedTimeText => IosContactCard.FormatUnixTime(Record.RecordedTime);

    /// <summary>Raw relative path for the optional "open in Explorer" action.</summary>
    public string RelativePath => Record.RelativePath;

    public bool HasRelativePath => Record.RelativePath.Length > 0;

    public string StatusBadge
    {
        get
        {
            // Deletion takes priority over eviction when both apply.
            if (Record.IsDeleted) return "已删除（回收痕迹）";
            if (Record.EvictedTime is not null) return "受控备份可见";
            return "可用";
        }
    }

    public bool IsEvidence => Record.IsDeleted;

    public string SourceText
        => Record.SourceDatabasePath.Length > 0
            ? Record.SourceDatabasePath
            : "（系统备份数据库）";

    internal static string GetFileName(string relativePath)
    {
        if (relativePath.Length == 0) return string.Empty;
        // Both '/' and '\\' are separators, so "Recordings/a.m4a" and "Recordings\\a.m4a" both
        // give "a.m4a".
        var idx = relativePath.LastIndexOfAny(new[] { '/', '\\' });
        return idx < 0 ? relativePath : relativePath[(idx + 1)..];
    }
}

/// <summary>Presentation wrapper for <see cref="IosCalendarEventRecord"/>.
/// StartTime / EndTime are pre-formatted so the template doesn't
/// re-do the Unix-seconds → local-time conversion at each row.</summary>
public sealed partial class IosCalendarEventCard
{
    public IosCalendarEventCard(IosCalendarEventRecord record) => Record = record;

    public IosCalendarEventRecord Record { get; }

    public string Summary => Record.Summary.Length > 0 ? Record.Summary : "（无标题）";

    public string CalendarTitle => Record.CalendarTitle;

    public bool HasCalendarTitle => Record.CalendarTitle.Length > 0;

    /// <summary>
    /// " · " joins the parts only when both are present. If both are empty the result is empty and
    /// HasLocation is false.
    /// </summary>
    public string LocationText
        => Record.LocationTitle.Length == 0
            ? Record.LocationAddress
            : Record.LocationAddress.Length == 0
                ? Record.LocationTitle
                : Record.LocationTitle + " · " + Record.LocationAddress;

    public bool HasLocation => LocationText.Length > 0;

    public string Description => Record.Description;

    public bool HasDescription => Record.Description.Length > 0;

    public bool AllDay => Record.AllDay;

    public string TimeRangeText
    {
        get
        {
            var start = FormatEpoch(Record.StartTime);
            var end = FormatEpoch(Record.EndTime);
            // A non-positive time counts as unknown. Start only gives "start", end only gives "→
            // end", and both give "start → end".
            var range = Record.StartTime <= 0 && Record.EndTime <= 0
                ? string.Empty
                : Record.StartTime > 0 && Record.EndTime <= 0
                    ? start
                    : Record.EndTime > 0 && Record.StartTime <= 0
                        ? "→ " + end
                        : start + " → " + end;

            // All-day events keep the "整天 · " prefix even when both times are unknown.
            return Record.AllDay
                ? (range.Length > 0 ? "整天 · " + range : "整天 · ")
                : range;
        }
    }

    public string SourceText
        => Record.SourceDatabasePath.Length > 0
            ? Record.SourceDatabasePath
            : "（系统备份数据库）";

    /// <summary>
    /// Shows local time to the minute, unlike the date-only FormatUnixTime, because event ranges
    /// need the hour.
    /// </summary>
    private static string FormatEpoch(long epochSeconds)
    {
        if (epochSeconds <= 0) return string.Empty;
        var dt = DateTimeOffset.FromUnixTimeSeconds(epochSeconds);
        dt = dt.ToLocalTime();
        return dt.ToString("yyyy-MM-dd HH:mm");
    }
}

/// <summary>Presentation wrapper for <see cref="IosReminderRecord"/>.
/// Due-time / completed-time are pre-formatted so the card template
/// doesn't repeat the converter logic.</summary>
public sealed partial class IosReminderCard
{
    public IosReminderCard(IosReminderRecord record) => Record = record;

    public IosReminderRecord Record { get; }

    public string Title => Record.Title.Length > 0 ? Record.Title : "（无标题）";

    public bool Completed => Record.Completed;

    public string StatusText
    {
        get
        {
            // Suffixes add up in a fixed order, e.g. a completed, flagged reminder pending
            // deletion reads "已完成·标记·待删".
            var label = Record.Completed ? "已完成" : "待办";
            if (Record.Flagged) label += "·标记";
            if (Record.MarkedForDeletion) label += "·待删";
            return label;
        }
    }

    /// <summary>
    /// A null due time maps to 0, which formats as empty. HasDueTime is what separates "no due
    /// date" from a stored non-positive time, which also shows empty.
    /// </summary>
    public string DueTimeText => IosContactCard.FormatUnixTime(Record.DueTime ?? 0);

    public bool HasDueTime => Record.DueTime is not null;

    public string CompletedTimeText => IosContactCard.FormatUnixTime(Record.CompletedTime ?? 0);

    public bool HasCompletedTime => Record.CompletedTime is not null;

    public string Notes => Record.Notes;

    public bool HasNotes => Record.Notes.Length > 0;

    public bool MarkedForDeletion => Record.MarkedForDeletion;

    public string SourceText
        => Record.SourceDatabasePath.Length > 0
            ? Record.SourceDatabasePath
            : "（系统备份数据库）";
}

/// <summary>Presentation wrapper for <see cref="IosBookmarkRecord"/>.
/// Hides the raw <c>Hidden</c> flag behind a Chinese-language label so
/// the template stays glanceable.</summary>
public sealed partial class IosBookmarkCard
{
    public IosBookmarkCard(IosBookmarkRecord record) => Record = record;

    public IosBookmarkRecord Record { get; }

    /// <summary>
    /// Falls back to the URL, then to the placeholder.
    /// </summary>
    public string Title => Record.Title.Length > 0
        ? Record.Title
        : Record.Url.Length > 0 ? Record.Url : "（无标题）";

    public string Url => Record.Url;

    public bool Hidden => Record.Hidden;

    public string StatusText => Record.Hidden ? "已隐藏（Today 视图）" : "可用";

    public string SourceText
        => Record.SourceDatabasePath.Length > 0
            ? Record.SourceDatabasePath
            : "（系统备份数据库）";
}
