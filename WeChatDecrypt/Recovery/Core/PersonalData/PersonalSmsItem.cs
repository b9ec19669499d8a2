using System.Diagnostics.CodeAnalysis;
namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>SMS / MMS 记录。 </summary>
public sealed record PersonalSmsItem(
    string Address,
    string Body,
    long DateUnixMs,
    int SmsType,
    bool IsDeleted,
    string RecoverySource);
