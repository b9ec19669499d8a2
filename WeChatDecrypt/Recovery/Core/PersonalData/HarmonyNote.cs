/*
 * Holds one recovered note; FolderId is nullable, so a note may have no folder reference.
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record HarmonyNote(
    long Id,
    long? FolderId,
    string Title,
    string Content,
    long? CreateTime,
    long? ModifyTime,
    bool IsDeleted);
