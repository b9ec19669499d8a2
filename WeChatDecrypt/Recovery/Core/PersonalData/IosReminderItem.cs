using System;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// Single iOS reminder item extracted from local reminder store.
/// </summary>
public sealed record IosReminderItem(
    long ReminderId,
    string Title,
    string Notes,
    long CreatedUnixSeconds,
    long ModifiedUnixSeconds,
    long? DueUnixSeconds,
    long? CompletedUnixSeconds,
    bool Completed,
    bool Flagged,
    bool MarkedForDeletion);
