/*
 * Holds one recovered calendar event; its start and end times are nullable, so either may be
 * absent.
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record HarmonyCalendarEvent(
    long Id,
    string Title,
    string Description,
    string Location,
    long? StartTime,
    long? EndTime,
    bool AllDay,
    bool IsDeleted);
