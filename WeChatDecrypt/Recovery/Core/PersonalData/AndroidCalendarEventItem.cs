/*
 * Declares one value record for an Android calendar event, compared field by field.
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData
{
    /// <summary>
    /// Start and end are optional Unix-second counts; unlike EventId, the calendar fields may be
    /// null.
    /// </summary>
    public sealed record AndroidCalendarEventItem(
        long EventId,
        string? Title,
        string? Description,
        string? Location,
        long? StartUnixSeconds,
        long? EndUnixSeconds,
        string? Organizer,
        bool AllDay,
        bool Deleted,
        long? CalendarId,
        string? CalendarDisplayName,
        string? AccountName);
}
