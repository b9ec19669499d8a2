/*
 * Holds one recovered calendar as an immutable record compared field by field.
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record HarmonyCalendar(long Id, string Name, string DisplayName, string AccountName);
