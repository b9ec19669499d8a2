/*
 * Holds one recovered note folder as an immutable record; two folders are equal only when every
 * field matches.
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record HarmonyNoteFolder(long Id, string Name, long? CreateTime, long? ModifyTime, bool IsDeleted);
