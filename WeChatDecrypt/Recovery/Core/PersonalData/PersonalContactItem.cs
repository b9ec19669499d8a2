/*
 * Defines a recovered contact whose phone and email lists are copied into read-only arrays when
 * the record is built.
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record PersonalContactItem(
    string Name,
    string? PrimaryPhone,
    IReadOnlyList<string> Phones,
    IReadOnlyList<string> Emails,
    bool IsDeleted,
    string? RecoverySource)
{
    public IReadOnlyList<string> Phones { get; } = Array.AsReadOnly(Phones.ToArray());
    public IReadOnlyList<string> Emails { get; } = Array.AsReadOnly(Emails.ToArray());
}
