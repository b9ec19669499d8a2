using System;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// Single iOS calendar event item extracted from local Calendar store.
/// </summary>
public sealed record IosCalendarEventItem(
    long RowId,
    string Summary,
    string Description,
    long StartUnixSeconds,
    long EndUnixSeconds,
    bool AllDay,
    long? CalendarId,
    string? CalendarTitle,
    long? LocationId,
    string? LocationTitle,
    string? LocationAddress);
